/*
 * Base class for breakable scene objects. It converts a durability tier into a destruction
 * threshold, pays out points and sound on destruction, and reports mission targets. Subclasses
 * override ProcessHit and BeginDestruction and call the base BeginDestruction so the target marker
 * is cleared.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Destructible : MonoBehaviour
{
	public enum Durability { Standard, Weak, Strong, VeryWeak }

	public Durability durability; //It's pronounced Du-u-raaah-billity

	/// <summary>
	/// -1 marks the force as not yet resolved.
	/// </summary>
	private float destructionForce = -1f;
	public float DestructionForce
	{
		//If the Destructible was not assigned a custom force, use the durability setting
		get{
			if(destructionForce == -1f){
				// The tier value is cached on first read: Standard 25, Weak 10, Strong 35,
				// VeryWeak 4. Subclasses compare it with squared impact speed, so Standard breaks
				// above 5 units per second.
				switch(durability){
					case Durability.Standard: destructionForce = 25f; break;
					case Durability.Weak : destructionForce = 10f; break;
					case Durability.Strong : destructionForce = 35f; break;
					case Durability.VeryWeak : destructionForce = 4f; break;
				}
			}
			return destructionForce;
		}
	}
	/// <summary>
	/// Infinity by default, so no finite force exceeds it unless a value is set in the Inspector.
	/// </summary>
	public float ripForce = Mathf.Infinity;
	
	public int rewardPoints;
	bool missionTarget;

	bool dissolving;

	public AudioManager.SoundType destructionSound;

	GameObject missionMarker;

	public void CashOutOnHit(){
		// Points and sound only happen when a GameplayManager exists.
		if(GameplayManager.Instance){
			GameplayManager.Instance.ScorePoints(rewardPoints);
			if(destructionSound != AudioManager.SoundType.None){
				AudioManager.Instance.PlaySound(destructionSound, transform.position, 1f);
			}
		}
	}
	
	public virtual void ProcessHit(float power){
	}

	public virtual void BeginDestruction(){
		// missionMarker is only set by MarkAsTarget, and missionTarget guards it. Hiding the
		// marker after reporting makes a second call report nothing.
		if(GameplayManager.Instance != null && missionTarget && missionMarker.activeSelf){
			GameplayManager.Instance.TargetEliminated(missionMarker);
			missionMarker.SetActive(false);
		}
	}

	/// <summary>
	/// Swaps in the dissolve material, waits half a second, emits particles shaped like this mesh,
	/// pays out, and deactivates the object. The dissolving flag lets only the first run do this.
	/// </summary>
	public IEnumerator DissolveObject(Material newMat, ParticleManager.ParticleType dissolveType){

		if(!dissolving){
			GetComponentInChildren<Renderer>().sharedMaterial = newMat;
			dissolving = true;

			yield return new WaitForSeconds(0.5f);

			if(dissolveType == ParticleManager.ParticleType.AcidDissolve){
				AudioManager.Instance.PlaySound(AudioManager.SoundType.AcidDissolve, transform.position, 1f);
			}

			ParticleSystem ps = ParticleManager.Instance.GetParticles(dissolveType);
			// The particle system can come back null, in which case no particles play but the
			// object still pays out and disappears.
			if(ps != null){
				ps.transform.position = transform.position;
				var shapeModule = ps.shape;
				shapeModule.mesh = GetComponentInChildren<MeshFilter>().sharedMesh;
				shapeModule.scale = transform.localScale;

				ps.Play();
			}
			CashOutOnHit();

			gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Registers this object as a compass target and keeps the returned marker for
	/// BeginDestruction.
	/// </summary>
	public void MarkAsTarget(){
		if(GameplayManager.Instance != null){
			missionMarker = GameplayManager.Instance.SetCompassTarget(transform);
			missionTarget = true;
		}
	}
}
