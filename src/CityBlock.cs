using UnityEngine;

/// <summary>
/// One square of the city grid: what stands on it and whether it has power.
/// </summary>
public class CityBlock : MonoBehaviour
{
    public bool hasPower;
    public CityManager.CityObjectType objectType;

    /// <summary>
    /// The block's grid cell, worked out from its position and the city's block size.
    /// </summary>
    public Point GetCoordinates()
    {
        float size = CityManager.Instance.BlockSize();
        return new Point(Mathf.RoundToInt(transform.position.x / size), Mathf.RoundToInt(transform.position.z / size));
    }
}
