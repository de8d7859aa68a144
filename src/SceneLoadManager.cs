using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Persistent scene switcher: shows the loading overlay, then loads the scene named after the
/// SceneType.
/// </summary>
public class SceneLoadManager : MonoBehaviour
{
    public static SceneLoadManager Instance;

    /// <summary>Each value is the name of its scene.</summary>
    public enum SceneType
    {
        TitleScreen, Lab, Mission, LevelEditor, Arena, ArenaLab, Credits
    }

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public void LoadScene(SceneType sceneType)
    {
        if (SceneLoader.Instance != null)
        {
            SceneLoader.Instance.ResetForLoad();
        }
        SceneManager.LoadScene(sceneType.ToString());
    }
}
