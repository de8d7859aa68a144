using UnityEngine;
using TMPro;

/// <summary>
/// Shows one stat (useStat) or one hazard resistance of a preview creature, with its difference
/// from the creature in the tube.
/// </summary>
public class StatDisplay : MonoBehaviour
{
	public bool useStat;

	public MonsterData.StatType stat;

	public MonsterData.HazardType resistance;

	public TMP_Text valueText;

	public void UpdateDisplay(float value, float difference)
	{
		// Resistances are fractions and read as percentages.
		string unit = string.Empty;
		if (!useStat)
		{
			value *= 100f;
			difference *= 100f;
			unit = "%";
		}

		string text = Utilities.Round(value, 1) + unit;

		if (difference > 0f)
			text += " <color=#3FBF3F>+" + Utilities.Round(difference, 1) + unit + "</color>";
		else if (difference < 0f)
			text += " <color=#BF3F3F>" + Utilities.Round(difference, 1) + unit + "</color>";

		valueText.text = text;
	}
}
