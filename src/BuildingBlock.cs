/*
 * Turns hits on a wall block into either damage to its building or its own crumbling, depending on
 * whether the block has come loose. A block counts as loose when it has a Rigidbody that is no
 * longer kinematic. Collisions and ProcessHit crumble it only then, and only above
 * DestructionForce. Crumbling plays a dust effect shaped like the block, a sound, pays out and
 * deactivates the block.
 */
using UnityEngine;

/// <summary>
/// One wall block of a procedural building. While the building stands, hits pass on to the
/// building; once the block has broken loose, a hard hit crumbles it to rubble.
/// </summary>
public class BuildingBlock : Destructible
{
    public AudioManager.SoundType dissolveSound = AudioManager.SoundType.RubbleDissolve;

    private bool crumbled;

    /// <summary>
    /// A block with no Rigidbody, or a kinematic one, still belongs to the standing building.
    /// </summary>
    bool Loose()
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        return rb != null && !rb.isKinematic;
    }

    void OnCollisionEnter(Collision collision)
    {
        if (Loose() && collision.relativeVelocity.sqrMagnitude > DestructionForce)
        {
            BeginDestruction();
        }
    }

    public override void ProcessHit(float power)
    {
        // A fixed block never crumbles here; the power goes to the building, and is dropped when
        // no ProceduralStructure is above it.
        if (!Loose())
        {
            ProceduralStructure building = GetComponentInParent<ProceduralStructure>();
            if (building != null)
            {
                building.ProcessHit(power);
            }
        }
        else if (power > DestructionForce)
        {
            BeginDestruction();
        }
    }

    public override void BeginDestruction()
    {
        base.BeginDestruction();
        // The base call runs on every call; this flag keeps the effects and payout from repeating.
        if (crumbled)
        {
            return;
        }
        crumbled = true;

        ParticleSystem ps = ParticleManager.Instance.GetParticles(ParticleManager.ParticleType.BuildingDissolve);
        if (ps != null)
        {
            ps.transform.position = transform.position;
            var shape = ps.shape;
            // Shape mesh and world scale make the dust fill the block's own outline.
            shape.mesh = GetComponent<MeshFilter>().sharedMesh;
            shape.scale = transform.lossyScale;
            ps.Play();
        }
        if (dissolveSound != AudioManager.SoundType.None)
        {
            AudioManager.Instance.PlaySound(dissolveSound, transform.position, 1f);
        }
        CashOutOnHit();
        gameObject.SetActive(false);
    }
}
