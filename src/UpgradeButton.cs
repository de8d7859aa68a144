/*
 * Shows one lab upgrade's owned level and next tier cost on its button and buys that tier when
 * clicked. SetUpgrade stores the Upgrade and runs UpdateStatus, so it must be called before any
 * click, as upgrade is null until then. BuyNextTier, wired to the click in Awake, checks the
 * prerequisite mission and then the token balance; either failure only raises an error
 * notification. On success it pays the tokens, records the tier in SaveManager, applies
 * lab-changing upgrades and refreshes every UpgradeButton in the scene.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// A lab upgrade button (a Button with a TMP_Text child): shows the owned level and the next
/// tier's cost, and buys that tier with lab tokens.
/// </summary>
public class UpgradeButton : MonoBehaviour
{
	private Upgrade upgrade;

	private void Awake()
	{
		GetComponent<Button>().onClick.AddListener(BuyNextTier);
	}

	public void SetUpgrade(Upgrade newUpgrade)
	{
		upgrade = newUpgrade;
		UpdateStatus();
	}

	public void UpdateStatus()
	{
		int level = UpgradeManager.Instance.GetUpgradeLevel(upgrade.upgradeType);
		// With four tiers, level 2 gives 3 >= 4 false, the label LEVEL 3/4 and the cost of tier 3;
		// level 3 gives LEVEL 4/4 and MAXED.
		bool maxed = level + 1 >= upgrade.upgradeTiers.Length;

		string text = upgrade.upgradeType.ToString().ToUpper() + "\nLEVEL " + (level + 1) + "/" + upgrade.upgradeTiers.Length;
		text += maxed ? "\nMAXED" : "\n" + upgrade.upgradeTiers[level + 1].tokenCost + " TOKENS";

		GetComponentInChildren<TMP_Text>(true).text = text;
		// Disabling the button at max keeps BuyNextTier from reading past the last tier.
		GetComponent<Button>().interactable = !maxed;
	}

	private void BuyNextTier()
	{
		Upgrade.UpgradeTier next = upgrade.upgradeTiers[UpgradeManager.Instance.GetUpgradeLevel(upgrade.upgradeType) + 1];

		if (next.prereqMission != null && !SaveManager.Instance.IsMissionCompleted(next.prereqMission.missionID))
		{
			NotificationManager.Instance.NewBasicNotification("Complete the required mission first", NotificationManager.NotificationType.Error);
			return;
		}

		if (SaveManager.Instance.TotalLabTokens() < next.tokenCost)
		{
			NotificationManager.Instance.NewBasicNotification("Not enough lab tokens", NotificationManager.NotificationType.Error);
			return;
		}

		SaveManager.Instance.AdjustLabTokens(-next.tokenCost);
		SaveManager.Instance.UpdateUpgrade(next);

		// Upgrades that change the lab itself take effect at once.
		if (upgrade.upgradeType == UpgradeManager.UpgradeType.TestTube)
			LabSpawner.Instance.UpgradeTube(next.tier);
		else if (upgrade.upgradeType == UpgradeManager.UpgradeType.StorageSlots)
			LabSpawner.Instance.UpdateStorageTanks();

		UpgradeManager.Instance.UpdateAllUpgradeButtons();
		LabSpawner.Instance.CheckForUpdatedMenus();
		NotificationManager.Instance.NewBasicNotification("Upgrade purchased", NotificationManager.NotificationType.Success);
	}
}
