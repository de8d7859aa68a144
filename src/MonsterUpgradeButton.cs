using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// A titan upgrade button (a Button with a TMP_Text child): shows one upgrade and its isotope cost
/// and unlocks it on the creature in the tube. Once a tier holds an upgrade (SetAsUnlocked) the
/// rest of that tier can no longer be bought.
/// </summary>
public class MonsterUpgradeButton : MonoBehaviour
{
	/// <summary>State of a tier, as kept in MonsterData.upgradeStatuses.</summary>
	public enum UpgradeStatus
	{
		Locked = 0,
		Unlocked = 1
	}

	private MonsterUpgrade.MU upgrade;

	private UpgradeStatus status = UpgradeStatus.Locked;

	private bool locked;

	private void Awake()
	{
		GetComponent<Button>().onClick.AddListener(BuyUpgrade);
	}

	/// <summary>Each time its screen is shown the button shows the titan now in the tube.</summary>
	private void OnEnable()
	{
		UpdateStatus();
	}

	public void AssignUpgradeToButton(MonsterUpgrade.MU mu)
	{
		upgrade = mu;
		locked = false;
		UpdateStatus();
	}

	public void SetAsUnlocked()
	{
		status = UpgradeStatus.Unlocked;
	}

	/// <summary>The tier is out of reach (creature level or research too low).</summary>
	public void LockButton()
	{
		locked = true;
		UpdateStatus();
	}

	public void ResetButton()
	{
		status = UpgradeStatus.Locked;
		locked = false;
		UpdateStatus();
	}

	public void UpdateStatus()
	{
		MonsterData creature = LabSpawner.Instance.GetActiveMonster();
		bool owned = upgrade != null && creature != null && creature.HasUpgrade(upgrade.UType);
		string text;

		if (locked || upgrade == null)
		{
			text = "LOCKED";
		}
		else
		{
			string typeName = upgrade.UType.ToString();
			text = typeName.Substring(typeName.LastIndexOf('_') + 1).ToUpper() + "\n";
			text += owned ? "UNLOCKED" : upgrade.cost[0] + " / " + upgrade.cost[1] + " / " + upgrade.cost[2] + " ISOTOPES";
		}

		GetComponentInChildren<TMP_Text>(true).text = text;
		GetComponent<Button>().interactable = !locked && upgrade != null && creature != null && !owned && status == UpgradeStatus.Locked;
	}

	private void BuyUpgrade()
	{
		MonsterData creature = LabSpawner.Instance.GetActiveMonster();

		if (!SaveManager.Instance.HasMutableMaterials(upgrade.cost))
		{
			NotificationManager.Instance.NewBasicNotification("Not enough isotopes", NotificationManager.NotificationType.Error);
			return;
		}

		// The tier is the digit after the "l" of the type name, l1 to l5.
		int tier = int.Parse(upgrade.UType.ToString().Substring(1, 1)) - 1;
		string message;

		if (creature.UnlockNewUpgrade(upgrade.UType, out message, tier))
		{
			SaveManager.Instance.SubtractMutableMaterials(upgrade.cost);
			NotificationManager.Instance.NewBasicNotification("Upgrade unlocked", NotificationManager.NotificationType.Success);
		}
		else
		{
			// The creature no longer fits: back to the copy taken before the upgrade was added.
			LabSpawner.Instance.RestoreBackup();
			NotificationManager.Instance.NewBasicNotification(message, NotificationManager.NotificationType.Error);
		}

		LabSpawner.Instance.UpdateMonsterUpgradeButtons();
		LabSpawner.Instance.SoftUpdateMonsterUpgradeButtons();
		LabSpawner.Instance.GetActiveTube().UpdateStats();
		LabSpawner.Instance.CheckForUpdatedMenus();
		UpdateStatus();
	}
}
