/*
 * Asset holding one particle type's prefab, pool size and full-pool rule.
 */
using UnityEngine;

public class ParticleTypeRef : ScriptableObject {

	public enum LimitOverride
	{
		None,
		AlwaysSteal
	}

	public LimitOverride limitOverride;
	public int poolSize;
	public GameObject particleObject;	

}
