using UnityEngine;

/// <summary>
/// A lab upgrade: its type and the tiers bought in order with lab tokens.
/// </summary>
[System.Serializable]
public class Upgrade
{
    [System.Serializable]
    public class UpgradeTier
    {
        public UpgradeManager.UpgradeType uType;
        public int tier;
        public int tokenCost;
        /// <summary>Mission that must be completed before this tier can be bought; may be null.</summary>
        public Mission prereqMission;
    }

    public UpgradeManager.UpgradeType upgradeType;
    /// <summary>The first tier is owned from the start.</summary>
    public bool tierOneDefault;
    public UpgradeTier[] upgradeTiers = new UpgradeTier[0];
}
