using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the ragdoll upright: turns the torso toward world up and over its feet. Impacts knock it
/// off balance for a while, collapse lets it slump, dancing sways it, running out of energy leaves
/// it limp. Also severs parts and puts them back.
/// </summary>
public class BodyStabilizer : MonoBehaviour
{
    public Foot[] feet;
    /// <summary>Off balance after an impact, or for good once limp; no stabilising meanwhile.</summary>
    public bool unstable;
    public bool collapse;
    public bool dancing;
    /// <summary>Set by moves that drive the body themselves.</summary>
    public bool overrideStabilization;

    public float uprightStrength = 50f;
    public float uprightDamping = 5f;
    public float balanceStrength = 5f;
    public float collapseForce = 10f;
    public float danceStrength = 20f;
    public float recoveryTime = 1.5f;

    Mutator mutator;
    Rigidbody torso;
    bool limp;
    float recoveryTimer;

    class SeveredPart
    {
        public Rigidbody part;
        public Rigidbody connection;
    }
    List<SeveredPart> severedParts = new List<SeveredPart>();

    // In Awake, so a titan placed as soon as it is activated (MonsterSpawnPoint) already has its parts.
    void Awake()
    {
        UpdateForMutation();
    }

    /// <summary>Picks up the torso and the current feet after the body changed.</summary>
    public void UpdateForMutation()
    {
        mutator = GetComponentInParent<Mutator>();
        torso = mutator.transform.Find("Torso").GetComponent<Rigidbody>();
        feet = mutator.GetComponentsInChildren<Foot>();
    }

    void FixedUpdate()
    {
        if (unstable && !limp)
        {
            recoveryTimer -= Time.fixedDeltaTime;
            if (recoveryTimer <= 0f)
            {
                unstable = false;
            }
        }
        if (overrideStabilization || unstable)
        {
            return;
        }
        if (collapse)
        {
            torso.AddForce(Vector3.down * collapseForce, ForceMode.Acceleration);
            return;
        }

        // The cross product's length is the sine of the tilt, so the pull grows with the lean;
        // only the tipping spin is damped, turning about the vertical stays free.
        Vector3 tipAxis = Vector3.Cross(torso.transform.up, Vector3.up);
        Vector3 tipSpin = torso.angularVelocity;
        tipSpin.y = 0f;
        torso.AddTorque(tipAxis * uprightStrength - tipSpin * uprightDamping, ForceMode.Acceleration);

        // The torso is drawn horizontally over the middle of the feet still attached.
        Vector3 footCenter = Vector3.zero;
        int standing = 0;
        for (int i = 0; i < feet.Length; i++)
        {
            if (feet[i] != null && !feet[i].severed)
            {
                footCenter += feet[i].transform.position;
                standing++;
            }
        }
        if (standing > 0)
        {
            Vector3 offset = footCenter / standing - torso.position;
            offset.y = 0f;
            torso.AddForce(offset * balanceStrength, ForceMode.Acceleration);
        }

        if (dancing)
        {
            torso.AddTorque(torso.transform.forward * Mathf.Sin(Time.time * 10f) * danceStrength, ForceMode.Acceleration);
        }
    }

    /// <summary>Knocks the body off balance for recoveryTime seconds.</summary>
    public void Impact()
    {
        if (limp)
        {
            return;
        }
        unstable = true;
        recoveryTimer = recoveryTime;
    }

    /// <summary>The body goes limp for good.</summary>
    public void OutOfEnergy()
    {
        limp = true;
        unstable = true;
    }

    /// <summary>
    /// Breaks the part's joint and pushes it away from the socket it hung on. Feet and hands on or
    /// beyond the part are marked severed (hands drop what they hold); the owner bleeds 0.5 energy
    /// per second for every part except digits.
    /// </summary>
    public void DismemberPart(CharacterJoint joint, Transform brokenPiece)
    {
        Rigidbody part = joint.GetComponent<Rigidbody>();
        foreach (Foot foot in mutator.GetComponentsInChildren<Foot>(true))
        {
            if (HangsFrom(foot.GetComponent<Rigidbody>(), part))
            {
                foot.severed = true;
            }
        }
        foreach (MonsterHand hand in mutator.GetComponentsInChildren<MonsterHand>(true))
        {
            if (HangsFrom(hand.GetComponent<Rigidbody>(), part))
            {
                hand.ReleaseObject();
                hand.severed = true;
            }
        }

        SeveredPart severed = new SeveredPart();
        severed.part = part;
        severed.connection = joint.connectedBody;
        severedParts.Add(severed);
        Destroy(joint);

        if (brokenPiece != null)
        {
            part.AddForce((part.position - brokenPiece.position).normalized * 5f, ForceMode.VelocityChange);
        }

        MutablePart mutable = part.GetComponent<MutablePart>();
        PlayerController pc = GetComponentInParent<PlayerController>();
        if (pc != null)
        {
            pc.PartSevered(mutable != null && mutable.bodyPart != Mutator.BodyPart.Digit ? 0.5f : 0f);
        }
    }

    /// <summary>Joins every severed part back to the body it hung from.</summary>
    public void ResetParts()
    {
        foreach (SeveredPart severed in severedParts)
        {
            if (severed.part == null)
            {
                continue;
            }
            CharacterJoint joint = severed.part.gameObject.AddComponent<CharacterJoint>();
            joint.connectedBody = severed.connection;
            joint.anchor = Vector3.zero;
        }
        severedParts.Clear();
        foreach (Foot foot in mutator.GetComponentsInChildren<Foot>(true))
        {
            foot.severed = false;
        }
        foreach (MonsterHand hand in mutator.GetComponentsInChildren<MonsterHand>(true))
        {
            hand.severed = false;
        }
    }

    /// <summary>Whether body is part, or follows the joint chain up to it.</summary>
    static bool HangsFrom(Rigidbody body, Rigidbody part)
    {
        for (int depth = 0; body != null && depth < 64; depth++)
        {
            if (body == part)
            {
                return true;
            }
            CharacterJoint joint = body.GetComponent<CharacterJoint>();
            body = joint != null ? joint.connectedBody : null;
        }
        return false;
    }
}
