using UnityEngine;

/// <summary>
/// A fence or wall laid as a row of segments, as many as its LevelObject width. A hard hit
/// bursts the segment it struck; ProcessHit or BeginDestruction bursts the whole row.
/// </summary>
public class Barrier : Destructible
{
    public GameObject segmentPrefab;
    public ParticleManager.ParticleType breakParticles = ParticleManager.ParticleType.FenceExplosion;

    /// <summary>
    /// Rebuilds the row; old segments are cleared first, as the editor also sends this to
    /// neighbours after a placement.
    /// </summary>
    public void EditorGenerate()
    {
        GetComponent<LevelObject>().CleanupChildren();
        int count = GetComponent<LevelObject>().width.value;
        float x = 0f;
        for (int i = 0; i < count; i++)
        {
            GameObject segment = Instantiate(segmentPrefab);
            segment.transform.parent = transform;
            segment.transform.localRotation = Quaternion.identity;
            Renderer r = segment.GetComponentInChildren<Renderer>();
            float length = r != null ? r.bounds.size.x / transform.lossyScale.x : 1f;
            // The row is centred on the object.
            segment.transform.localPosition = Vector3.right * (x + length / 2f - count * length / 2f);
            x += length;
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        if (collision.relativeVelocity.sqrMagnitude > DestructionForce)
        {
            Transform piece = collision.contacts[0].thisCollider.transform;
            while (piece != null && piece != transform && piece.parent != transform)
            {
                piece = piece.parent;
            }
            if (piece != null && piece != transform)
            {
                BreakSegment(piece);
            }
            else
            {
                BeginDestruction();
            }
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
        foreach (Transform child in transform)
        {
            if (child.gameObject.activeSelf && child.name != "Persistent")
            {
                BreakSegment(child);
            }
        }
        gameObject.SetActive(false);
    }

    void BreakSegment(Transform segment)
    {
        ParticleManager.Instance.PlayParticles(breakParticles, segment.position);
        CashOutOnHit();
        segment.gameObject.SetActive(false);
    }
}
