using System;
using UnityEngine;

/// <summary>
/// Frees memory the scene no longer uses (unused assets, then a garbage collection), e.g. before
/// the game-over screen.
/// </summary>
public class ResourceManager : MonoBehaviour
{
    public void CleanupResources()
    {
        Resources.UnloadUnusedAssets();
        GC.Collect();
    }
}
