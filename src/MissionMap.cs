using UnityEngine;

/// <summary>
/// The lab's mission map: refreshes every MissionButton, custom levels included.
/// </summary>
public class MissionMap : MonoBehaviour
{
    void Start()
    {
        UpdateMissionDisplay();
    }

    public void UpdateMissionDisplay()
    {
        foreach (MissionButton button in FindObjectsOfType<MissionButton>())
        {
            button.UpdateDisplay();
        }
    }
}
