using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The city grid: finds blocks by coordinates, holds the bridge pieces and parks the cars, and
/// wires the power stations to their structures when the city starts.
/// </summary>
public class CityManager : MonoBehaviour
{
    public static CityManager Instance;

    public enum CityObjectType { Empty, Road, Structure, PowerStation }

    public GameObject bridgeSection;
    public GameObject bridgeSectionEnd;
    public float blockSize = 4f;

    private Dictionary<Point, CityBlock> blocks = new Dictionary<Point, CityBlock>();

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        MapBlocks();
        foreach (PowerStation station in FindObjectsOfType<PowerStation>())
        {
            if (station.GetComponentInParent<CityBlock>() != null)
            {
                station.ConnectPowerStation();
            }
        }
    }

    void MapBlocks()
    {
        blocks.Clear();
        foreach (CityBlock block in FindObjectsOfType<CityBlock>())
        {
            blocks[block.GetCoordinates()] = block;
        }
    }

    public float BlockSize()
    {
        return blockSize;
    }

    /// <summary>
    /// Null when no block lies there; the map is read again once in case blocks were added.
    /// </summary>
    public CityBlock GetBlockAtCoordinates(Point coordinates)
    {
        CityBlock block;
        if (!blocks.TryGetValue(coordinates, out block) || block == null)
        {
            MapBlocks();
            blocks.TryGetValue(coordinates, out block);
        }
        return block;
    }
}
