/*
 * Destructible hydrant that breaks from a hard collision or from a hit stronger than
 * DestructionForce. When it breaks, it squashes its mesh, turns off its collider, pays out and
 * starts a water jet. The jet coroutine raycasts two units upward every frame. It lifts and
 * damages whatever rigidbody it hits and adjusts particle speed to that distance.
 */
using UnityEngine;
using System.Collections;

public class FireHydrant : Destructible {

    ParticleSystem p;

    private void OnCollisionEnter(Collision collision)
    {
        // The squared relative speed is compared with DestructionForce, so a threshold of 25
        // breaks at speeds above 5.
        if(collision.relativeVelocity.sqrMagnitude > DestructionForce)
        {
            BeginDestruction();
        }
    }

    public override void BeginDestruction()
    {
        base.BeginDestruction();

        CashOutOnHit();

        GetComponentInChildren<MeshRenderer>().transform.localScale = new Vector3(1, 0.2f, 1);

        // With the collider off, later collisions no longer reach OnCollisionEnter.
        GetComponent<Collider>().enabled = false;

        p = GetComponentInChildren<ParticleSystem>();

        StartCoroutine(WaterStream());
    }

    public override void ProcessHit(float power)
    {
        if(power > DestructionForce)
        {
            BeginDestruction();
        }
    }

    IEnumerator WaterStream()
    {
        p.Play();

        var main = p.main;

        // There is no exit condition; the loop lasts as long as the coroutine runs on this object.
        while (true)
        {
            RaycastHit r;
            if(Physics.Raycast(transform.position, Vector3.up, out r, 2f))
            {
                Rigidbody otherRb = r.collider.gameObject.GetComponentInParent<Rigidbody>();
                if(otherRb != null)
                {
                    float distance = Vector3.Distance(transform.position, r.point);
                    // Flooring the distance at 0.5 caps the lift, which falls with distance. At 1
                    // unit the impulse is 3 × deltaTime × 50, about 2.5 at 60 fps.
                    distance = Mathf.Max(0.5f, distance);

                    otherRb.AddForceAtPosition(Vector3.up * 3f / distance * Time.deltaTime * 50f, r.point, ForceMode.Impulse);
                    
                    // Particle speed is twice the hit distance; when nothing is hit it returns to
                    // 4.
                    main.startSpeed = new ParticleSystem.MinMaxCurve(distance * 2f);

                    PlayerController pc = r.collider.gameObject.GetComponentInParent<PlayerController>();
                    if(pc != null)
                    {
                        pc.ReceiveDamage(MonsterData.HazardType.Water, Time.deltaTime * 5f);
                    }
                }
            }
            else
            {
                main.startSpeed = 4f;
            }

            yield return null;
        }
    }
}
