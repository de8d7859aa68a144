/*
 * Shows one reusable on-screen notification. The caller's message is uppercased into the shared
 * notification object, which also gets the icon for its type and restarts its Enable animation.
 * Success and error types also play a UI sound. Instance is set in Awake, so callers must run
 * after it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class NotificationManager : MonoBehaviour {

    public static NotificationManager Instance;

    public GameObject basicNotification;

    public enum NotificationType {
        Success,
        Error,
        Warning,
        Tip
    }

    /// <summary>
    /// Indexed by the NotificationType value, so entries must follow the enum order: Success 0,
    /// Error 1, Warning 2, Tip 3.
    /// </summary>
    public Sprite[] icons;

    void Awake() {
        Instance = this;
    }

    public void NewBasicNotification(string message, NotificationType nType = NotificationType.Tip) {
        Sprite icon = icons[(int)nType];
        basicNotification.GetComponentInChildren<TMP_Text>().text = message.ToUpper();
        basicNotification.transform.Find("Icon").GetComponent<Image>().sprite = icon;
        basicNotification.GetComponent<Animator>().Play("Enable", 0, 0);
        switch (nType) {
            case NotificationType.Success:
                AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Success);
                break;
            case NotificationType.Error:
                AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Error);
                break;
            default:
                break;
        }
    }
}
