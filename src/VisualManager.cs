using UnityEngine;

/// <summary>
/// Holds the scene's photo filters (post-processing shaders) that PhotoCamera cycles through.
/// </summary>
public class VisualManager : MonoBehaviour
{
    public static VisualManager Instance;

    public PhotoCamera.PostFilter[] postFilters;

    void Awake()
    {
        Instance = this;
    }
}
