/*
 * A trigger that deals its hazard damage to any PlayerController found on or above the entering
 * collider.
 */
using UnityEngine;

public class DamageTrigger : MonoBehaviour
{

	public MonsterData.HazardType hazardType;
	public float damageAmount;

	void OnTriggerEnter(Collider other){
		PlayerController player = other.GetComponentInParent<PlayerController>();
		if(player != null){
			player.ReceiveDamage(hazardType, damageAmount);

			// Only piercing hazards play a sound, at half volume.
			if(hazardType == MonsterData.HazardType.Piercing){
				AudioManager.Instance.PlaySound(AudioManager.SoundType.Piercing, transform.position, 0.5f);
			}
		}
	}

}
