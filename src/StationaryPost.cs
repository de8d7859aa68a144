using UnityEngine;

/// <summary>
/// Marks a vehicle whose crew mans it as a post once it parks. A post with no crew is removed,
/// and its guns fall silent.
/// </summary>
public class StationaryPost : MonoBehaviour
{
    void OnDestroy()
    {
        foreach (Turret turret in GetComponentsInChildren<Turret>())
        {
            turret.automatic = false;
        }
    }
}
