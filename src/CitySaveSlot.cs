using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// One city file in the level editor's save or load list (a Button with a TMP_Text child):
/// shows the file's name and saves over it or loads it when pressed.
/// </summary>
public class CitySaveSlot : MonoBehaviour
{
    public enum FileAction
    {
        Save,
        Load
    }

    private string fileName;
    private FileAction action;

    void Awake()
    {
        GetComponent<Button>().onClick.AddListener(UseFile);
    }

    public void AssignFile(string newFileName, FileAction newAction)
    {
        fileName = newFileName;
        action = newAction;
        GetComponentInChildren<TMP_Text>(true).text = fileName.Split('.')[0];
    }

    void UseFile()
    {
        if (action == FileAction.Save)
        {
            LevelEditorTool.Instance.SaveToFile(fileName);
        }
        else
        {
            LevelEditorTool.Instance.LoadFromFile(fileName);
        }
    }
}
