using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// One UI screen: shown and hidden, stepping forward to nextScreen and back to the screen it came
/// from; focuses a control whenever it is shown.
/// </summary>
public class UIControlHandler : MonoBehaviour
{
    public UIControlHandler nextScreen;
    public UIControlHandler previousScreen;
    /// <summary>What the scene wires to run when this screen is left backwards.</summary>
    public UnityEvent onGoBack = new UnityEvent();

    void OnEnable()
    {
        Focus();
    }

    public void Enable()
    {
        bool wasShown = gameObject.activeInHierarchy;
        gameObject.SetActive(true);
        if (wasShown)
        {
            Focus();
        }
    }

    public void Disable()
    {
        gameObject.SetActive(false);
    }

    /// <summary>Hides this screen and shows nextScreen, which will come back here.</summary>
    public void GoForward()
    {
        nextScreen.previousScreen = this;
        Disable();
        nextScreen.Enable();
    }

    /// <summary>Hides this screen and shows the one before it, if any.</summary>
    public void GoBack()
    {
        onGoBack.Invoke();
        Disable();
        if (previousScreen != null)
        {
            previousScreen.Enable();
        }
    }

    private void Focus()
    {
        UIAutofocus autofocus = GetComponentInChildren<UIAutofocus>();
        if (autofocus != null)
        {
            autofocus.AutoSelect();
            return;
        }
        Selectable selectable = GetComponentInChildren<Selectable>();
        if (selectable != null)
        {
            selectable.Select();
        }
    }
}
