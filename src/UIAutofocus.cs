using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Gives pad/keyboard focus to the first interactable Selectable under this object when enabled or
/// asked to.
/// </summary>
public class UIAutofocus : MonoBehaviour
{
    void OnEnable()
    {
        AutoSelect();
    }

    public void AutoSelect()
    {
        Selectable[] selectables = GetComponentsInChildren<Selectable>();
        for (int i = 0; i < selectables.Length; i++)
        {
            if (selectables[i].interactable)
            {
                selectables[i].Select();
                return;
            }
        }
    }
}
