/*
 * Asset holding default radius, knockback and destruction values for an explosion.
 */
using UnityEngine;

public class ExplosionSettings : ScriptableObject
{
    public float explosionRadius = 3f;
    public float explosionForce = 30f;
    public float destructionForce = 60f;
}
