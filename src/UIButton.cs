using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// A menu button that switches on a chosen object when submitted.
/// </summary>
public class UIButton : MonoBehaviour, ISubmitHandler
{
    public GameObject enableOnSubmit;

    public void OnSubmit(BaseEventData eventData)
    {
        if (enableOnSubmit != null)
        {
            enableOnSubmit.SetActive(true);
        }
    }
}
