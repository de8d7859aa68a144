using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LevelEditorSlider : MonoBehaviour
{
    public enum LevelEditorSetting { Hue, Saturation, Brightness, ObjectCategory, ObjectIndex }

    public LevelEditorSetting setting;
    private Slider slider;
    private TMP_Text text;
    public Transform settingHighlightContainer;

    /// <summary>
    /// Label and highlights are drawn here once; afterwards they update only through ValueChange.
    /// </summary>
    private void Awake()
    {
        slider = GetComponent<Slider>();
        slider.onValueChanged.AddListener(ValueChange);
        text = GetComponent<TMP_Text>();
        UpdateLabel();
        UpdateHighlights(slider.value);
    }

    private void OnEnable()
    {
        // Upon enabling, we grab the setting to ensure that it accurately reflects the value indicated in-game
        slider.value = LevelEditorTool.Instance.GetSetting(setting);

        if (setting == LevelEditorSetting.ObjectCategory)
        {
            if (Application.isEditor)
            {
                // In editor, we're using the true quantity of levelObjectCategories since there is one inside the editor, otherwise it's one less.
                slider.maxValue = System.Enum.GetValues(typeof(LevelObject.SerializableType)).Length - 1;
            }
            else
            {
                // Outside the editor one category is hidden, so the top index is count minus 2
                // instead of count minus 1.
                slider.maxValue = System.Enum.GetValues(typeof(LevelObject.SerializableType)).Length - 2;
            }
        }
    }

    private void UpdateLabel()
    {
        if (setting == LevelEditorSetting.Brightness || setting == LevelEditorSetting.Hue || setting == LevelEditorSetting.Saturation)
        {
            // Colour sliders are shown doubled, so a value of 50 reads as 100%.
            text.text = $"{setting}: " + (slider.value * 2).ToString("N0") + "%";
        }
        else if (setting == LevelEditorSetting.ObjectCategory)
        {
            // Slider value is used as a direct index into the category list, so maxValue must stay
            // within it.
            text.text = $"CATEGORY:\n{LevelObjectBank.Instance.levelObjectCategories[(int)slider.value].categoryName}";
        }
        else if (setting == LevelEditorSetting.ObjectIndex)
        {
            text.text = $"OBJECT:\n{LevelEditorTool.Instance.GetCurrentLevelObject().objectName}";
        }
    }

    public void ValueChange(float value)
    {
        LevelEditorTool.Instance.AdjustSetting(value, setting);
        UpdateLabel();
        UpdateHighlights(value);
    }

    private void UpdateHighlights(float value)
    {
        if (setting == LevelEditorSetting.ObjectCategory)
        {
            Image[] settingImages = settingHighlightContainer.GetComponentsInChildren<Image>();
            for (int i = 0; i < settingImages.Length; i++)
            {
                // Child images are matched by order, so the highlight container needs one image
                // per category in category order.
                if ((int)value == i)
                {
                    settingImages[i].color = Color.white;
                }
                else
                {
                    settingImages[i].color = Color.grey;
                }
            }
        }
    }

    public void UpdateMax()
    {
        // Only really applies to the last setting, when changing categories we want to make sure the LevelEditor is displaying the GameObject at the correct index and that the
        // slider's maxValue and value is updated to reflect the fresh state it's in.
        if (setting == LevelEditorSetting.ObjectIndex)
            StartCoroutine(UpdateMaxLate());
    }

    IEnumerator UpdateMaxLate()
    {
        // Seperate from UpdateMax so that we can work in a late frame and ensure that the levelObjectUpdated has occurred.
        yield return new WaitForEndOfFrame();
        // Max is the last valid index of the current bank, e.g. a bank of 8 gives 7.
        slider.maxValue = LevelEditorTool.Instance.GetCurrentCityBankSize() - 1;
        slider.value = LevelEditorTool.Instance.GetCurrentLevelObjectIndex();
        // Called directly because assigning an unchanged value does not fire onValueChanged.
        ValueChange(slider.value);
        UpdateLabel();
    }

}
