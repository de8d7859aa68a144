/*
 * Drives a setting slider. It shows "TITLE:value" with no decimals and forwards each value change
 * to LevelEditorTool, but only once configured is true. While configured is false, changing the
 * value updates just the label, so initial values can be set without touching the selected object.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LevelObjectSettingSlider : MonoBehaviour
{
    public LevelObjectSetting setting;
    Slider slider;
    TMP_Text text;
    private string labelTitle = "_";
    public bool configured;

    private void Awake()
    {
        slider = GetComponent<Slider>();
        slider.onValueChanged.AddListener(ValueChange);
        text = GetComponent<TMP_Text>();
        UpdateLabel();
    }

    void UpdateLabel()
    {
        // Inactive sliders keep their old label until the next update while active.
        if (gameObject.activeSelf)
        {
            text.text = labelTitle.ToUpper() + ":" + slider.value.ToString("F0");
        }
    }

    public void ValueChange(float value)
    {
        UpdateLabel();

        if (configured)
        {
            LevelEditorTool.Instance.AdjustLevelObjectSetting(value, setting);
        }
    }

    public void ChangeLabelTitle(string newTitle)
    {
        labelTitle = newTitle;
        UpdateLabel();
    }

    public void SetAsFocus()
    {
        Selectable toSelect = GetComponentInChildren<Selectable>();

        if (toSelect)
        {
            // Calls OnSelect directly as well as setting the event system's selection.
            toSelect.OnSelect(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(toSelect.gameObject);
        }
    }

    public enum LevelObjectSetting
    {
        Width,
        Depth,
        Height
    }
}
