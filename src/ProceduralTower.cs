using UnityEngine;

/// <summary>
/// A tower stacked from segments, as tall as its LevelObject height (a static prefab keeps its
/// own pieces). A hard enough hit topples it: the pieces fall free and what stands on it goes
/// down too.
/// </summary>
public class ProceduralTower : Destructible
{
    public bool staticPrefab;
    public GameObject basePrefab;
    public GameObject segmentPrefab;
    public GameObject topPrefab;

    private bool toppled;

    /// <summary>
    /// Rebuilds the stack; the editor also sends this to neighbours after a placement, so the old
    /// pieces are cleared first and a static prefab is left alone.
    /// </summary>
    public void EditorGenerate()
    {
        if (staticPrefab)
        {
            return;
        }
        GetComponent<LevelObject>().CleanupChildren();
        int height = GetComponent<LevelObject>().height.value;
        float y = 0f;
        y = AddPiece(basePrefab, y);
        for (int i = 0; i < height; i++)
        {
            y = AddPiece(segmentPrefab, y);
        }
        AddPiece(topPrefab, y);
    }

    /// <summary>
    /// Puts a piece on the stack at height y and gives the height of its top.
    /// </summary>
    float AddPiece(GameObject prefab, float y)
    {
        if (prefab == null)
        {
            return y;
        }
        GameObject piece = Instantiate(prefab);
        piece.transform.parent = transform;
        piece.transform.localPosition = Vector3.up * y;
        piece.transform.localRotation = Quaternion.identity;
        Rigidbody rb = piece.GetComponent<Rigidbody>();
        if (rb == null)
        {
            rb = piece.AddComponent<Rigidbody>();
        }
        rb.isKinematic = true;
        Renderer r = piece.GetComponentInChildren<Renderer>();
        return y + (r != null ? r.bounds.size.y / transform.lossyScale.y : 1f);
    }

    void OnCollisionEnter(Collision collision)
    {
        if (collision.relativeVelocity.sqrMagnitude > DestructionForce)
        {
            BeginDestruction();
        }
    }

    public override void ProcessHit(float power)
    {
        if (power > DestructionForce)
        {
            BeginDestruction();
        }
    }

    public override void BeginDestruction()
    {
        base.BeginDestruction();
        if (toppled)
        {
            return;
        }
        toppled = true;

        ParticleManager.Instance.PlayParticles(ParticleManager.ParticleType.BuildingDust, transform.position);
        foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>())
        {
            rb.isKinematic = false;
        }
        CashOutOnHit();
        GetComponent<LevelObject>().ReleaseStructuralDependents();
    }
}
