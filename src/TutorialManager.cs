using UnityEngine;

/// <summary>
/// Holds the tutorial popup; while it is shown other screens leave the focus alone.
/// </summary>
public class TutorialManager : MonoBehaviour
{
    public static TutorialManager Instance;

    /// <summary>Stored by value in the save's tutorial progress.</summary>
    public enum TutorialType
    {
        Lab, Mutation, CrossBreed, Missions
    }

    public UIControlHandler tutorialDisplay;

    void Awake()
    {
        Instance = this;
    }
}
