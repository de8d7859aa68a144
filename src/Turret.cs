/*
 * Each frame, while automatic and a GameplayManager exists, finds the nearest living player torso
 * within range. It then turns toward that torso and fires whenever its cooldown runs out. Fire
 * spawns the projectile at the muzzle, hands a Lance the muzzle as its source and launches it
 * along the muzzle's facing.
 */
using UnityEngine;

/// <summary>
/// A vehicle's gun: while automatic it turns to the nearest titan in range and fires a
/// projectile (a Lance chained back to the muzzle) every few seconds.
/// </summary>
public class Turret : MonoBehaviour
{
    public bool automatic = true;
    public GameObject projectilePrefab;
    public Transform muzzle;
    public float range = 30f;
    public float fireInterval = 3f;
    public float projectileSpeed = 20f;

    private float cooldown;

    void Update()
    {
        if (!automatic || GameplayManager.Instance == null)
        {
            return;
        }
        Transform target = null;
        // Squared distances avoid square roots; starting at range squared, for example 30 giving
        // 900, accepts only players closer than range.
        float nearest = range * range;
        foreach (PlayerController pc in GameplayManager.Instance.GetActivePlayers())
        {
            float distance = (pc.torso.position - transform.position).sqrMagnitude;
            if (pc.IsAlive && distance < nearest)
            {
                nearest = distance;
                target = pc.torso.transform;
            }
        }
        if (target == null)
        {
            return;
        }
        // Slerp eases the turret toward the target rather than snapping to it.
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(target.position - transform.position), Time.deltaTime * 2f);

        // The cooldown only runs while a target is in range, and it starts at zero, so the first
        // target seen is fired on at once.
        cooldown -= Time.deltaTime;
        if (cooldown <= 0f)
        {
            cooldown = fireInterval;
            Fire();
        }
    }

    void Fire()
    {
        GameObject shot = Instantiate(projectilePrefab, muzzle.position, muzzle.rotation);
        Lance lance = shot.GetComponent<Lance>();
        if (lance != null)
        {
            lance.source = muzzle;
        }
        // The projectile prefab must carry a Rigidbody.
        shot.GetComponent<Rigidbody>().velocity = muzzle.forward * projectileSpeed;
        ParticleManager.Instance.PlayParticles(ParticleManager.ParticleType.MuzzleFlash, muzzle.position);
    }
}
