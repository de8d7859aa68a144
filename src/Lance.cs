/*
 * Handles a thrown lance's first hit. On striking a player it deals piercing damage, plays a sound
 * and blood, and pins itself to the hit body with a breakable fixed joint. It then builds a
 * jointed chain back to its source and welds the far end to an enemy vehicle above the source, or
 * freezes it if there is none. Hitting anything else destroys the lance after three seconds.
 */
using UnityEngine;

public class Lance : MonoBehaviour
{
    private bool stuck = false;
    public GameObject chainSegment;
    public Transform source;

    private void OnCollisionEnter(Collision collision)
    {
        // Once stuck, later contacts are ignored, so the player is never damaged twice and no
        // second chain is built.
        if (stuck)
        {
            return;
        }

        PlayerController player = collision.collider.GetComponentInParent<PlayerController>();
        if (player)
        {
            AudioManager.Instance.PlaySound(AudioManager.SoundType.Piercing, transform.position);

            player.ReceiveDamage(MonsterData.HazardType.Piercing, 2f);
            ParticleSystem blood = ParticleManager.Instance.GetParticles(ParticleManager.ParticleType.MonsterBlood);
            if (blood != null)
            {
                blood.transform.position = collision.contacts[0].point;
                blood.transform.up = collision.contacts[0].normal;
                blood.Play();
            }

            // The lance snaps to the first contact point and aligns with its normal before the
            // joint is added, so it stays fixed where it struck.
            transform.position = collision.contacts[0].point;
            transform.up = collision.contacts[0].normal;

            FixedJoint lanceJoint = gameObject.AddComponent<FixedJoint>();
            lanceJoint.breakForce = 1000f;
            lanceJoint.connectedBody = collision.collider.GetComponentInParent<Rigidbody>();
            stuck = true;

            Rigidbody chainPiece = gameObject.GetComponent<Rigidbody>();

            Vector3 lastPoint = transform.position;
            Vector3 chainUp = (source.position - transform.position).normalized;
            float chainLength = Vector3.Distance(transform.position, source.position);
            // Segments are at most 0.5 units long: a 1.2 unit gap gives CeilToInt(2.4) = 3
            // segments, each 0.4 units high.
            int segmentsNeeded = Mathf.CeilToInt(chainLength / 0.5f);
            float segmentHeight = chainLength / segmentsNeeded;

            for (int i = 0; i < segmentsNeeded; i++)
            {
                // Positions step by segmentHeight, so the segments meet end to end and the last one
                // sits on the source.
                Vector3 segmentPos = transform.position + (chainUp * ((i + 1) * segmentHeight));
                GameObject newSegment = Instantiate(chainSegment);
                Vector3 segmentUp = segmentPos - lastPoint;
                newSegment.transform.localScale = new Vector3(.02f, segmentHeight, .02f);
                newSegment.transform.up = segmentUp;
                newSegment.transform.position = segmentPos;
                // Each segment joins to the previous body, starting with the lance's own
                // Rigidbody, so the links run in order from lance to source.
                newSegment.GetComponent<CharacterJoint>().connectedBody = chainPiece;
                chainPiece = newSegment.GetComponent<Rigidbody>();
                lastPoint = newSegment.transform.position;
            }

            Destroy(GetComponent<TrailRenderer>());

            // After the loop, chainPiece holds the segment at the source end.
            Transform chainSection = chainPiece.transform;
            EnemyVehicle vehicle = source.GetComponentInParent<EnemyVehicle>();
            if (vehicle)
            {
                chainSection.transform.position = source.position;
                FixedJoint fixedJoint = vehicle.gameObject.AddComponent<FixedJoint>();
                fixedJoint.connectedBody = chainSection.GetComponent<Rigidbody>();
            }
            else
            {
                chainSection.GetComponent<Rigidbody>().isKinematic = true;
            }
        }
        else
        {
            Destroy(gameObject, 3f);
        }
    }
}
