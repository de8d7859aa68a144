using UnityEngine;

/// <summary>
/// A civilian car: drives from traffic node to traffic node, turning at random, and is wrecked
/// by a hard enough hit.
/// </summary>
public class Car : Destructible
{
    public Transform target;
    public float speed = 3f;

    private Rigidbody r;
    private bool wrecked;

    void Start()
    {
        r = GetComponent<Rigidbody>();
    }

    void FixedUpdate()
    {
        if (wrecked)
        {
            return;
        }
        // With no target yet it drives straight on until it reaches a node.
        if (target != null)
        {
            Vector3 toTarget = target.position - transform.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.LookRotation(toTarget), Time.fixedDeltaTime * 5f);
            }
        }
        Vector3 velocity = transform.forward * speed;
        velocity.y = r.velocity.y;
        r.velocity = velocity;
    }

    void OnTriggerEnter(Collider other)
    {
        TrafficNode node = other.GetComponent<TrafficNode>();
        if (node != null && !wrecked && (target == null || target == node.transform))
        {
            // A random lean left or right picks which way to turn at a junction.
            Vector3 direction = transform.forward + transform.right * Random.Range(-1f, 1f);
            TrafficNode next = node.GetBestTarget(direction, gameObject);
            target = next != null ? next.transform : null;
        }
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
        if (wrecked)
        {
            return;
        }
        wrecked = true;
        target = null;
        ParticleManager.Instance.PlayParticles(ParticleManager.ParticleType.CarDestruction, transform);
        CashOutOnHit();
    }
}
