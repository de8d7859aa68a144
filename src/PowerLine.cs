using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The cables of one power pole, hung to the pole or station it draws from (connectedPower) and
/// feeding the lines in childPower. Lit while fed; sparks when cut and goes dark when the power
/// is lost.
/// </summary>
public class PowerLine : MonoBehaviour
{
    public GameObject connectedPower;
    public List<GameObject> childPower = new List<GameObject>();
    /// <summary>One per cable; its children are the cable's segments from the pole outwards.</summary>
    public Transform[] lineParents = new Transform[0];
    /// <summary>The end segment of each cable, held at the source.</summary>
    public Rigidbody[] finalSegments = new Rigidbody[0];
    public float sag = 0.5f;

    private bool powered = true;
    private Vector3[][] restPositions;
    private Quaternion[][] restRotations;

    /// <summary>
    /// Notes the cables' pose on the pole the first time they are moved.
    /// </summary>
    void RecordRestPose()
    {
        if (restPositions != null)
        {
            return;
        }
        restPositions = new Vector3[lineParents.Length][];
        restRotations = new Quaternion[lineParents.Length][];
        for (int i = 0; i < lineParents.Length; i++)
        {
            restPositions[i] = new Vector3[lineParents[i].childCount];
            restRotations[i] = new Quaternion[lineParents[i].childCount];
            for (int j = 0; j < lineParents[i].childCount; j++)
            {
                restPositions[i][j] = lineParents[i].GetChild(j).localPosition;
                restRotations[i][j] = lineParents[i].GetChild(j).localRotation;
            }
        }
    }

    /// <summary>
    /// Strings each cable from its pole to the matching mount of the source, sagging in the
    /// middle, and pins the end segments there.
    /// </summary>
    public void SetupConnection()
    {
        RecordRestPose();
        Transform[] mounts = null;
        PowerSupply supply = connectedPower.GetComponentInChildren<PowerSupply>();
        PowerLine sourceLine = connectedPower.GetComponentInChildren<PowerLine>();
        if (supply != null && supply.cableMounts != null && supply.cableMounts.Length > 0)
        {
            mounts = supply.cableMounts;
        }
        else if (sourceLine != null && sourceLine != this && sourceLine.lineParents.Length > 0)
        {
            mounts = sourceLine.lineParents;
        }

        for (int i = 0; i < lineParents.Length; i++)
        {
            Vector3 start = lineParents[i].position;
            Vector3 end = mounts != null ? mounts[i % mounts.Length].position : connectedPower.transform.position;
            int count = lineParents[i].childCount;
            for (int j = 0; j < count; j++)
            {
                float t = (j + 1f) / count;
                Transform segment = lineParents[i].GetChild(j);
                segment.position = Vector3.Lerp(start, end, t) + Vector3.down * sag * 4f * t * (1f - t);
                if (end != start)
                {
                    segment.rotation = Quaternion.LookRotation(end - start);
                }
            }
            if (i < finalSegments.Length && finalSegments[i])
            {
                finalSegments[i].isKinematic = true;
            }
        }
        SetLit(powered);
    }

    /// <summary>
    /// Takes the cables back to the pole, pinned and lit, ready for a new connection.
    /// </summary>
    public void ResetLines()
    {
        RecordRestPose();
        for (int i = 0; i < lineParents.Length; i++)
        {
            for (int j = 0; j < lineParents[i].childCount && j < restPositions[i].Length; j++)
            {
                lineParents[i].GetChild(j).localPosition = restPositions[i][j];
                lineParents[i].GetChild(j).localRotation = restRotations[i][j];
            }
        }
        for (int i = 0; i < finalSegments.Length; i++)
        {
            if (finalSegments[i])
            {
                finalSegments[i].isKinematic = true;
            }
        }
        powered = true;
        SetLit(true);
    }

    /// <summary>
    /// The feed was cut: sparks fly at the pole.
    /// </summary>
    public void LineDisturbed()
    {
        ParticleManager.Instance.PlayParticles(ParticleManager.ParticleType.ElectricSparks, transform.position);
        AudioManager.Instance.PlaySound(AudioManager.SoundType.ElectricShock, transform.position, 1f);
    }

    /// <summary>
    /// Goes dark with everything it feeds: the lines further on, its block and the lights of the
    /// structures on that block.
    /// </summary>
    public void PowerLost()
    {
        if (!powered)
        {
            return;
        }
        powered = false;
        SetLit(false);

        CityBlock block = GetComponentInParent<CityBlock>();
        if (block != null)
        {
            block.hasPower = false;
            foreach (ProceduralStructure structure in block.GetComponentsInChildren<ProceduralStructure>())
            {
                structure.LightsOut();
            }
        }

        foreach (GameObject child in childPower)
        {
            if (child)
            {
                child.GetComponent<PowerLine>().PowerLost();
            }
        }
    }

    void SetLit(bool lit)
    {
        for (int i = 0; i < lineParents.Length; i++)
        {
            foreach (Renderer r in lineParents[i].GetComponentsInChildren<Renderer>())
            {
                r.material.SetFloat("_EmissionAmount", lit ? 1f : 0f);
            }
        }
    }
}
