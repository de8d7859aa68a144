/*
 * A laser projectile that deals 1000 damage to any Destructible it touches. If the object is still
 * active after the hit, its dissolve coroutine starts with the heat material: plasma particles for
 * trigger contacts, laser particles for solid collisions. A solid hit on anything else plays laser
 * particles at the beam's own position.
 */
using UnityEngine;

public class LaserBeam : MonoBehaviour
{
    public Material heatDeathMat;

    void OnTriggerEnter(Collider other)
    {
        Destructible destructible = other.GetComponent<Destructible>();
        if (destructible)
        {
            destructible.ProcessHit(1000f);

            if (destructible.gameObject.activeSelf)
            {
                destructible.StartCoroutine(destructible.DissolveObject(heatDeathMat, ParticleManager.ParticleType.PlasmaDissolve));
            }
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        Destructible destructible = collision.gameObject.GetComponent<Destructible>();
        if (destructible)
        {
            destructible.ProcessHit(1000f);

            if (destructible.gameObject.activeSelf)
            {
                destructible.StartCoroutine(destructible.DissolveObject(heatDeathMat, ParticleManager.ParticleType.LaserDissolve));
            }
        }
        else
        {
            ParticleSystem dissolve = ParticleManager.Instance.GetParticles(ParticleManager.ParticleType.LaserDissolve);
            if (dissolve != null)
            {
                dissolve.transform.position = transform.position;
                ParticleSystem.ShapeModule newShape = dissolve.shape;

                newShape.mesh = null;
                newShape.scale = Vector3.one;

                dissolve.Play();
            }
        }

        // Every solid collision, destructible or not, disables the collider and freezes the body,
        // so the beam stops at its first impact.
        GetComponent<Collider>().enabled = false;
        GetComponent<Rigidbody>().isKinematic = true;
    }
}
