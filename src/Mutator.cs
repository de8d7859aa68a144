/*
 * Builds and evolves a procedurally varied ragdoll monster. It clones shared meshes and materials
 * for each monster, writes a random genome into MonsterData at birth, and then repeatedly perturbs
 * part scales, joint template rotations, vertex radii, colours, eye parameters, stats and torso
 * particles. Birth and the Mutate coroutines change this data while every rigidbody is kinematic;
 * EndMutation then rebuilds eyes, teeth, upgrade limbs, masses, collider clamps, particles and
 * UVs, and releases physics. MutateFromData replays saved vertex radii and template rotations
 * through the same rebuild steps. Update drives particle colours and eye blinking every frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;

/// <summary>
/// Lives on the monster root. The body parts are direct children found by fixed names (Head, Jaw,
/// Torso, Hips, UpperArmRight and so on). Each is posed by snapping it onto a child transform of
/// the same name under its joint's connected body. While the part moves, that connectedBody is
/// detached and then reattached.
/// </summary>
public class Mutator : MonoBehaviour
{
    // Part definitions
    public enum BodyPart { Head, Torso, UpperArm, LowerArm, Hand, Hips, UpperLeg, LowerLeg, Foot, Jaw, Digit }
    /// <summary>
    /// MutatePartGroup compares its int argument against these values, and GetGroupParts matches
    /// them against MutablePart.partGroup.
    /// </summary>
    public enum PartGroup { Head, Body, Arms, Legs }
    public enum SeveranceResult { Extraneous, ArmLoss, FootLoss, HeadLoss, BodyLoss }
    
    // Mesh skinning data
    public Texture2D[] skinNormals;
    // Mesh Instances
    public Mesh[] meshInstances;
    /// <summary>
    /// Collider meshes copied per monster, indexed by BodyPart value like meshInstances.
    /// MutateMesh, RandomizeVertexColours and ApplyVertexData rewrite them, and OnDestroy destroys
    /// them.
    /// </summary>
    public Mesh[] meshColliderInstances;

    // Body part references
    public Transform torso;
    /// <summary>
    /// Configure fills these from the inner head's EyeLeft and EyeRight children. RelocateEyes
    /// builds its eye pairs in local variables of the same names and leaves these fields alone.
    /// </summary>
    public Transform eyeL;
    public Transform eyeR;
    /// <summary>
    /// Configure makes these from MonsterManager's materials so that colour, normal-map and tiling
    /// changes touch only this monster. bodyMat is also put on upgrade limbs, eyelids, particles
    /// and closed eyes.
    /// </summary>
    private Material bodyMat;
    private Material eyeMat;

    // Monster data
    private Renderer[] renderers;
    /// <summary>
    /// Holds the last result of UpdateBounds. GetBounds and GetBoundsOffset read it, and it stays
    /// stale until UpdateBounds runs again.
    /// </summary>
    private Bounds bounds;
    private MonsterData data;
    /// <summary>
    /// Set by UpdateMassRatio: the sum of scaled rigidbody masses, and that sum divided by the sum
    /// of unscaled base masses.
    /// </summary>
    public float totalMassRatio = 0f;
    public float totalMass = 0f;
    /// <summary>
    /// Mutate derives both from mutation strength. growthMod widens eye changes and raises the
    /// upper bound of part scale factors; elementalLevel multiplies resistance and stat changes.
    /// </summary>
    private float growthMod = 0f;
    private float elementalLevel = 0f;
    /// <summary>
    /// Base of the largest radius a vertex may reach in MutateMesh. The actual limit is this value
    /// plus the vertex's green colour channel.
    /// </summary>
    private float defaultDisplacement = 0.6f;
    private PlayerController pc;
    /// <summary>
    /// Multiplier on every random step. Mutate, MutateColourOnly and MutatePartGroup set it, and
    /// each mutator reads whatever value was left here last.
    /// </summary>
    private float currentMutationStrength = 1f;
    /// <summary>
    /// Stays 0 during Birth's passes and becomes 1 afterwards. MutateBodyPartProportion multiplies
    /// its pose rotations by it, so newborn passes only change scales and the small template
    /// offsets.
    /// </summary>
    private float maturity = 0f;

    // Sampling offset for noise functions
    public float xSample = 0;
    public float ySample = 0;

    // Temp mesh processing structures
    private List<Vector3> vertices = new List<Vector3>();
    /// <summary>
    /// Scratch lists shared by MutateMesh and ScaleUVs. The Mesh Get* calls refill them, so their
    /// contents are only valid between a Get and the matching Set.
    /// </summary>
    private List<Color> vertexColors = new List<Color>();
    private List<Vector3> normals = new List<Vector3>();
    private List<Vector2> uvs = new List<Vector2>();

    // Body bits structures
    private ParticleSystem.Particle[] bodyParticles;
    /// <summary>
    /// ConfigureBits builds these. bodyParticles has twice as many entries as particleColours:
    /// entry i and its mirror at i plus half share colour i. Update pushes them to bodyEmitter
    /// every frame.
    /// </summary>
    private Color[] particleColours;
    private ParticleSystem bodyEmitter;

    // Eye blinking
    private float blinkTimer = 0f;
    /// <summary>
    /// Blink clock. Eyes close once blinkTimer passes blinkTarget and reopen 0.1 s later, after
    /// which a new target is drawn.
    /// </summary>
    private float blinkTarget = 2f;
    private bool eyesOpen = false;

    /// <summary>
    /// Returns the per-monster body material, which stays null until Configure has run.
    /// </summary>
    public Material GetMonsterMaterial()
    {
        return bodyMat;    
    }

    /// <summary>
    /// Returns the cached MeshRenderers of this object and its children, refilling the cache when
    /// it is empty or refresh is true. Configure refreshes it before eyes and teeth are created, so
    /// those only enter the cache after another refresh.
    /// </summary>
    private Renderer[] Renderers(bool refresh = false)
    {
        if (renderers == null || renderers.Length == 0 || refresh)
        {
            renderers = GetComponentsInChildren<MeshRenderer>();
        }     
        return renderers;
    }

	/// <summary>
	/// Caches the PlayerController that Update's blink check and GrowUp use. UpdateExtraMutations
	/// fetches it again if it is still null.
	/// </summary>
	void Start ()
    {
        pc = GetComponent<PlayerController>();
	}

    /// <summary>
    /// One-time setup guarded by data being null, so later calls do nothing. It resolves
    /// MonsterData and the eye transforms, gives renderers the per-monster materials by name,
    /// clones the part meshes, lets each MutablePart configure itself and computes masses.
    /// </summary>
    public void Configure()
    {
        if (data == null)
        {
            data = GetComponent<MonsterData>();

            eyeL = transform.Find("Head").Find("Head").Find("EyeLeft");
            eyeR = transform.Find("Head").Find("Head").Find("EyeRight");
            eyeMat = new Material(MonsterManager.Instance.eyeMaterial);
            bodyMat = new Material(MonsterManager.Instance.skinMaterial);
            Renderer[] rends = Renderers(true);
            foreach (MeshRenderer rend in rends)
            {
                // A renderer whose name contains Eye, Teeth, Tongue or Horn keeps its own
                // material, except Eye renderers, which get eyeMat. Every other renderer shares
                // bodyMat.
                if (!rend.name.Contains("Eye") && !rend.name.Contains("Teeth")
                    && !rend.name.Contains("Tongue") && !rend.name.Contains("Horn"))
                {
                    rend.sharedMaterial = bodyMat;     
                }
                else
                {
                    if (rend.name.Contains("Eye"))
                    {
                        rend.sharedMaterial = eyeMat;     
                    }
                }
            }

            // Meshes are cloned and handed to the parts before the parts configure themselves, so
            // each MutablePart starts from this monster's own mesh copies.
            InstanceMeshes();

            MutablePart[] parts = GetComponentsInChildren<MutablePart>();
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i].Configure();
            }

            // Masses are first computed from whatever scales the parts have at this point.
            UpdateMassRatio();
        }
    }

    /// <summary>
    /// Sets the hierarchy back to the base body. A direct child without a Rigidbody is hidden, and
    /// one with a Rigidbody is shown and its joint reconnected to MutablePart.defaultConnection,
    /// which undoes reconnections made by UpdateExtraMutations. The horn is hidden separately
    /// because it sits under the inner head.
    /// </summary>
    public void ResetExtraMutations()
    {
        foreach (Transform part in transform)
        {
            Rigidbody rb = part.GetComponent<Rigidbody>();
            if (rb == null)
            {
                part.gameObject.SetActive(false);
            }
            else
            {
                part.gameObject.SetActive(true);
                CharacterJoint joint = part.GetComponent<CharacterJoint>();
                if (joint != null)
                {
                    joint.connectedBody = part.GetComponent<MutablePart>().defaultConnection;
                }
            }
        }
        transform.Find("Head").Find("Head").Find("Horn").gameObject.SetActive(false);
    }

    /// <summary>
    /// Halves Head and Jaw scale when the giant-head upgrade is present, shrinking the torso-based
    /// size UpdateExtraMutations gave them. Each call halves again, so it must run once per
    /// enlargement.
    /// </summary>
    public void ResetExtraMutationScales()
    {
        foreach (Transform part in transform)
        {
            if (part.name == "Head" || part.name == "Jaw")
            {
                if (data.HasUpgrade(MonsterUpgrade.UpgradeType.l3_mutation_giantHead))
                {
                    part.localScale /= 2f;
                }
            }
        }
    }

    /// <summary>
    /// Coroutine that creates a new monster. It randomizes digits, skin, colours, eyes and bits,
    /// puts every part at a starting scale, runs ten Mutate passes at maturity 0, then sets
    /// maturity to 1 and calls EndMutation. The random choices are stored in MonsterData so a saved
    /// monster can be rebuilt.
    /// </summary>
    public IEnumerator Birth()
    {
        ResetExtraMutations();

        // clear and randomize digits
        data.digitConfig = UnityEngine.Random.Range(0, 5);
        data.digitSegments = UnityEngine.Random.Range(1, 3);
        data.toeConfig = UnityEngine.Random.Range(0, 4);
        ClearDigits();
        ConfigureDigits(true);

        // Waiting until the end of the frame lets the Destroy calls issued by ClearDigits complete
        // before Configure and the later steps scan the hierarchy.
        yield return new WaitForEndOfFrame();

        // configure from child scripts
        Configure();

        // Starting at maturity 0 keeps pose rotations out of the ten birth passes. The strength of
        // 1 becomes 5 inside the first Mutate call.
        maturity = 0f;
        currentMutationStrength = 1f;
        // Vertex colours are regenerated first. This also resets mesh vertices to the defaults, so
        // RandomizeBits then picks bit positions on the unmutated torso shape.
        RandomizeVertexColours();
        RandomizeBits();

        // randomizes skin
        int skinIndex = UnityEngine.Random.Range(0, skinNormals.Length);
        // The integer Range picks a normal map index from 0 to Length-1, and the tiling below is a
        // whole number from 8 to 15. Both are stored so a reload can restore them.
        data.skinTextureIndex = skinIndex;
        bodyMat.SetTexture("_NormalMap", skinNormals[skinIndex]);
        float skinScale = UnityEngine.Random.Range(8, 16);
        data.skinTextureScale = skinScale;
        bodyMat.SetTextureScale("_NormalMap", Vector2.one * skinScale);

        // Both skin colours keep the template's saturation and value and only rotate the hue. For
        // example, template hue 0.3 plus a roll of 0.9 gives 1.2, which % 1 wraps to 0.2. The
        // secondary hue is rotated again from that result.
        Color bodyColour = MonsterManager.Instance.skinMaterial.color;
        float hue, saturation, vibrance;
        Color.RGBToHSV(bodyColour, out hue, out saturation, out vibrance);
        hue += UnityEngine.Random.value;
        hue = hue % 1f;
        bodyColour = Color.HSVToRGB(hue, saturation, vibrance);

        hue += UnityEngine.Random.value;
        hue = hue % 1f;
        Color secondaryColour = Color.HSVToRGB(hue, saturation, vibrance);

        bodyMat.SetColor("_Color", bodyColour);
        bodyMat.SetColor("_Color2", secondaryColour);
        data.skinColour = bodyColour;
        data.secondarySkinColour = secondaryColour;

        // randomize eyes
        float eyeCount = UnityEngine.Random.value;
        // One uniform roll picks the eye count. Below 0.8 gives a single pair at a fixed spot; 0.8
        // to 0.9 gives two pairs, 0.9 to 0.98 three, and anything higher four. Each entry is one
        // left-side position that RelocateEyes mirrors.
        if (eyeCount < 0.8f)
        {
            data.eyePositions = new Vector3[1];
            data.eyePositions[0] = new Vector3(-0.75f, 0f, 0.75f);
        }
        else
        {
            int value = 1;
            if (eyeCount < 0.9f)
            {
                value = 2;
            }
            else if (eyeCount < 0.98f)
            {
                value = 3;
            }
            else
            {
                value = 4;
            }
            data.eyePositions = new Vector3[value];
            for (int i = 0; i < data.eyePositions.Length; i++)
            {
                // A random unit vector is folded into the octant with x ≤ 0, y ≥ 0 and z ≥ 0, the
                // same side as the fixed single position (-0.75, 0, 0.75).
                Vector3 pos = UnityEngine.Random.onUnitSphere;
                pos.z = Mathf.Abs(pos.z);
                pos.y = Mathf.Abs(pos.y);
                pos.x = -Mathf.Abs(pos.x);
                data.eyePositions[i] = pos;
            }
        }
        // Picks an index into MonsterManager's eyelid meshes; RelocateEyes puts that mesh on every
        // lid.
        data.eyelidIndex = UnityEngine.Random.Range(0, MonsterManager.Instance.eyelids.Length);
        data.irisRadius = UnityEngine.Random.Range(0f, 0.5f);
        data.irisScale = new float[2] { UnityEngine.Random.Range(0f, 2f), UnityEngine.Random.Range(0f, 2f) };
        data.irisEdgeWidth = UnityEngine.Random.Range(0f, 0.25f);
        // The pupil radius is capped at irisRadius minus 0.1, and each pupil scale axis at the
        // matching iris scale minus 1. For example, an iris radius of 0.4 allows a pupil radius of
        // at most 0.3.
        data.pupilRadius = Mathf.Clamp(UnityEngine.Random.Range(0f, 0.2f), 0f, data.irisRadius - 0.1f);
        data.pupilScale = new float[2] { Mathf.Clamp(UnityEngine.Random.Range(0f, 1f), 0f, data.irisScale[0] - 1f), Mathf.Clamp(UnityEngine.Random.Range(0f, 1f), 0f, data.irisScale[1] - 1f) };
        // The slots feed shader properties in RelocateEyes: 0 feeds _Color, 1 and 2 the iris, 3
        // and 4 the pupil, and 5 the iris edge, so the array needs at least six entries. Slot 0
        // gains 0.6 value and slots from 3 on lose 0.3.
        for (int i = 0; i < data.eyeColour.Length; i++)
        {
            data.eyeColour[i] = UnityEngine.Random.ColorHSV();
            Color.RGBToHSV(data.eyeColour[i], out hue, out saturation, out vibrance);
            if (i >= 3)
            {
                vibrance -= 0.3f;
            }
            if (i == 0)
            {
                vibrance += 0.6f;
            }
            data.eyeColour[i] = Color.HSVToRGB(hue, saturation, vibrance);
        }

        float startingScale = 1f;
        // In the arena every monster starts at ArenaManager's default scale. Otherwise
        // LabSpawner's titan size 0, 1, 2 or 3 maps to 0.4, 0.5, 0.6 or 0.7, and any other size
        // maps to 0.85.
        if (ArenaLabManager.Instance != null)
        {
            startingScale = ArenaManager.defaultMonsterScale;
        }
        else
        {
            int size = LabSpawner.Instance.GetTitanSize();
            if (size == 0)
            {
                startingScale = 0.4f;
            }
            else if (size == 1)
            {
                startingScale = 0.5f;
            }
            else if (size == 2)
            {
                startingScale = 0.6f;
            }
            else if (size == 3)
            {
                startingScale = 0.7f;
            }
            else
            {
                startingScale = 0.85f;
            }
        }

        // position growth starts at the chosen default scale
        foreach (Transform body in this.transform)
        {
            // Every direct child with a Rigidbody restarts at a uniform scale. Each jointed child
            // is reconnected to its default connection, and, except for digits, its pose template
            // takes the rotation of the matching template in MonsterManager's default monster,
            // which clears rotations left by earlier mutations.
            if (body.GetComponent<Rigidbody>())
            {
                body.localScale = Vector3.one * startingScale;
            }
            CharacterJoint joint = body.GetComponent<CharacterJoint>();
            if (joint != null)
            {
                MutablePart part = joint.GetComponent<MutablePart>();
                joint.connectedBody = part.defaultConnection;
                Transform parent = joint.connectedBody.transform;
                Transform template = parent.Find(body.name);
                if (part.bodyPart != BodyPart.Digit)
                {
                    template.localRotation = MonsterManager.Instance.defaultMonster.transform.Find(parent.name).Find(body.name).localRotation;
                }
            }
        }
        // Digit scale starts equal to the body scale; MutateBodyPartProportion then multiplies it
        // pass by pass.
        data.digitScale = new Vector3(startingScale, startingScale, startingScale);

        // The first Mutate call turns strength 1 into 5 and stores it. Later calls pass 5, which
        // the clamped Lerp also maps to 5, so all ten passes run at full strength. Each pass does
        // its work and yields once inside Mutate, and this loop yields another frame.
        for (int i = 0; i < 10; i++)
        {
            yield return StartCoroutine(Mutate(currentMutationStrength));

            yield return null;
        }
        // Maturity is set to 1 before EndMutation so that later Mutate calls include pose
        // rotations.
        maturity = 1f;

        EndMutation();
    }

    /// <summary>
    /// Finishes any mutation round. Eyes and teeth are rebuilt from the final head mesh, upgrade
    /// limbs are attached, bounds are measured, and physics is released. Then masses, collider
    /// clamps, particles and UVs are recomputed, and every joint is snapped back to its template
    /// pose.
    /// </summary>
    public void EndMutation()
    {
        RelocateEyes();
        ConfigureTeeth();

        // Upgrade limbs are attached before masses and colliders are recomputed so that their
        // scales are counted.
        UpdateExtraMutations();

        // update bounds
        bounds = UpdateBounds();

        Rigidbody[] rbs = GetComponentsInChildren<Rigidbody>();
        for (int i = 0; i < rbs.Length; i++)
        {
            // Parts named Claw or Horn stay kinematic; every other rigidbody is handed back to
            // physics after Mutate froze it.
            if (rbs[i].name.Contains("Claw") || rbs[i].name.Contains("Horn"))
            {
                continue;
            }
            rbs[i].isKinematic = false;
        }

        UpdateMassRatio();

        // Collider clamping and the bits rebuild follow the mass update, and ScaleUVs reads
        // renderer bounds from the final shapes.
        ClampColliderMeshes();

        ConfigureBits();
        ScaleUVs();

        // Runs last so the released rigidbodies start asleep at their template poses.
        ResetToDefaultPose();
    }

    /// <summary>
    /// Sets each part's mass to its baseMass times the mean of its three local scale axes. For
    /// example, baseMass 2 with scale (1, 1.5, 0.5) has mean 1 and gives mass 2. Each MutablePart
    /// needs a Rigidbody, and a BodyStabilizer must exist in the children.
    /// </summary>
    private void UpdateMassRatio()
    {
        totalMass = 0f;
        float baseTotalMass = 0;
        MutablePart[] parts = GetComponentsInChildren<MutablePart>();
        for (int i = 0; i < parts.Length; i++)
        {
            Rigidbody rb = parts[i].GetComponent<Rigidbody>();
            rb.mass = parts[i].baseMass * ((rb.transform.localScale.x + rb.transform.localScale.y + rb.transform.localScale.z) / 3f);
            totalMass += rb.mass;
            baseTotalMass += parts[i].baseMass;
        }
        // Parts at scale 1 give a ratio of 1; a body uniformly scaled to 0.5 gives 0.5.
        totalMassRatio = totalMass / baseTotalMass;

        // Feet and the stabilizer are told about the new masses and scales after the totals are
        // known.
        Foot[] feet = GetComponentsInChildren<Foot>();
        for (int i = 0; i < feet.Length; i++)
        {
            feet[i].UpdateForMutation();
        }

        GetComponentInChildren<BodyStabilizer>().UpdateForMutation();
    }

    /// <summary>
    /// One mutation round. It derives strength, growth and elemental levels from mutationStrength,
    /// freezes physics, clears particle bits, and runs five interleaved iterations of every
    /// mutator. All of the work happens before the single yield, so one call costs one frame.
    /// </summary>
    public IEnumerator Mutate(float mutationStrength = 1f)
    {
        // adjusts strength of mutation based on the amount mutation of interval loaded
        currentMutationStrength = Mathf.Lerp(2f, 5f, (mutationStrength - 0.5f) / 0.5f);
        // Mathf.Lerp clamps t to 0..1. An input of 1 gives strength 5, growthMod 2 and
        // elementalLevel 2. An input of 0.5 gives strength 2, growthMod 2 and elementalLevel 1.25.
        // An input of 0.25 gives strength 2, growthMod 1 and elementalLevel 0.875.
        growthMod = Mathf.Lerp(0f, 2f, mutationStrength / 0.5f);
        elementalLevel = Mathf.Lerp(0.5f, 2f, mutationStrength);

        // Rigidbodies are made kinematic so that rescaling and snapping parts onto templates does
        // not fight the physics; EndMutation releases them.
        Rigidbody[] rbs = GetComponentsInChildren<Rigidbody>();
        for (int i = 0; i < rbs.Length; i++)
        {
            rbs[i].isKinematic = true;
        }
        ParticleSystem[] bits = GetComponentsInChildren<ParticleSystem>();
        for (int i = 0; i < bits.Length; i++)
        {
            // Bits are stopped and cleared because ConfigureBits later destroys and rebuilds the
            // emitter with new sizes.
            bits[i].Stop();
            bits[i].Clear();
        }
       
        // Each iteration runs every mutator once, so over five iterations the scale, colour, eye,
        // mesh, stat and bit changes accumulate in small interleaved steps.
        int iterations = 5;
        for (int i = 0; i < iterations; i++)
        {
            MutateBodyProportions();
            MutateColour();
            MutateEyes();
            MutateMeshes();
            MutateStats();
            MutateBits();
        }

        yield return null;
    }

    /// <summary>
    /// Changes only the colours, with strength multiplied by 5. An input of 1 gives 25, so each of
    /// the five iterations moves hue, saturation and value by up to ±0.025. The raised strength
    /// stays stored for the next mutator that reads it.
    /// </summary>
    public IEnumerator MutateColourOnly(float mutationStrength = 1f)
    {
        currentMutationStrength = Mathf.Lerp(2f, 5f, (mutationStrength - 0.5f) / 0.5f) * 5f;
        int iterations = 5;
        for (int i = 0; i < iterations; i++)
        {
            MutateColour();
        }
        yield return null;
    }

    /// <summary>
    /// Maps a BodyPart value to its transforms by fixed child names, putting Right before Left for
    /// paired parts. Transform.Find returns null for a missing name, so entries can be null. Digit
    /// is the one case that searches the whole hierarchy.
    /// </summary>
    public Transform[] GetBodyParts(BodyPart part)
    {
        Transform[] parts = new Transform[0];
        switch (part)
        {
            case BodyPart.Head:
                parts = new Transform[1];
                parts[0] = transform.Find("Head");
                break;
            case BodyPart.Jaw:
                parts = new Transform[1];
                parts[0] = transform.Find("Jaw");
                break;
            case BodyPart.Torso:
                parts = new Transform[1];
                parts[0] = transform.Find("Torso");
                break;
            case BodyPart.UpperArm:
                parts = new Transform[2];
                parts[0] = transform.Find("UpperArmRight");
                parts[1] = transform.Find("UpperArmLeft");
                break;
            case BodyPart.LowerArm:
                parts = new Transform[2];
                parts[0] = transform.Find("LowerArmRight");
                parts[1] = transform.Find("LowerArmLeft");
                break;
            case BodyPart.Hand:
                parts = new Transform[2];
                parts[0] = transform.Find("HandRight");
                parts[1] = transform.Find("HandLeft");
                break;
            case BodyPart.Hips:
                parts = new Transform[1];
                parts[0] = transform.Find("Hips");
                break;
            case BodyPart.UpperLeg:
                parts = new Transform[2];
                parts[0] = transform.Find("UpperLegRight");
                parts[1] = transform.Find("UpperLegLeft");
                break;
            case BodyPart.LowerLeg:
                parts = new Transform[2];
                parts[0] = transform.Find("LowerLegRight");
                parts[1] = transform.Find("LowerLegLeft");
                break;
            case BodyPart.Foot:
                parts = new Transform[2];
                parts[0] = transform.Find("FootRight");
                parts[1] = transform.Find("FootLeft");
                break;
            case BodyPart.Digit:
                // Digits are collected at any depth by their MutablePart type rather than by name,
                // since they are built under hands and feet.
                MutablePart[] mParts = GetComponentsInChildren<MutablePart>();
                List<Transform> digits = new List<Transform>();
                for (int i = 0; i < mParts.Length; i++)
                {
                    if (mParts[i].bodyPart == BodyPart.Digit)
                    {
                        digits.Add(mParts[i].transform);
                    }
                }
                parts = digits.ToArray();
                break;
        }
        return parts;
    }
    
    /// <summary>
    /// Returns the MutableParts whose partGroup equals the given group. GetComponentsInChildren
    /// without true skips inactive parts.
    /// </summary>
    public MutablePart[] GetGroupParts(PartGroup group)
    {
        MutablePart[] allParts = GetComponentsInChildren<MutablePart>();
        MutablePart[] parts = allParts.Where(gp => allParts.Any(p => gp.partGroup == group)).ToArray();
        return parts;
    }

    /// <summary>
    /// Rebuilds all eye pairs from data.eyePositions. Each left eye is projected onto the nearest
    /// upper vertex of the head mesh and a mirrored right eye is placed beside it. Eye and lid
    /// scale, lid mesh and materials are applied, and then the shader parameters are pushed to
    /// eyeMat.
    /// </summary>
    private void RelocateEyes()
    {
        Transform eyesParent = transform.Find("Head").Find("Head").Find("Eyes");
        // GetComponentsInChildren includes eyesParent itself and each eye's nested lid, so the
        // parent is skipped here.
        Transform[] eyes = eyesParent.transform.GetComponentsInChildren<Transform>();
        for (int i = 0; i < eyes.Length; i++)
        {
            if (eyes[i] != eyesParent)
            {
                // Destroy is deferred until the end of the frame. Detaching first keeps the old
                // eyes out of eyesParent.childCount in the scale loop below.
                eyes[i].parent = null;
                Destroy(eyes[i].gameObject);
            }
        }

        // temporary reset rotation to calculate raycasting
        Transform head = transform.Find("Head");
        Quaternion oldRotation = head.rotation;
        // The mirroring across head.position.x and the horizontal facing below only work while the
        // head is unrotated. The rotation is restored at the end.
        head.rotation = Quaternion.identity;
        MeshFilter headMesh = head.GetComponentInChildren<MeshFilter>();
        Mesh mesh = headMesh.sharedMesh;
        Vector3[] verts = mesh.vertices;
        Vector3[] normals = mesh.normals;
        Vector3 eyeScale = Vector3.one;

        // Each stored position makes one left eye and one mirrored right eye.
        for (int i = 0; i < data.eyePositions.Length; i++)
        {
            GameObject eyeL = Instantiate(MonsterManager.Instance.eyePrefab);
            GameObject eyeR = Instantiate(MonsterManager.Instance.eyePrefab);
            eyeL.transform.parent = eyesParent;
            eyeR.transform.parent = eyesParent;
            // Both eyes of a pair get the same timestamp name; nothing below looks them up by
            // name.
            eyeL.name = "eye" + Time.realtimeSinceStartup.ToString();
            eyeR.name = "eye" + Time.realtimeSinceStartup.ToString();
            Transform eye = eyeL.transform;
            // The stored position is local to Eyes. Converting it into the head mesh's space lets
            // it be compared with raw mesh vertices.
            eye.localPosition = data.eyePositions[i];
            Vector3 startPos = eye.position;
            startPos = headMesh.transform.InverseTransformPoint(startPos);

            // constrains
            float overhangOffset = 0.9f;
            float sqrDistance = Mathf.Infinity;
            Vector3 rayOrigin = Vector3.zero;
            int closestIndex = 0;
            // Only vertices above y = 0.05 are considered, so eyes land on the upper head. If none
            // qualifies, rayOrigin stays zero and the eye sits at the mesh origin.
            for (int j = 0; j < verts.Length; j++)
            {
                if (verts[j].y > 0.05f)
                {
                    Vector3 diff = startPos - verts[j];
                    float sqrMag = diff.sqrMagnitude;
                    if (sqrMag < sqrDistance)
                    {
                        sqrDistance = sqrMag;
                        rayOrigin = verts[j];
                        closestIndex = j;
                    }
                }
            }

            // Moves the eye 10% toward the mesh origin; a vertex at radius 0.6 becomes 0.54.
            rayOrigin *= overhangOffset;

            Vector3 origin = headMesh.transform.TransformPoint(rayOrigin);
            eye.position = origin;
            // scaleR equals head x, so lossy becomes (1, x/y, x/z), and the next line makes y
            // equal to (x/y)². For example, head scale (1, 2, 1) gives (1, 0.25, 1), multiplied by
            // the eye's mean scale.
            float locScale = (eye.localScale.x + eye.localScale.y + eye.localScale.z) / 3;
            float scaleR = head.localScale.x;
            Vector3 lossy = new Vector3(scaleR / head.localScale.x, scaleR / head.localScale.y, scaleR / head.localScale.z);
            lossy.y *= head.localScale.x / head.localScale.y; // fixes lid stretching
            eye.localScale = lossy * locScale;
            // Y is zeroed so the eye faces straight out from the head's centre in the horizontal
            // plane.
            Vector3 direction = eye.position - head.position;
            direction.y = 0;
            eye.forward = direction;

            Mesh lidTemplate = MonsterManager.Instance.eyelids[data.eyelidIndex];
            eye.Find("Lid").GetComponent<MeshFilter>().sharedMesh = lidTemplate;

            Transform eyeRightT = eyeR.transform;
            // The right eye mirrors x about the head's centre at the same height and depth. For
            // example, a left eye at head.x − 0.3 puts the right eye at head.x + 0.3.
            float offset = eye.position.x - head.position.x;
            eyeRightT.transform.position = new Vector3(head.position.x - offset, origin.y, origin.z);
            Vector3 rightDir = eyeRightT.position - head.position;
            rightDir.y = 0;
            eyeRightT.forward = rightDir;
            eyeRightT.Find("Lid").localScale = new Vector3(1f, 1f, 1f);
            eyeRightT.localScale = lossy * locScale;

            eyeRightT.Find("Lid").GetComponent<MeshFilter>().sharedMesh = lidTemplate;
            // Every iteration computes the same value from data.eyeScale, with y corrected by the
            // head's x/y ratio.
            eyeScale = data.eyeScale * Vector3.one;
            eyeScale.y *= head.localScale.x / head.localScale.y; // fixes lid stretching
        }

        // Every eye, old pairs included, is given the shared eyeScale, replacing the per-eye scale
        // set in the loop. Lids take the skin material.
        for (int i = 0; i < eyesParent.childCount; i++)
        {
            eyesParent.GetChild(i).localScale = eyeScale;
            eyesParent.GetChild(i).GetComponent<MeshRenderer>().sharedMaterial = eyeMat;
            eyesParent.GetChild(i).Find("Lid").GetComponent<MeshRenderer>().sharedMaterial = bodyMat;
        }

        // The colour slot order written at birth maps onto these shader properties, so
        // data.eyeColour must have six entries.
        eyeMat.SetColor("_Color", data.eyeColour[0]);
        eyeMat.SetColor("_IrisColor", data.eyeColour[1]);
        eyeMat.SetColor("_IrisColorOut", data.eyeColour[2]);
        eyeMat.SetColor("_PupilColor", data.eyeColour[3]);
        eyeMat.SetColor("_PupilColorOut", data.eyeColour[4]);
        eyeMat.SetColor("_IrisEdgeColor", data.eyeColour[5]);
        eyeMat.SetFloat("_Radius", data.irisRadius);
        eyeMat.SetFloat("_IrisScaleX", data.irisScale[0]);
        eyeMat.SetFloat("_IrisScaleY", data.irisScale[1]);
        eyeMat.SetFloat("_PupilScaleX", data.pupilScale[0]);
        eyeMat.SetFloat("_PupilScaleY", data.pupilScale[1]);
        eyeMat.SetFloat("_RadiusPupil", data.pupilRadius);
        eyeMat.SetFloat("_Edgewidth", data.irisEdgeWidth);

        head.rotation = oldRotation;
    }

    /// <summary>
    /// Drifts eye parameters by small random factors scaled by growthMod. The resulting eye size
    /// goes into data.eyeScale and is applied by the next RelocateEyes.
    /// </summary>
    private void MutateEyes()
    {
        // With growthMod 2 the factor lies between 0.95 and 1.05.
        float change = 1f + UnityEngine.Random.Range(-0.025f, 0.025f) * growthMod;

        Transform eyesParent = transform.Find("Head").Find("Head").Find("Eyes");
        float eyeX = MonsterManager.Instance.eyePrefab.transform.localScale.x;
        // The current size is read from the first existing eye. Before any eye exists, the
        // prefab's x scale is the starting point.
        if (eyesParent.childCount > 0)
        {
            eyeX = eyesParent.GetChild(0).localScale.x;
        }
        eyeX *= change;
        // The drifted size is clamped to 0.2–0.4, so repeated passes cannot grow or shrink eyes
        // without bound.
        eyeX = Mathf.Clamp(eyeX, 0.2f, 0.4f);
        data.eyeScale = eyeX;

        // Each factor is 1 plus a value between −0.01 and 0.01 times growthMod, so with growthMod
        // 2 it lies between 0.98 and 1.02.
        data.irisRadius *= 1f + Mathf.Lerp(-0.01f, 0.01f, UnityEngine.Random.Range(0f, 1f)) * growthMod;
        data.pupilRadius *= 1f + Mathf.Lerp(-0.01f, 0.01f, UnityEngine.Random.Range(0f, 1f)) * growthMod;
        data.irisScale[0] *= 1f + Mathf.Lerp(-0.01f, 0.01f, UnityEngine.Random.Range(0f, 1f)) * growthMod;
        data.irisScale[1] *= 1f + Mathf.Lerp(-0.01f, 0.01f, UnityEngine.Random.Range(0f, 1f)) * growthMod;
        data.pupilScale[0] *= 1f + Mathf.Lerp(-0.01f, 0.01f, UnityEngine.Random.Range(0f, 1f)) * growthMod;
        data.pupilScale[1] *= 1f + Mathf.Lerp(-0.01f, 0.01f, UnityEngine.Random.Range(0f, 1f)) * growthMod;
        data.pupilScale[0] *= 1f + Mathf.Lerp(-0.01f, 0.01f, UnityEngine.Random.Range(0f, 1f)) * growthMod;
        data.irisEdgeWidth *= 1f + Mathf.Lerp(-0.01f, 0.01f, UnityEngine.Random.Range(0f, 1f)) * growthMod;
        
    }

    /// <summary>
    /// Redistributes random change among four hazard resistances and three stamina stats. The raw
    /// changes sum to zero, so one value rises roughly as much as others fall before clamping.
    /// </summary>
    private void MutateStats()
    {
        float minRes = -1f;
        float maxRes = 1f;

        // Without UpgradeManager resistances may reach 1. With it, the upper cap follows
        // ResistanceCaps progress from 0 to 1; the lower cap stays −1.
        if (UpgradeManager.Instance)
        {
            float resistanceCapChange = UpgradeManager.Instance.GetUpgradeProgress(UpgradeManager.UpgradeType.ResistanceCaps);
            maxRes = Mathf.Lerp(0f, 1f, resistanceCapChange);
        }

        int elementCount = 7;

        // Seven uniform draws become shares of their total.
        float[] changes = new float[elementCount];
        float totalChanges = 0;
        for (int i = 0; i < elementCount; i++)
        {
            changes[i] = UnityEngine.Random.value;
            totalChanges += changes[i];
        }
        for (int i = 0; i < elementCount; i++)
        {
            float change = changes[i] / totalChanges;
            // Subtracting 1/7 centres each share on zero. For example, a draw of 0.7 out of a
            // total of 3.5 is 0.2, minus 0.143 gives 0.057, divided by 10 gives 0.0057, and
            // elementalLevel 2 makes 0.0114.
            change -= totalChanges / elementCount / totalChanges;
            change /= 10;
            change *= elementalLevel;
            switch (i)
            {
                case 0:
                    data.hazardResistances[(int)MonsterData.HazardType.Electricity] += change;
                    data.hazardResistances[(int)MonsterData.HazardType.Electricity] = Mathf.Clamp(data.hazardResistances[(int)MonsterData.HazardType.Electricity], minRes, maxRes);
                    break;
                case 1:
                    data.hazardResistances[(int)MonsterData.HazardType.Explosion] += change;
                    data.hazardResistances[(int)MonsterData.HazardType.Explosion] = Mathf.Clamp(data.hazardResistances[(int)MonsterData.HazardType.Explosion], minRes, maxRes);
                    break;
                case 2:
                    data.hazardResistances[(int)MonsterData.HazardType.Piercing] += change;
                    data.hazardResistances[(int)MonsterData.HazardType.Piercing] = Mathf.Clamp(data.hazardResistances[(int)MonsterData.HazardType.Piercing], minRes, maxRes);
                    break;
                case 3:
                    data.hazardResistances[(int)MonsterData.HazardType.Water] += change;
                    data.hazardResistances[(int)MonsterData.HazardType.Water] = Mathf.Clamp(data.hazardResistances[(int)MonsterData.HazardType.Water], minRes, maxRes);
                    break;
                case 4:
                    // Stats move at half the resistance rate and are clamped to 0.1–2.
                    // StaminaCooldown subtracts its change, so a positive share lowers it.
                    data.stats[(int)MonsterData.StatType.MaxEnergy] += change / 2;
                    data.stats[(int)MonsterData.StatType.MaxEnergy] = Mathf.Clamp(data.stats[(int)MonsterData.StatType.MaxEnergy], 0.1f, 2f);
                    break;
                case 5:
                    data.stats[(int)MonsterData.StatType.StaminaRecharge] += change / 2;
                    data.stats[(int)MonsterData.StatType.StaminaRecharge] = Mathf.Clamp(data.stats[(int)MonsterData.StatType.StaminaRecharge], 0.1f, 2f);
                    break;
                case 6:
                    data.stats[(int)MonsterData.StatType.StaminaCooldown] -= change / 2;
                    data.stats[(int)MonsterData.StatType.StaminaCooldown] = Mathf.Clamp(data.stats[(int)MonsterData.StatType.StaminaCooldown], 0.1f, 2f);
                    break;

            }
        }
    }

    /// <summary>
    /// Mutates the body proportions by randomly scaling individual body parts
    /// </summary>
    private void MutateBodyProportions()
    {
        for (int j = 0; j < Enum.GetValues(typeof(BodyPart)).Length; j++)
        {
            MutateBodyPartProportion(j);
        }
    }

    /// <summary>
    /// Rescales every transform of one BodyPart and nudges its joint templates. The index is a
    /// BodyPart value. Factors are drawn once per call, so both sides of a paired part get the same
    /// scale change. Mirrored parts also receive mirrored rotations.
    /// </summary>
    private void MutateBodyPartProportion(int i)
    {
        float min = -0.0075f;
        // growthMod only lifts the upper bound. At growthMod 1 or more the range is −0.0075 to
        // 0.0085, so with strength 5 a factor lies between 0.9625 and 1.0425.
        float max = 0.0075f + Mathf.Lerp(0f, 0.001f, growthMod);

        float minScale = -0.5f;
        float maxScale = 0.5f;

        float minRot = -0.1f;
        float maxRot = 0.1f;

        // There is one uniform factor and one each for width, height and depth; which factor
        // applies to which axis depends on the part type below.
        float overallChange = UnityEngine.Random.Range(min, max) * currentMutationStrength;
        overallChange = 1f + overallChange;
        float widthChange = UnityEngine.Random.Range(min, max) * currentMutationStrength;
        widthChange = 1f + widthChange;
        float heightChange = UnityEngine.Random.Range(min, max) * currentMutationStrength;
        heightChange = 1f + heightChange;
        float depthChange = UnityEngine.Random.Range(min, max) * currentMutationStrength;
        depthChange = 1f + depthChange;

        // Pose rotations in degrees are gated by maturity. At strength 5 and maturity 1 each can
        // reach ±2.5° per pass, and at birth they are zero.
        float rotationX = UnityEngine.Random.Range(minScale, maxScale) * currentMutationStrength * maturity;
        float rotationY = UnityEngine.Random.Range(minScale, maxScale) * currentMutationStrength * maturity;
        float rotationZ = UnityEngine.Random.Range(minScale, maxScale) * currentMutationStrength * maturity;

        // Template offsets of up to ±0.5° at strength 5 are not gated by maturity, so they act
        // during birth too.
        float partRotOffsetX = UnityEngine.Random.Range(minRot, maxRot) * currentMutationStrength;
        float partRotOffsetY = UnityEngine.Random.Range(minRot, maxRot) * currentMutationStrength;
        float partRotOffsetZ = UnityEngine.Random.Range(minRot, maxRot) * currentMutationStrength;

        // Digits share one scale stored in MonsterData, updated once per call and copied to every
        // digit in the loop.
        if (i == (int)BodyPart.Digit)
        {
            data.digitScale.x *= widthChange;
            data.digitScale.y *= heightChange;
            data.digitScale.z *= widthChange;
        }

        Transform[] body = GetBodyParts((BodyPart)i);
        foreach (Transform part in body)
        {
            MutablePart mutable = part.GetComponent<MutablePart>();
            // For central parts, width goes to x and depth to z; the branches below decide y.
            if (part.name == "Head" || part.name == "Torso" || part.name == "Neck"
                || part.name == "Hips" || part.name == "Jaw" || part.name == "Spine")
            {
                Vector3 scale = part.localScale;
                scale.x *= widthChange;
                scale.z *= depthChange;

                if (part.name == "Neck" || part.name == "Spine")
                {
                    // Neck and Spine take the smaller of x and z on both axes so that their
                    // cross-section stays round.
                    float width = Mathf.Min(scale.x, scale.z);
                    scale.x = width;
                    scale.z = width;
                }
                else if (part.name == "Head")
                {
                    scale.y *= heightChange;
                }
                else if (part.name == "Torso")
                {
                    scale.y *= heightChange;
                }
                else if (part.name == "Hips")
                {
                    // Hips may not end up wider or deeper than the torso.
                    scale.y *= heightChange;
                    Transform torso = transform.Find("Torso");
                    scale.x = Mathf.Clamp(scale.x, 0f, torso.localScale.x);
                    scale.z = Mathf.Clamp(scale.z, 0f, torso.localScale.z);
                }
                else if (part.name == "Jaw")
                {
                    // Jaw copies the head's current scale, so it follows the head when Head is
                    // mutated earlier in the same pass.
                    scale = transform.Find("Head").localScale;
                }
                part.localScale = scale;
            }
            else if (part.name.Contains("Arm"))
            {
                Vector3 scale = part.localScale;
                scale.x *= widthChange;
                scale.y *= heightChange;
                scale.z *= heightChange;

                // Lower arms take the x and z of the part they connect to by default, because a
                // clamp with equal bounds forces that value. Lower legs below do the same.
                if (part.name.Contains("Lower"))
                {
                    Vector3 upperSize = mutable.defaultConnection.transform.localScale;
                    scale.x = Mathf.Clamp(scale.x, upperSize.x * 1f, upperSize.x * 1f);
                    scale.z = Mathf.Clamp(scale.z, upperSize.z * 1f, upperSize.z * 1f);

                }
                part.localScale = scale;
            }
            else if (part.name.Contains("Hand"))
            {
                Vector3 scale = part.localScale;
                scale.x *= widthChange;
                scale.y *= heightChange;
                scale.z *= heightChange;
                part.localScale = scale;
            }
            else if (part.name.Contains("Leg"))
            {
                Vector3 scale = part.localScale;
                scale.y *= heightChange;
                scale.x *= widthChange;
                scale.z *= widthChange;

                if (part.name.Contains("Lower"))
                {
                    Vector3 upperSize = mutable.defaultConnection.transform.localScale;
                    scale.x = Mathf.Clamp(scale.x, upperSize.x * 1f, upperSize.x * 1f);
                    scale.z = Mathf.Clamp(scale.z, upperSize.z * 1f, upperSize.z * 1f);

                }
                part.localScale = scale;
            }
            else if (part.name.Contains("Digit"))
            {
                // uses general digit scale
                part.localScale = data.digitScale;
            }
            else
            {
                // Parts matching none of the names, such as feet, scale uniformly.
                part.localScale *= overallChange;
            }

            // The final scale is recorded on the MutablePart, where it can be saved.
            mutable.scale = part.localScale;

            string partName = part.name;

            CharacterJoint joint = part.GetComponent<CharacterJoint>();
            // Facing the torso down world −z keeps the torso axes used for rotations below the
            // same on every pass.
            torso.forward = -Vector3.forward;

            if (joint)
            {
                Rigidbody cBody = joint.connectedBody;
                // The pose template is the child of the connected body that has this part's name.
                // Parts without one are only rescaled.
                if (joint.connectedBody.transform.childCount > 0)
                {
                    Transform cTemplate = joint.connectedBody.transform.Find(partName);

                    if (cTemplate)
                    {
                        Quaternion oldTemplate = cTemplate.localRotation;

                        // Right-side parts use the opposite sign so that left and right offsets
                        // mirror each other.
                        int horizRot = part.name.Contains("Right") ? -1 : 1;
                        if (part.name.Contains("UpperLeg"))
                        {
                            cTemplate.RotateAround(cTemplate.parent.position, part.up, partRotOffsetX * horizRot);
                            cTemplate.RotateAround(cTemplate.parent.position, part.forward, partRotOffsetY * horizRot);
                        }
                        if (part.name.Contains("UpperArm"))
                        {
                            cTemplate.RotateAround(cTemplate.parent.position, part.up, partRotOffsetX * horizRot);
                            cTemplate.RotateAround(cTemplate.parent.position, part.forward, partRotOffsetY);
                        }

                        float maxAngleChange = 60f;
                        // Only the offsets applied above are checked. If they move the template
                        // more than 60° from the part's starting local rotation, the template
                        // returns to its rotation at the start of this call.
                        if (Quaternion.Angle(mutable.startingLocalRotation, cTemplate.localRotation) > maxAngleChange)
                        {
                            cTemplate.localRotation = oldTemplate;
                        }

                        // The joint is detached while the part is moved onto its template and then
                        // reattached with a zero anchor, so the new pose becomes the joint's rest
                        // pose.
                        joint.connectedBody = null;
                        part.position = cTemplate.position;
                        part.rotation = cTemplate.rotation;
                        // Arm templates turn about the torso's forward, right and up axes around
                        // their own position. Right arms negate two of the angles to mirror the
                        // left.
                        if (part.name.Contains("Arm"))
                        {
                            float rotX = rotationX;
                            float rotZ = rotationY;
                            float rotY = rotationZ;
                            if (part.name.Contains("Right"))
                            {
                                rotZ *= -1f;
                                rotX *= -1f;
                            }
                            cTemplate.RotateAround(cTemplate.position, torso.forward, rotX);
                            cTemplate.RotateAround(cTemplate.position, torso.right, rotY);
                            cTemplate.RotateAround(cTemplate.position, torso.up, rotZ);
                        }
                        else if (part.name.Contains("Leg"))
                        {
                            float rotX = rotationX;
                            float rotZ = rotationY;
                            // Leg templates use twice the angle about the torso's right axis.
                            float rotY = rotationZ * 2;
                            if (part.name.Contains("Right"))
                            {
                                rotZ *= -1f;
                                rotX *= -1f;
                            }

                            if (part.name.Contains("Lower"))
                            {
                                // Lower leg templates are set to a fixed world rotation of (0,
                                // 180, 0) on every pass.
                                cTemplate.eulerAngles = new Vector3(0, 180, 0);
                            }
                            else
                            {
                                // legs should be pulled a bit which makes more sense for the player

                                cTemplate.RotateAround(cTemplate.position, torso.forward, rotX);
                                cTemplate.RotateAround(cTemplate.position, torso.right, rotY);
                            }
                        }
                        part.rotation = cTemplate.rotation;
                        // The template's local angles are saved on the MutablePart; MutateFromData
                        // writes them back into the template when rebuilding.
                        mutable.rotation = cTemplate.localEulerAngles;
                        joint.connectedBody = cBody;
                        joint.anchor = Vector3.zero;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Puts every rigidbody to sleep and snaps each jointed part onto its template. Every
    /// CharacterJoint needs a connected body with a child named like the joint.
    /// </summary>
    public void ResetToDefaultPose()
    {
        Rigidbody[] parts = GetComponentsInChildren<Rigidbody>();
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i].Sleep();
        }

        CharacterJoint[] joints = GetComponentsInChildren<CharacterJoint>();
        for (int i = 0; i < joints.Length; i++)
        {
            Transform template = joints[i].connectedBody.transform.Find(joints[i].name);
            joints[i].transform.position = template.position;
            joints[i].transform.rotation = template.rotation;
        }
    }
    
    /// <summary>
    /// For each unlocked upgrade, activates a prebuilt group, copies mesh, material and scale from
    /// a base part, and snaps each joint onto its template with the detach, move and reattach
    /// pattern. Some upgrades also reconnect base parts, hide the arms or rebuild digits.
    /// </summary>
    private void UpdateExtraMutations()
    {
        if (data.unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l3_mutation_tail))
        {
            Transform tail = transform.Find("Tail");
            tail.gameObject.SetActive(true);
            // Passing true also reaches joints that are still inactive under the tail.
            CharacterJoint[] tailJoints = tail.GetComponentsInChildren<CharacterJoint>(true);
            Transform hips = transform.Find("Hips");
            for (int i = 0; i < tailJoints.Length; i++)
            {
                Rigidbody origBody = tailJoints[i].connectedBody;
                tailJoints[i].connectedBody = null;
                Transform origPos = origBody.transform.Find(tailJoints[i].name);
                tailJoints[i].GetComponentInChildren<MeshFilter>().sharedMesh = hips.GetComponentInChildren<MeshFilter>().sharedMesh;
                tailJoints[i].GetComponentInChildren<MeshRenderer>().sharedMaterial = bodyMat;
                tailJoints[i].transform.localScale = hips.localScale;
                tailJoints[i].transform.position = origPos.position;
                tailJoints[i].transform.rotation = origPos.rotation;
                tailJoints[i].connectedBody = origBody;
                tailJoints[i].anchor = Vector3.zero;
            }
            MeshRenderer[] mRens = tail.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer mRen in mRens)
            {
                mRen.sharedMaterial = bodyMat;
                mRen.GetComponent<MeshFilter>().sharedMesh = hips.GetComponentInChildren<MeshFilter>().sharedMesh;
            }
        }
        // Each extra arm joint takes scale and mesh from the base part whose name is its own with
        // every "2" removed.
        if (data.unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l3_mutation_moreArms))
        {
            Transform extraArms = transform.Find("ExtraArms");
            extraArms.gameObject.SetActive(true);
            CharacterJoint[] arms = extraArms.GetComponentsInChildren<CharacterJoint>();
            for (int i = 0; i < arms.Length; i++)
            {
                Rigidbody origBody = arms[i].connectedBody;
                arms[i].connectedBody = null;
                Transform origPos = origBody.transform.Find(arms[i].name);
                Transform newArm = transform.Find(arms[i].name.Replace("2", string.Empty));
                arms[i].transform.localScale = newArm.localScale;
                arms[i].GetComponentInChildren<MeshFilter>().sharedMesh = newArm.GetComponentInChildren<MeshFilter>(true).sharedMesh;
                arms[i].GetComponentInChildren<MeshRenderer>().sharedMaterial = bodyMat;
                arms[i].transform.position = origPos.transform.position;
                arms[i].transform.rotation = origPos.transform.rotation;
                arms[i].connectedBody = origBody;
                arms[i].anchor = Vector3.zero;
            }

            // Digits are configured without a refresh so that the new hands get digits alongside
            // the existing ones.
            ConfigureDigits(false);
        }
        // Wing segments use the right hand's mesh and the torso's scale.
        if (data.unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l3_mutation_wings))
        {
            Transform rightHand = transform.Find("HandRight");
            Transform wings = transform.Find("Wings");
            wings.gameObject.SetActive(true);
            CharacterJoint[] wingJoints = wings.GetComponentsInChildren<CharacterJoint>();
            for (int i = 0; i < wingJoints.Length; i++)
            {
                Rigidbody origBody = wingJoints[i].connectedBody;
                wingJoints[i].connectedBody = null;
                Transform origPos = origBody.transform.Find(wingJoints[i].name);
                wingJoints[i].GetComponentInChildren<MeshFilter>().sharedMesh = rightHand.GetComponentInChildren<MeshFilter>(true).sharedMesh;
                wingJoints[i].GetComponentInChildren<MeshRenderer>().sharedMaterial = bodyMat;
                wingJoints[i].transform.localScale = torso.localScale;
                wingJoints[i].transform.position = origPos.transform.position;
                wingJoints[i].transform.rotation = origPos.transform.rotation;
                wingJoints[i].connectedBody = origBody;
                wingJoints[i].anchor = Vector3.zero;
            }
        }
        // The neck segments take the hips mesh and the torso scale, and then the head is
        // reconnected to the last segment.
        if (data.unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l3_mutation_longneck))
        {
            Transform hips = transform.Find("Hips");
            Transform neck = transform.Find("LongNeck");
            neck.gameObject.SetActive(true);
            CharacterJoint[] necks = neck.GetComponentsInChildren<CharacterJoint>();
            for (int i = 0; i < necks.Length; i++)
            {
                Rigidbody origBody = necks[i].connectedBody;
                necks[i].connectedBody = null;
                Transform origPos = origBody.transform.Find(necks[i].name);
                necks[i].GetComponentInChildren<MeshFilter>().sharedMesh = hips.GetComponentInChildren<MeshFilter>().sharedMesh;
                necks[i].GetComponentInChildren<MeshRenderer>().sharedMaterial = bodyMat;
                necks[i].transform.localScale = torso.localScale;
                necks[i].transform.position = origPos.transform.position;
                necks[i].transform.rotation = origPos.transform.rotation;
                necks[i].connectedBody = origBody;
                necks[i].anchor = Vector3.zero;
            }
            // The head's joint is moved to Neck3's Head template and connected there.
            Rigidbody lastNeck = neck.Find("Neck3").GetComponent<Rigidbody>();
            CharacterJoint headJoint = transform.Find("Head").GetComponentInChildren<CharacterJoint>();
            headJoint.connectedBody = null;
            headJoint.transform.position = lastNeck.transform.Find("Head").transform.position;
            headJoint.transform.rotation = lastNeck.transform.Find("Head").transform.rotation;
            headJoint.connectedBody = lastNeck;
            headJoint.anchor = Vector3.zero;
        }
        // The extension segments copy the right upper leg's mesh and scale.
        if (data.unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l3_mutation_moreLeg))
        {
            Transform upperLeg = transform.Find("UpperLegRight");
            Transform extraLegs = transform.Find("LegExtension");
            extraLegs.gameObject.SetActive(true);
            CharacterJoint[] legs = extraLegs.GetComponentsInChildren<CharacterJoint>();
            for (int i = 0; i < legs.Length; i++)
            {
                Rigidbody origBody = legs[i].connectedBody;
                legs[i].connectedBody = null;
                Transform origPos = origBody.transform.Find(legs[i].name);
                legs[i].GetComponentInChildren<MeshFilter>().sharedMesh = upperLeg.GetComponentInChildren<MeshFilter>().sharedMesh;
                legs[i].GetComponentInChildren<MeshRenderer>().sharedMaterial = bodyMat;
                legs[i].transform.localScale = upperLeg.localScale;
                legs[i].transform.position = origPos.transform.position;
                legs[i].transform.rotation = origPos.transform.rotation;
                legs[i].connectedBody = origBody;
                legs[i].anchor = Vector3.zero;
            }

            // Feet are reconnected to the first two extension joints in hierarchy order: the first
            // to FootRight and the second to FootLeft.
            CharacterJoint[] feetJoints = new CharacterJoint[2];
            feetJoints[0] = transform.Find("FootRight").GetComponent<CharacterJoint>();
            feetJoints[1] = transform.Find("FootLeft").GetComponent<CharacterJoint>();
            for (int i = 0; i < feetJoints.Length; i++)
            {
                Rigidbody origBody = legs[i].GetComponent<Rigidbody>();
                feetJoints[i].connectedBody = null;
                Transform origPos = origBody.transform.Find(feetJoints[i].name);
                feetJoints[i].transform.position = origPos.transform.position;
                feetJoints[i].transform.rotation = origPos.transform.rotation;
                feetJoints[i].connectedBody = origBody;
                feetJoints[i].anchor = Vector3.zero;
            }
        }
        // Every tentacle joint copies the left hand's scale and mesh.
        if (data.unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l3_mutation_tentacles))
        {
            Transform tentacles = transform.Find("Tentacles");
            tentacles.gameObject.SetActive(true);
            CharacterJoint[] allTentacles = tentacles.GetComponentsInChildren<CharacterJoint>();
            for (int i = 0; i < allTentacles.Length; i++)
            {
                Rigidbody origBody = allTentacles[i].connectedBody;
                allTentacles[i].connectedBody = null;
                Transform origPos = origBody.transform.Find(allTentacles[i].name);
                Transform hand = transform.Find("HandLeft");
                allTentacles[i].transform.localScale = hand.localScale;
                allTentacles[i].GetComponentInChildren<MeshFilter>().sharedMesh = hand.GetComponentInChildren<MeshFilter>(true).sharedMesh;
                allTentacles[i].GetComponentInChildren<MeshRenderer>().sharedMaterial = bodyMat;
                allTentacles[i].transform.position = origPos.transform.position;
                allTentacles[i].transform.rotation = origPos.transform.rotation;
                allTentacles[i].connectedBody = origBody;
                allTentacles[i].anchor = Vector3.zero;
            }
        }
        // SuperTorso is attached with a copy of the torso mesh. The hips are then moved onto its
        // Abdomen segment and reconnected there.
        if (data.unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l3_mutation_abdomen))
        {
            Transform lowerTorso = transform.Find("Torso");
            Transform upperTorso = transform.Find("SuperTorso");
            upperTorso.gameObject.SetActive(true);
            CharacterJoint joint = upperTorso.GetComponentInChildren<CharacterJoint>();
            Rigidbody origBody = joint.connectedBody;
            joint.connectedBody = null;
            Transform origPos = origBody.transform.Find(joint.name);
            joint.GetComponentInChildren<MeshFilter>().sharedMesh = lowerTorso.GetComponentInChildren<MeshFilter>().sharedMesh;
            joint.GetComponentInChildren<MeshRenderer>().sharedMaterial = bodyMat;
            joint.transform.localScale = torso.localScale;
            joint.transform.position = origPos.transform.position;
            joint.transform.rotation = origPos.transform.rotation;
            joint.connectedBody = origBody;
            joint.anchor = Vector3.zero;

            Rigidbody upperBody = upperTorso.Find("Abdomen").GetComponent<Rigidbody>();
            CharacterJoint hipJoint = transform.Find("Hips").GetComponentInChildren<CharacterJoint>();
            hipJoint.connectedBody = null;
            hipJoint.transform.position = upperBody.transform.Find("Hips").transform.position;
            hipJoint.transform.rotation = upperBody.transform.Find("Hips").transform.rotation;
            hipJoint.connectedBody = upperBody;
            hipJoint.anchor = Vector3.zero;
        }
        if (data.unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l3_mutation_horn))
        {
            transform.Find("Head").Find("Head").Find("Horn").gameObject.SetActive(true);
        }
        // Adds a second leg set built from the base parts of the same names at 1.25 times their
        // scale. Its feet join the controller and stabilizer, the arms are hidden, the head is
        // pitched, and digits are rebuilt for the new feet.
        if (data.unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l3_mutation_quadruped))
        {
            Transform legs = transform.Find("Quadruped");
            legs.gameObject.SetActive(true);
            CharacterJoint[] legJoints = legs.GetComponentsInChildren<CharacterJoint>();
            for (int i = 0; i < legJoints.Length; i++)
            {
                Rigidbody origBody = legJoints[i].connectedBody;
                legJoints[i].connectedBody = null;
                Transform origPos = origBody.transform.Find(legJoints[i].name);
                Transform template = transform.Find(legJoints[i].name);
                legJoints[i].transform.localScale = template.localScale * 1.25f;
                legJoints[i].GetComponentInChildren<MeshFilter>().sharedMesh = template.GetComponentInChildren<MeshFilter>().sharedMesh;
                legJoints[i].GetComponentInChildren<MeshRenderer>().sharedMaterial = bodyMat;
                legJoints[i].transform.position = origPos.transform.position;
                legJoints[i].transform.rotation = origPos.transform.rotation;
                legJoints[i].connectedBody = origBody;
                legJoints[i].anchor = Vector3.zero;
            }

            if (pc == null)
            {
                pc = GetComponent<PlayerController>();
            }
            // Extra feet are added once to the controller's foot lists and the stabiliser's feet are
            // refreshed, so the new legs take part in balance.
            List<Foot> newFeet = pc.rightFeet.ToList();
            newFeet.Add(legs.Find("FootRight").GetComponent<Foot>());
            // Distinct keeps a repeated call from adding the same foot twice.
            pc.rightFeet = newFeet.Distinct().ToArray();
            newFeet = pc.leftFeet.ToList();
            newFeet.Add(legs.Find("FootLeft").GetComponent<Foot>());
            pc.leftFeet = newFeet.Distinct().ToArray();

            transform.Find("UpperArmRight").gameObject.SetActive(false);
            transform.Find("UpperArmLeft").gameObject.SetActive(false);
            transform.Find("LowerArmRight").gameObject.SetActive(false);
            transform.Find("LowerArmLeft").gameObject.SetActive(false);
            transform.Find("HandRight").gameObject.SetActive(false);
            transform.Find("HandLeft").gameObject.SetActive(false);

            Transform head = transform.Find("Head");
            MutablePart headPart = head.GetComponent<MutablePart>();
            // The head template pitch is stored on the MutablePart. When the save list is not
            // empty, its first entry is overwritten with the head's data.
            headPart.rotation.x = -60f;

            if (data.data.parts.Count > 0)
            {
                data.data.parts[0] = head.GetComponent<MutablePart>().MakeSaveablePartData();
            }

            // The stabilizer's foot list is replaced with every active Foot, including the new
            // pair.
            GetComponentInChildren<BodyStabilizer>().feet = GetComponentsInChildren<Foot>();

            ClearDigits();
            ConfigureDigits(true);
        }
        // Attaches the head to the hips' Head template, sizes head and jaw to twice the torso,
        // disables the head's mesh collider, hides the arms and rebuilds digits.
        if (data.unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l3_mutation_giantHead))
        {
            Transform head = transform.Find("Head");
            Transform hipHead = transform.Find("Hips").Find("Head");
            CharacterJoint joint = head.GetComponent<CharacterJoint>();
            joint.connectedBody = null;
            head.transform.position = hipHead.position;
            head.transform.rotation = hipHead.rotation;
            joint.connectedBody = transform.Find("Hips").GetComponent<Rigidbody>();
            joint.anchor = Vector3.zero;
            Vector3 torsoScale = transform.Find("Torso").localScale;
            head.transform.localScale = torsoScale * 2f;
            transform.Find("Jaw").localScale = torsoScale * 2f;
            head.GetComponentInChildren<MeshCollider>().enabled = false;
            transform.Find("UpperArmRight").gameObject.SetActive(false);
            transform.Find("UpperArmLeft").gameObject.SetActive(false);
            transform.Find("LowerArmRight").gameObject.SetActive(false);
            transform.Find("LowerArmLeft").gameObject.SetActive(false);
            transform.Find("HandRight").gameObject.SetActive(false);
            transform.Find("HandLeft").gameObject.SetActive(false);

            ClearDigits();
            ConfigureDigits(true);
        }
    }

    /// <summary>
    /// Drifts hue, saturation and value of both skin colours and every eye colour. At strength 5
    /// each channel moves at most ±0.005 per call. Skin colours go straight to bodyMat; eye colours
    /// wait for RelocateEyes.
    /// </summary>
    private void MutateColour()
    {
        Color skinColour = data.skinColour;

        float h, s, v;

        Color.RGBToHSV(skinColour, out h, out s, out v);
        h += UnityEngine.Random.Range(-0.001f, 0.001f) * currentMutationStrength;
        s += UnityEngine.Random.Range(-0.001f, 0.001f) * currentMutationStrength;
        v += UnityEngine.Random.Range(-0.001f, 0.001f) * currentMutationStrength;

        skinColour = Color.HSVToRGB(h, s, v);
        data.skinColour = skinColour;
        bodyMat.SetColor("_Color", skinColour);

        Color secondarySkinColour = data.secondarySkinColour;

        Color.RGBToHSV(secondarySkinColour, out h, out s, out v);
        h += UnityEngine.Random.Range(-0.001f, 0.001f) * currentMutationStrength;
        s += UnityEngine.Random.Range(-0.001f, 0.001f) * currentMutationStrength;
        v += UnityEngine.Random.Range(-0.001f, 0.001f) * currentMutationStrength;

        secondarySkinColour = Color.HSVToRGB(h, s, v);
        data.secondarySkinColour = secondarySkinColour;
        bodyMat.SetColor("_Color2", secondarySkinColour);

        for (int i = 0; i < data.eyeColour.Length; i++)
        {
            Color.RGBToHSV(data.eyeColour[i], out h, out s, out v);
            h += UnityEngine.Random.Range(-0.001f, 0.001f) * currentMutationStrength;
            s += UnityEngine.Random.Range(-0.001f, 0.001f) * currentMutationStrength;
            v += UnityEngine.Random.Range(-0.001f, 0.001f) * currentMutationStrength;
            data.eyeColour[i] = Color.HSVToRGB(h, s, v);
        }
    }

    /// <summary>
    /// Gives this monster its own copy of every default part mesh and collider mesh, indexed by
    /// BodyPart value, so vertex edits never touch the shared assets. Both default arrays need an
    /// entry for every BodyPart value.
    /// </summary>
    private void InstanceMeshes()
    {
        meshInstances = new Mesh[MonsterManager.Instance.partMeshDefaults.Length];
        meshColliderInstances = new Mesh[MonsterManager.Instance.partMeshColliderDefaults.Length];
        for (int j = 0; j < Enum.GetValues(typeof(BodyPart)).Length; j++)
        {
            if (meshInstances[j] != null)
            {
                Destroy(meshInstances[j]);
            }
            if (meshColliderInstances[j] != null)
            {
                Destroy(meshColliderInstances[j]);
            }
            meshInstances[j] = Instantiate<Mesh>(MonsterManager.Instance.partMeshDefaults[j]);
            meshColliderInstances[j] = Instantiate<Mesh>(MonsterManager.Instance.partMeshColliderDefaults[j]);
        }

        // Inactive parts are included so that upgrade limbs also receive the instanced meshes.
        MutablePart[] parts = GetComponentsInChildren<MutablePart>(true);
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i].GetMeshToAssign();
        }
    }

    /// <summary>
    /// Sets each part mesh's UVs to its default UVs times the part's world-space renderer size, so
    /// texture density follows part size. For example, default UV (0.5, 0.25) on bounds (2, 4, 1)
    /// becomes (1, 1).
    /// </summary>
    private void ScaleUVs()
    {
        for (int i = 0; i < Enum.GetValues(typeof(BodyPart)).Length; i++)
        {
            Mesh mesh = meshInstances[i];
            mesh.GetUVs(0, uvs);
            // Only the first transform of each BodyPart is measured; its mirrored partner gets the
            // same UVs.
            Bounds bounds = GetBodyParts((BodyPart)i)[0].GetComponentInChildren<MeshRenderer>(true).bounds;
            Vector2[] uvDef = MonsterManager.Instance.partMeshDefaults[i].uv;
            for (int j = 0; j < uvs.Count; j++)
            {
                Vector2 v = uvs[j];
                v.x = uvDef[j].x * bounds.size.x;
                v.y = uvDef[j].y * bounds.size.y;
                uvs[j] = v;
            }
            mesh.SetUVs(0, uvs);
        }
    }

    /// <summary>
    /// Allocates fresh per-part saved mesh data and mutates every part. MutateMesh writes into this
    /// array, so it must exist before MutateMesh runs.
    /// </summary>
    private void MutateMeshes()
    {
        data.meshDatas = new MonsterData.MeshData[Enum.GetValues(typeof(BodyPart)).Length];
        for (int i = 0; i < Enum.GetValues(typeof(BodyPart)).Length; i++)
        {
            MutateMesh(i);
        }
    }

    /// <summary>
    /// Moves vertices of one part mesh and its collider mesh along their radial direction inside a
    /// random band of the alpha channel. It records the resulting radius of every vertex, rounded
    /// to two decimals, so ApplyVertexData can rebuild the shape from the default directions. Green
    /// scales the movement, and blue marks where red may shift.
    /// </summary>
    private void MutateMesh(int i)
    {
        float frequency = 30f;
        float range = 0.2f;
        float xSample = UnityEngine.Random.value;
        float ySample = UnityEngine.Random.value;
        float colliderSample = UnityEngine.Random.Range(-0.1f, 0.1f) * currentMutationStrength;
        // One direction sign applies to the whole part, so a single call either swells or shrinks
        // the band.
        int positive = UnityEngine.Random.value > 0.5f ? 1 : -1;
        Mesh startingMesh = meshInstances[i];
        startingMesh.GetVertices(vertices);
        startingMesh.GetColors(vertexColors);
        startingMesh.GetNormals(normals);

        data.meshDatas[i] = new MonsterData.MeshData();
        // Every vertex gets a saved radius, whether it moved or not.
        data.meshDatas[i].vertexOffsets = new float[vertices.Count];

        for (int j = 0; j < vertices.Count; j++)
        {
            bool valid = false;
            Color vertexColor = vertexColors[j];
            float scale = vertexColor.g;
            // Alpha plus the offset is wrapped modulo 1.2, and only values above 0.8 move. The
            // intensity peaks at 1.0 and falls to 0.5 at 0.9 or 1.1.
            float frequencySample = vertexColor.a + xSample;
            frequencySample = frequencySample % (1f + range);
            if (frequencySample > 1f - range)
            {
                float intensity = 1 - (Mathf.Abs(1f - frequencySample)) / range;
                // Displacement equals the unit vertex direction / 30 × sign × strength × intensity
                // × green. At strength 5, intensity 1 and green 0.5 that is about 0.083.
                Vector3 newVert = vertices[j] + (((vertices[j]).normalized / frequency) * positive * currentMutationStrength * intensity * vertexColor.g);
                float minDist = 0.45f;
                float maxDist = defaultDisplacement + scale;
                // A move is kept only if the new radius lies between 0.45 and 0.6 plus green, and
                // the old radius is already above 0.45.
                if (newVert.magnitude < maxDist && newVert.magnitude > minDist)
                {
                    if (vertices[j].magnitude >        minDist)
                    {
                        vertices[j] = newVert;
                        data.meshDatas[i].vertexOffsets[j] = Utilities.Round(newVert.magnitude, 2);
                        valid = true;
                    }
                }
            }
            // Vertices with positive blue whose wrapped blue sample passes 0.95 have their red
            // channel shifted by colliderSample.
            if (vertexColor.b > 0f) // nonclamped zone
            {
                float frequencySampleG = vertexColor.b + ySample;
                frequencySampleG = frequencySampleG % 1f;
                if (frequencySampleG > 0.95f)
                {
                    // vary the red channel offset to optimize the movement space around the max collider size
                    float red = vertexColor.r + colliderSample;
                    vertexColors[j] = new Color(red, vertexColor.g, vertexColor.b, vertexColor.a);
                }
            }

            if (!valid)
            {
                data.meshDatas[i].vertexOffsets[j] = Utilities.Round(vertices[j].magnitude, 2);
            }
        }
        // The modified colours are saved and written back before vertices, normals and bounds are
        // refreshed.
        data.meshDatas[i].vertexColors = vertexColors.ToArray();
        startingMesh.SetColors(vertexColors);
        startingMesh.SetVertices(vertices);
        startingMesh.RecalculateNormals();
        startingMesh.RecalculateBounds();

        // The collider mesh reuses the same band sample and sign, so it deforms in step with the
        // render mesh, but it is driven by its own vertex colours.
        Mesh colliderMesh = meshColliderInstances[i];
        colliderMesh.GetVertices(vertices);
        colliderMesh.GetColors(vertexColors);
        colliderMesh.GetNormals(normals);

        // mutate collider
        data.meshDatas[i].vertexOffsetsCollider = new float[vertices.Count];
        data.meshDatas[i].colliderA = new float[vertexColors.Count];
        data.meshDatas[i].colliderG = new float[vertexColors.Count];
        for (int j = 0; j < vertices.Count; j++)
        {
            bool valid = false;
            Color vertexColor = vertexColors[j];
            float scale = vertexColor.g;
            float frequencySample = vertexColor.a + xSample;
            frequencySample = frequencySample % (1f + range);
            if (frequencySample > 1f - range)
            {
                float intensity = 1 - (Mathf.Abs(1f - frequencySample)) / range;
                Vector3 newVert = vertices[j] + (((vertices[j]).normalized / frequency) * positive * currentMutationStrength * intensity * vertexColor.g);
                float minDist = 0.45f;
                float maxDist = defaultDisplacement + scale;
                if (newVert.magnitude < maxDist && newVert.magnitude > minDist)
                {
                    if (vertices[j].magnitude > minDist)
                    {
                        vertices[j] = newVert;
                        data.meshDatas[i].vertexOffsetsCollider[j] = Utilities.Round(newVert.magnitude, 2);
                        valid = true;
                    }
                }
            }

            if (!valid)
            {
                data.meshDatas[i].vertexOffsetsCollider[j] = Utilities.Round(vertices[j].magnitude, 2);
            }

            // Collider alpha and green are saved so ApplyVertexData can restore these channels.
            data.meshDatas[i].colliderA[j] = vertexColor.a;
            data.meshDatas[i].colliderG[j] = vertexColor.g;
        }
        colliderMesh.SetVertices(vertices);
    }

    /// <summary>
    /// Mutates only the meshes and proportions of one part group, five times. It does not freeze
    /// physics or allocate meshDatas, so data.meshDatas must already hold an entry for each
    /// BodyPart.
    /// </summary>
    public IEnumerator MutatePartGroup(int groupIndex)
    {
        // Strength comes from the lab's radiation level through the same clamped mapping as
        // Mutate: 1 gives 5, and 0.5 or less gives 2.
        currentMutationStrength = Mathf.Lerp(2f, 5f,
                (LabSpawner.Instance.GetRadiationLevel() - 0.5f) / 0.5f);
        int iterations = 5;
        for (int i = 0; i < iterations; i++)
        {
            if (groupIndex == (int)PartGroup.Head)
            {
                MutateMesh((int)BodyPart.Head);
                MutateBodyPartProportion((int)BodyPart.Head);
                MutateMesh((int)BodyPart.Jaw);
                MutateBodyPartProportion((int)BodyPart.Jaw);
            }
            if (groupIndex == (int)PartGroup.Body)
            {
                // The body group also drifts bit sizes, since the bits sit on the torso.
                MutateMesh((int)BodyPart.Torso);
                MutateBodyPartProportion((int)BodyPart.Torso);
                MutateMesh((int)BodyPart.Hips);
                MutateBodyPartProportion((int)BodyPart.Hips);
                MutateBits();
            }
            if (groupIndex == (int)PartGroup.Arms)
            {
                MutateMesh((int)BodyPart.UpperArm);
                MutateMesh((int)BodyPart.LowerArm);
                MutateMesh((int)BodyPart.Hand);
                MutateMesh((int)BodyPart.Digit);
                MutateBodyPartProportion((int)BodyPart.UpperArm);
                MutateBodyPartProportion((int)BodyPart.LowerArm);
                MutateBodyPartProportion((int)BodyPart.Hand);
                MutateBodyPartProportion((int)BodyPart.Digit);
            }
            if (groupIndex == (int)PartGroup.Legs)
            {
                MutateMesh((int)BodyPart.UpperLeg);
                MutateMesh((int)BodyPart.LowerLeg);
                MutateMesh((int)BodyPart.Foot);
                MutateBodyPartProportion((int)BodyPart.UpperLeg);
                MutateBodyPartProportion((int)BodyPart.LowerLeg);
                MutateBodyPartProportion((int)BodyPart.Foot);
            }
        }

        yield return null;
    }

    /// <summary>
    /// Resets every part mesh and collider mesh to the default vertices and fills their vertex
    /// colours with layered Perlin noise. Red is fixed at 1, green holds the per-part faded light
    /// value, blue holds the unsigned noise sum, and alpha holds the signed noise sum. MutateMesh
    /// reads these channels, so this must run before it.
    /// </summary>
    private void RandomizeVertexColours()
    {
        // Both Range bounds are 1.95, so the noise frequencies come out as 1.95, 19.5 and 1.95.
        // The offsets are integer draws between −100000 and 99999.
        float redBase = 1.95f;
        float greenBase = 1.95f;
        float redX = UnityEngine.Random.Range(-100000, 100000);
        float greenX = UnityEngine.Random.Range(greenBase, redBase);
        float redY = UnityEngine.Random.Range(-100000, 100000);
        float greenY = UnityEngine.Random.Range(greenBase, redBase) * 10f;
        float redZ = UnityEngine.Random.Range(-100000, 100000);
        float greenZ = UnityEngine.Random.Range(greenBase, redBase);

        List<Vector3> meshVertices = new List<Vector3>();
        List<Color> meshColors = new List<Color>();
        List<Vector2> colliderUVs = new List<Vector2>();

        // Generates colours for bounds
        float range = 10f;

        // Each set of six coefficients is divided by the sum of their absolute values, keeping its
        // sign. For example, 4 and −2 out of a total of 10 become 0.4 and −0.2.
        float mTorsoX = UnityEngine.Random.Range(-range, range);
        float mTorsoY = UnityEngine.Random.Range(-range, range);
        float mTorsoZ = UnityEngine.Random.Range(-range, range);

        float mHandX = UnityEngine.Random.Range(-range, range);
        float mHandY = UnityEngine.Random.Range(-range, range);
        float mHandZ = UnityEngine.Random.Range(-range, range);

        float mFootX = UnityEngine.Random.Range(-range, range);
        float mFootY = UnityEngine.Random.Range(-range, range);
        float mFootZ = UnityEngine.Random.Range(-range, range);

        float mDigitX = UnityEngine.Random.Range(-range, range);
        float mDigitY = UnityEngine.Random.Range(-range, range);
        float mDigitZ = UnityEngine.Random.Range(-range, range);

        float min = 0f;
        int mapCount = 2;
        // Each of the two noise maps gets six coefficients, normalized the same way, and a random
        // polarity of ±1.
        float[,] xRange = new float[mapCount, 6];
        int[] greenPolarity = new int[mapCount];
        for (int i = 0; i < mapCount; i++)
        {
            greenPolarity[i] = (UnityEngine.Random.value > 0.5f) ? 1 : -1;
            float total = 0;
            for (int j = 0; j < 6; j++)
            {
                xRange[i, j] = UnityEngine.Random.Range(-range, range);
                total += Mathf.Abs(xRange[i, j]);
            }
            for (int j = 0; j < 6; j++)
            {
                xRange[i, j] = (xRange[i, j] >= 0) ?
                Mathf.Clamp(xRange[i, j] / total, min, xRange[i, j])
                : Mathf.Clamp(xRange[i, j] / total, xRange[i, j], -min);
            }
        }

        float tTotal = Mathf.Abs(mTorsoX) + Mathf.Abs(mTorsoY) + Mathf.Abs(mTorsoZ)
            + Mathf.Abs(mHandX) + Mathf.Abs(mHandY) + Mathf.Abs(mHandZ);
        mTorsoX = (mTorsoX >= 0) ?
            Mathf.Clamp(mTorsoX / tTotal, min, mTorsoX)
            : Mathf.Clamp(mTorsoX / tTotal, mTorsoX, -min);
        mTorsoY = (mTorsoY >= 0) ?
            Mathf.Clamp(mTorsoY / tTotal, min, mTorsoY)
            : Mathf.Clamp(mTorsoY / tTotal, mTorsoY, -min);
        mTorsoZ = (mTorsoZ >= 0) ?
            Mathf.Clamp(mTorsoZ / tTotal, min, mTorsoZ)
            : Mathf.Clamp(mTorsoZ / tTotal, mTorsoZ, -min);
        mHandX = (mHandX >= 0) ?
            Mathf.Clamp(mHandX / tTotal, min, mHandX)
            : Mathf.Clamp(mHandX / tTotal, mHandX, -min);
        mHandY = (mHandY >= 0) ?
            Mathf.Clamp(mHandY / tTotal, min, mHandY)
            : Mathf.Clamp(mHandY / tTotal, mHandY, -min);
        mHandZ = (mHandZ >= 0) ?
            Mathf.Clamp(mHandZ / tTotal, min, mHandZ)
            : Mathf.Clamp(mHandZ / tTotal, mHandZ, -min);

        float fTotal = Mathf.Abs(mFootX) + Mathf.Abs(mFootY) + Mathf.Abs(mFootZ)
            + Mathf.Abs(mDigitX) + Mathf.Abs(mDigitY) + Mathf.Abs(mDigitZ);
        mFootX = (mFootX >= 0) ?
            Mathf.Clamp(mFootX / fTotal, min, mFootX)
            : Mathf.Clamp(mFootX / fTotal, mFootX, -min);
        mFootY = (mFootY >= 0) ?
            Mathf.Clamp(mFootY / fTotal, min, mFootY)
            : Mathf.Clamp(mFootY / fTotal, mFootY, -min);
        mFootZ = (mFootZ >= 0) ?
            Mathf.Clamp(mFootZ / fTotal, min, mFootZ)
            : Mathf.Clamp(mFootZ / fTotal, mFootZ, -min);
        mDigitX = (mDigitX >= 0) ?
            Mathf.Clamp(mDigitX / fTotal, min, mDigitX)
            : Mathf.Clamp(mDigitX / fTotal, mDigitX, -min);
        mDigitY = (mDigitY >= 0) ?
            Mathf.Clamp(mDigitY / fTotal, min, mDigitY)
            : Mathf.Clamp(mDigitY / fTotal, mDigitY, -min);
        mDigitZ = (mDigitZ >= 0) ?
            Mathf.Clamp(mDigitZ / fTotal, min, mDigitZ)
            : Mathf.Clamp(mDigitZ / fTotal, mDigitZ, -min);

        // The saved mesh data is reset here; MutateMesh refills it on the next pass.
        data.meshDatas =
            new MonsterData.MeshData[Enum.GetValues(typeof(BodyPart)).Length];
        for (int i = 0; i < Enum.GetValues(typeof(BodyPart)).Length; i++)
        {
            // The wave randomization is requested inside the per-part loop, so it can run once for
            // each BodyPart.
            if (UpgradeManager.Instance.GetUpgradeLevel(UpgradeManager.UpgradeType.WaveManipulation) < 0)
            {
                if (LabSpawner.Instance)
                {
                    LabSpawner.Instance.RandomizeWaves();
                }
            }

            float intensity = 1f;
            // Restoring the default vertices discards earlier mutations before the new colour
            // field is sampled.
            meshInstances[i].vertices = MonsterManager.Instance.partMeshDefaults[i].vertices;
            Mesh mesh = meshInstances[i];

            mesh.GetColors(meshColors);
            mesh.GetVertices(meshVertices);
            mesh.GetUVs(1, colliderUVs); // dump data into unused UV

            float light;
            // Each of the two maps contributes 0.75 times its noise, so an unsigned sum can reach
            // about 1.5.
            float mapWeight = 1.5f / mapCount;
            for (int j = 0; j < meshColors.Count; j++)
            {
                Vector3 v = meshVertices[j];
                float lightProtoMap = Mathf.Abs(v.x) * mFootX + v.y * mFootY
                    + v.z * mFootZ; // for determining next map counts
                float lightProtoMapC = Mathf.Abs(v.x) * mDigitX + v.y * mDigitY
                    + v.z * mDigitZ;

                float[] proto1 = new float[mapCount];
                float[] proto2 = new float[mapCount];
                // Using |x| makes the noise inputs equal at mirrored x positions, so the pattern
                // is left-right symmetric.
                for (int a = 0; a < mapCount; a++)
                {
                    // treat vertex as vector number
                    // v * mapTransform + offset
                    proto1[a] = Mathf.Abs(v.x) * xRange[a, 0] + v.y * xRange[a, 1]
                        + v.z * xRange[a, 2]; // for first noise vector
                    proto2[a] = Mathf.Abs(v.x) * xRange[a, 3] + v.y * xRange[a, 4]
                        + v.z * xRange[a, 5]; // for second noise vector
                }

                float redValue = 0f;
                float greenValue = 0f;
                light = 0f;
                for (int a = 0; a < mapCount; a++)
                {
                    // Red and light use the signed polarity and can be negative. Green is always
                    // added, so it stays positive.
                    redValue += Mathf.PerlinNoise(proto1[a] * greenX * intensity
                            + redX, proto2[a] * greenX * intensity) * mapWeight
                        * greenPolarity[a];
                    greenValue += Mathf.PerlinNoise(proto1[a] * greenZ * intensity,
                        proto2[a] * greenZ * intensity + redZ) * mapWeight;
                    light += Mathf.PerlinNoise(proto1[a] * greenY * intensity
                            + redY, proto2[a] * greenY * intensity + redY) * mapWeight
                        * greenPolarity[a];
                }
                // The light value is faded near joints before it is stored in the green channel,
                // where MutateMesh uses it as displacement amplitude.
                light = ClampVertexGreens((BodyPart)i, light, meshVertices[j]);

                meshColors[j] = new Color(1f, light, greenValue, redValue);
            }
            mesh.SetColors(meshColors);

            // The collider mesh receives the same colour field, computed at its own vertices.
            meshColliderInstances[i].vertices = MonsterManager.Instance.partMeshColliderDefaults[i].vertices;
            Mesh colliderMesh = meshColliderInstances[i];
            colliderMesh.GetVertices(meshVertices);
            colliderMesh.GetColors(meshColors);
            colliderMesh.GetUVs(1, colliderUVs); // dump data into unused UV
            for (int j = 0; j < meshColors.Count; j++)
            {
                Vector3 v = meshVertices[j];
                float lightProtoMap = Mathf.Abs(v.x) * mFootX + v.y * mFootY
                    + v.z * mFootZ; // for determining next map counts
                float lightProtoMapC = Mathf.Abs(v.x) * mDigitX + v.y * mDigitY
                    + v.z * mDigitZ;
                float[] proto1 = new float[mapCount];
                float[] proto2 = new float[mapCount];
                for (int a = 0; a < mapCount; a++)
                {
                    // treat vertex as vector number
                    // v * mapTransform + offset
                    proto1[a] = Mathf.Abs(v.x) * xRange[a, 0] + v.y * xRange[a, 1]
                        + v.z * xRange[a, 2]; // for first noise vector
                    proto2[a] = Mathf.Abs(v.x) * xRange[a, 3] + v.y * xRange[a, 4]
                        + v.z * xRange[a, 5]; // for second noise vector
                }

                float redValue = 0f;
                float greenValue = 0f;
                light = 0f;
                for (int a = 0; a < mapCount; a++)
                {
                    redValue += Mathf.PerlinNoise(proto1[a] * greenX * intensity
                    + redX, proto2[a] * greenX * intensity) * mapWeight
                    * greenPolarity[a];
                    greenValue += Mathf.PerlinNoise(proto1[a] * greenZ * intensity,
                        proto2[a] * greenZ * intensity + redZ) * mapWeight;
                    light += Mathf.PerlinNoise(proto1[a] * greenY * intensity
                + redY, proto2[a] * greenY * intensity + redY) * mapWeight
                    * greenPolarity[a];
                }
                light = ClampVertexGreens((BodyPart)i, light, meshVertices[j]);
                meshColors[j] = new Color(1f, light, greenValue, redValue);
            }
            colliderMesh.SetColors(meshColors);
        }
    }

    /// <summary>
    /// Fades a vertex's green value toward zero, or toward one fifth on the torso and hands, near a
    /// part's ends. Mathf.Lerp clamps its t, so beyond the fade zone the value bottoms out. Parts
    /// not listed are returned unchanged.
    /// </summary>
    private float ClampVertexGreens(BodyPart part, float green, Vector3 vertex)
    {
        if (part == BodyPart.Jaw)
        {
            if (vertex.y < -0.2f)
            {
                // At y = −0.4 the jaw factor is (0.4 − 0.2) / 0.4 = 0.5, halving green, and from y
                // = −0.6 down green is 0.
                green = Mathf.Lerp(green, 0f, ((-vertex.y - 0.2f) / 0.4f));
            }
        }
        if (part == BodyPart.LowerArm || part == BodyPart.UpperArm)
        {
            if (vertex.y < -0.2f)
            {
                // Arms and legs fade the same way at both ends: full green between −0.2 and 0.2,
                // and zero beyond ±0.6.
                green = Mathf.Lerp(green, 0f, ((-vertex.y - 0.2f) / 0.4f));
            }
            else if (vertex.y > 0.2f)
            {
                green = Mathf.Lerp(green, 0f, ((vertex.y - 0.2f) / 0.4f));
            }
        }
        else if (part == BodyPart.LowerLeg || part == BodyPart.UpperLeg)
        {
            if (vertex.y < -0.2f)
            {
                green = Mathf.Lerp(green, 0f, ((-vertex.y - 0.2f) / 0.4f));
            }
            else if (vertex.y > 0.2f)
            {
                green = Mathf.Lerp(green, 0f, ((vertex.y - 0.2f) / 0.4f));
            }
        }
        else if (part == BodyPart.Torso)
        {
            // The torso only drops to a fifth of green, reached at y = 0.65 on top and y = −0.8
            // below.
            if (vertex.y > 0f)
            {
                float dst = vertex.y / 0.65f;
                green = Mathf.Lerp(green, green / 5f, dst);
            }
            else
            {
                float dst = -vertex.y / 0.8f;
                green = Mathf.Lerp(green, green / 5f, dst);
            }
        }
        else if (part == BodyPart.Hips)
        {
            // Hips fade to zero over 0.2 below −0.4 and over a sharper 0.1 above 0.5.
            if (vertex.y < -0.4f)
            {
                green = Mathf.Lerp(green, 0f, ((-vertex.y - 0.4f) / 0.2f));
            }
            else if (vertex.y > 0.5f)
            {
                green = Mathf.Lerp(green, 0f, ((vertex.y - 0.5f) / 0.1f));
            }
        }
        else if (part == BodyPart.Hand)
        {
            // Hands fade toward a fifth by |x|, reaching it at |x| = 0.65.
            if (vertex.x > 0f)
            {
                float dst = vertex.x / 0.65f;
                green = Mathf.Lerp(green, green / 5f, dst);
            }
            if (vertex.x < 0f)
            {
                float dst = -vertex.x / 0.65f;
                green = Mathf.Lerp(green, green / 5f, dst);
            }
        }

        return green;
    }

    /// <summary>
    /// Trims the vertices of part mesh colliders per part type so that colliders of neighbouring
    /// parts overlap less, then toggles the colliders so they use the edited meshes. It edits each
    /// collider's shared mesh in place.
    /// </summary>
    private void ClampColliderMeshes()
    {
        List<Vector3> vertices = new List<Vector3>();
        for (int i = 0; i < Enum.GetValues(typeof(BodyPart)).Length; i++)
        {
            Transform[] parts = GetBodyParts((BodyPart)i);
            for (int j = 0; j < parts.Length; j++)
            {
                // Right-side parts are skipped, and Head is only processed with the giant-head
                // upgrade.
                if ((!parts[j].name.Contains("Right") && parts[j].name != "Head")
                    || (parts[j].name == "Head" && data.HasUpgrade(MonsterUpgrade.UpgradeType.l3_mutation_giantHead)))
                {
                    MeshCollider mc = parts[j].GetComponentInChildren<MeshCollider>(true);
                    Mesh mesh = mc.sharedMesh;
                    mesh.GetVertices(vertices);
                    for (int k = 0; k < vertices.Count; k++)
                    {
                        Vector3 vertex = vertices[k];
                        // Jaw colliders keep only y ≥ 0, upper limbs only y ≤ 0, and lower legs
                        // are clipped to y between −0.6 and 0.6.
                        if (parts[j].name == "Jaw")
                        {
                            if (vertex.y < 0)
                            {
                                vertex.y = 0;
                            }
                        }
                        if (parts[j].name.Contains("Upper"))
                        {
                            if (vertex.y > 0)
                            {
                                vertex.y = 0;
                            }
                        }
                        if (parts[j].name.Contains("LowerLeg"))
                        {
                            if (vertex.y < -0.6f)
                            {
                                vertex.y = -0.6f;
                            }
                            if (vertex.y > 0.6f)
                            {
                                vertex.y = 0.6f;
                            }
                        }
                        // With a giant head, head vertices with z below −0.1 are pulled to z = 0,
                        // and hips and torso lose their positive z.
                        if (data.HasUpgrade(MonsterUpgrade.UpgradeType.l3_mutation_giantHead))
                        {
                            if (parts[j].name == "Head")
                            {
                                if (vertex.z < -0.1f)
                                {
                                    vertex.z = 0.0f;
                                }
                            }
                            if (parts[j].name == "Hips" || parts[j].name == "Torso")
                            {
                                if (vertex.z > 0f)
                                {
                                    vertex.z = 0.0f;
                                }
                            }
                        }
                        vertices[k] = vertex;
                    }
                    mesh.SetVertices(vertices);
                }
            }
        }
        // Reset colliders
        MeshCollider[] allParts = GetComponentsInChildren<MeshCollider>();
        // Jaw, digit and tentacle colliders are left as they are. Every other collider is disabled
        // and re-enabled after the mesh edits.
        foreach (MeshCollider mc in allParts)
        {
            if (mc.name != "Jaw" && !mc.name.Contains("Digit") && !mc.name.Contains("Tentacle"))
            {
                mc.enabled = false;
                mc.enabled = true;
            }
        }
    }

    /// <summary>
    /// Repositions joints to template orientation and connections
    /// </summary>
    public void RepositionParts(bool resetRotation = true)
    {
        // Snaps every named body part onto its template. If resetRotation is false, only the
        // position changes and the joint is reattached without resetting its anchor. Parts whose
        // joint has no template child are left where they are.
        for (int i = 0; i < Enum.GetValues(typeof(BodyPart)).Length; i++)
        {
            Transform[] part = GetBodyParts((BodyPart)i);
            foreach (Transform p in part)
            {
                CharacterJoint joint = p.GetComponent<CharacterJoint>();

                // In the lab the torso is turned back to face world −z first, so templates hanging
                // off it are in their reference orientation.
                if (LabSpawner.Instance != null)
                {
                    torso.forward = -Vector3.forward;
                }
                if (joint)
                {
                    Rigidbody cBody = joint.connectedBody;
                    if (joint.connectedBody.transform.childCount > 0)
                    {
                        string partName = p.name;

                        Transform cTemplate = joint.connectedBody.transform.Find(partName);
                        if (cTemplate)
                        {
                            // center rotation
                            joint.connectedBody = null;
                            p.position = cTemplate.position;
                            if (resetRotation)
                            {
                                p.rotation = cTemplate.rotation;
                                joint.connectedBody = cBody;
                                joint.anchor = Vector3.zero;
                            }
                            else
                            {
                                joint.connectedBody = cBody;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Like RepositionParts but covers every MutablePart, including upgrade limbs and digits. In
    /// the lab the torso faces world −z; elsewhere only its pitch and roll are zeroed, so it keeps
    /// its heading.
    /// </summary>
    public void RepositionAllParts(bool resetRotation = true)
    {
        MutablePart[] parts = GetComponentsInChildren<MutablePart>();
        foreach(MutablePart p in parts)
        {
            CharacterJoint joint = p.GetComponent<CharacterJoint>();
            if (LabSpawner.Instance != null)
            {
                torso.forward = -Vector3.forward;
            }
            else
            {
                Vector3 rot = torso.localEulerAngles;
                rot.x = 0f;
                rot.z = 0f;
                torso.localEulerAngles = rot;
            }
            if (joint)
            {
                Rigidbody cBody = joint.connectedBody;
                if (joint.connectedBody.transform.childCount > 0)
                {
                    string partName = p.name;

                    Transform cTemplate = joint.connectedBody.transform.Find(partName);
                    if (cTemplate)
                    {
                        // center rotation
                        joint.connectedBody = null;
                        p.transform.position = cTemplate.position;
                        if (resetRotation)
                        {
                            p.transform.rotation = cTemplate.rotation;
                            joint.connectedBody = cBody;
                            joint.anchor = Vector3.zero;
                        }
                        else
                        {
                            joint.connectedBody = cBody;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Parts are snapped back to their templates whenever the component is disabled.
    /// </summary>
    void OnDisable()
    {
        RepositionParts();
    }

    /// <summary>
    /// Grows a box from the torso renderer's centre to enclose every cached renderer, skipping
    /// destroyed ones and any named Tentacle. The result is stored and returned.
    /// </summary>
    public Bounds UpdateBounds()
    {
        bounds = new Bounds(torso.GetComponentInChildren<Renderer>().bounds.center, Vector3.zero);
        for (int i = 0; i < Renderers().Length; i++)
        {
            if (renderers[i] != null && !renderers[i].name.Contains("Tentacle"))
            {
                bounds.Encapsulate(Renderers()[i].bounds);
            }
        }

        return bounds;
    }

    /// <summary>
    /// Returns the box from the last UpdateBounds call without recomputing it.
    /// </summary>
    public Bounds GetBounds()
    {
        return bounds;
    }

    /// <summary>
    /// Offset from pivot center to the body centre.
    /// </summary>
    public Vector3 GetBoundsOffset()
    {
        // Subtracts the last computed bounds centre from the torso position, so it is only as
        // current as the last UpdateBounds.
        return torso.position - bounds.center;
    }

    /// <summary>
    /// Mutate a monster that is regenerated from saved data.
    /// </summary>
    public void MutateFromData()
    {
        // Rebuilds a saved monster. Saved template angles are written back for every non-digit
        // part, the saved vertex radii are applied, and then the same rebuild steps as EndMutation
        // run, without releasing physics or resetting the pose.
        for (int i = 0; i < Enum.GetValues(typeof(BodyPart)).Length; i++)
        {
            if (i != (int)BodyPart.Digit)
            {
                Transform[] body = GetBodyParts((BodyPart)i);
                for (int j = 0; j < body.Length; j++)
                {
                    MutablePart bodyPart = body[j].GetComponent<MutablePart>();
                    CharacterJoint joint = body[j].GetComponent<CharacterJoint>();
                    if (joint)
                    {
                        Transform parent = joint.connectedBody.transform;
                        Transform template = parent.Find(body[j].name);
                        // Writing the template angle is enough to restore the pose, because
                        // RepositionParts then snaps each part onto its template.
                        template.localEulerAngles = bodyPart.rotation;
                    }
                }
            }
        }

        // Vertex data goes first because eyes, teeth, colliders and UVs all read the restored
        // meshes.
        ApplyVertexData();

        RepositionParts();
        RelocateEyes();
        ConfigureTeeth();
        UpdateExtraMutations();
        UpdateMassRatio();
        ClampColliderMeshes();

        maturity = 1f;

        ConfigureBits();
        ScaleUVs();
    }

    /// <summary>
    /// Scales bit width and height by one factor and depth by another, each within ±1% times
    /// strength, so ±5% at strength 5.
    /// </summary>
    private void MutateBits()
    {
        Vector3 scaling = data.bitsSize;
        float change = 1f + UnityEngine.Random.Range(-0.01f, 0.01f) * currentMutationStrength;
        scaling.x *= change;
        scaling.y *= change;
        float z = 1f + UnityEngine.Random.Range(-0.01f, 0.01f) * currentMutationStrength;
        scaling.z *= z;
        data.bitsSize = scaling;
    }

    /// <summary>
    /// Chooses bit count, size, mesh variant and the torso vertices the bits sit on. Only half the
    /// count is chosen as vertices, because ConfigureBits mirrors each one across x.
    /// </summary>
    private void RandomizeBits()
    {
        // randomize bits mesh, bits count, etc
        int bitCount = UnityEngine.Random.Range(1, 50) * 2;
        float bitSize = UnityEngine.Random.Range(0.025f, 0.2f);
        float bitRoundness = UnityEngine.Random.Range(0.05f, 0.15f);
        Vector3 bitScale = new Vector3(bitSize, bitSize, bitRoundness);
        int bitIndex = UnityEngine.Random.Range(0, MonsterManager.Instance.bits.Length);
        // Range(1, 50) gives 1 to 49, so bitCount is an even number from 2 to 98, and half of it
        // is stored as vertex indices.
        int[] bitVertices = new int[bitCount / 2];

        // store randomized bits vertices
        Mesh mesh = transform.Find("Torso").GetComponentInChildren<MeshFilter>().sharedMesh;
        Vector3[] vertices = mesh.vertices;
        for (int i = 0; i < bitVertices.Length; i++)
        {
            // Draws repeat until a vertex is at least 30° from up and 60° from forward, so the
            // torso mesh must contain such a vertex.
            int index = UnityEngine.Random.Range(0, vertices.Length);
            float angle = Vector3.Angle(vertices[index], Vector3.up);
            float forwardAngle = Vector3.Angle(vertices[index], Vector3.forward);
            while (angle < 30f || forwardAngle < 60f)
            {
                index = UnityEngine.Random.Range(0, vertices.Length);
                angle = Vector3.Angle(vertices[index], Vector3.up);
                forwardAngle = Vector3.Angle(vertices[index], Vector3.forward);
            }

            bitVertices[i] = index;
        }

        data.bitsCount = bitCount;
        data.bitsSize = bitScale;
        data.bitsIndex = bitIndex;
        data.bitsVertexIndices = bitVertices;
    }

    /// <summary>
    /// Replaces the torso's particle emitter with a new one from the stored prefab index. It lays
    /// out the particle array with one particle at each stored torso vertex and a mirrored one on
    /// the other side, each facing outward from the torso origin.
    /// </summary>
    private void ConfigureBits()
    {
        int bitCount = data.bitsCount;

        // destroy old bits
        ParticleSystem[] bits = transform.Find("Torso").GetComponentsInChildren<ParticleSystem>();
        // Old emitters under the torso are destroyed so that repeated calls do not stack them.
        for (int i = 0; i < bits.Length; i++)
        {
            Destroy(bits[i].gameObject);
        }

        // instantiate bits
        bodyEmitter = Instantiate(MonsterManager.Instance.bits[data.bitsIndex]).GetComponent<ParticleSystem>();
        // The emitter is parented to the torso with an identity local transform, so particle
        // positions given in torso mesh space land on the surface.
        bodyEmitter.transform.parent = transform.Find("Torso");
        bodyEmitter.transform.localPosition = Vector3.zero;
        bodyEmitter.transform.localRotation = Quaternion.identity;
        bodyEmitter.transform.localScale = Vector3.one;
        bodyEmitter.GetComponent<Renderer>().sharedMaterial = bodyMat;

        // update particle struct
        Mesh mesh = transform.Find("Torso").GetComponentInChildren<MeshFilter>().sharedMesh;
        Vector3[] vertices = mesh.vertices;
        Color[] colours = mesh.colors;
        // Half the particles take colours from the torso mesh's vertex colours, so
        // data.bitsVertexIndices must hold at least half of bitsCount entries.
        bodyParticles = new ParticleSystem.Particle[bitCount];
        particleColours = new Color[bitCount / 2];
        for (int i = 0; i < bodyParticles.Length / 2; i++)
        {
            int index = data.bitsVertexIndices[i];
            Vector3 vert = vertices[index];
            particleColours[i] = colours[index];
            bodyParticles[i].position = vert;
            bodyParticles[i].startSize3D = data.bitsSize;
            // The mirrored particle negates x, as teeth and right eyes do, and shares size and
            // colour with its partner.
            bodyParticles[i + (bodyParticles.Length / 2)].position = new Vector3(-vert.x, vert.y, vert.z);
            bodyParticles[i + (bodyParticles.Length / 2)].startSize3D = data.bitsSize;
            // LookRotation of the vertex position turns each particle to face away from the mesh
            // origin.
            bodyParticles[i].rotation3D = Quaternion.LookRotation(vert).eulerAngles;
            bodyParticles[i + (bodyParticles.Length / 2)].rotation3D = Quaternion.LookRotation(new Vector3(-vert.x, vert.y, vert.z)).eulerAngles;
        }
    }

    /// <summary>
    /// Every frame it reapplies particle colours and pushes the whole particle array to the
    /// emitter, then advances the blink clock.
    /// </summary>
    private void Update()
    {
        if (bodyEmitter != null)
        {
            for (int i = 0; i < bodyParticles.Length / 2; i++)
            {
                bodyParticles[i].startColor = particleColours[i];
                bodyParticles[i + (bodyParticles.Length / 2)].startColor = particleColours[i];
            }
            bodyEmitter.SetParticles(bodyParticles, bodyParticles.Length);
        }

        // With a target of 2, eyes close once the timer passes 2 and reopen after 2.1, when the
        // timer resets and a new target between 0.25 and 5 seconds is drawn. Eyes start closed, so
        // the first reopening comes at the first target plus 0.1.
        blinkTimer += Time.deltaTime;
        if (blinkTimer > blinkTarget && eyesOpen)
        {
            Blink(false);
        }
        else if (blinkTimer > blinkTarget + 0.1f)
        {
            // A monster that is not alive keeps its eyes closed, but the timer still resets.
            if (pc.IsAlive)
            {
                Blink(true);
            }
            blinkTimer = 0f;
            blinkTarget = UnityEngine.Random.Range(0.25f, 5f);
        }
    }

    /// <summary>
    /// Opens or closes the eyes by swapping the material on every non-lid renderer under Eyes:
    /// eyeMat when open, bodyMat when closed.
    /// </summary>
    public void Blink(bool open)
    {
        eyesOpen = open;

        Transform eyesParent = transform.Find("Head").Find("Head").Find("Eyes");
        Renderer[] eyes = eyesParent.GetComponentsInChildren<Renderer>();
        if (open)
        {
            for (int i = 0; i < eyes.Length; i++)
            {
                if (eyes[i].name != "Lid")
                {
                    eyes[i].sharedMaterial = eyeMat;
                }
            }
        }
        else
        {
            for (int i = 0; i < eyes.Length; i++)
            {
                if (eyes[i].name != "Lid")
                {
                    eyes[i].sharedMaterial = bodyMat;
                }
            }
        }
    }

    /// <summary>
    /// Applies newly unlocked upgrades by rebuilding digits, attaching upgrade limbs and
    /// recomputing masses. In the lab it returns the active tube's result from repositioning the
    /// monster; elsewhere it returns true.
    /// </summary>
    public bool UpdateForMonsterUpgrades()
    {
        ClearDigits();
        ConfigureDigits(true);
        UpdateExtraMutations();
        UpdateMassRatio();
        if (LabSpawner.Instance)
        {
            return LabSpawner.Instance.GetActiveTube().RepositionOccupant();
        }
        return true;
    }

    /// <summary>
    /// Rebuilds every part mesh and collider mesh from saved data. Each default vertex direction is
    /// multiplied by its saved radius, vertex colours are restored, and collider red and blue are
    /// set to 1. Saved arrays must match the default vertex counts.
    /// </summary>
    private void ApplyVertexData()
    {
        MonsterData.MeshData[] datas = data.meshDatas;
        List<Color> colours = new List<Color>();
        List<Vector3> meshVertices = new List<Vector3>();

        for (int i = 0; i < datas.Length; i++)
        {
            MonsterManager.Instance.partMeshDefaults[i].GetVertices(meshVertices);
            for (int j = 0; j < meshVertices.Count; j++)
            {
                // A default vertex at (0, 0.5, 0) with a saved radius of 0.62 becomes (0, 0.62,
                // 0).
                meshVertices[j] = meshVertices[j].normalized * datas[i].vertexOffsets[j];
            }
            meshInstances[i].SetVertices(meshVertices);
            meshInstances[i].colors = datas[i].vertexColors;
            meshInstances[i].RecalculateNormals();
            meshInstances[i].RecalculateBounds();

            MonsterManager.Instance.partMeshColliderDefaults[i].GetVertices(meshVertices);
            for (int j = 0; j < meshVertices.Count; j++)
            {
                meshVertices[j] = meshVertices[j].normalized * datas[i].vertexOffsetsCollider[j];
            }
            meshColliderInstances[i].SetVertices(meshVertices);
            meshColliderInstances[i].RecalculateNormals();
            meshColliderInstances[i].GetColors(colours);
            for (int j = 0; j < data.meshDatas[i].colliderA.Length; j++)
            {
                // Collider colours get red and blue fixed at 1, with the saved green and alpha
                // that MutateMesh recorded.
                colours[j] = new Color(1f, data.meshDatas[i].colliderG[j], 1f, data.meshDatas[i].colliderA[j]);
            }
            meshColliderInstances[i].SetColors(colours);
        }
    }

    /// <summary>
    /// Destroys every digit, inactive ones included, and resets the digit bookkeeping on all hands
    /// and on active feet.
    /// </summary>
    public void ClearDigits()
    {
        MutablePart[] parts = GetComponentsInChildren<MutablePart>(true);
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].bodyPart == BodyPart.Digit)
            {
                // Destroy is deferred, so each digit is detached first to keep it out of hierarchy
                // searches such as ConfigureDigits later in the same frame.
                parts[i].transform.parent = null;
                Destroy(parts[i].gameObject);
            }
        }
        MonsterHand[] hands = GetComponentsInChildren<MonsterHand>(true);
        for (int i = 0; i < hands.Length; i++)
        {
            hands[i].ResetDigits();
        }
        Foot[] feet = GetComponentsInChildren<Foot>();
        for (int i = 0; i < feet.Length; i++)
        {
            feet[i].ResetDigits();
        }
    }

    /// <summary>
    /// Builds digits on active hands from digitConfig and digitSegments, and on active feet from
    /// toeConfig with one segment. refresh is passed through to each hand and foot.
    /// </summary>
    public void ConfigureDigits(bool refresh)
    {
        MonsterHand[] hands = GetComponentsInChildren<MonsterHand>();
        for (int i = 0; i < hands.Length; i++)
        {
            hands[i].ConfigureDigits(data.digitConfig, data.digitSegments, refresh);
        }
        Foot[] feet = GetComponentsInChildren<Foot>();
        for (int i = 0; i < feet.Length; i++)
        {
            feet[i].ConfigureDigits(data.toeConfig, 1, refresh);
        }
    }

    /// <summary>
    /// Places teeth on the head mesh while the head is unrotated, then mirrors them across x. Old
    /// teeth are destroyed first, and the head's rotation is restored at the end.
    /// </summary>
    public void ConfigureTeeth()
    {
        Transform head = transform.Find("Head");
        Quaternion defaultRotation = head.rotation;
        head.rotation = Quaternion.identity;
        Transform teeths = head.Find("Head").Find("Teeth");

        // reset teeth
        foreach (Transform t in teeths)
        {
            Destroy(t.gameObject);
        }

        // The instanced head mesh is used, so teeth follow the mutated mouth shape.
        Mesh hmesh = meshInstances[(int)BodyPart.Head];
        Vector3[] hVerts = hmesh.vertices;
        Vector3[] hNorms = hmesh.normals;

        List<GameObject> teethPositions = new List<GameObject>();
        for (int i = 0; i < hNorms.Length; i++)
        {
            // Only vertices in a front band with z > 0.25, y between −0.3 and 0, and x between 0
            // and 0.5 are eligible, and only if their normal points more than 140° from up,
            // meaning mostly downward.
            if (hVerts[i].z > 0.25f && hVerts[i].y < 0 && hVerts[i].y > -0.3f && hVerts[i].x > 0 && hVerts[i].x < 0.5f)
            {
                float angle = Vector3.Angle(hNorms[i], Vector3.up);
                if (angle > 140f)
                {
                    GameObject newTooth = Instantiate(MonsterManager.Instance.toothPrefab);
                    newTooth.transform.parent = teeths;
                    // Each tooth sits 0.05 behind its vertex, points against the normal, and gets
                    // a random thin size.
                    newTooth.transform.localPosition = hVerts[i] - (Vector3.forward * 0.05f);
                    newTooth.transform.up = -hNorms[i];
                    newTooth.transform.localScale = new Vector3(UnityEngine.Random.Range(0.025f, 0.05f),
                        UnityEngine.Random.Range(0.05f, 0.15f), UnityEngine.Random.Range(0.025f, 0.05f));
                    teethPositions.Add(newTooth);
                }
            }
        }

        // mirror them for symmetry, kinda
        for (int i = 0; i < teethPositions.Count; i++)
        {
            // Each copy negates the x position and the x of the up direction and keeps the scale,
            // so the total tooth count is double the eligible vertices.
            GameObject newTooth = Instantiate(MonsterManager.Instance.toothPrefab);
            newTooth.transform.parent = teeths;
            Vector3 newPos = teethPositions[i].transform.localPosition;
            newPos.x *= -1;
            Vector3 newRot = teethPositions[i].transform.up;
            newRot.x *= -1;
            newTooth.transform.localPosition = newPos;
            newTooth.transform.up = newRot;
            newTooth.transform.localScale = teethPositions[i].transform.localScale;
        }
        head.rotation = defaultRotation;
    }

    public void ToggleEyes(bool enabled)
    {
        Transform eyesParent = transform.Find("Head").Find("Head").Find("Eyes");
        for (int i = 0; i < eyesParent.childCount; i++)
        {
            eyesParent.GetChild(i).gameObject.SetActive(enabled);
        }
    }

    /// <summary>
    /// Coroutine that grows the monster from 0.1 scale to full size over about five seconds. The
    /// first right and left feet stay anchored at their original midpoint, the camera zooms if
    /// asked, and controller, feet and physics are handed back at the end. pc must have at least
    /// one foot on each side.
    /// </summary>
    public IEnumerator GrowUp(bool adjustCamera = true)
    {
        float timer = 0f;
        float time = 5f;
        float resetCount = 0f;
        Rigidbody[] rigidbodies = GetComponentsInChildren<Rigidbody>();

        // The starting foot midpoint is kept as the anchor that every later recentre returns to.
        Vector3 footCenter = Vector3.Lerp(pc.rightFeet[0].transform.position, pc.leftFeet[0].transform.position, 0.5f);
        Utilities.RecenterOrganism(transform, footCenter);

        pc.enabled = false;
        Foot[] feet = GetComponentsInChildren<Foot>();
        for (int i = 0; i < feet.Length; i++)
        {
            feet[i].enabled = false;
        }

        // Controller and feet are disabled first so that they do not act while the body is
        // rescaled.
        Vector3 startingScale = Vector3.one * 0.1f;
        transform.localScale = startingScale;
        RepositionAllParts();
        Vector3 newFootCenter = Vector3.Lerp(pc.rightFeet[0].transform.position, pc.leftFeet[0].transform.position, 0.5f);
        Utilities.RecenterOrganism(transform, newFootCenter);
        // After recentring on the new foot midpoint, the root goes back to the original midpoint,
        // so the feet stay in place as the body changes size.
        transform.position = footCenter;
        MainCamera.Instance.GetCamera().fieldOfView = 55f;
        GameplayCamera.Instance.SnapToTarget();
        yield return new WaitForSeconds(1f);
        // timer advances by deltaTime / 5, so growth takes about five seconds after the one-second
        // wait, and the field of view narrows from 55 to 30 along the way.
        while (timer < 1f)
        {
            timer += Time.deltaTime / time;
            if (adjustCamera)
            {
                GameplayCamera.Instance.AdjustCameraHeight(Time.deltaTime / 1.5f);
                MainCamera.Instance.GetCamera().fieldOfView = Mathf.Lerp(55f, 30f, timer);
            }
            transform.localScale = Vector3.Lerp(startingScale, Vector3.one, timer);
            yield return null;
            
            // Every 0.2 of progress the parts are snapped to their templates, the monster is
            // recentred and the rigidbodies are put to sleep, keeping the growing ragdoll from
            // drifting. The first check passes on the first frame because resetCount starts at 0.
            if (timer > resetCount)
            {
                pc.Rumble(resetCount, 0.5f);
                RepositionAllParts();
                newFootCenter = Vector3.Lerp(pc.rightFeet[0].transform.position, pc.leftFeet[0].transform.position, 0.5f);
                Utilities.RecenterOrganism(transform, newFootCenter);
                AudioManager.Instance.PlaySound(AudioManager.SoundType.RapidGrowth, torso.position, 1f);
                transform.position = footCenter;
                resetCount += 0.2f;
                for (int i = 0; i < rigidbodies.Length; i++)
                {
                    rigidbodies[i].Sleep();
                }

                if (resetCount == 0.6f)
                {
                    GameplayManager.Instance.SetBigText("READY");
                }
                else if (resetCount == 0.8f)
                {
                    GameplayManager.Instance.SetBigText("LETS");
                }
                else if (resetCount == 1f)
                {
                    GameplayManager.Instance.SetBigText("GO");
                }
            }
        }
        // After the loop, parts are snapped and recentred one last time at full scale.
        GameplayManager.Instance.SetBigText(string.Empty);
        RepositionAllParts();
        newFootCenter = Vector3.Lerp(pc.rightFeet[0].transform.position, pc.leftFeet[0].transform.position, 0.5f);
        Utilities.RecenterOrganism(transform, newFootCenter);
        transform.position = footCenter;
        for (int i = 0; i < rigidbodies.Length; i++)
        {
            if (!rigidbodies[i].name.Contains("Horn"))
            {
                // Every rigidbody except horns returns to physics before the controller, feet and
                // stabilization take over.
                rigidbodies[i].isKinematic = false;
            }
        }

        pc.hud.gameObject.SetActive(true);
        GetComponentInChildren<BodyStabilizer>().overrideStabilization = false;
        pc.enabled = true;
        for (int i = 0; i < feet.Length; i++)
        {
            feet[i].enabled = true;
        }
    }

    /// <summary>
    /// Destroys the mesh copies made by InstanceMeshes, since they belong to this monster alone.
    /// </summary>
    void OnDestroy()
    {
        foreach (Mesh m in meshInstances)
        {
            Destroy(m);
        }
        foreach (Mesh m in meshColliderInstances)
        {
            Destroy(m);
        }
    }
}
