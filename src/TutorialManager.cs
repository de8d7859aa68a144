using UnityEngine;
using TMPro;

/// <summary>
/// Shows each tutorial message once per save: the popup opens only for tutorials the save has not
/// marked completed.
/// </summary>
public class TutorialManager : MonoBehaviour
{
    public static TutorialManager Instance;

    /// <summary>Index into tutorialMessages; stored by value in the save.</summary>
    public enum TutorialType
    {
        Lab, Mutation, CrossBreed, Missions
    }

    /// <summary>The popup; while it is shown other screens leave the focus alone.</summary>
    public UIControlHandler tutorialDisplay;
    public TMP_Text tutorialText;
    public string[] tutorialMessages;

    void Awake()
    {
        Instance = this;
    }

    public void ShowTutorial(TutorialType tType)
    {
        if (SaveManager.Instance.IsTutorialCompleted(tType))
        {
            return;
        }
        tutorialText.text = tutorialMessages[(int)tType];
        tutorialDisplay.Enable();
        SaveManager.Instance.TutorialCompleted(tType);
    }
}
