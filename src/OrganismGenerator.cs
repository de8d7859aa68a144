/*
 * Builds random jointed creatures from keyboard input. Space discards the creature on show and
 * builds a new chain of body segments joined by character joints, then adds mirrored limb pairs.
 * Return turns the creature on show into a hidden template and shows a mutated copy of it. T makes
 * a fresh mutated copy from that same template. latestOrganism is always the creature on show and
 * cachedOrganism the template; each copy gets new limbs and new random part sizes.
 */
using UnityEngine;

public class OrganismGenerator : MonoBehaviour {

    public GameObject basicBody;
    public GameObject basicLimb;
    public LayerMask organismLayer;
    
    /// <summary>
    /// One limit value shared by all four twist and swing limits of every joint made here; Awake
    /// sets it to 10 degrees.
    /// </summary>
    SoftJointLimit defaultJointConfiguration;
    public GameplayCamera camera;
	/// <summary>
	/// Limb pair i is driven by keys[i]; AddLimbs makes at most three pairs, so indices 0 to 2 are
	/// used.
	/// </summary>
	KeyCode[] keys = new KeyCode[] { KeyCode.Q, KeyCode.A, KeyCode.P, KeyCode.L };

	GameObject latestOrganism;
	GameObject cachedOrganism;
	
	void Awake () {
        defaultJointConfiguration = new SoftJointLimit();
        defaultJointConfiguration.limit = 10;
	}

	void Update () {
		if (Input.GetKeyDown (KeyCode.Space)) {
			if (latestOrganism) {
				Destroy (latestOrganism);
			}
			NewOrganism();
		}
        if (Input.GetKeyDown (KeyCode.Return) && latestOrganism) {
			if (cachedOrganism) {
				Destroy (cachedOrganism);
			}
			if (latestOrganism) {
				cachedOrganism = latestOrganism;
				latestOrganism = null;
			}
			// Return acts only on a built organism, so the cache always holds the template here.
			MutateOrganism();
		}
        if (Input.GetKeyDown(KeyCode.T) && cachedOrganism) {
			MutateOrganism();
		}
	}

	void MutateOrganism() {
		// The template is hidden so only the copy is seen. Instantiate copies that inactive state,
		// so the copy must be switched on again.
		cachedOrganism.SetActive (false);
		if (latestOrganism) {
			Destroy(latestOrganism);
		}
		latestOrganism = Instantiate(cachedOrganism);
        latestOrganism.SetActive(true);
        // Limbs are added before resizing so the new limbs get random sizes too.
        AddLimbs();
        ResizeParts();
        UpdateCamera();
	}

    void ResizeParts() {
        // Only direct children are scaled: body segments and limb roots. Limb extensions sit
        // deeper and scale with their parent. localScale is set outright, replacing the 0.8 to 1.2
        // scale given in NewOrganism.
        foreach (Transform part in latestOrganism.transform) {
            part.localScale = Vector3.one * Random.Range(0.5f, 1.5f);
        }
        CharacterJoint[] joints = latestOrganism.GetComponentsInChildren<CharacterJoint>();
        foreach (CharacterJoint j in joints) {
            // Applies only to joints whose two ends carry the same tag. The jointed part is moved
            // onto the first child of the body it connects to, and its anchor is reset, so resized
            // parts stay joined at that point.
            if (j.gameObject.tag == j.connectedBody.gameObject.tag) {
                Vector3 newAnchor = j.connectedBody.transform.GetChild(0).position;
                j.transform.position = newAnchor;
                j.anchor = Vector3.zero;
            }
        }
    }

