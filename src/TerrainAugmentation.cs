using UnityEngine;

/// <summary>
/// A landform placed on the terrain (a hill, a mound, a plateau): sized by its LevelObject
/// width, depth and height, and sunk so no gap shows where the ground under it is uneven.
/// </summary>
public class TerrainAugmentation : MonoBehaviour
{
    public float unitSize = 1f;

    public void AdjustScale()
    {
        LevelObject levelObject = GetComponent<LevelObject>();
        transform.localScale = new Vector3(levelObject.width.value, levelObject.height.value, levelObject.depth.value) * unitSize;
    }

    /// <summary>
    /// Casts down at the centre and the four corners of its footprint and drops it to the
    /// lowest terrain found.
    /// </summary>
    public void UpdateFromTerrain()
    {
        Collider[] own = GetComponentsInChildren<Collider>();
        foreach (Collider c in own)
        {
            c.enabled = false;
        }

        Bounds bounds = GetComponentInChildren<Renderer>().bounds;
        LayerMask terrainMask = 1 << LayerMask.NameToLayer("Terrain");
        Vector3[] points = new Vector3[] { bounds.center,
            new Vector3(bounds.min.x, 0f, bounds.min.z), new Vector3(bounds.min.x, 0f, bounds.max.z),
            new Vector3(bounds.max.x, 0f, bounds.min.z), new Vector3(bounds.max.x, 0f, bounds.max.z) };
        float lowest = Mathf.Infinity;
        foreach (Vector3 point in points)
        {
            Vector3 origin = new Vector3(point.x, bounds.max.y + 50f, point.z);
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 500f, terrainMask))
            {
                lowest = Mathf.Min(lowest, hit.point.y);
            }
        }

        foreach (Collider c in own)
        {
            c.enabled = true;
        }

        if (lowest != Mathf.Infinity)
        {
            Vector3 position = transform.position;
            position.y = lowest;
            transform.position = position;
        }
    }
}
