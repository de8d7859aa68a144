using UnityEngine;

/// <summary>
/// A monster hand: grabs a body it touches while its arm button is held or its side is sticky,
/// holding it with a FixedJoint until released or thrown; punches push its rigidbody. Also builds
/// the finger digits.
/// </summary>
public class MonsterHand : MonoBehaviour
{
    [System.Serializable]
    public class DigitConfiguration
    {
        public Transform[] digitSlots;
    }

    /// <summary>"Game_LeftArm" or "Game_RightArm".</summary>
    public string buttonString;
    public bool severed;
    public DigitConfiguration[] digitConfigs;
    public float throwSpeed = 20f;

    Rigidbody r;
    PlayerController pc;
    FixedJoint grip;
    Rigidbody held;
    bool digitsConfigured;

    void Awake()
    {
        r = GetComponent<Rigidbody>();
        pc = GetComponentInParent<PlayerController>();
    }

    void OnCollisionEnter(Collision collision)
    {
        Rigidbody other = collision.rigidbody;
        PlayerController otherPc = other != null ? other.GetComponentInParent<PlayerController>() : null;
        // IS IT: a touch between the carrier's titan and another player's titan hands the carrier to the other.
        if (ArenaManager.gameplayActive && ArenaManager.Instance.currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.Carrier && otherPc != null && otherPc != pc)
        {
            PlayerController carrier = ArenaManager.Instance.activeCarrier;
            if (carrier == pc || carrier == otherPc)
            {
                ArenaManager.Instance.ChangeCarrier(carrier == pc ? otherPc : pc);
            }
        }
        if (severed || grip != null || pc == null || other == null || otherPc == pc)
        {
            return;
        }
        bool sticky = buttonString == "Game_LeftArm" ? pc.leftHandSticky : pc.rightHandSticky;
        var player = pc.GetPlayer();
        if (sticky || (player != null && player.GetButton(buttonString)))
        {
            grip = gameObject.AddComponent<FixedJoint>();
            grip.connectedBody = other;
            held = other;
        }
    }

    public void ReleaseObject()
    {
        if (grip != null)
        {
            Destroy(grip);
        }
        grip = null;
        held = null;
    }

    /// <summary>Lets go and sends the held body forward and up from the torso.</summary>
    public void ThrowObject()
    {
        if (held == null)
        {
            return;
        }
        Rigidbody thrown = held;
        ReleaseObject();
        Vector3 forward = pc.torso.transform.forward;
        thrown.AddForce((forward + Vector3.up * 0.5f).normalized * throwSpeed, ForceMode.VelocityChange);
    }

    public void Punch(Vector3 force)
    {
        if (severed || !isActiveAndEnabled)
        {
            return;
        }
        r.AddForce(force, ForceMode.Impulse);
    }

    public void ResetDigits()
    {
        digitsConfigured = false;
    }

    /// <summary>
    /// Builds one finger per slot of the configuration, each a chain of segments: the first jointed
    /// to the hand, each next one to a socket at the previous segment's tip ("Claw").
    /// </summary>
    public void ConfigureDigits(int config, int segments, bool refresh)
    {
        if (digitsConfigured && !refresh)
        {
            return;
        }
        Mutator mutator = GetComponentInParent<Mutator>();
        Vector3 digitScale = mutator.GetComponent<MonsterData>().digitScale;
        Rigidbody hand = GetComponent<Rigidbody>();
        foreach (Transform slot in digitConfigs[config].digitSlots)
        {
            Rigidbody connection = hand;
            Transform socket = slot;
            for (int s = 0; s < segments; s++)
            {
                GameObject digit = Instantiate(MonsterManager.Instance.digitPrefab);
                digit.name = s == 0 ? slot.name : slot.name + s;
                digit.transform.position = socket.position;
                digit.transform.rotation = socket.rotation;
                digit.transform.parent = mutator.transform;
                digit.transform.localScale = digitScale;

                CharacterJoint joint = digit.GetComponent<CharacterJoint>();
                joint.connectedBody = connection;
                joint.anchor = Vector3.zero;

                digit.GetComponentInChildren<MeshRenderer>().sharedMaterial = mutator.GetMonsterMaterial();
                digit.GetComponentInChildren<MeshFilter>().sharedMesh = mutator.meshInstances[(int)Mutator.BodyPart.Digit];

                MutablePart part = digit.GetComponent<MutablePart>();
                part.partGroup = Mutator.PartGroup.Arms;
                part.defaultConnection = connection;
                part.rotation = socket.localEulerAngles;
                part.scale = digitScale;

                if (s + 1 < segments)
                {
                    Transform tip = new GameObject(slot.name + (s + 1)).transform;
                    tip.parent = digit.transform;
                    tip.position = digit.transform.Find("Claw").position;
                    tip.rotation = digit.transform.rotation;
                    socket = tip;
                }
                connection = digit.GetComponent<Rigidbody>();
            }
        }
        digitsConfigured = true;
    }
}
