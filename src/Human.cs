/*
 * Moves a pedestrian each frame away from the closest living titan within panicDistance, and
 * squishes it on touching any titan part or on a hit above DestructionForce. Squishing plays
 * particles, pays out and deactivates the object, after which fleeing and further squishing stop.
 */
using UnityEngine;

/// <summary>
/// A pedestrian: runs from the nearest titan and is squished by a titan or a hard hit.
/// </summary>
public class Human : Destructible
{
    public bool flees = true;
    public float runSpeed = 1.5f;
    public float panicDistance = 20f;

    private bool squished;

    void Update()
    {
        if (!flees || squished || GameplayManager.Instance == null)
        {
            return;
        }
        Vector3 away = Vector3.zero;
        // Starting at panicDistance squared leaves farther titans out; with 20 this is 400, so a
        // titan 15 away (225) is fled from and one 25 away (625) is not.
        float nearest = panicDistance * panicDistance;
        foreach (PlayerController pc in GameplayManager.Instance.GetActivePlayers())
        {
            Vector3 offset = transform.position - pc.torso.position;
            // Flattened so the human runs along the ground; dead titans are skipped below.
            offset.y = 0f;
            if (pc.IsAlive && offset.sqrMagnitude < nearest)
            {
                nearest = offset.sqrMagnitude;
                away = offset;
            }
        }
        // Stays zero when no titan is in range, so the human stands still.
        if (away != Vector3.zero)
        {
            transform.rotation = Quaternion.LookRotation(away);
            transform.position += away.normalized * runSpeed * Time.deltaTime;
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        PlayerController pc = collision.collider.GetComponentInParent<PlayerController>();
        // Touching a titan squishes at any speed; other bodies need relative speed squared above
        // DestructionForce.
        if (pc != null || collision.relativeVelocity.sqrMagnitude > DestructionForce)
        {
            // Only the first squish is credited to the touching titan's stats.
            if (pc != null && !squished)
            {
                pc.GetComponent<MonsterData>().IncrementGameplayStat(MonsterData.GameplayStat.HumansSquished, 1f);
            }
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
        if (squished)
        {
            return;
        }
        squished = true;
        ParticleManager.Instance.PlayParticles(ParticleManager.ParticleType.SquishedHuman, transform.position);
        CashOutOnHit();
        gameObject.SetActive(false);
    }
}
