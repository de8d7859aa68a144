using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// A place on the lab's mission map (with a 3D TextMeshPro label). Submitting a mission picks it
/// for the next trip from the lab; a custom level (customPath, a .lvl file) is played at once with
/// the titan in the tube, in the level editor's test play.
/// </summary>
public class MissionButton : MonoBehaviour, ISubmitHandler
{
    public Mission mission;
    public string customPath;

    bool open = true;

    public void UpdateDisplay()
    {
        if (mission != null)
        {
            // A mission opens once the one before it in the list is completed.
            Mission[] missions = MissionManager.Instance.missions;
            int index = System.Array.IndexOf(missions, mission);
            open = index <= 0 || SaveManager.Instance.IsMissionCompleted(missions[index - 1].missionID);
        }
        GetComponentInChildren<TextMeshPro>().color = open ? Color.white : Color.grey;
    }

    public void OnSubmit(BaseEventData eventData)
    {
        if (!open)
        {
            AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Error);
            return;
        }
        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Submit);

        if (string.IsNullOrEmpty(customPath))
        {
            MissionManager.Instance.currentMission = mission;
            return;
        }

        // As for a mission, the titan leaves the tube and travels with the MonsterManager.
        GameObject titan = LabSpawner.Instance.GetActiveTube().currentOccupant;
        if (titan == null)
        {
            NotificationManager.Instance.NewBasicNotification("Put a titan in the tube first", NotificationManager.NotificationType.Error);
            return;
        }
        MonsterManager.Instance.activeMonster = titan;
        titan.transform.parent = MonsterManager.Instance.transform;
        titan.SetActive(false);

        // Run on the persistent MissionManager: this button goes with the lab scene.
        MissionManager.Instance.StartCoroutine(PlayCustomLevel(customPath));
    }

    static IEnumerator PlayCustomLevel(string path)
    {
        // The editor opens the file named here through LevelLoader.LoadLevel.
        LevelEditorTool.currentlyLoadedFile = Path.GetFileName(path);
        SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.LevelEditor);

        yield return new WaitUntil(() => LevelEditorTool.Instance != null);
        // One more frame so the editor's Start has run.
        yield return null;

        LevelEditorTool.Instance.PlayNow();
    }
}
