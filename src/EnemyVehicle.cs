/*
 * An enemy vehicle that drives toward the nearest living player. It steers between traffic nodes,
 * reverses and turns when stuck or blocked, and parks within range to release its occupants.
 * Movement is split: ApproachTarget polls path and distance every tenth of a second, Update turns
 * toward the current traffic node, FixedUpdate applies drive force, and BackUp and MakeTurn handle
 * stalls. The queuedForDestruction and parked flags halt all of this. Destruction comes from a
 * hard collision or a strong hit, runs an explosion sequence, and parks the vehicle so occupants
 * still get out.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EnemyVehicle : Destructible
{
	float maxSpeed = 9f;

	/// <summary>
	/// Compared with squared distance, so the vehicle parks within about 7.07 units of its target.
	/// </summary>
	float parkDistance = 50f;
	public float speed = 30f;

	Rigidbody r;

	bool clearPath;

	bool turning;

	bool reversing;
	public int heighSpawnBias;

	public GameObject headlights;

	public Transform target;

	public GameObject[] occupants;
	public ExplosionSettings explosionSettings;

	public string debug;

	bool queuedForDestruction;
	bool parked;

	public bool alwaysPursue;

	protected Transform monsterTarget;

	/// <summary>
	/// The approach handle is null while no approach is running, which lets FindMonsterTarget avoid
	/// starting a second one.
	/// </summary>
	Coroutine approach;
	Coroutine backingUp;

	void Start(){
		r = GetComponent<Rigidbody>();

		Bounds b = GetComponent<MeshRenderer>().bounds;
		// Lowers the centre of mass by half of the mesh's half-height.
		r.centerOfMass -= Vector3.up * b.extents.y/2f;

		if(headlights != null)
			headlights.SetActive(!EnvironmentManager.Instance.IsDay());

		FindMonsterTarget();

		AudioSource carHorn = GetComponent<AudioSource>();
		// Starts the looping clip at a random offset, at least half a second before its end.
		carHorn.time = Random.Range(0f, carHorn.clip.length - 0.5f);
	}

	/// <summary>
	/// Picks the enabled, alive player whose torso is closest by squared distance. If none qualify,
	/// the previous monsterTarget is kept.
	/// </summary>
	public void FindMonsterTarget(){
		PlayerController[] players = GameplayManager.Instance.GetActivePlayers();

		float distPlayer = Mathf.Infinity;
		for(int i = 0; i < players.Length; i++){
			if(players[i].enabled && players[i].IsAlive){
				float dist = (transform.position-players[i].torso.position).sqrMagnitude;
				if(dist < distPlayer){
					distPlayer = dist;
					monsterTarget = players[i].torso.transform;
				}
			}
		}

		if(monsterTarget != null && approach == null)
			approach = StartCoroutine(ApproachTarget());
	}

	//Move towards the player
	IEnumerator ApproachTarget(){

		while(!queuedForDestruction){

			if(!turning && backingUp == null && !parked)
				CheckPath();

			yield return new WaitForSeconds(0.1f);

			float distance = (transform.position - monsterTarget.position).sqrMagnitude;
			// Non-pursuers call Park, which stops this coroutine, so the loop ends there. Pursuers
			// only toggle parked, which pauses Update and FixedUpdate until the player moves out
			// of range again.
			if(distance < parkDistance){
				//Return to stationary emplacements
				if(!alwaysPursue)
					Park();
				else
					parked = true;
			}else if(alwaysPursue){
				parked = false;
			}

			yield return null;
		}
	}

	void Park(){
		// When Park is called from inside ApproachTarget, this stops that same coroutine.
		StopCoroutine(approach);
		approach = null;
		parked = true;

		GetComponent<AudioSource>().Stop();

		r.velocity = Vector3.zero;

		for(int i = 0; i < occupants.Length; i++){
			GameObject newHuman = Instantiate(occupants[i]);
			// Occupants line up along the vehicle's right side. Occupant i spawns i/3 units right
			// of the vehicle, so the third one is 2/3 of a unit away.
			newHuman.transform.position = transform.position - transform.right/3f * (-i);
		}

		// With no occupants to release, the StationaryPost component is removed.
		if(occupants.Length == 0){
			StationaryPost post = GetComponent<StationaryPost>();
			if(post != null)
				Destroy(post);
		}
	}

	IEnumerator MakeTurn(){
		turning = true;

		// Looks for road colliders in a 2-unit box. Only the first RoadSection found sets a
		// heading.
		Collider[] roadCheck = Physics.OverlapBox(transform.position, Vector3.one);

		for(int i = 0; i < roadCheck.Length; i++){
			RoadSection currentRoad = roadCheck[i].GetComponent<RoadSection>();
			if(currentRoad != null){
				TrafficNode tn = currentRoad.GetRandomNode();
				Vector3 targetDir = tn.transform.position - transform.position;

				float turnTime = 0f;

				Quaternion startRot = transform.rotation;
				// LookAt is used only to work out the target rotation, and the start rotation is
				// restored at once so the Slerp can run over 0.2 seconds.
				transform.LookAt(transform.position + targetDir, Vector3.up);
				Quaternion targetRot = transform.rotation;
				transform.rotation = startRot;

				while(turnTime < 1f){
					turnTime += Time.deltaTime/0.2f;
					transform.rotation = Quaternion.Slerp(startRot, targetRot, turnTime);
					yield return null;
				}
				break;
			}
		}

		yield return null;

		// Re-checks the path after turning. CheckPath clears turning and may start another turn if
		// the path is still blocked.
		CheckPath();
	}

	IEnumerator BackUp(){
		// Pushes forward first. If after 0.1 seconds the vehicle is still almost still, it
		// reverses for a second, turns, then drives forward again.
		r.AddForce(transform.forward, ForceMode.Impulse);

		yield return new WaitForSeconds(0.1f);
		
		if(r.velocity.sqrMagnitude < 0.01f){
			reversing = true;

			yield return new WaitForSeconds(1f);

			yield return StartCoroutine(MakeTurn());
				r.AddForce(transform.forward*20f);
			yield return null;
		}

		// Clearing backingUp lets FixedUpdate start another BackUp on the next stall.
		reversing = false;

		backingUp = null;
	}

	void CheckPath(){
		turning = false;

		RaycastHit rh;
		// Anything within 2 units ahead, cast from half a unit up, triggers a turn. The hit
		// collider's name is stored in debug.
		if(Physics.Raycast(transform.position + Vector3.up/2f, transform.forward, out rh, 2f)){
			debug = rh.collider.name;

			clearPath = false;
			StartCoroutine(MakeTurn());
		}else{
			Vector3 targetDir = monsterTarget.position - transform.position;
			targetDir.y = 0f;
			targetDir.Normalize();

			// Casts down from a point 2 units up and 4 units toward the player. clearPath becomes
			// true only if that point lands on the Ground or Terrain layer.
			if(Physics.Raycast(transform.position + Vector3.up*2f + targetDir*4f, Vector3.down, out rh)){
				string intendedLayerName = LayerMask.LayerToName(rh.collider.gameObject.layer);
				if(intendedLayerName == "Ground" || intendedLayerName == "Terrain")
					clearPath = true;
			}
		}
	}

	void Update(){
		if(queuedForDestruction || parked || monsterTarget == null)
			return;

		if(target){
			Quaternion startRot = transform.rotation;
			transform.LookAt(target, Vector3.up);
			Quaternion endRot = transform.rotation;

			// Eases toward the traffic-node target at a rate of deltaTime × 4.5 each frame.
			transform.rotation = Quaternion.Lerp(startRot, endRot, Time.deltaTime * (maxSpeed/2f));
		}
	}

	void FixedUpdate(){
		if(queuedForDestruction || parked || monsterTarget == null)
			return;

		// Drive force only applies while the vehicle is within 45 degrees of upright.
		if(Vector3.Angle(transform.up, Vector3.up) < 45f){
			float sqrSpeed = r.velocity.sqrMagnitude;
			// The cap of 9 on the squared speed means about 3 units per second.
			if(sqrSpeed > maxSpeed){
				// While over the cap, speed is cut by 5% each physics step.
				r.velocity *= 0.95f;
			}

			// An almost-zero speed counts as a stall and starts BackUp, but only one at a time.
			if(sqrSpeed < 0.01f && backingUp == null){
				backingUp = StartCoroutine(BackUp());
			}
			
			Vector3 targetForce = transform.forward;

			if(reversing)
				targetForce *= -1;

			targetForce.y = 0f;
			
			// Drive force is kept horizontal, and a downward push of 1 is added.
			r.AddForceAtPosition(targetForce*speed + Vector3.down, transform.position);
		}
	}

	void OnCollisionEnter(Collision collision){
		// Compares squared impact speed with the threshold. Crash volume is the squared speed
		// divided by 50, so a squared speed of 25 plays at 0.5.
		if(collision.relativeVelocity.sqrMagnitude > DestructionForce)
			BeginDestruction();

		if(collision.relativeVelocity.sqrMagnitude > 10f){
			AudioManager.Instance.PlaySound(AudioManager.SoundType.CarCrash, transform.position, collision.relativeVelocity.sqrMagnitude/50f);
		}
	}

	/// <summary>
	/// Plays particles, then after 3 seconds darkens the vehicle and all child renderers, turns off
	/// headlights and turret automation, destroys any Human child, and explodes.
	/// </summary>
	IEnumerator DestructionSequence(){
		ParticleManager.Instance.PlayParticles(ParticleManager.ParticleType.CarDestruction, transform);

		yield return new WaitForSeconds(3f);

		MeshRenderer vehicleRenderer = GetComponent<MeshRenderer>();
		// Accessing .material gives this renderer its own material instance, and the child
		// renderers then share that darkened instance.
		vehicleRenderer.material.SetColor("_Color", new Color(0.2f, 0.2f, 0.2f));
		vehicleRenderer.material.SetFloat("_EmissionAmount", 0f);

		MeshRenderer[] childRenderers = GetComponentsInChildren<MeshRenderer>();
		for(int i = 0; i < childRenderers.Length; i++){
			if(childRenderers[i] != vehicleRenderer)
				childRenderers[i].sharedMaterial = vehicleRenderer.material;
		}

		if(headlights != null)
			headlights.SetActive(false);

		Turret turret = GetComponentInChildren<Turret>();
		if(turret){
			turret.automatic = false;
		}

		Human human = GetComponentInChildren<Human>();
		if(human){
			human.BeginDestruction();
		}

		EnvironmentManager.Instance.MakeExplosion(explosionSettings.explosionRadius, explosionSettings.explosionForce, explosionSettings.destructionForce, transform.position);
	}

	public override void BeginDestruction(){
		// Runs the base marker handling first. The queuedForDestruction guard means payout, stat
		// and sequence run only once.
		base.BeginDestruction();
		if(!queuedForDestruction){
			queuedForDestruction = true;
			CashOutOnHit();
			StatsManager.Instance.UpdateStat(StatsManager.Stat.EnemyVehiclesDestroyed, 1);

			ParticleSystem destructionParticle = GetComponentInChildren<ParticleSystem>();
			if(destructionParticle)
				destructionParticle.Stop();

			StartCoroutine(DestructionSequence());
			if(!parked)
				Park(); //If enemy was destroyed while moving, stop and release the occupants
		}
	}

	void OnTriggerEnter(Collider other){
		if(other.GetComponent<TrafficNode>()){
			TrafficNode tn = other.GetComponent<TrafficNode>();

			//Pick a new target based on where the player is
			if(target == null || target == tn.transform){

				Vector3 targetDir = monsterTarget.position - transform.position;
				targetDir.y = 0f;
				targetDir.Normalize();

				TrafficNode chosenTarget = tn.GetBestTarget(targetDir, gameObject);
				if(chosenTarget != null)
					target = chosenTarget.transform;

				// With several players, the nearest one is checked again at every node.
				if(GameplayManager.Instance.GetActivePlayers().Length > 1){
					FindMonsterTarget();
				}
			}
		}
	}
	
	public override void ProcessHit(float power){
		if(power > DestructionForce){
			BeginDestruction();
		}
	}

	/// <summary>
	/// Clears the handle so a later FindMonsterTarget can start a fresh approach.
	/// </summary>
	void OnDisable(){
		approach = null;
	}
}
