using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// One player's on-screen display: energy, stamina, power and experience bars, ability and
/// power icons, hand indicators, arena score, and the prompt to join.
/// </summary>
public class PlayerHUD : MonoBehaviour
{
    public Image energyFill;
    public Image energyLoss;
    public Image staminaFill;
    public Image staminaLoss;
    public Image specialFill;
    public Image expFill;
    public Image powerIcon;
    public Image abilityIcon;
    public Image leftHandIndicator;
    public Image rightHandIndicator;
    public Image bleedIndicator;
    public Sprite openHand;
    public Sprite closedHand;
    public TMP_Text expLabel;
    public TMP_Text arenaScoreDisplay;
    public Animator staminaUnavailable;
    public GameObject joinPrompt;

    /// <summary>
    /// Shows "press to join" until a controller has claimed this player.
    /// </summary>
    public void PromptForJoin(bool joined)
    {
        joinPrompt.SetActive(!joined);
    }
}
