/*
 * A destructible that explodes when a collision or hit exceeds its DestructionForce. It plays
 * particles, pays out, hides itself and triggers an environment explosion.
 */
using UnityEngine;

public class Explodable : Destructible
{

	public ExplosionSettings explosionSettings;

	void Start(){
		// By day, all direct children are hidden.
		if(EnvironmentManager.Instance.IsDay()){
			foreach(Transform child in transform){
				child.gameObject.SetActive(false);
			}
		}
	}

	void OnCollisionEnter(Collision collision){
		// Squared relative speed is compared with the threshold, so Standard durability (25)
		// explodes above 5 units per second.
		if(collision.relativeVelocity.sqrMagnitude > DestructionForce)
			BeginDestruction();
	}

	public override void BeginDestruction(){
		base.BeginDestruction();

		ParticleSystem ps = ParticleManager.Instance.GetParticles(ParticleManager.ParticleType.BlockExplosion);
		// Particles are placed one object height above its pivot; a full pool gives none.
		if(ps != null){
			ps.transform.position = transform.position + Vector3.up*transform.localScale.y;
			ps.Play();
		}

		CashOutOnHit();

		// The object is hidden before the explosion, but MakeExplosion builds its own object, so
		// the blast still happens at this position.
		gameObject.SetActive(false);

		EnvironmentManager.Instance.MakeExplosion(explosionSettings.explosionRadius, explosionSettings.explosionForce, explosionSettings.destructionForce, transform.position);
	}

	public override void ProcessHit(float power){
		
		if(power > DestructionForce){
			BeginDestruction();
		}
	}
}
