using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The lab upgrades and titan upgrade pools. Owned lab tiers live in SaveManager's progress; this
/// turns them into levels, progress and the values they unlock.
/// </summary>
public class UpgradeManager : MonoBehaviour
{
    public static UpgradeManager Instance;

    public enum UpgradeType
    {
        ResistanceCaps, WaveManipulation, TestTube, MutationLevel, GrowthLevel, ElementalLevel,
        ResearchLevel, CrossBreedAccess, CashToFuel, StorageSlots, SlotDowntime, FundingCap
    }

    /// <summary>The titan upgrades of one tier.</summary>
    [System.Serializable]
    public class MonsterUpgradeTier
    {
        public MonsterUpgrade[] upgrades = new MonsterUpgrade[0];
    }

    public Upgrade[] labUpgrades = new Upgrade[0];
    /// <summary>Five tiers, l1 to l5, each with at least three upgrades.</summary>
    public MonsterUpgradeTier[] monsterUpgrades = new MonsterUpgradeTier[0];

    // Values unlocked per level of StorageSlots, SlotDowntime and FundingCap; entry 0 is "not owned".
    public int[] saveSlotsPerLevel = { 5, 10, 15, 20, 25, 30 };
    public int[] slotDowntimePerLevel = { 3, 2, 1, 0 };
    public int[] fundingCapPerLevel = { 100000, 250000, 500000, 1000000, 5000000 };

    void Awake()
    {
        Instance = this;
        // Each tier knows its upgrade and index, which is what SaveManager.UpdateUpgrade records.
        foreach (Upgrade u in labUpgrades)
        {
            for (int i = 0; i < u.upgradeTiers.Length; i++)
            {
                u.upgradeTiers[i].uType = u.upgradeType;
                u.upgradeTiers[i].tier = i;
            }
        }
    }

    /// <summary>Index of the highest owned tier, -1 when not owned.</summary>
    public int GetUpgradeLevel(UpgradeType uType)
    {
        return SaveManager.Instance.GetUpgradeTier(uType);
    }

    /// <summary>Owned tiers over all tiers: 0 when not owned, 1 when every tier is owned.</summary>
    public float GetUpgradeProgress(UpgradeType uType)
    {
        for (int i = 0; i < labUpgrades.Length; i++)
        {
            if (labUpgrades[i].upgradeType == uType && labUpgrades[i].upgradeTiers.Length > 0)
            {
                return (GetUpgradeLevel(uType) + 1) / (float)labUpgrades[i].upgradeTiers.Length;
            }
        }
        return 0f;
    }

    int ValueForLevel(int[] values, int level)
    {
        return values[Mathf.Clamp(level + 1, 0, values.Length - 1)];
    }

    public int GetAvailableSaveSlots()
    {
        return ValueForLevel(saveSlotsPerLevel, GetUpgradeLevel(UpgradeType.StorageSlots));
    }

    /// <summary>Missions a creature's slot stays locked after it returns from a mission.</summary>
    public int GetSlotDowntime()
    {
        return ValueForLevel(slotDowntimePerLevel, GetUpgradeLevel(UpgradeType.SlotDowntime));
    }

    /// <summary>Most money the lab can hold at a FundingCap level; -1 asks for the current level.</summary>
    public int GetFundingCap(int level)
    {
        if (level == -1)
        {
            level = GetUpgradeLevel(UpgradeType.FundingCap);
        }
        return ValueForLevel(fundingCapPerLevel, level);
    }

    public void UpdateAllUpgradeButtons()
    {
        foreach (UpgradeButton button in FindObjectsOfType<UpgradeButton>())
        {
            button.UpdateStatus();
        }
    }

    public void ResetUnlockedMonsterUpgrades()
    {
        foreach (MonsterUpgradeButton button in FindObjectsOfType<MonsterUpgradeButton>())
        {
            button.ResetButton();
        }
    }

    /// <summary>The pool entry for a type; a bare entry when no pool holds it.</summary>
    public MonsterUpgrade.MU GetMonsterUpgradeFromEnum(MonsterUpgrade.UpgradeType uType)
    {
        foreach (MonsterUpgradeTier tier in monsterUpgrades)
        {
            foreach (MonsterUpgrade upgrade in tier.upgrades)
            {
                if (upgrade.mu.UType == uType)
                {
                    return upgrade.mu;
                }
            }
        }
        MonsterUpgrade.MU bare = new MonsterUpgrade.MU();
        bare.UType = uType;
        return bare;
    }

    /// <summary>Three different upgrades drawn at random from each of the five tier pools.</summary>
    public MonsterUpgrade.MonsterUpgradeGroup[] UniqueAvailableUpgrades()
    {
        MonsterUpgrade.MonsterUpgradeGroup[] groups = new MonsterUpgrade.MonsterUpgradeGroup[5];
        for (int i = 0; i < groups.Length; i++)
        {
            List<MonsterUpgrade> pool = new List<MonsterUpgrade>(monsterUpgrades[i].upgrades);
            groups[i] = new MonsterUpgrade.MonsterUpgradeGroup();
            groups[i].upgrades = new MonsterUpgrade.MU[Mathf.Min(3, pool.Count)];
            for (int j = 0; j < groups[i].upgrades.Length; j++)
            {
                int pick = Random.Range(0, pool.Count);
                groups[i].upgrades[j] = pool[pick].mu;
                pool.RemoveAt(pick);
            }
        }
        return groups;
    }
}
