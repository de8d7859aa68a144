/*
 * Builds the titan prefab and the small digit, eye, tooth and bit prefabs that go with it, and
 * caches all of them in static fields for reuse. TitanPrefab returns early while the cached titan
 * still exists; otherwise it first reads the Monster layer, because Node, Visual and the digit
 * prefab stamp that layer on what they create. BuildTitan assembles a ragdoll from Part calls:
 * each part is a Rigidbody with a MutablePart, jointed to the body it hangs from and posed on a
 * new socket under it. TitanMeshes lazily makes one render cube and one collider cube per
 * Mutator.BodyPart name, and every part of a kind shares them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The titan prefab (MonsterManager.defaultMonster): jointed cube parts, each on a socket of the body it hangs
/// from, the extra limbs of the monster upgrades (hidden until unlocked), and the part, digit, eye, tooth and
/// body-bit assets MonsterManager hands out. Built once and reused by every scene.
/// </summary>
public static partial class Scenes {
    static GameObject titan, digitPrefab, eyePrefab, toothPrefab;
    static GameObject[] bitPrefabs;
    static Mesh[] titanMeshes, titanColliderMeshes;
    /// <summary>
    /// Holds the layer that Node stamps on objects; it stays 0 until TitanPrefab sets it, which
    /// happens before any Node call.
    /// </summary>
    static int monsterLayer;

    /// <summary>One cube per Mutator.BodyPart (render or collider copy), white vertex colours for the mutation maps.</summary>
    public static Mesh[] TitanMeshes(bool collider) {
        // Both arrays are filled together on the first call, so checking titanMeshes alone covers
        // both of them.
        if (titanMeshes == null) {
            // Part and the digit prefab index these arrays by (int)BodyPart, while the names come
            // back in order of their enum values.
            string[] parts = Enum.GetNames(typeof(Mutator.BodyPart));
            titanMeshes = new Mesh[parts.Length];
            titanColliderMeshes = new Mesh[parts.Length];
            for (int i = 0; i < parts.Length; i++) {
                titanMeshes[i] = PartMesh(parts[i]);
                // The collider copy is a separate cube whose name gets a "Collider" suffix, for
                // example "Torso" and "TorsoCollider".
                titanColliderMeshes[i] = PartMesh(parts[i] + "Collider");
            }
        }
        return collider ? titanColliderMeshes : titanMeshes;
    }
    static Mesh PartMesh(string name) {
        var m = Art.Cube(name);
        var c = new Color[m.vertexCount];
        // Mesh.colors needs one entry per vertex, so the array length matches vertexCount.
        for (int i = 0; i < c.Length; i++) c[i] = Color.white;
        m.colors = c;
        return m;
    }

    static GameObject Node(string name, Transform parent, Vector3 local) {
        var go = Art.Child(name, parent);
        go.transform.localPosition = local;
        go.layer = monsterLayer;
        return go;
    }
    static GameObject Visual(string name, Transform parent, Vector3 local, Mesh mesh, Mesh collider = null) {
        var go = Node(name, parent, local);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = Art.Material(name);
        // A MeshCollider is added only when a collider mesh is passed, so the horn, laser, claw
        // and lid get none from here.
        if (collider != null) go.AddComponent<MeshCollider>().sharedMesh = collider;
        return go;
    }

    /// <summary>
    /// A jointed part: Rigidbody, MutablePart, CharacterJoint to `connect` (none for the torso), its mesh as the
    /// first child (named like the part), posed on a new socket of `connect` named like the part.
    /// </summary>
    static Rigidbody Part(Transform parent, string name, Mutator.BodyPart kind, Mutator.PartGroup group, Rigidbody connect,
        Vector3 socket, Vector3 meshOffset, float mass = 1f) {
        // The part starts at the origin of `parent`, which is the root or a hidden group rather
        // than the body it hangs from, so every jointed Rigidbody stays a sibling and is not
        // nested.
        var go = Node(name, parent, Vector3.zero);
        var rb = go.AddComponent<Rigidbody>();
        rb.drag = 2f;
        rb.angularDrag = 2f;
        var mp = go.AddComponent<MutablePart>();
        mp.bodyPart = kind;
        mp.partGroup = group;
        mp.baseMass = mass;
        // Records the original joint target; it is null for the torso.
        mp.defaultConnection = connect;
        if (connect != null) {
            go.AddComponent<CharacterJoint>().connectedBody = connect;
            // The socket is a new child of `connect`, placed at `socket` in its local space and
            // named like the part. The part copies the socket's world pose: for example, the head
            // sits 0.5 above the torso origin.
            Transform s = Node(name, connect.transform, socket).transform;
            go.transform.position = s.position;
            go.transform.rotation = s.rotation;
        }
        // This mesh child is the part's first child, and BuildTitan relies on that when it takes
        // the skull with GetChild(0).
        Visual(name, go.transform, meshOffset, TitanMeshes(false)[(int)kind], TitanMeshes(true)[(int)kind]);
        return rb;
    }

    /// <summary>Slots for fingers or toes on a hand or foot; configuration c uses the first 2, 3 or 4 slots.</summary>
    static MonsterHand.DigitConfiguration[] Digits(Transform body, string prefix, int configs, float y, float z) {
        var slots = new Transform[4];
        // Four slots spaced 0.2 apart along x, at -0.3, -0.1, 0.1 and 0.3.
        for (int i = 0; i < slots.Length; i++) slots[i] = Node(prefix + i, body, new Vector3(-0.3f + 0.2f * i, y, z)).transform;
        var result = new MonsterHand.DigitConfiguration[configs];
        for (int c = 0; c < configs; c++)
            result[c] = new MonsterHand.DigitConfiguration { digitSlots = slots[..(2 + c % 3)] };
        return result;
    }

    static MonsterHand Hand(Rigidbody hand, string side, string button) {
        var mh = hand.gameObject.AddComponent<MonsterHand>();
        mh.buttonString = button;
        // Hands get five configurations, with digits at y -0.9 and names such as DigitRight0.
        mh.digitConfigs = Digits(hand.transform, "Digit" + side, 5, -0.9f, 0f);
        return mh;
    }

    static Foot Foot(Rigidbody foot, string side) {
        var f = foot.gameObject.AddComponent<Foot>();
        // Feet get four configurations (2, 3, 4 and 2 toes), with toes at y -0.4 and 0.6 forward.
        f.digitConfigs = Digits(foot.transform, "DigitToe" + side, 4, -0.4f, 0.6f);
        f.shockwaveLayers = LayerMask.GetMask("Structure", "Vehicle", "Human", "Debris");
        Node("Debris", foot.transform, Vector3.zero).AddComponent<ParticleSystem>().gameObject.AddComponent<ParticleSystemRenderer>();
        return f;
    }

    /// <summary>The titan prefab, built once (again after the engine was reset).</summary>
    public static GameObject TitanPrefab() {
        // Unity's bool test on an object is false once it is destroyed, so a destroyed titan
        // rebuilds this prefab and every other cached prefab.
        if (titan) return titan;
        // The layer must be read before BuildTitan and the digit prefab run, because Node assigns
        // it to every object it creates.
        monsterLayer = LayerMask.NameToLayer("Monster");
        titan = Host.NewPrefab("Titan", BuildTitan);
        digitPrefab = Host.NewPrefab("Digit", go => {
            go.layer = monsterLayer;
            go.AddComponent<Rigidbody>().drag = 2f;
            // The digit's joint is left without a connected body here, and its claw child starts
            // hidden.
            go.AddComponent<CharacterJoint>();
            var mp = go.AddComponent<MutablePart>();
            mp.bodyPart = Mutator.BodyPart.Digit;
            mp.baseMass = 0.1f;
            Visual("Digit", go.transform, new Vector3(0, -0.5f, 0), TitanMeshes(false)[(int)Mutator.BodyPart.Digit], TitanMeshes(true)[(int)Mutator.BodyPart.Digit]);
            Visual("Claw", go.transform, new Vector3(0, -1f, 0), Art.Cube("Claw", 0.5f)).SetActive(false);
        });
        eyePrefab = Host.NewPrefab("Eye", go => {
            go.transform.localScale = Vector3.one * 0.3f;
            go.AddComponent<MeshFilter>().sharedMesh = Art.Cube("Eye");
            go.AddComponent<MeshRenderer>();
            Visual("Lid", go.transform, Vector3.zero, Art.Cube("Lid"));
        });
        toothPrefab = Host.NewPrefab("Tooth", go => {
            go.AddComponent<MeshFilter>().sharedMesh = Art.Cube("Tooth");
            go.AddComponent<MeshRenderer>();
        });
        bitPrefabs = new GameObject[2];
        // Makes two bit prefabs, named Bits0 and Bits1.
        for (int i = 0; i < bitPrefabs.Length; i++)
            bitPrefabs[i] = Host.NewPrefab("Bits" + i, go => { go.AddComponent<ParticleSystem>(); go.AddComponent<ParticleSystemRenderer>(); });
        return titan;
    }

    static void BuildTitan(GameObject go) {
        go.layer = monsterLayer;
        Transform root = go.transform;
        go.AddComponent<MonsterData>().data = new MonsterData.SavedMonsterData(); // as Unity's serializer leaves it
        var mutator = go.AddComponent<Mutator>();
        mutator.skinNormals = new[] { Art.Texture("SkinScales"), Art.Texture("SkinWarts"), Art.Texture("SkinSmooth") };
        go.AddComponent<MonsterVoice>();
        var pc = go.AddComponent<PlayerController>();
        pc.enabled = false; // AssignPlayer turns it on

        // Short aliases keep the Part calls below on one line each.
        const Mutator.BodyPart H = Mutator.BodyPart.Head, T = Mutator.BodyPart.Torso, UA = Mutator.BodyPart.UpperArm,
            LA = Mutator.BodyPart.LowerArm, HA = Mutator.BodyPart.Hand, HI = Mutator.BodyPart.Hips, UL = Mutator.BodyPart.UpperLeg,
            LL = Mutator.BodyPart.LowerLeg, F = Mutator.BodyPart.Foot, J = Mutator.BodyPart.Jaw;
        const Mutator.PartGroup GH = Mutator.PartGroup.Head, GB = Mutator.PartGroup.Body, GA = Mutator.PartGroup.Arms, GL = Mutator.PartGroup.Legs;
        // `down` puts a mesh half a unit below its part's origin, and `hang` puts the next
        // segment's socket one unit below its parent's origin. For example, the lower arm joins
        // the upper arm at (0, -1, 0) in upper-arm space.
        Vector3 down = new Vector3(0, -0.5f, 0), hang = new Vector3(0, -1f, 0);

        // The body faces -z, towards the lab camera; sockets are in the local space of the body they sit on.
        var torso = Part(root, "Torso", T, GB, null, Vector3.zero, Vector3.zero, 3f);
        // The torso sits 3.6 up and is turned 180 degrees about y, which is how the body comes to
        // face -z.
        torso.transform.localPosition = new Vector3(0, 3.6f, 0);
        torso.transform.localRotation = Quaternion.Euler(0, 180, 0);
        mutator.torso = torso.transform;
        var stabilizer = torso.gameObject.AddComponent<BodyStabilizer>();
        stabilizer.overrideStabilization = true; // GrowUp hands balance over at the mission start

        var head = Part(root, "Head", H, GH, torso, new Vector3(0, 0.5f, 0), new Vector3(0, 0.5f, 0), 1.5f);
        // The skull is the head's mesh child that Part created, so the eye, teeth, horn, laser and
        // fire nodes follow the head's mesh offset.
        Transform skull = head.transform.GetChild(0);
        foreach (string n in new[] { "Eyes", "Teeth" }) Node(n, skull, Vector3.zero);
        Node("EyeLeft", skull, new Vector3(-0.25f, 0.2f, 0.5f));
        Node("EyeRight", skull, new Vector3(0.25f, 0.2f, 0.5f));
        Visual("Horn", skull, new Vector3(0, 0.6f, 0.3f), Art.Cube("Horn", 0.3f)).SetActive(false);
        var laser = Visual("LaserBeam", skull, new Vector3(0, 0.2f, 3f), Art.Cube("LaserBeam"));
        laser.transform.localScale = new Vector3(0.2f, 0.2f, 5f);
        // A trigger collider only reports contacts when a Rigidbody is involved, and making that
        // Rigidbody kinematic keeps the beam out of the physics simulation; the beam starts
        // inactive.
        laser.AddComponent<BoxCollider>().isTrigger = true;
        laser.AddComponent<Rigidbody>().isKinematic = true;
        laser.AddComponent<LaserBeam>().heatDeathMat = Art.Material("HeatDeath");
        laser.SetActive(false);
        pc.laserBeam = laser;
        var fire = Node("FireBreath", skull, new Vector3(0, -0.1f, 0.6f));
        pc.fireBreath = fire.AddComponent<ParticleSystem>();
        fire.AddComponent<ParticleSystemRenderer>();
        // The jaw hangs from the head rather than the torso, at (0, 0.1, 0.1) in head space.
        Part(root, "Jaw", J, GH, head, new Vector3(0, 0.1f, 0.1f), new Vector3(0, -0.1f, 0.2f), 0.5f);

        var hips = Part(root, "Hips", HI, GB, torso, new Vector3(0, -0.5f, 0), new Vector3(0, -0.3f, 0), 2f);
        pc.torso = torso; pc.hips = hips; // enemies aim at the torso before the controller's Start
        Node("Head", hips.transform, new Vector3(0, 0.9f, 0.2f)); // where the giant head hangs

        var hands = new Rigidbody[2];
        var monsterHands = new MonsterHand[2];
        var feet = new Foot[2];
        string[] sides = { "Right", "Left" };
        // s = 0 is the right side with x = +1, and s = 1 is the left side with x = -1, which
        // mirrors every socket's x offset.
        for (int s = 0; s < 2; s++) {
            string side = sides[s];
            float x = s == 0 ? 1f : -1f;
            // The arm chain runs torso, upper arm, lower arm, hand; the parts below the shoulder
            // are each placed at `hang` in their parent's space.
            var upper = Part(root, "UpperArm" + side, UA, GA, torso, new Vector3(0.6f * x, 0.4f, 0), down);
            var lower = Part(root, "LowerArm" + side, LA, GA, upper, hang, down);
            hands[s] = Part(root, "Hand" + side, HA, GA, lower, hang, new Vector3(0, -0.4f, 0), 0.5f);
            // The button names come out as "Game_RightArm" and "Game_LeftArm".
            monsterHands[s] = Hand(hands[s], side, "Game_" + side + "Arm");
            var thigh = Part(root, "UpperLeg" + side, UL, GL, hips, new Vector3(0.3f * x, -0.6f, 0), down, 1.5f);
            var shin = Part(root, "LowerLeg" + side, LL, GL, thigh, hang, down, 1.5f);
            feet[s] = Foot(Part(root, "Foot" + side, F, GL, shin, hang, new Vector3(0, -0.25f, 0.2f)), side);
        }
        // Each foot points at the other; rightFeet gets feet[0] and leftFeet gets feet[1],
        // following the sides order.
        feet[0].otherFoot = feet[1];
        feet[1].otherFoot = feet[0];
        pc.rightFeet = new[] { feet[0] };
        pc.leftFeet = new[] { feet[1] };
        pc.hands = hands;
        pc.monsterHands = monsterHands;

        // Extra limbs of the l3 mutation upgrades: containers without a Rigidbody, hidden until unlocked.
        Transform Group(string n) { var g = Node(n, root, Vector3.zero); g.SetActive(false); return g.transform; }
        Transform tail = Group("Tail");
        Rigidbody link = hips;
        // The link variable carries the previous tail part forward: Tail1 joins the hips at (0,
        // -0.3, -0.6), and Tail2 and Tail3 each join 0.8 further along -z of the one before. All
        // three use the Hips mesh kind.
        for (int i = 1; i <= 3; i++) link = Part(tail, "Tail" + i, HI, GB, link, i == 1 ? new Vector3(0, -0.3f, -0.6f) : new Vector3(0, 0, -0.8f), new Vector3(0, 0, -0.4f), 0.5f);

        Transform extraArms = Group("ExtraArms");
        pc.extraHands = new Rigidbody[2];
        pc.extraMonsterHands = new MonsterHand[2];
        Transform wings = Group("Wings"), tentacles = Group("Tentacles"), legExtension = Group("LegExtension"), quadruped = Group("Quadruped");
        var quadFeet = new Foot[2];
        for (int s = 0; s < 2; s++) {
            string side = sides[s];
            float x = s == 0 ? 1f : -1f;
            // Extra arms attach at y 0 on the torso, where the main arms attach at 0.4, and their
            // names end in "2". They are bound to the same arm buttons as the main arms.
            var upper = Part(extraArms, "UpperArm" + side + "2", UA, GA, torso, new Vector3(0.6f * x, 0, 0), down);
            var lower = Part(extraArms, "LowerArm" + side + "2", LA, GA, upper, hang, down);
            pc.extraHands[s] = Part(extraArms, "Hand" + side + "2", HA, GA, lower, hang, new Vector3(0, -0.4f, 0), 0.5f);
            pc.extraMonsterHands[s] = Hand(pc.extraHands[s], side + "2", "Game_" + side + "Arm");
            // Wings and tentacles both reuse the Hand mesh kind in the Body group.
            Part(wings, "Wing" + side, HA, GB, torso, new Vector3(0.3f * x, 0.3f, -0.5f), new Vector3(0.5f * x, 0.3f, -0.2f), 0.5f);
            Part(tentacles, "Tentacle" + side, HA, GB, torso, new Vector3(0.4f * x, -0.4f, 0.5f), down, 0.5f);
            // Transform.Find with a plain name searches only direct children, so this finds the
            // main lower leg under the root and not the quadruped's leg of the same name under its
            // group.
            var ext = Part(legExtension, "LegExtension" + side, UL, GL, root.Find("LowerLeg" + side).GetComponent<Rigidbody>(), hang, down, 1.5f);
            // A "Foot" marker sits one unit below the leg extension.
            Node("Foot" + side, ext.transform, hang);
            // The quadruped legs hang from the torso at 0.5 along its local z, and their feet are
            // linked to each other like the main pair.
            var qUpper = Part(quadruped, "UpperLeg" + side, UL, GL, torso, new Vector3(0.5f * x, 0, 0.5f), down, 1.5f);
            var qLower = Part(quadruped, "LowerLeg" + side, LL, GL, qUpper, hang, down, 1.5f);
            quadFeet[s] = Foot(Part(quadruped, "Foot" + side, F, GL, qLower, hang, new Vector3(0, -0.25f, 0.2f)), side);
        }
        quadFeet[0].otherFoot = quadFeet[1];
        quadFeet[1].otherFoot = quadFeet[0];

        // Reset to the torso, the neck chain places Neck1 0.5 above it and Neck2 and Neck3 each
        // 0.8 above the one before. A "Head" marker then sits 0.8 above the last neck part.
        link = torso;
        Transform neck = Group("LongNeck");
        for (int i = 1; i <= 3; i++) link = Part(neck, "Neck" + i, T, GB, link, new Vector3(0, i == 1 ? 0.5f : 0.8f, 0), new Vector3(0, 0.4f, 0), 0.5f);
        Node("Head", link.transform, new Vector3(0, 0.8f, 0));

        // The abdomen hangs under the torso inside the hidden SuperTorso group, with a "Hips"
        // marker 0.8 below it.
        var abdomen = Part(Group("SuperTorso"), "Abdomen", T, GB, torso, new Vector3(0, -0.5f, 0), new Vector3(0, -0.4f, 0), 2f);
        Node("Hips", abdomen.transform, new Vector3(0, -0.8f, 0));

        pc.groundLayer = LayerMask.GetMask("Ground", "Terrain");
        pc.shockwaveLayers = LayerMask.GetMask("Structure", "Vehicle", "Human", "Debris");
        pc.fireBreathLayer = LayerMask.GetMask("Structure", "Vehicle", "Human");
        pc.fireDamageMat = Art.Material("FireDamage");
        pc.hud = PlayerHud(root, "HUD"); // its own bars for the level editor's test play (missions and the arena hand out theirs)
    }
}
