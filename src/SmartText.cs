/*
 * Keeps a label in step with one inventory value. While enabled, it listens to
 * SaveManager.OnInventoryUpdate and redraws only when the event names its own context type. It
 * also draws once on enable if a SaveManager already exists.
 */
using UnityEngine;
using TMPro;

/// <summary>
/// A label showing one inventory value from SaveManager, redrawn whenever that value changes.
/// </summary>
public class SmartText : MonoBehaviour
{
    public enum ContextType
    {
        FundsAvailable, LabTokens, FuelLevel, IsotopesAvailable
    }

    public ContextType contextType;
    /// <summary>Which isotope count an IsotopesAvailable label shows.</summary>
    public SaveManager.MutableMaterialRarity rarity;

    void OnEnable()
    {
        // The subscription is removed in OnDisable, so disabled labels get no updates.
        SaveManager.OnInventoryUpdate += InventoryUpdated;
        if (SaveManager.Instance != null)
        {
            UpdateText();
        }
    }

    void OnDisable()
    {
        SaveManager.OnInventoryUpdate -= InventoryUpdated;
    }

    void InventoryUpdated(ContextType cType)
    {
        if (cType == contextType)
        {
            UpdateText();
        }
    }

    void UpdateText()
    {
        SaveManager save = SaveManager.Instance;
        string text = string.Empty;
        switch (contextType)
        {
            case ContextType.FundsAvailable:
                // "N0" adds digit grouping with no decimals, so 1234567 shows as $1,234,567 under
                // comma-grouping cultures.
                text = "$" + save.TotalFunds().ToString("N0");
                break;
            case ContextType.LabTokens:
                text = save.TotalLabTokens().ToString();
                break;
            case ContextType.FuelLevel:
                // Fuel is a fraction, so 0.456 becomes 45.6 and rounds to 46%.
                text = Mathf.RoundToInt(save.FuelLevel() * 100f) + "%";
                break;
            case ContextType.IsotopesAvailable:
                text = save.TotalMutableMaterials()[(int)rarity].ToString();
                break;
        }
        GetComponent<TMP_Text>().text = text;
    }
}
