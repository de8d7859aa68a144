using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Persistent loading-screen overlay: shown with an empty bar when a load starts, filled by long
/// loads, hidden by the scene once it is ready, or once the new scene has started when it has no
/// loading of its own.
/// </summary>
public class SceneLoader : MonoBehaviour
{
    public static SceneLoader Instance;

    public GameObject loadingScreen;
    public Image loadingBar;
    public TMP_Text loadingText;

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

    public void ResetForLoad()
    {
        loadingScreen.SetActive(true);
        loadingBar.fillAmount = 0f;
        loadingText.text = string.Empty;
        StopAllCoroutines();
        StartCoroutine(HideWhenStarted());
    }

    IEnumerator HideWhenStarted()
    {
        yield return null;
        yield return null;
        Disable();
    }

    public void UpdateLoadingBar(float progress, string label)
    {
        loadingBar.fillAmount = progress;
        loadingText.text = label;
    }

    public void Disable()
    {
        loadingScreen.SetActive(false);
    }
}
