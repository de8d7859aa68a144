using UnityEngine;

/// <summary>
/// One titan upgrade in UpgradeManager's tier pools. The tier is the digit after the "l" of the
/// type name; names holding "special" are stamina abilities and names holding "power" charged powers.
/// </summary>
[System.Serializable]
public class MonsterUpgrade
{
    public enum UpgradeType
    {
        l1_stats_energyPlus1, l1_stats_energyPlus2, l1_stats_energyPlus3,
        l1_stats_staminaPlus1, l1_stats_staminaPlus2, l1_stats_staminaPlus3,
        l1_stats_staminaCooldownBoost, l1_stats_bulletProof,
        l1_stats_resistPlus1, l1_stats_resistPlus2, l1_stats_resistPlus3, l1_stats_cheapKicks,
        l2_special_flip, l2_special_flop, l2_special_jump, l2_special_sit,
        l2_special_spin, l2_special_steamroller, l2_special_tackle, l2_special_tantrum,
        l3_mutation_tail, l3_mutation_moreArms, l3_mutation_wings, l3_mutation_longneck, l3_mutation_moreLeg,
        l3_mutation_tentacles, l3_mutation_abdomen, l3_mutation_horn, l3_mutation_quadruped,
        l3_mutation_giantHead, l3_mutation_clawsFeet,
        l4_passive_acidblood, l4_passive_conductive, l4_passive_waterheal,
        l4_passive_explosiveRecovery, l4_passive_explosiveDroppings, l4_passive_shockwave,
        l5_power_firebreath, l5_power_laserbeam, l5_power_lasereyes, l5_power_roar,
        l5_power_selfDestruct, l5_power_acidSpit
    }

    [System.Serializable]
    public class MU
    {
        public UpgradeType UType;
        public Sprite upgradeIcon;
        /// <summary>Mutable materials needed, one count per SaveManager.MutableMaterialRarity.</summary>
        public int[] cost = new int[3];
    }

    /// <summary>The upgrades offered to a creature in one tier.</summary>
    [System.Serializable]
    public class MonsterUpgradeGroup
    {
        public MU[] upgrades;
    }

    public MU mu = new MU();
}
