/*
 * Sets up one grid road tile by casting rays down onto the four neighbouring tiles.
 * EditorContextualizeRoad uses the hits to choose the tile's mesh and rotation, place lamps,
 * switch decoration children and rebuild one TrafficNode per connected side. ConnectTrafficNodes
 * then links each of those nodes to nodes on the tile ahead, so it needs the nodes to exist on
 * this tile and its neighbours first. At run time the tile can spawn and steer vehicles, add
 * bridge pieces, and send vehicles that enter a tunnel to another tunnel tile, which is cached in
 * a field once found.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


[ExecuteInEditMode]
public class RoadSection : MonoBehaviour {
	/// <summary>
	/// Setting any of these four flags makes EditorContextualizeRoad leave the tile as it is. A
	/// neighbour marked overpass is not counted as a connection. Tunnel tiles may have unlinked
	/// nodes and are the destinations DeferToTunnel looks for.
	/// </summary>
	public bool tunnel = false;
	public bool bridge = false;
	public bool overpass = false;
	public bool feedOverpass = false;

	/// <summary>
	/// The name of the chosen mesh asset also decides which child of "Persistent" stays active.
	/// </summary>
	public Mesh straightRoad,  crossRoad, threeWayRoad, cornerHard, cornerSmooth; 
	public GameObject lampPrefab, carPrefab;
	public GameObject[] rareVehicles;
	public LayerMask groundMask;
	/// <summary>
	/// Set on the first successful search in DeferToTunnel and reused after that, even if more
	/// tunnels are added later.
	/// </summary>
	private RoadSection tunnelConnection;

	public void EditorGenerate () {
		EditorContextualizeRoad ();
	}

	public void EditorContextualizeRoad () {
		// Special tiles keep their hand-set mesh and children, because this return happens before
		// the cleanup and node rebuild.
		if (overpass || bridge || tunnel || feedOverpass) { return; }
		Bounds bounds = GetComponent<Renderer>().bounds;
		Vector3[] directions = {
			Vector3.forward, Vector3.back, Vector3.left, Vector3.right
		};
		RaycastHit[] hits = new RaycastHit[4];
		bool[] ignoreDirection = new bool[4];
		for (int i = 0; i < directions.Length; i++) {
			// Indices 0 and 1 are forward and back, so they step by the z extent. Indices 2 and 3
			// step by x. With a 5×5 tile, each probe starts 5 units away and 1 unit up, over the
			// middle of the next tile of the same size.
			float length = i < 2 ? bounds.size.z : bounds.size.x;
			// With a start 1 unit above the tile and a max distance of 1, only surfaces between
			// the tile's pivot height and 1 unit above it count.
			if (Physics.Raycast(
				transform.position + Vector3.up * 1f + directions[i] * length,
				Vector3.down * 1.25f, out hits [i], 1f ,groundMask)) {
					if (!feedOverpass){
						if (hits[i].collider.tag == "Road") {
							// This neighbour's road is not treated as joining this tile.
							if (hits[i].collider.GetComponent<RoadSection>().overpass) {
								ignoreDirection[i] = true;
							}
						}
					}
			}
		}
		// Index mapping used below: 0 forward (up), 1 back (down), 2 left, 3 right.
		bool upHit = (hits [0].collider != null && hits [0].collider.tag == "Road" && !ignoreDirection[0]);
		bool downHit = (hits [1].collider != null && hits [1].collider.tag == "Road" && !ignoreDirection[1]);
		bool leftHit = (hits [2].collider != null && hits [2].collider.tag == "Road" && !ignoreDirection[2]);
		bool rightHit = (hits [3].collider != null && hits [3].collider.tag == "Road"  && !ignoreDirection[3]);
		//GROUND STUFF --- RAOD SECTIONS
		bool upGroundHit = (hits [0].collider != null && hits [0].collider.tag == "Ground");
		// These ground flags are used only to choose between smooth and hard corners.
		bool downGroundHit = (hits [1].collider != null && hits [1].collider.tag == "Ground");
		bool leftGroundHit = (hits [2].collider != null && hits [2].collider.tag == "Ground");
		bool rightGroundHit = (hits [3].collider != null && hits [3].collider.tag == "Ground");

		// The order of the cases matters. For example, up, left and right with no down skips the
		// cross and the first three-way case and matches the forward-facing three-way. Corners are
		// reached only when exactly two neighbouring sides are roads.
		if (upHit || downHit) {
			if (leftHit && rightHit && upHit && downHit) {
				// Cross Road
				GetComponent<MeshFilter> ().sharedMesh = crossRoad;
				GetComponent<MeshCollider> ().sharedMesh = crossRoad;
				transform.eulerAngles = new Vector3 (0f, 0f, 0f);
			} else if (leftHit && rightHit && !upHit) {
				//Three Way Road facing back
				GetComponent<MeshFilter> ().sharedMesh = threeWayRoad;
				GetComponent<MeshCollider> ().sharedMesh = threeWayRoad;
				transform.eulerAngles = new Vector3 (0f, 180f, 0f);
			} else if (leftHit && rightHit && !downHit) {
				//Three way Road Facing Forward
				GetComponent<MeshFilter> ().sharedMesh = threeWayRoad;
				GetComponent<MeshCollider> ().sharedMesh = threeWayRoad;
				transform.eulerAngles = new Vector3 (0f, 0f, 0f);
			} else if (rightHit && upHit && downHit && !leftHit) {
				//Three way Road Facing East
				GetComponent<MeshFilter> ().sharedMesh = threeWayRoad;
				GetComponent<MeshCollider> ().sharedMesh = threeWayRoad;
				transform.eulerAngles = new Vector3 (0f, 90f, 0f);
			} else if (leftHit && upHit && downHit && !rightHit) {
				//Three way Road facing West
				GetComponent<MeshFilter> ().sharedMesh = threeWayRoad;
				GetComponent<MeshCollider> ().sharedMesh = threeWayRoad;
				transform.eulerAngles = new Vector3 (0f, -90f, 0f);
			} else if (upHit && rightHit) {
				//Corner facing West
				Mesh corner = null;
				// The smooth corner is used only when both of the two open sides hit Ground.
				// Anything else, including no hit at all, gives the hard corner.
				if (!leftGroundHit || !downGroundHit) {
					corner = cornerHard;
				} else {
					corner = cornerSmooth;
				}
				GetComponent<MeshFilter> ().sharedMesh = corner;
				GetComponent<MeshCollider> ().sharedMesh = corner;
				transform.eulerAngles = new Vector3 (0f, 90f, 0f);
			} else if (upHit && leftHit) {
				//CornerFacing North
				Mesh corner = null;
				if (!rightGroundHit || !downGroundHit) {
					corner = cornerHard;
				} else {
					corner = cornerSmooth;
				}
				GetComponent<MeshFilter> ().sharedMesh = corner;
				GetComponent<MeshCollider> ().sharedMesh = corner;
				transform.eulerAngles = new Vector3 (0f, 0f, 0f);
			} else if (downHit && rightHit) {
				//Corner Facing Souh
				Mesh corner = null;
				if (!leftGroundHit || !upGroundHit) {
					corner = cornerHard;
				} else {
					corner = cornerSmooth;
				}
				GetComponent<MeshFilter> ().sharedMesh = corner;
				GetComponent<MeshCollider> ().sharedMesh = corner;
				transform.eulerAngles = new Vector3 (0f, 180f, 0f);
			} else if (downHit && leftHit) {
				//Corner Facing east
				Mesh corner = null;
				if (!rightGroundHit || !upGroundHit) {
					corner = cornerHard;
				} else {
					corner = cornerSmooth;
				}
				GetComponent<MeshFilter> ().sharedMesh = corner;
				GetComponent<MeshCollider> ().sharedMesh = corner;
				transform.eulerAngles = new Vector3 (0f, -90f, 0f);
			} else {
				//Straight Road
				GetComponent<MeshFilter> ().sharedMesh = straightRoad;
				// Only up and/or down are roads here, so the straight mesh is turned 90°. A tile
				// with no forward or back road falls to the else below at 0°, even with no
				// neighbours at all.
				GetComponent<MeshCollider> ().sharedMesh = straightRoad;
				transform.eulerAngles = new Vector3 (0f, 90f, 0f);
			}
		} else {
			GetComponent<MeshFilter> ().sharedMesh = straightRoad;
			GetComponent<MeshCollider> ().sharedMesh = straightRoad;
			transform.eulerAngles = new Vector3 (0f, 0f, 0f);

		}

		// Lamps and traffic nodes from an earlier run are cleared first, as the editor also sends
		// this to neighbours after a placement.
		GetComponent<LevelObject> ().CleanupChildren ();

		// A lamp goes on each side whose probe hit something that is neither Road nor Ground. It
		// stands 1.5 units toward that side and faces the tile centre. A side with no hit gets no
		// lamp.
		if (lampPrefab) {
			GameObject[] lamps = new GameObject[4];
			if (hits [3].collider != null && hits [3].collider.tag != "Ground" && hits [3].collider.tag != "Road") {
				lamps [0] = GameObject.Instantiate (lampPrefab);
				lamps [0].transform.position = transform.position + Vector3.right * 1.5f;
				lamps [0].transform.forward = Vector3.left;
				lamps [0].transform.parent = transform;
			}
			if (hits [2].collider != null && hits [2].collider.tag != "Ground" && hits [2].collider.tag != "Road") {
				lamps [1] = GameObject.Instantiate (lampPrefab);
				lamps [1].transform.position = transform.position + Vector3.left * 1.5f;
				lamps [1].transform.forward = Vector3.right;
				lamps [1].transform.parent = transform;
			}

			if (hits [0].collider != null && hits [0].collider.tag != "Ground" && hits [0].collider.tag != "Road") {
				lamps [2] = GameObject.Instantiate (lampPrefab);
				lamps [2].transform.position = transform.position + Vector3.forward * 1.5f;
				lamps [2].transform.forward = Vector3.back;
				lamps [2].transform.parent = transform;
			}
			if (hits [1].collider != null && hits [1].collider.tag != "Ground" && hits [1].collider.tag != "Road") {
				lamps [3] = GameObject.Instantiate (lampPrefab);
				lamps [3].transform.position = transform.position + Vector3.back * 1.5f;
				lamps [3].transform.forward = Vector3.forward;
				lamps [3].transform.parent = transform;
			}
		}

		// Setup Persistent Things

		Transform holder = transform.Find ("Persistent");
		// Needs a child named "Persistent". Only its children whose names equal the current mesh
		// asset name stay active.
		string roadName = GetComponent<MeshFilter> ().sharedMesh.name;

		foreach (Transform child in holder) {
			if (child.name == roadName) {
				child.gameObject.SetActive (true);
			} else {
				child.gameObject.SetActive (false);
			}
		}

		// Setup Traffic Nodes And Directions

		if (upHit) {
			// Every node sits 2.5 units toward its side, 0.75 units to the right of its flow
			// direction and 0.3 up. For example, the Down node flows back and is offset left,
			// which is the right-hand side when facing back.
			GameObject obj = new GameObject ("TrafficNodeUp");
			TrafficNode t = obj.AddComponent<TrafficNode> ();
			t.flowDirection = Vector3.forward;
			obj.transform.forward = Vector3.forward;
			obj.transform.position = transform.position + Vector3.forward * 2.5f + Vector3.right * 0.75f + Vector3.up * 0.3f;
			// A trigger box on the Traffic layer, so vehicles can detect the node without
			// colliding with it.
			BoxCollider b = obj.AddComponent<BoxCollider> ();
			b.isTrigger = true;
			obj.layer = LayerMask.NameToLayer ("Traffic");
			obj.transform.parent = transform;
		}
		if (downHit) {
			GameObject obj = new GameObject ("TrafficNodeDown");
			TrafficNode t = obj.AddComponent<TrafficNode> ();
			t.flowDirection = Vector3.back;
			obj.transform.forward = Vector3.back;
			obj.transform.position = transform.position + Vector3.back* 2.5f + Vector3.left * 0.75f + Vector3.up * 0.3f;
			BoxCollider b = obj.AddComponent<BoxCollider> ();
			b.isTrigger = true;
			obj.layer = LayerMask.NameToLayer ("Traffic");
			obj.transform.parent = transform;
		}
		if (rightHit) {
			GameObject obj = new GameObject ("TrafficNodeRight");
			TrafficNode t = obj.AddComponent<TrafficNode> ();
			t.flowDirection = Vector3.right;
			obj.transform.forward = Vector3.right;
			obj.transform.position = transform.position + Vector3.right * 2.5f + Vector3.back * 0.75f + Vector3.up * 0.3f;
			BoxCollider b = obj.AddComponent<BoxCollider> ();
			b.isTrigger = true;
			obj.layer = LayerMask.NameToLayer ("Traffic");
			obj.transform.parent = transform;
		}
		if (leftHit) {
			GameObject obj = new GameObject ("TrafficNodeLeft");
			TrafficNode t = obj.AddComponent<TrafficNode> ();
			t.flowDirection = Vector3.left;
			obj.transform.forward = Vector3.left;
			obj.transform.position = transform.position + Vector3.left * 2.5f + Vector3.forward * 0.75f + Vector3.up * 0.3f;
			BoxCollider b = obj.AddComponent<BoxCollider> ();
			b.isTrigger = true;
			obj.layer = LayerMask.NameToLayer ("Traffic");
			obj.transform.parent = transform;
		}
	}

	/// <summary>
	/// Lets each child node adjust its own flow direction. This method does not touch the links
	/// between nodes.
	/// </summary>
	public void ContextualizeTrafficNodes () {
		foreach (TrafficNode tn in GetComponentsInChildren<TrafficNode>()) {
			tn.ContextualizeFlowDirection ();
		}
	}

	/// <summary>
	/// Nodes are checked in order, and the method stops at the first node that fails. Later nodes
	/// then keep whatever links they had before.
	/// </summary>
	public bool ConnectTrafficNodes () { // returns false if it is unable to connect to another node
		TrafficNode[] tNodes = GetComponentsInChildren<TrafficNode>();
		foreach (TrafficNode n in tNodes) {
			n.transform.localScale = Vector3.one / 2;
			RaycastHit hit;
			LayerMask mask = 1 << LayerMask.NameToLayer("Ground");
			// Tiles whose object name contains "Ramp" probe from 1.6 units up instead of 1, so the
			// raised far end is still within the 2-unit ray.
			float yAdd = transform.name.Contains("Ramp") ? 1.6f : 1f;
			// Probes 4 units along the flow direction, on the Ground layer only, so a neighbouring
			// road is found only if its collider is on that layer.
			if (Physics.Raycast (transform.position + Vector3.up * yAdd + n.flowDirection * 4f, Vector3.down, out hit, 2f, mask)) {
				if (hit.collider.GetComponent<RoadSection> ()) {
					TrafficNode[] roadNodes = hit.collider.GetComponentsInChildren<TrafficNode> ();
					List<TrafficNode> connectedNodes = new List<TrafficNode> ();
					for (int i = 0; i < roadNodes.Length; i++) {
						// Angles of 90° pass, for example forward to left, while 180° is rejected.
						// This lets a node feed straight on or turn, but not into oncoming lanes.
						if (Vector3.Angle (n.flowDirection, roadNodes [i].flowDirection) < 120) { // Checking if the flow of the current ground is not in the opposite direction
							connectedNodes.Add (roadNodes [i]);
						}
					}
					// Replaces any earlier links. If the probe misses, the links from a previous
					// run are left in place.
					n.connectedNodes = connectedNodes.ToArray ();
				}
			}
			if (n.connectedNodes.Length == 0 && !tunnel) {
				if (LevelEditorTool.levelEditorActive) {
					LevelEditorTool.Instance.transform.position = n.transform.position; // When it is unable to connect to another node it zooms
				}
				Debug.Log ("ERROR: A TRAFFIC NODE WAS UNABLE TO FIND ANY CONNECTED NODES...", n.gameObject);
				return false;
			}
		}
		return true;
	}

	private void TryPlaceCar () {
		// 20% of calls spawn a vehicle, and 20% of those use a rare one. Overall that is 16%
		// regular car, 4% rare vehicle and 80% nothing.
		float carChance = 0.2f; 
		if (Random.value < carChance) {
			GameObject vehicle = carPrefab;
			float rareVehicleChance = 0.2f;
			if (Random.value < rareVehicleChance) {
				vehicle = rareVehicles [Random.Range (0, rareVehicles.Length)];
			}
			GameObject c = GameObject.Instantiate (vehicle);
			c.transform.position = transform.position + Vector3.up;
			c.transform.rotation = transform.rotation;
			// Parented to the city manager rather than the tile, so the vehicle is not tied to the
			// tile's transform or to the child cleanup.
			c.transform.parent = CityManager.Instance.transform;
		}
	}

	public void PullCar (Rigidbody r) {
		// Each call turns the body by a fraction equal to deltaTime toward the tile's rotation,
		// for example about 2% per call at 50 fps, which gives a gradual alignment.
		r.transform.rotation = Quaternion.Lerp (r.transform.rotation, transform.rotation, Time.deltaTime);
	}

	public TrafficNode GetRandomNode () {
		TrafficNode[] tn = GetComponentsInChildren<TrafficNode> ();
		// Picks uniformly from all TrafficNodes under this tile, including nested ones.
		TrafficNode t = tn [Random.Range (0, tn.Length)];
		return t;
	}

	public void CreateBridge (Vector3 forward, bool bridgeEdge = false) {
		GameObject bridge = null;
		if (bridgeEdge) {
			bridge = GameObject.Instantiate (CityManager.Instance.bridgeSectionEnd);
		} else {
			bridge = GameObject.Instantiate (CityManager.Instance.bridgeSection);
		}
		bridge.transform.parent = transform;
		bridge.transform.localPosition = Vector3.zero;
		// Middle pieces keep world-aligned rotation. Only end pieces are then turned to face the
		// given direction.
		bridge.transform.rotation = Quaternion.identity;
		if (bridgeEdge) {
			bridge.transform.forward = forward;
		}
	}

	public void DeferToTunnel (GameObject vehicle) {
		// Place it somewhere on a tunnel
		if (!tunnelConnection) {
			// Scans every active RoadSection in the scene, so this runs only until a tunnel has
			// been cached.
			RoadSection[] sections = GameObject.FindObjectsOfType<RoadSection> ();
			for (int i = 0; i < sections.Length; i++) {
				// A tunnel counts as a target when it has a linked node for the vehicle to come
				// out on. The break only leaves the inner loop, so a later matching tunnel replaces
				// an earlier one. The result is cached for later vehicles.
				if (sections [i].tunnel && sections [i] != this) {
					TrafficNode[] tn = sections [i].GetComponentsInChildren<TrafficNode> ();
					for (int n = 0; n < tn.Length; n++) {
						if (tn [n].connectedNodes.Length > 0) {
							tunnelConnection = sections [i];
							break;
						}
					}
				}
			}
		}
		if (!tunnelConnection) {
			// With no tunnel found, the vehicle is hidden rather than destroyed.
			vehicle.gameObject.SetActive (false);
			Debug.Log ("Unable to find a tunnel to connect to...");
		} else {
			// The coroutine runs on this tile, so disabling it during the wait would stop the
			// vehicle from reappearing.
			StartCoroutine (MoveVehicleToNewTunnel (vehicle));
		}
	}

	private IEnumerator MoveVehicleToNewTunnel (GameObject vehicle) {
		//Wait a little so it goes through the tunnel
		vehicle.gameObject.SetActive (false);
		yield return new WaitForSeconds (2f);
		TrafficNode targetNode = null;
		TrafficNode[] nodes = tunnelConnection.GetComponentsInChildren<TrafficNode> ();
		for (int i = 0; i < nodes.Length; i++) {
			if (nodes [i].connectedNodes.Length > 0) {
				targetNode = nodes [i];
				break;
			}
		}
		// It reappears 2 units behind the first linked node of the target tunnel, which
		// DeferToTunnel chose for having one.
		vehicle.transform.position = targetNode.transform.position - targetNode.transform.forward * 2f;
		Car c = vehicle.GetComponent<Car>(); 
		// Reactivated before its target is set. A vehicle without Car must carry EnemyVehicle,
		// which is then also given a monster to pursue.
		vehicle.gameObject.SetActive (true);
		if (c != null) {
			c.target = targetNode.transform;
		} else {
			vehicle.GetComponent<EnemyVehicle>().target = targetNode.transform;
			vehicle.GetComponent<EnemyVehicle>().FindMonsterTarget ();
		}
	}
}
