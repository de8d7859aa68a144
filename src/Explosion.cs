/*
 * Applies a one-shot blast. Explode positions the object, sets up a reusable trigger sphere and
 * stores the forces. OnTriggerEnter then scales damage, knockback and destruction for each
 * collider that enters, by its distance from the center. The Settle coroutine destroys the object
 * half a second after Explode, so only overlaps that register within that window have any effect.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Blast volume: Explode places it, sizes a trigger sphere and destroys it again after half a
/// second.
/// </summary>
public class Explosion : MonoBehaviour {

    SphereCollider c;
    float eForce;
    float dForce;

    public void Explode(float explosionRadius, float explosionForce, float destructionForce, Vector3 position)
    {
        transform.position = position;

        // The collider is added once and reused, so an instance exploded again never stacks
        // several SphereColliders.
        if(c == null)
        {
            c = gameObject.AddComponent<SphereCollider>();
        }
        c.radius = explosionRadius;
        c.isTrigger = true;

        eForce = explosionForce;
        dForce = destructionForce;

        StartCoroutine(Settle());
    }

    private void OnTriggerEnter(Collider other)
    {
        float dist = Vector3.Distance(other.transform.position, transform.position);
        float damagePercent = 1f;

        // Distance is measured to the other object's pivot, not its surface, so a collider can
        // touch the sphere while its pivot lies outside it. With radius 4, a pivot up to 2 away
        // gets 1, up to 4 gets 0.6, and beyond gets 0.3.
        if (dist <= c.radius / 2f)
        {
            damagePercent = 1f;
        }
        else if(dist <= c.radius)
        {
            damagePercent = 0.6f;
        }
        else
        {
            damagePercent = 0.3f;
        }

        BodyStabilizer bs = other.GetComponentInParent<BodyStabilizer>();
        if(bs != null)
        {
            bs.Impact();
        }

        PlayerController pc = other.GetComponentInParent<PlayerController>();
        if(pc != null)
        {
            // The base player damage of 1 is scaled by the band, so 0.6 in the middle band.
            pc.ReceiveDamage(MonsterData.HazardType.Explosion, 1f * damagePercent);
        }

        Rigidbody r = other.GetComponent<Rigidbody>();
        if(r == null)
        {
            r = other.GetComponentInParent<Rigidbody>();
        }

        
        if (r)
        {
            // Players get an extra direct push of eForce × 5 × band, on top of the radial
            // explosion force that every found rigidbody receives.
            if(pc != null)
            {
                Vector3 direction = (other.transform.position - transform.position).normalized;
                r.AddForce(direction * eForce * 5f * damagePercent, ForceMode.Force);
            }

            r.AddExplosionForce(eForce, transform.position, c.radius);
        }
        
        Destructible d = other.GetComponentInParent<Destructible>();
        if (d)
        {
            // The destruction force uses the same band, e.g. 60 × 0.3 = 18 at the edge.
            d.ProcessHit(dForce * damagePercent);
        }
        
    }

    IEnumerator Settle()
    {
        yield return new WaitForSeconds(0.5f);
        Destroy(gameObject);
    }
}
