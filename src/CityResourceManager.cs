using UnityEngine;

/// <summary>
/// The city's shared prefabs, e.g. the pedestrian that evacuates collapsing buildings.
/// </summary>
public class CityResourceManager : MonoBehaviour
{
    public static CityResourceManager Instance;

    public GameObject humanPrefab;

    void Awake()
    {
        Instance = this;
    }
}