    void AddLimbs() {
        // The integer Random.Range excludes its maximum, so 2 or 3 limb pairs are added.
        int iterations = Random.Range(2, 4);
        // Read once, before any limb is made, so limbs only ever attach to parts that existed
        // before this call.
        Rigidbody[] bodyParts = latestOrganism.GetComponentsInChildren<Rigidbody>();
        for (int i = 0; i < iterations; i++) {
            Rigidbody bodyPart = bodyParts[Random.Range(0, bodyParts.Length)];
            // A random point one unit from the chosen part, forced onto the negative-x side; for a
            // part at x = 0, an offset of x = 0.4 becomes -0.4. The second limb of the pair is
            // mirrored to the other side.
            Vector3 newPosition = bodyPart.transform.position + Random.onUnitSphere;
            if (newPosition.x > 0) {
                newPosition.x *= -1;
            }
            Vector3 dir = (bodyPart.transform.position - newPosition).normalized;
            float rot = Random.Range(-180,180);
            float limit1LowerLimit = Random.Range(-30,30);
            float limit2LowerLimit = Random.Range(-30,30);
            // Number of extension segments added to each limb; with 1, every limb has two
            // segments.
            float upperLimit = 1;
            // Drawn once per pair so both mirrored limbs get the same thickness.
            float thickness = Random.Range(0.75f, 1f);
            
            for (int j = 0; j < 2; j++) {
                GameObject newLimb = Instantiate(basicLimb);
                newLimb.transform.position = newPosition;
                float limbDir = 1;
                // The mirrored limb turns 180 degrees about a vertical axis through x = 0 at the
                // limb's height and depth. For example, (-0.4, 1, 2) moves to (0.4, 1, 2) and
                // faces the other way.
                if (j == 1) {
                    // Flips the bend range for the mirrored limb: min and max become 30 and -30
                    // instead of -30 and 30.
                    limbDir = -1;
                    Vector3 pivot = newPosition;
                    pivot.x = 0;
                    newLimb.transform.RotateAround(pivot, Vector3.up, 180);
                }
                // Made a direct child so that ResizeParts scales it.
                newLimb.transform.parent = latestOrganism.transform;

                // basicLimb must carry a CharacterJoint; it is tied to the chosen body part at the
                // limb's own origin.
                CharacterJoint newJoint = newLimb.GetComponent<CharacterJoint>();
                newJoint.connectedBody = bodyPart;
                newJoint.anchor = Vector3.zero;

                newJoint.highTwistLimit = defaultJointConfiguration;
                newJoint.lowTwistLimit = defaultJointConfiguration;
                newJoint.swing1Limit = defaultJointConfiguration;
                newJoint.swing2Limit = defaultJointConfiguration;

                Joint[] joints = newLimb.GetComponentsInChildren<Joint>();
                foreach (Joint joint in joints) {
                    joint.activator = keys[i];
                    joint.minBend = -30 * limbDir;
                    joint.maxBend = 30 * limbDir;
                    joint.transform.localScale = Vector3.one * thickness;
                }

                GameObject lastLimb = newLimb;
                for (int k = 0; k < upperLimit; k++) {
                    GameObject extension = Instantiate(basicLimb);
                    // Each extension is placed at the AttachPoint of the segment before it and
                    // parented there, so the chain grows through lastLimb.
                    AttachPoint attachPoint = lastLimb.GetComponentInChildren<AttachPoint>();
                    extension.transform.position = attachPoint.transform.position;
                    extension.transform.rotation = attachPoint.transform.rotation;
                    extension.transform.parent = attachPoint.transform;
                    // The extension is parented under the attach point and moves with the limb, so
                    // its own joint and rigidbody are removed, at once, as ResizeParts looks for
                    // joints later in the same frame.
                    DestroyImmediate(extension.GetComponent<CharacterJoint>());
                    DestroyImmediate(extension.GetComponent<Rigidbody>());
                    // This searches newLimb, which now contains the extension, so the limb's
                    // joints are set again, with the same mirrored bend range.
                    Joint[] newJoints = newLimb.GetComponentsInChildren<Joint>();
                    foreach (Joint joint in newJoints) {
                        joint.activator = keys[i];
                        joint.minBend = -30 * limbDir;
                        joint.maxBend = 30 * limbDir;
                        joint.transform.localScale = Vector3.one * thickness;
                    }
                    lastLimb = extension;
                }
            }
        }
    }

    void NewOrganism() {
        // Empty root at the generator's position; every segment is parented to it.
        latestOrganism = new GameObject("New Organism");
		latestOrganism.transform.position = transform.position;
        GameObject mainBody = Instantiate(basicBody, transform.position, Quaternion.identity);
        mainBody.transform.parent = latestOrganism.transform;
        mainBody.name = "Main Body";
        // 4 to 9 segments are added after the main body, so 5 to 10 in all.
        int iterations = Random.Range(4, 10);
        Transform lastBody = mainBody.transform;
        for (int i = 0; i < iterations; i++) {
            // basicBody needs a child named BodyNode and a Rigidbody. Each segment sits at the
            // previous one's node, faces the same way, and so extends the chain.
            Vector3 nextPosition = lastBody.Find("BodyNode").position;
            GameObject nextBody = Instantiate(basicBody, nextPosition, Quaternion.identity);
            nextBody.transform.forward = lastBody.transform.forward;
            nextBody.transform.localScale *= Random.Range(0.8f, 1.2f);
            nextBody.transform.parent = latestOrganism.transform;
            // Joins the new segment to the previous one's rigidbody, anchored at the new segment's
            // origin.
            CharacterJoint joint = nextBody.AddComponent<CharacterJoint>();
            joint.connectedBody = lastBody.GetComponent<Rigidbody>();
            joint.anchor = Vector3.zero;
            
            joint.highTwistLimit = defaultJointConfiguration;
            joint.lowTwistLimit = defaultJointConfiguration;
            joint.swing1Limit = defaultJointConfiguration;
            joint.swing2Limit = defaultJointConfiguration;
            nextBody.name = "Body Segment " + i;
            lastBody = nextBody.transform;
        }
    
        AddLimbs();
        UpdateCamera();
    }

    void UpdateCamera() {
	}
}
