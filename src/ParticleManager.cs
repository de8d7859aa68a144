/*
 * Pools particle systems by ParticleType. particles holds one list per enum value, built in Awake.
 * particleContainers gives each type its prefab, pool size and full-pool rule, and both are
 * indexed by the enum value. GetParticles reuses a stopped system, creates one while the pool is
 * below poolSize, or steals the oldest. PlayParticles plays the result at a world position or
 * attached to a parent, and does nothing when it gets null.
 */
using System.Collections.Generic;
using UnityEngine;

public class ParticleManager : MonoBehaviour {

    public enum ParticleType {
        /// <summary>
        /// Null takes index 0 so enum values line up with the indices. particleContainers needs an
        /// entry for every value, Null included.
        /// </summary>
        Null,
        BuildingDust,
        TreeExplosion,
		ElectricSparks,
		CarDestruction,
		SquishedHuman,
		BlockExplosion,
		FenceExplosion,
		BasicExplosion,
		MonsterBlood,
		WaterSplash,
		BuildingDissolve,
		Shockwave,
		AcidDissolve,
		AcidTrail,
		PlasmaDissolve,
		FireDissolve,
		MuzzleFlash,
		BrickWallMidExplosion,
		ShrubWallLowExplosion,
		PicketFenceExplosion,
		ChainlinkFenceExplosion,
		ShellExplosion,
		MonsterBloodWound,
		HayExplosion,
		ConcreteWallTallExplosion,
		ShrubExplosion,
		ExplosiveDropping,
		EyeLaser,
		LaserDissolve,
		HumanExplode
	}

	public static ParticleManager Instance;

	public ParticleTypeRef[] particleContainers;

	List<List<ParticleSystem>> particles = new List<List<ParticleSystem>> ();

	void Awake () {
		Instance = this;
		// One list per enum value, so any type can be looked up by its integer value.
		for (int i = 0; i < System.Enum.GetValues (typeof(ParticleType)).Length; i++) {
			particles.Add (new List<ParticleSystem> ());
		}
	}

	public ParticleSystem GetParticles (ParticleType particleType) {
		ParticleTypeRef particleContainer = particleContainers [(int)(particleType)];
        List<ParticleSystem> particleList = particles[(int)(particleType)];
		for (int i = 0; i < particleList.Count; i++) {
			// A system whose object was destroyed compares equal to null and is dropped from the
			// pool.
			if (particleList [i] == null) {
				particleList.RemoveAt (i);
			}
            else if (!particleList[i].isPlaying) {
				ParticleSystem particleSystem = particleList [i];
				particleList.Remove (particleSystem);
				particleList.Add (particleSystem);
                return particleSystem;
            }
        }
        // Below the pool size a new instance is created; it starts unparented.
        if (particleList.Count  < particleContainer.poolSize) {
            GameObject newParticle = Instantiate(particleContainer.particleObject);
            ParticleSystem newParticleSystem = newParticle.GetComponent<ParticleSystem>();
            particleList.Add (newParticleSystem);
            newParticleSystem.transform.parent = null;
            return newParticleSystem;
        }
        // When the pool is full, AlwaysSteal stops and returns the oldest system, if the pool has
        // one; otherwise null is returned and callers must check for it.
        if(particleContainer.limitOverride == ParticleTypeRef.LimitOverride.AlwaysSteal && particleList.Count > 0) {
            ParticleSystem particleSystem = particleList [0];
            particleList.Remove(particleSystem);
            particleList.Add(particleSystem);
            particleSystem.Stop();
            return particleSystem;
        }
        return null;
	}

    public ParticleSystem PlayParticles (ParticleType particleType, Vector3 position) {
		ParticleSystem particleSystem = GetParticles (particleType);
        if(particleSystem != null) {
            // Detached so it plays at the given world point and stays there, whatever it was
            // attached to before.
            particleSystem.transform.parent = null;
            particleSystem.transform.position = position;
            particleSystem.Play(true);
        }
        return particleSystem;
	}

	public ParticleSystem PlayParticles(ParticleType particleType, Transform parent) {
		ParticleSystem particleSystem = GetParticles (particleType);
		if(particleSystem != null) {
			// Zeroed local position and rotation make it play at the parent's origin, facing the
			// parent's way, and move with it.
			particleSystem.transform.parent = parent;
			particleSystem.transform.localPosition = Vector3.zero;
			particleSystem.transform.localRotation = Quaternion.identity;
			particleSystem.Play(true);
		}
		return particleSystem;
    }
}
