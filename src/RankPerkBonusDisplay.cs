using UnityEngine;
using TMPro;

/// <summary>
/// A label (TMP_Text on the same object) showing the points the tube's creature has put into one
/// rank perk and the bonus they give.
/// </summary>
public class RankPerkBonusDisplay : MonoBehaviour
{
	public MonsterData.RankPerk perk;

	public void UpdateDisplay()
	{
		int points = LabSpawner.Instance.GetActiveMonster().rankPerkAssignments[(int)perk];
		float bonus = points * MonsterData.perkMultipliers[(int)perk];

		// Max energy perks add flat energy; the others add fractions, shown as percentages.
		string bonusText = perk == MonsterData.RankPerk.StatMaxEnergyBonus ? "+" + bonus : "+" + Utilities.Round(bonus * 100f, 1) + "%";

		GetComponent<TMP_Text>().text = points + " (" + bonusText + ")";
	}
}
