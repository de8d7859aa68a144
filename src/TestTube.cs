using System.Collections;
using UnityEngine;

/// <summary>
/// A lab tube holding the creature being worked on: makes, places, shocks, saves and flushes it.
/// </summary>
public class TestTube : MonoBehaviour
{
    public GameObject currentOccupant;
    /// <summary>The inside of the tube in world space.</summary>
    public Bounds tubeBounds;
    public float shockDuration = 0.5f;
    public float shockStrength = 2f;

    void OnEnable()
    {
        LabSpawner.OnNewCreature += ShowOccupant;
    }

    void OnDisable()
    {
        LabSpawner.OnNewCreature -= ShowOccupant;
    }

    /// <summary>A titan entering this (the active) tube: its stats on the creature display, its name in the name
    /// field (shown from now on, as the display is) and the AVAILABLE markers of the menus for it.</summary>
    void ShowOccupant()
    {
        UpdateStats();
        LabSpawner.Instance.nameInput.gameObject.SetActive(true);
        LabSpawner.Instance.nameInput.text = currentOccupant.GetComponent<MonsterData>().monsterName;
        LabSpawner.Instance.CheckForUpdatedMenus();
    }

    /// <summary>A fresh copy of the default monster in the tube, ready for LoadMonster.</summary>
    public void CreateTemplateOrganism()
    {
        currentOccupant = Instantiate(MonsterManager.Instance.defaultMonster);
        currentOccupant.SetActive(true);
        currentOccupant.transform.position = tubeBounds.center;
    }

    /// <summary>Stands the occupant centred on the tube floor; returns whether it fits inside.</summary>
    public bool RepositionOccupant()
    {
        if (currentOccupant == null)
        {
            return false;
        }
        Bounds b = currentOccupant.GetComponent<Mutator>().UpdateBounds();
        currentOccupant.transform.position += new Vector3(tubeBounds.center.x - b.center.x, tubeBounds.min.y - b.min.y, tubeBounds.center.z - b.center.z);
        return b.size.x <= tubeBounds.size.x && b.size.y <= tubeBounds.size.y && b.size.z <= tubeBounds.size.z;
    }

    public void FlushOrganism()
    {
        if (currentOccupant != null)
        {
            Destroy(currentOccupant);
        }
        currentOccupant = null;
    }

    /// <summary>Jolts every loose part of the occupant each frame for shockDuration, then stands it again.</summary>
    public IEnumerator PlayShock()
    {
        if (currentOccupant == null)
        {
            yield break;
        }
        Rigidbody[] bodies = currentOccupant.GetComponentsInChildren<Rigidbody>();
        float timer = 0f;
        while (timer < shockDuration && currentOccupant != null)
        {
            foreach (Rigidbody body in bodies)
            {
                if (body != null && !body.isKinematic)
                {
                    body.AddForce(Random.insideUnitSphere * shockStrength, ForceMode.VelocityChange);
                }
            }
            timer += Time.deltaTime;
            yield return null;
        }
        RepositionOccupant();
    }

    /// <summary>Packs the occupant as the pending save; returns its save slot, -1 when it has none.</summary>
    public int SaveOrganism()
    {
        if (currentOccupant == null)
        {
            return -1;
        }
        return currentOccupant.GetComponent<MonsterData>().SaveMonster();
    }

    /// <summary>Shows the occupant's stats and resistances on the lab's creature display.</summary>
    public void UpdateStats()
    {
        MonsterData data = currentOccupant.GetComponent<MonsterData>();
        foreach (StatDisplay display in LabSpawner.Instance.monsterDataDisplay.GetComponentsInChildren<StatDisplay>(true))
        {
            float value = display.useStat ? data.GetStat(display.stat) : data.GetResistance(display.resistance);
            display.UpdateDisplay(value, 0f);
        }
    }
}
