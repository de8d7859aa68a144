/*
 * Drives one player-controlled ragdoll monster from a Rewired Player. OnEnable reads stats and
 * unlocked upgrades from MonsterData and sorts them into special abilities and powers. Start binds
 * the HUD and the body rigidbodies, Update runs energy, stamina, button input and the HUD bars,
 * and FixedUpdate turns stick and foot input into stepping forces. Special moves run as coroutines
 * held in currentAction, which blocks kicks, held steps and further specials until the coroutine
 * clears it. Energy falls through ReceiveDamage and the drain rate that PartSevered raises, and
 * reaching zero runs the death sequence once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Rewired;

/// <summary>
/// Looks up child objects named Torso, Hips, Head and HandRight by name at runtime. It also needs
/// MonsterData, Mutator and MonsterVoice on the same object and a BodyStabilizer among its
/// children.
/// </summary>
public class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Energy acts as health. It starts at maxEnergy, Update clamps it to 0..maxEnergy every frame,
    /// and reaching 0 while alive kills the monster.
    /// </summary>
    private float currentEnergy;
    private float currentStamina;
    /// <summary>
    /// Seconds left before stamina may recharge. UseStamina sets it to staminaCooldownBase, the
    /// special-move loops hold it at 1 after every frame, and Update counts it down.
    /// </summary>
    private float staminaCooldown;
    /// <summary>
    /// Power charge as a 0..1 fraction. A power fires only when the charge is exactly 1, and firing
    /// resets it to 0.
    /// </summary>
    private float currentSpecial;
    private int currentScore;

    public PlayerHUD hud;

    /// <summary>
    /// Button kicks and held steps use only the last entry of each foot array. The other entries
    /// are moved only by Down and by the special moves that loop over every foot.
    /// </summary>
    public Foot[] leftFeet;
    public Foot[] rightFeet;

    /// <summary>
    /// Roar and SpecialFlop index entries 0 and 1 directly, so this array needs at least two
    /// rigidbodies; SpecialTantrum pushes every entry.
    /// </summary>
    public Rigidbody[] hands;
    public Rigidbody[] extraHands;
    public Rigidbody hips;
    public Rigidbody torso;

    public GameObject laserBeam;
    public ParticleSystem fireBreath;

    /// <summary>
    /// Both this array and extraMonsterHands are indexed 0 and 1. The extra hand on a side is
    /// punched every time the main one is, but it is released only while isActiveAndEnabled.
    /// </summary>
    public MonsterHand[] monsterHands;
    public MonsterHand[] extraMonsterHands;

    private MonsterData md;

    /// <summary>
    /// Read and flipped only when SettingsManager.useGrabToggle is on. Flipping a flag to false
    /// releases that side's main hand and its active extra hand.
    /// </summary>
    public bool leftHandSticky;
    public bool rightHandSticky;
    /// <summary>
    /// Cleared once, when energy first reaches zero. It then gates input, healing, damage, rumble
    /// and the ExplosiveDroppings loop.
    /// </summary>
    private bool alive = true;
    private Player player;
    private BodyStabilizer stabilizer;
    /// <summary>
    /// Copied from Mutator.totalMassRatio in Start and used only to scale punch force.
    /// </summary>
    private float totalMassInfluence;

    public MonsterSpawnPoint spawnPoint;
    /// <summary>
    /// Flat stamina cost shared by punches and kicks. OnEnable lowers it from 10 to 5 when the
    /// cheapKicks upgrade is unlocked.
    /// </summary>
    private float punchCost = 10f;
    private float smashCost = 20f;
    /// <summary>
    /// While true and the stabilizer is not unstable, idle FixedUpdate frames call Down on every
    /// foot. Every special move clears it for its active part and sets it again afterward.
    /// </summary>
    public bool footGravity = true;
    /// <summary>
    /// Restored on the hips after moves that zero their drag, and by ResetHipsDrag.
    /// </summary>
    public float defaultHipsDrag = 25f;
    public float defaultHipsAngularDrag = 25f;

    /* Stats */
    private float baseEnergy = 120f, maxEnergy = 120f, energyDepletionRate = 1f;
    /// <summary>
    /// OnEnable overwrites maxStamina, staminaRechargeRate and staminaCooldownBase, so these
    /// initial values apply only before the first enable.
    /// </summary>
    private float baseStamina = 100f, maxStamina = 100f, staminaRechargeRate = 1f, staminaCooldownBase = 1f;
    /// <summary>
    /// Multipliers on the step direction and on the lean vector used in FixedUpdate.
    /// </summary>
    private float steppingPower = 1f, swingingPower = 1f;
    /// <summary>
    /// Seconds needed for currentSpecial to fill from 0 to 1. SetActivePower picks this value for
    /// each power.
    /// </summary>
    private float specialRefillRate = 30f;

    /* Upgrades */
    private bool acidBlood, conductive, waterhealing, beastMode, acceleratedCooldown, explosiveMetabolism;

    /// <summary>
    /// Set once any power has been made active. It gates power charging in Update and firing in
    /// UsePower.
    /// </summary>
    private bool specialPower;
    /// <summary>
    /// Cost of the active ability as a fraction of max stamina. Update compares it with the 0..1
    /// stamina bar fill to grey or whiten the ability icon.
    /// </summary>
    private float abilityCost;
    public LayerMask groundLayer;
    public LayerMask shockwaveLayers;
    public LayerMask fireBreathLayer;
    public Material fireDamageMat;

    /// <summary>
    /// Indexes into abilities and powers. The change buttons cycle them with wraparound, and
    /// OnEnable resets them to 0 before it rebuilds the lists.
    /// </summary>
    private int activeAbilityIndex = 0;
    private int activePowerIndex = 0;
    private List<MonsterUpgrade.MU> abilities = new List<MonsterUpgrade.MU>();
    private List<MonsterUpgrade.MU> powers = new List<MonsterUpgrade.MU>();

    /// <summary>
    /// Set in tutorial missions. Energy then stops draining, ReceiveDamage returns before changing
    /// energy, and UseStamina spends nothing.
    /// </summary>
    private bool tutorialPower = false;

    /// <summary>
    /// Foot chosen by auto-step in FixedUpdate. The same foot keeps stepping while its height above
    /// the floor stays at or below a third of the hips' height; once it rises higher, a new foot is
    /// picked.
    /// </summary>
    private Foot furthestFoot;
    private Foot closerFoot;
    private float hipsTorque;
    private float smashForce;
    private int activeLeftFootIndex;
    private int activeRightFootIndex;
    /// <summary>
    /// Seconds each foot button has been held. On release, a hold shorter than kickSensitivity (0.2
    /// s) counts as a kick; a longer hold was a step.
    /// </summary>
    private float leftFootHold;
    private float rightFootHold;
    /// <summary>
    /// Set to 0.5 s after any kick and counted down in Update. Both feet share this one cooldown.
    /// </summary>
    private float kickCooldown;
    private float kickSensitivity = 0.2f;
    /// <summary>
    /// The running special-move coroutine, or null. While it is set, held steps, kicks and new
    /// specials are refused.
    /// </summary>
    private Coroutine currentAction;

    /// <summary>
    /// Time scale seen on the previous Update. The first frame after a frame with a zero time scale
    /// does nothing but record the new scale.
    /// </summary>
    private float previousTimeScale = 1f;
    /// <summary>
    /// Trailing values drawn by the stamina and energy loss bars. They follow the real value up at
    /// once and, after their own cooldown, drain down toward it.
    /// </summary>
    private float previousStaminaLevel = 1f;
    private float previousStaminaCooldown = 1f;
    private float previousEnergyLevel = 1f;
    private float previousEnergyCooldown = 1f;

    /* Joystick */
    private int playerIndex;
    /// <summary>
    /// Horizontal facing used for stepping. FixedUpdate takes it from the hips each physics step
    /// and replaces it with the move direction while the stick is pushed. SpecialFlip reads
    /// whatever value was left here last.
    /// </summary>
    private Vector3 forward = Vector3.forward;
    public bool IsAlive
    {
        get
        {
            return alive;
        }
    }
    public Player GetPlayer()
    {
        return player;
    }
    /// <summary>
    /// Setting enabled to true on a disabled component runs OnEnable, which then fetches the player
    /// for this index. If the component is already enabled, only the stored index changes.
    /// </summary>
    public void AssignPlayer(int newIndex)
    {
        playerIndex = newIndex;
        enabled = true;
    }
    public int GetPlayerIndex()
    {
        return playerIndex;
    }
    /// <summary>
    /// Rebuilds stats and the ability and power lists from MonsterData on every enable, so each
    /// enable restores full energy and stamina. Max and starting stamina are set to 60 here.
    /// energyDepletionRate starts at 0, so energy drains over time only after PartSevered raises
    /// the rate.
    /// </summary>
    private void OnEnable()
    {
        // When this index is not active, player stays null. Update then polls every inactive
        // player for UIEnter so one can join.
        if (PlayerManager.Instance.IsPlayerActive(playerIndex))
        {
            player = PlayerManager.Instance.GetPlayer(playerIndex);
        }
        md = GetComponent<MonsterData>();
        maxEnergy = md.GetStat(MonsterData.StatType.MaxEnergy);
        maxStamina = 60f;
        currentEnergy = maxEnergy;
        currentStamina = 60;
        energyDepletionRate = 0f;
        staminaRechargeRate = md.GetStat(MonsterData.StatType.StaminaRecharge);
        staminaCooldownBase = md.GetStat(MonsterData.StatType.StaminaCooldown);

        acidBlood = md.HasUpgrade(MonsterUpgrade.UpgradeType.l4_passive_acidblood);
        conductive = md.HasUpgrade(MonsterUpgrade.UpgradeType.l4_passive_conductive);
        waterhealing = md.HasUpgrade(MonsterUpgrade.UpgradeType.l4_passive_waterheal);

        acceleratedCooldown = md.HasUpgrade(MonsterUpgrade.UpgradeType.l1_stats_staminaCooldownBoost);
        explosiveMetabolism = md.HasUpgrade(MonsterUpgrade.UpgradeType.l4_passive_explosiveRecovery);

        activeAbilityIndex = 0;
        activePowerIndex = 0;
        abilities.Clear();
        powers.Clear();

        /* Initializing powers & abilities mechanics */
        for(int i= 0; i < md.unlockedUpgrades.Count; i++)
        {
            // Upgrades are sorted by their enum name. Names containing "special" become abilities
            // and other names containing "power" become powers; passives are read one by one
            // above. A name containing both words goes to abilities only.
            if(md.unlockedUpgrades[i].ToString().Contains("special"))
            {
                abilities.Add(UpgradeManager.Instance.GetMonsterUpgradeFromEnum(md.unlockedUpgrades[i]));
            }
            else if(md.unlockedUpgrades[i].ToString().Contains("power"))
            {
                powers.Add(UpgradeManager.Instance.GetMonsterUpgradeFromEnum(md.unlockedUpgrades[i]));
            }
        }

        if(md.HasUpgrade(MonsterUpgrade.UpgradeType.l1_stats_cheapKicks))
        {
            punchCost = 5f;
        }

        // The droppings loop checks alive only at the top of each cycle, so a cycle already under
        // way finishes after death.
        if(md.HasUpgrade(MonsterUpgrade.UpgradeType.l4_passive_explosiveDroppings))
        {
            StartCoroutine(ExplosiveDroppings());
        }
    }
    /// <summary>
    /// Picks the HUD from the arena or gameplay manager, sets the join prompt, finds the torso and
    /// hips by child name and applies the default hips drag. It runs after OnEnable, so the power
    /// and ability lists are already filled when the first entries are made active here.
    /// </summary>
    void Start()
    {
        if(ArenaManager.Instance != null)
        {
            hud = ArenaManager.Instance.playerHUDs[playerIndex];
            hud.gameObject.SetActive(true);
            hud.energyFill.transform.parent.gameObject.SetActive(false);
        }
        else if(!LevelEditorTool.levelEditorActive && GameplayManager.Instance)
        {
            hud = GameplayManager.Instance.GetPlayerHUD(playerIndex);
        }

        // hud must be set by this point. When neither manager supplies one, or the level editor is
        // active, it keeps whatever value was assigned in the inspector.
        if(player == null)
        {
            hud.PromptForJoin(false);
        }
        else
        {
            hud.PromptForJoin(true);
        }

        torso = transform.Find("Torso").GetComponent<Rigidbody>();
        hips = transform.Find("Hips").GetComponent<Rigidbody>();

        hips.drag = defaultHipsDrag;
        hips.angularDrag = defaultHipsAngularDrag;

        stabilizer = GetComponentInChildren<BodyStabilizer>();
        totalMassInfluence = GetComponent<Mutator>().totalMassRatio;

        if(GameplayManager.Instance != null)
        {
            if(MissionManager.Instance.GetCurrentMission().missionType == Mission.MissionType.Tutorial)
            {
                tutorialPower = true;
            }
            else
            {
                tutorialPower = false;
            }
            // In gameplay missions the HUD object is switched off here after the tutorial check.
            hud.gameObject.SetActive(false);
        }

        if(powers.Count > 0)
        {
            SetActivePower(powers[activePowerIndex]);
        }

        if(abilities.Count > 0)
        {
            SetActiveAbility(abilities[activeAbilityIndex]);
        }

        if(GameplayManager.Instance != null)
        {
            // Passes 0 experience points and uses the returned value as the fill of the experience
            // bar.
            float expFill = md.AddExperiencePoints(0);
            hud.expFill.fillAmount = expFill;
            hud.expLabel.text = "RESEARCH LEVEL " + md.currentLevel;
        }
    }
    /// <summary>
    /// Switching powers always empties the charge, so cycling restarts the wait. For example,
    /// laserbeam refills in 7 s and selfDestruct in 60 s, and any power not listed takes 30 s. The
    /// icon starts grey and turns white when the charge is full.
    /// </summary>
    private void SetActivePower(MonsterUpgrade.MU power)
    {
        hud.specialFill.transform.parent.gameObject.SetActive(true);
        hud.powerIcon.gameObject.SetActive(true);
        hud.powerIcon.sprite = power.upgradeIcon;
        hud.powerIcon.color = Color.gray;
        currentSpecial = 0f;
        specialPower = true;
        switch (power.UType)
        {
            case MonsterUpgrade.UpgradeType.l5_power_firebreath:
                specialRefillRate = 12f;
                break;
            case MonsterUpgrade.UpgradeType.l5_power_laserbeam:
                specialRefillRate = 7f;
                break;
            case MonsterUpgrade.UpgradeType.l5_power_lasereyes:
                specialRefillRate = 2f;
                break;
            case MonsterUpgrade.UpgradeType.l5_power_roar:
                specialRefillRate = 30f;
                break;
            case MonsterUpgrade.UpgradeType.l5_power_selfDestruct:
                specialRefillRate = 60f;
                break;
            case MonsterUpgrade.UpgradeType.l5_power_acidSpit:
                specialRefillRate = 3f;
                break;
            default:
                specialRefillRate = 30f;
                break;
        }
    }
    /// <summary>
    /// abilityCost is a fraction, such as 0.75 for jump, which Update compares with the 0..1
    /// stamina fill.
    /// </summary>
    private void SetActiveAbility(MonsterUpgrade.MU ability)
    {
        hud.abilityIcon.gameObject.SetActive(true);
        hud.abilityIcon.sprite = ability.upgradeIcon;
        abilityCost = StaminaForAbility(ability.UType);
    }
    /// <summary>
    /// Runs in a fixed order: energy drain and death, energy HUD, join polling, button input,
    /// stamina cooldown and recharge, clamping, power charge, then the HUD bars. It returns early
    /// while the mission has not started, while no player has joined, and in the level editor after
    /// refilling stamina.
    /// </summary>
    private void Update()
    {
        // A zero time scale on the previous frame makes this frame do nothing beyond recording the
        // current scale.
        if(previousTimeScale == 0f)
        {
            previousTimeScale = Time.timeScale;
            return;
        }
        previousTimeScale = Time.timeScale;
        if(GameplayManager.Instance != null && !GameplayManager.Instance.IsMissionStarted()) { return; }

        float deltaTime = Time.deltaTime;

        if(currentEnergy > 0f)
        {
            if (!tutorialPower)
            {
                // The damageScaling setting 0 gives full drain, 1 half drain and 2 none; any other
                // value keeps full drain. For example, rate 2, setting 1 and a 0.02 s frame remove
                // 0.02 energy.
                int index = (int)SettingsManager.damageScaling;
                float scalingMultiplier = 1f;
                switch (index)
                {
                    case 0:
                        scalingMultiplier = 1f;
                        break;
                    case 1:
                        scalingMultiplier = 0.5f;
                        break;
                    case 2:
                        scalingMultiplier = 0f;
                        break;
                    default:
                        break;
                }
                currentEnergy -= (deltaTime * energyDepletionRate * scalingMultiplier);
                // Below 10 energy the monster is in beast mode. Stamina is refilled every frame
                // and UseStamina spends nothing. The tip notification shows once on entering beast
                // mode, outside the arena and the editor.
                if (currentEnergy < 10f)
                {
                    currentStamina = maxStamina;
                    if (!beastMode)
                    {
                        beastMode = true;
                        if(!LevelEditorTool.levelEditorActive && ArenaManager.Instance == null)
                        {
                            NotificationManager.Instance.NewBasicNotification("Low energy! Go for it!", NotificationManager.NotificationType.Tip);
                        }
                    }
                }
                else
                {
                    beastMode = false;                    
                }
            } 
        }
        else
        {
            // DeathPhysics runs before alive is cleared because Rumble inside it vibrates only
            // while alive is still true. The alive guard makes this block run a single time.
            if (alive && !LevelEditorTool.levelEditorActive)
            {
                DeathPhysics();
                alive = false;
                stabilizer.OutOfEnergy();
                GameplayManager.Instance.PlayerExpired();
                ReleaseAllHands();
                GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Hurt, true);
            }
        }

        if (hud)
        {
            hud.energyFill.fillAmount = (currentEnergy / maxEnergy);
            hud.specialFill.fillAmount = currentSpecial;
        }

        // The first inactive player to press UIEnter is activated and taken as this controller's
        // player. Input handling begins on the next frame.
        if (player == null)
        {
            for(int i = 0; i < PlayerManager.Instance.AllPlayers().Length; i++)
            {
                if(!PlayerManager.Instance.IsPlayerActive(i))
                {
                    if(PlayerManager.Instance.AllPlayers()[i].GetButtonDown("UIEnter"))
                    {
                        PlayerManager.Instance.ActivatePlayer(i);
                        player = PlayerManager.Instance.AllPlayers()[i];
                        hud.PromptForJoin(true);
                        break;
                    }
                }
            }
            return;
        }


        // Releasing an arm button releases every child MonsterHand bound to that button, extra
        // hands included. This happens in both grab modes.
        if (player.GetButtonUp("Game_LeftArm"))
        {
            MonsterHand[] hands = GetComponentsInChildren<MonsterHand>();
            for(int i = 0; i < hands.Length; i++)
            {
                if (hands[i].buttonString == "Game_LeftArm")
                {
                    hands[i].ReleaseObject();
                }
            }
        }
        if (player.GetButtonUp("Game_RightArm"))
        {
            MonsterHand[] hands = GetComponentsInChildren<MonsterHand>();
            for (int i = 0; i < hands.Length; i++)
            {
                if (hands[i].buttonString == "Game_RightArm")
                {
                    hands[i].ReleaseObject();
                }
            }
        }
        // In an arena, Throw starts SpecialSpin with no stamina cost when the body is stable and
        // no move is running. Elsewhere it makes every child hand throw.
        if(player.GetButtonDown("Game_Throw"))
        {
            if (ArenaManager.Instance != null)
            {
                if (!stabilizer.unstable && currentAction == null)
                {
                    currentAction = StartCoroutine(SpecialSpin());
                    GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Action, false);
                    MainCamera.Instance.StartCoroutine(MainCamera.Instance.DynamicTreatment(transform.Find("HandRight").GetComponent<Rigidbody>()));
                    Rumble(0.5f, 0.5f);
                }
            }
            else
            {
                MonsterHand[] hands = GetComponentsInChildren<MonsterHand>();
                for (int i = 0; i < hands.Length; i++)
                {
                    hands[i].ThrowObject();
                }
            }
        }
        else if (player.GetButtonUp("Game_Throw"))
        {
            stabilizer.collapse = false;
        }

        if (alive)
        {
            Vector3 torsoForward = torso.transform.forward;
            torsoForward.y = 0f;
            torsoForward.Normalize();
            // With the grab toggle on, each press flips that hand's sticky state. Flipping it off
            // releases the main hand and its active extra hand and shows a closed hand on the HUD.
            if (SettingsManager.useGrabToggle)
            {
                // Releases left hand
                if(player.GetButtonDown("Game_LeftArm"))
                {
                    leftHandSticky = !leftHandSticky;
                    if(!leftHandSticky)
                    {
                        monsterHands[1].ReleaseObject();
                        if (extraMonsterHands[1].isActiveAndEnabled)
                        {
                            extraMonsterHands[1].ReleaseObject();
                        }
                        hud.leftHandIndicator.sprite = hud.closedHand;
                    }
                    else
                    {
                        hud.leftHandIndicator.sprite = hud.openHand;
                    }
                }
                // Releases right hand
                if (player.GetButtonDown("Game_RightArm"))
                {
                    rightHandSticky = !rightHandSticky;
                    if (!rightHandSticky)
                    {
                        monsterHands[0].ReleaseObject();
                        if (extraMonsterHands[0].isActiveAndEnabled)
                        {
                            extraMonsterHands[0].ReleaseObject();
                        }
                        hud.rightHandIndicator.sprite = hud.closedHand;
                    }
                    else
                    {
                        hud.rightHandIndicator.sprite = hud.openHand;
                    }
                }
            }
            else if(hud)
            {
                // Left hand icon
                if (player.GetButton("Game_LeftArm"))
                {
                    // Without the toggle, the hand icons simply mirror whether each arm button is
                    // held.
                    hud.leftHandIndicator.sprite = hud.openHand;
                }
                else
                {
                    hud.leftHandIndicator.sprite = hud.closedHand;
                }
                // Right hand icon
                if (player.GetButton("Game_RightArm"))
                {
                    hud.rightHandIndicator.sprite = hud.openHand;
                }
                else
                {
                    hud.rightHandIndicator.sprite = hud.closedHand;
                }
            }
            // Hands are ordered right then left, as the grab toggle above uses them.
            if (player.GetButtonDown("Game_LeftArm") && StaminaAvailable(punchCost))
            {
                // Every arm press also punches when stamina allows, in both grab modes. A failed
                // check plays the error sound and pulses the stamina bar instead.
                Punch(1);
            }
            if (player.GetButtonDown("Game_RightArm") && StaminaAvailable(punchCost))
            {
                Punch(0);
            }
            // In an arena, Special and Power start the fixed SpecialSit and SpecialTackle moves
            // with no stamina cost. Elsewhere they use the selected ability or power.
            if(player.GetButtonDown("Game_Special"))
            {
                if(ArenaManager.Instance != null)
                {
                    if (!stabilizer.unstable && currentAction == null)
                    {
                        currentAction = StartCoroutine(SpecialSit());
                        GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Action, false);
                        MainCamera.Instance.StartCoroutine(MainCamera.Instance.DynamicTreatment(transform.Find("Hips").GetComponent<Rigidbody>()));
                        Rumble(0.5f, 0.5f);
                    }
                }
                else
                {
                    UseSpecial();
                }
            }
            if(player.GetButtonDown("Game_Power"))
            {
                if (ArenaManager.Instance != null)
                {
                    if (!stabilizer.unstable && currentAction == null)
                    {
                        currentAction = StartCoroutine(SpecialTackle());
                        GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Action, false);
                        MainCamera.Instance.StartCoroutine(MainCamera.Instance.DynamicTreatment(transform.Find("Hips").GetComponent<Rigidbody>()));
                        Rumble(0.5f, 0.5f);
                    }
                }
                else
                {
                    UsePower();
                }
            }
            // Cycles only when there is more than one entry. With three powers the index goes 0,
            // 1, 2, 0, and each switch empties the charge.
            if(player.GetButtonDown("Game_ChangePower") && powers.Count > 1)
            {
                activePowerIndex++;
                activePowerIndex %= powers.Count;
                SetActivePower(powers[activePowerIndex]);
                AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Submit);
            }
            if(player.GetButtonDown("Game_ChangeSpecial") && abilities.Count > 1)
            {
                activeAbilityIndex++;
                activeAbilityIndex %= abilities.Count;
                SetActiveAbility(abilities[activeAbilityIndex]);
                AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Submit);
            }

            // The dance button is passed straight to the stabilizer every frame.
            stabilizer.dancing = player.GetButton("Game_Dance");

            // A foot release kicks with the last foot only if the shared cooldown is over, no move
            // is running, the hold was under 0.2 s and stamina allows. For example, a 0.15 s tap
            // kicks, while a 0.3 s hold was only a step. Every release resets the hold timer.
            if (player.GetButtonUp("Game_LeftFoot"))
            {
                if (kickCooldown <= 0f && currentAction == null && leftFootHold < kickSensitivity  && StaminaAvailable(punchCost))
                {
                    leftFeet[leftFeet.Length - 1].Kick();
                    UseStamina(punchCost);
                    kickCooldown = 0.5f;
                }
                leftFootHold = 0f;
                activeLeftFootIndex++;
                activeLeftFootIndex %= leftFeet.Length;
            }
            if (player.GetButtonUp("Game_RightFoot"))
            {
                if (kickCooldown <= 0f && currentAction == null && rightFootHold < kickSensitivity && StaminaAvailable(punchCost))
                {
                    rightFeet[rightFeet.Length - 1].Kick();
                    UseStamina(punchCost);
                    kickCooldown = 0.5f;
                }
                rightFootHold = 0f;
                activeRightFootIndex++;
                activeRightFootIndex %= rightFeet.Length;
            }
            // Hold time builds after the release check, so a hold starts counting on the frame
            // after a release.
            if(player.GetButton("Game_LeftFoot"))
            {
                leftFootHold += deltaTime;
            }
            if(player.GetButton("Game_RightFoot"))
            {
                rightFootHold += deltaTime;
            }
        }

        // Stamina Cooldown accumulator
        staminaCooldown -= deltaTime;
        kickCooldown -= deltaTime;

        // Recharge waits until the cooldown runs out. For example, with a 1 s cooldown and a
        // recharge rate of 20, stamina stays put for 1 s after a punch and then gains 20 per
        // second up to maxStamina.
        if(staminaCooldown <= 0f)
        {
            // Stamina recharges again
            currentStamina += (deltaTime * staminaRechargeRate);
        }

        // Clamping
        currentStamina = Mathf.Clamp(currentStamina, 0f, maxStamina);
        currentEnergy = Mathf.Clamp(currentEnergy, 0f, maxEnergy);

        // In the level editor stamina is kept full, and power charge and the HUD bars below are
        // skipped.
        if(LevelEditorTool.levelEditorActive)
        {
            currentStamina = maxStamina;
            return;
        }
        // Each frame adds deltaTime divided by specialRefillRate, clamped at 1. With a rate of 7,
        // a 0.02 s frame adds about 0.003, and the power icon turns white after 7 s.
        if(specialPower)
        {
            currentSpecial += (Time.deltaTime / specialRefillRate);
            currentSpecial = Mathf.Clamp(currentSpecial, 0f, 1f);
            hud.powerIcon.color = (currentSpecial == 1f) ? Color.white : Color.grey;
        }

        hud.staminaFill.fillAmount = currentStamina / maxStamina;

        if(GameplayManager.Instance)
        {
            // The ability icon is white only when the 0..1 stamina fill is strictly above
            // abilityCost and no move is running.
            if(hud.staminaFill.fillAmount > abilityCost && currentAction == null)
            {
                hud.abilityIcon.color = Color.white;
            }
            else
            {
                hud.abilityIcon.color = Color.grey;
            }
        }
        /* HUD UI Tracking */
        if (currentStamina >= previousStaminaLevel)
        {
            // A rising value pulls the trail up at once. A falling value leaves the trail in place
            // until its cooldown (0.25 s after stamina use, 1 s after damage) has run out; it then
            // drains one full bar per second. An overshoot below the value snaps back on the next
            // frame.
            previousStaminaLevel = currentStamina;
        }
        else
        {
            if (previousStaminaCooldown <= 0f)
            {
                previousStaminaLevel -= (Time.deltaTime * maxStamina);
            }
        }
        if (currentEnergy >= previousEnergyLevel)
        {
            previousEnergyLevel = currentEnergy;
        }
        else
        {
            if (previousEnergyCooldown <= 0f)
            {
                previousEnergyLevel -= (Time.deltaTime * maxEnergy);
            }
        }
        previousStaminaCooldown -= Time.deltaTime;
        previousEnergyCooldown -= Time.deltaTime;
        hud.staminaLoss.fillAmount = previousStaminaLevel / maxStamina;
        hud.energyLoss.fillAmount = previousEnergyLevel / maxEnergy;

        // In an arena, energy is pinned to max every frame. The camera stick turns the arena
        // camera by up to 45 per second, opposite to the stick's sign.
        if (ArenaManager.Instance != null)
        {
            /* Arena Section */
            currentEnergy = maxEnergy;
            float horizontal = player.GetAxis("Game_CameraHorizontalAxis");
            ArenaCamera.Instance.RotateCamera(-horizontal * deltaTime * 45f);
        }
    }

    /// <summary>
    /// Sends the main and extra hand on one side along torso.forward with 75 × totalMassInfluence;
    /// a mass ratio of 1.2 gives a punch vector of length 90. The torso then gets a 5
    /// velocity-change recoil backward, and punchCost is spent. Callers check stamina first.
    /// </summary>
    private void Punch(int sideIndex)
    {
        AudioManager.Instance.PlaySound(AudioManager.SoundType.KickPunch);

        Vector3 dir = torso.transform.forward;

        monsterHands[sideIndex].Punch(dir * 75f * totalMassInfluence);
        extraMonsterHands[sideIndex].Punch(dir * 75f * totalMassInfluence);

        torso.AddForce(-dir * 5f, ForceMode.VelocityChange);
        UseStamina(punchCost);
    }

    /// <summary>
    /// Sets energy directly, even after death, clamped to 0..maxEnergy. Setting 0 while alive
    /// triggers death on the next Update.
    /// </summary>
    public void OverrideSetEnergy(float newEnergy)
    {
        currentEnergy = newEnergy;
        currentEnergy = Mathf.Clamp(currentEnergy, 0f, maxEnergy);
    }

    /// <summary>
    /// Has no effect after death. Otherwise energy is raised and clamped at maxEnergy.
    /// </summary>
    public void HealEnergy(float amount)
    {
        if(alive)
        {
            currentEnergy += amount;
            currentEnergy = Mathf.Clamp(currentEnergy, 0f, maxEnergy);
        }
    }

    /// <summary>
    /// Before the mission starts it only keeps the feet pulled down. Otherwise, while alive and not
    /// paused, each physics step takes one action in this priority order: left foot held, right
    /// foot held, Throw held, stick moved (auto-step), then idle (feet down).
    /// </summary>
    private void FixedUpdate()
    {
        if(GameplayManager.Instance != null && !GameplayManager.Instance.IsMissionStarted())
        {
            if(footGravity && !stabilizer.unstable)
            {
                for (int i = 0; i < leftFeet.Length; i++)
                {
                    leftFeet[i].Down();
                }
                for (int i = 0; i < rightFeet.Length; i++)
                {
                    rightFeet[i].Down();
                }
            }
            return;
        }
        if(player == null) { return; }

        if (alive && Time.timeScale > 0f)
        {
            float vertical = player.GetAxis("Game_PlayerVerticalAxis");
            float horizontal = player.GetAxis("Game_PlayerHorizontalAxis");
            float LSX = player.GetAxis("Game_CameraHorizontalAxis");
            float LSY = player.GetAxis("Game_CameraVerticalAxis");

            // Movement is relative to the camera. After Normalize, any nonzero stick input gives a
            // unit vector and zero input stays zero.
            Vector3 movementVector = (MainCamera.Instance.cameraForward * vertical) + (MainCamera.Instance.cameraRight * horizontal);
            Vector3 lookVector = (MainCamera.Instance.cameraForward * LSY) + (MainCamera.Instance.cameraRight * LSX);

            movementVector.Normalize();
            lookVector.Normalize();
            forward = hips.transform.forward;
            forward.y = 0f;
            forward.Normalize();

            float acceptance = 0.6f;
            // With a unit move vector this is a quarter of swingingPower. Only the Throw branch
            // uses it, halving then doubling it, so the torso gets movementVector × 0.25 as a
            // velocity change each step.
            Vector3 pitchDirection = movementVector / 4f * swingingPower;
            Vector3 rollDirection = movementVector / 4f * swingingPower;
            Vector3 cachedForward = forward;
            // movementVector is either zero or unit length after normalizing, so any stick input
            // replaces the facing here.
            if (movementVector.magnitude > 0.2f)
            {
                forward = movementVector;
            }

            if (player.GetButton("Game_LeftFoot"))
            {
                if(!stabilizer.unstable && currentAction == null)
                {
                    // Holding a foot button lifts that side's last foot toward forward and nudges
                    // the hips: left pushes up and turns positively about up, right the reverse.
                    // The impulse of -angularVelocity works against the hips' current spin.
                    leftFeet[leftFeet.Length - 1].StepUp(forward * steppingPower);
                    hips.AddForce(Vector3.up, ForceMode.VelocityChange);
                    hips.AddTorque(Vector3.up, ForceMode.Acceleration);
                    hips.AddTorque(-hips.angularVelocity, ForceMode.Impulse);
                }
            }
            else if (player.GetButton("Game_RightFoot"))
            {
                if (!stabilizer.unstable && currentAction == null)
                {
                    rightFeet[rightFeet.Length - 1].StepUp(forward * steppingPower);
                    hips.AddForce(-Vector3.up, ForceMode.VelocityChange);
                    hips.AddTorque(-Vector3.up, ForceMode.Acceleration);
                    hips.AddTorque(-hips.angularVelocity, ForceMode.Impulse);
                }
            }
            else if(player.GetButton("Game_Throw"))
            {
                stabilizer.collapse = true;
                pitchDirection *= 0.5f;
                torso.AddForce(pitchDirection * 2f, ForceMode.VelocityChange);
            }
            else if(Mathf.Abs(vertical) > 0.2f || Mathf.Abs(horizontal) > 0.2f)
            {
                // Auto-step measures heights from the floor below the hips. If the 100-unit ray on
                // groundLayer hits nothing, the floor is taken as height 0.
                RaycastHit hit;
                float floorheight = 0f;
                if (Physics.Raycast(hips.transform.position, Vector3.down, out hit, 100f, groundLayer))
                {
                    floorheight = hit.point.y;
                }
                float furthestHeight = 0f;
                float hipsHeight = hips.transform.position.y - floorheight;
                if (furthestFoot != null)
                {
                    furthestHeight = furthestFoot.transform.position.y - floorheight;
                }
                

                // A new foot is chosen when none is set yet or the current one is above a third of
                // the hips' height. For example, with the hips 3 above the floor and the foot at
                // 1.2, 1.2 > 1, so the foot farthest from the hips' leaned position is taken; ties
                // keep the first foot found.
                if (furthestFoot == null || furthestHeight > hipsHeight / 3f)
                {
                    Vector3 currentLeanedPosition = hips.transform.position + movementVector;
                    // Searches every Foot among the children, not only the two foot arrays.
                    Foot[] feet = GetComponentsInChildren<Foot>();
                    float largestDistance = 0f;
                    for (int i = 0; i < feet.Length; i++)
                    {
                        float distance = Vector3.Distance(feet[i].transform.position, currentLeanedPosition);
                        if (distance > largestDistance)
                        {
                            largestDistance = distance;
                            furthestFoot = feet[i];
                        }
                        else
                        {
                            closerFoot = feet[i];
                        }
                    }
                    autostepTimer = 0f;
                }
                autostepTimer += Time.deltaTime;

                furthestFoot.StepUp(forward * steppingPower);
            }
            else
            {
                // When idle, feet are pulled down only while footGravity is on and the body is
                // stable, so special moves and an unstable body leave the feet free.
                if (footGravity && !stabilizer.unstable)
                {
                    for (int i = 0; i < leftFeet.Length; i++)
                    {
                        leftFeet[i].Down();
                    }
                    for (int i = 0; i < rightFeet.Length; i++)
                    {
                        rightFeet[i].Down();
                    }
                }
            }
        }
    }
    public float autostepTimerStep = 1f;
    private float autostepTimer = 100f;

    /// <summary>
    /// Each case spends maxStamina times the ability's fraction. With maxStamina 60, jump costs 45,
    /// sit costs 18 and flip costs 30. The camera follows the hips for most moves, the head for
    /// flop and the right hand for spin.
    /// </summary>
    private void UseSpecial()
    {
        if (stabilizer.unstable) { return; }
        // Only one special move may run at a time, and only with a special ability. Each coroutine
        // clears currentAction when it finishes, including its trailing lockout wait.
        if(currentAction == null && abilities.Count > 0)
        {
            MonsterUpgrade.UpgradeType activeUpgrade = abilities[activeAbilityIndex].UType;
            switch (activeUpgrade)
            {
                case MonsterUpgrade.UpgradeType.l2_special_flip:
                    {
                        float cost = maxStamina * StaminaForAbility(MonsterUpgrade.UpgradeType.l2_special_flip);
                        if (StaminaAvailable(cost))
                        {
                            currentAction = StartCoroutine(SpecialFlip());
                            UseStamina(cost);
                            GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Action, false);
                            MainCamera.Instance.StartCoroutine(MainCamera.Instance.DynamicTreatment(transform.Find("Hips").GetComponent<Rigidbody>()));
                            Rumble(0.5f, 0.5f);
                            AudioManager.Instance.PlaySound(AudioManager.SoundType.SpecialAbility, torso.position);
                        }
                        break;
                    }
                case MonsterUpgrade.UpgradeType.l2_special_flop:
                    {
                        float cost = maxStamina * StaminaForAbility(MonsterUpgrade.UpgradeType.l2_special_flop);
                        if (StaminaAvailable(cost))
                        {
                            currentAction = StartCoroutine(SpecialFlop());
                            UseStamina(cost);
                            GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Action, false);
                            MainCamera.Instance.StartCoroutine(MainCamera.Instance.DynamicTreatment(transform.Find("Head").GetComponent<Rigidbody>()));
                            Rumble(0.5f, 0.5f);
                            AudioManager.Instance.PlaySound(AudioManager.SoundType.SpecialAbility, torso.position);
                        }
                        break;
                    }
                case MonsterUpgrade.UpgradeType.l2_special_jump:
                    {
                        float cost = maxStamina * StaminaForAbility(MonsterUpgrade.UpgradeType.l2_special_jump);
                        if (StaminaAvailable(cost))
                        {
                            currentAction = StartCoroutine(SpecialJump());
                            UseStamina(cost);
                            GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Action, false);
                            MainCamera.Instance.StartCoroutine(MainCamera.Instance.DynamicTreatment(transform.Find("Hips").GetComponent<Rigidbody>()));
                            Rumble(0.5f, 0.5f);
                            AudioManager.Instance.PlaySound(AudioManager.SoundType.SpecialAbility, torso.position);
                        }
                        break;
                    }
                case MonsterUpgrade.UpgradeType.l2_special_sit:
                    {
                        float cost = maxStamina * StaminaForAbility(MonsterUpgrade.UpgradeType.l2_special_sit);
                        if (StaminaAvailable(cost))
                        {
                            currentAction = StartCoroutine(SpecialSit());
                            UseStamina(cost);
                            GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Action, false);
                            MainCamera.Instance.StartCoroutine(MainCamera.Instance.DynamicTreatment(transform.Find("Hips").GetComponent<Rigidbody>()));
                            Rumble(0.5f, 0.5f);
                            AudioManager.Instance.PlaySound(AudioManager.SoundType.SpecialAbility, torso.position);
                        }
                        break;
                    }
                case MonsterUpgrade.UpgradeType.l2_special_spin:
                    {
                        float cost = maxStamina * StaminaForAbility(MonsterUpgrade.UpgradeType.l2_special_spin);
                        if (StaminaAvailable(cost))
                        {
                            currentAction = StartCoroutine(SpecialSpin());
                            UseStamina(cost);
                            GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Action, false);
                            MainCamera.Instance.StartCoroutine(MainCamera.Instance.DynamicTreatment(transform.Find("HandRight").GetComponent<Rigidbody>()));
                            Rumble(0.5f, 0.5f);
                            AudioManager.Instance.PlaySound(AudioManager.SoundType.SpecialAbility, torso.position);
                        }
                        break;
                    }
                case MonsterUpgrade.UpgradeType.l2_special_steamroller:
                    {
                        float cost = maxStamina * StaminaForAbility(MonsterUpgrade.UpgradeType.l2_special_steamroller);
                        if (StaminaAvailable(cost))
                        {
                            currentAction = StartCoroutine(SpecialSteamroller());
                            UseStamina(cost);
                            GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Action, false);
                            MainCamera.Instance.StartCoroutine(MainCamera.Instance.DynamicTreatment(transform.Find("Hips").GetComponent<Rigidbody>()));
                            Rumble(0.5f, 0.5f);
                            AudioManager.Instance.PlaySound(AudioManager.SoundType.SpecialAbility, torso.position);
                        }
                        break;
                    }
                case MonsterUpgrade.UpgradeType.l2_special_tackle:
                    {
                        float cost = maxStamina * StaminaForAbility(MonsterUpgrade.UpgradeType.l2_special_tackle);
                        if (StaminaAvailable(cost))
                        {
                            currentAction = StartCoroutine(SpecialTackle());
                            UseStamina(cost);
                            GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Action, false);
                            MainCamera.Instance.StartCoroutine(MainCamera.Instance.DynamicTreatment(transform.Find("Hips").GetComponent<Rigidbody>()));
                            Rumble(0.5f, 0.5f);
                            AudioManager.Instance.PlaySound(AudioManager.SoundType.SpecialAbility, torso.position);
                        }
                        break;
                    }
                case MonsterUpgrade.UpgradeType.l2_special_tantrum:
                    {
                        float cost = maxStamina * StaminaForAbility(MonsterUpgrade.UpgradeType.l2_special_tantrum);
                        if (StaminaAvailable(cost))
                        {
                            currentAction = StartCoroutine(SpecialTantrum());
                            // Tantrum passes the 50% check but then spends all remaining stamina.
                            UseStamina(currentStamina);
                            GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Action, false);
                            MainCamera.Instance.StartCoroutine(MainCamera.Instance.DynamicTreatment(transform.Find("Hips").GetComponent<Rigidbody>()));
                            Rumble(0.5f, 0.5f);
                            AudioManager.Instance.PlaySound(AudioManager.SoundType.SpecialAbility, torso.position);
                        }
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Passes when the cost is at or below current stamina and spends nothing itself; spending
    /// happens in UseStamina. A failure plays the error sound and pulses the stamina bar.
    /// </summary>
    private bool StaminaAvailable(float staminaNeeded)
    {
        if (staminaNeeded > currentStamina)
        {
            AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Error);
            PulseStaminaUnavailable();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Fires only at a full charge, which is reachable exactly because Update clamps to 1. Every
    /// listed power empties the charge. A power type outside the switch plays the vocalization but
    /// keeps its charge. No power sets currentAction, so powers can overlap special moves.
    /// </summary>
    private void UsePower()
    {
        if (specialPower && currentSpecial == 1f)
        {
            GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Action, true);
            MonsterUpgrade.UpgradeType activeUpgrade = powers[activePowerIndex].UType;
            switch (activeUpgrade)
            {
                case MonsterUpgrade.UpgradeType.l5_power_laserbeam:
                    {
                        StartCoroutine(this.LaserBeam());
                        currentSpecial = 0f;
                        break;
                    }
                case MonsterUpgrade.UpgradeType.l5_power_roar:
                    {
                        Roar();
                        currentSpecial = 0f;
                        break;
                    }
                case MonsterUpgrade.UpgradeType.l5_power_selfDestruct:
                    {
                        SelfDestruct();
                        currentSpecial = 0f;
                        break;
                    }
                case MonsterUpgrade.UpgradeType.l5_power_firebreath:
                    {
                        StartCoroutine(FireBreath());
                        currentSpecial = 0f;
                        break;
                    }
                case MonsterUpgrade.UpgradeType.l5_power_lasereyes:
                    {
                        EyeLaserBlast();
                        currentSpecial = 0f;
                        break;
                    }
                case MonsterUpgrade.UpgradeType.l5_power_acidSpit:
                    {
                        AcidSpit();
                        currentSpecial = 0f;
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Launches one eye-laser particle per child of Head/Head/Eyes, placed at that child and sent
    /// at speed 10 along the Eyes forward. Clearing the trail first drops the trail points left
    /// from the particle's previous position. A null from GetParticles skips that eye.
    /// </summary>
    private void EyeLaserBlast()
    {
        AudioManager.Instance.PlaySound(AudioManager.SoundType.EyeLaser);
        Transform eyes = transform.Find("Head").Find("Head").Find("Eyes");
        foreach(Transform t in eyes)
        {
            ParticleSystem eyelaser = ParticleManager.Instance.GetParticles(ParticleManager.ParticleType.EyeLaser);
            if(eyelaser != null)
            {
                eyelaser.GetComponent<TrailRenderer>().Clear();
                eyelaser.transform.position = t.position;
                eyelaser.Play();
                eyelaser.GetComponent<Collider>().enabled = true;
                Rigidbody eyeLaserRB = eyelaser.GetComponent<Rigidbody>();
                eyeLaserRB.isKinematic = false;
                eyeLaserRB.velocity = eyes.forward * 10f;
            }
        }
    }

    /// <summary>
    /// Fires three acid blobs from the fireBreath emitter's position. Each goes at 10 along its
    /// forward plus a random unit vector, so they spread. The sound source is parented to the head
    /// and follows it.
    /// </summary>
    private void AcidSpit()
    {
        AudioSource aS = AudioManager.Instance.PlaySound(AudioManager.SoundType.AcidSpit);
        aS.transform.parent = transform.Find("Head");
        aS.transform.localPosition = Vector3.zero;

        for (int i = 0; i < 3; i++)
        {
            ParticleSystem acidPuddle = ParticleManager.Instance.GetParticles(ParticleManager.ParticleType.AcidTrail);
            if(acidPuddle != null)
            {
                acidPuddle.transform.position = fireBreath.transform.position;
                acidPuddle.GetComponent<Collider>().enabled = true;
                acidPuddle.Play();
                Rigidbody acidPuddleRB = acidPuddle.GetComponent<Rigidbody>();
                acidPuddleRB.velocity = fireBreath.transform.forward * 10f + Random.onUnitSphere;
            }
        }
    }

    /// <summary>
    /// Passes every CharacterJoint on the body to the stabilizer for dismembering. It then makes an
    /// explosion at the torso sized by body height, plays a shockwave twice that height, and
    /// finally sets energy to max.
    /// </summary>
    private void SelfDestruct()
    {
        CharacterJoint[] joints = GetComponentsInChildren<CharacterJoint>();
        for (int i = 0; i < joints.Length; i++)
        {
            // The detached piece is found as a child of the connected body that has the joint's
            // own name.
            Transform brokenPiece = joints[i].connectedBody.transform.Find(joints[i].name);
            stabilizer.DismemberPart(joints[i], brokenPiece);
        }
        Bounds bounds = GetComponent<Mutator>().GetBounds();
        EnvironmentManager.Instance.MakeExplosion(bounds.size.y, 200f, 10f, torso.position);
        ParticleSystem shockwave = ParticleManager.Instance.GetParticles(ParticleManager.ParticleType.Shockwave);
        if (shockwave != null)
        {
            shockwave.transform.position = hips.position;
            shockwave.transform.localScale = Vector3.one * bounds.size.y * 2f;
            shockwave.Play();
        }

        currentEnergy = maxEnergy;
    }

    /// <summary>
    /// Force and radius scale with body height. A height of 8 gives force 50 and radius 12.5, and
    /// each rigidbody in range gets AddExplosionForce of 500. A rigidbody with several colliders
    /// inside the sphere is pushed once per collider.
    /// </summary>
    private void Roar()
    {
        Mutator mutator = GetComponent<Mutator>();
        AudioManager.Instance.PlaySound(AudioManager.SoundType.Shockwave, hips.transform.position);
        hands[0].AddForce(torso.transform.right * -5f, ForceMode.Impulse);
        hands[1].AddForce(torso.transform.right * 5f, ForceMode.Impulse);
        // Apply explosionforce
        float force = 25f * mutator.GetBounds().size.y / 4f;
        float radius = force / 4f;

        ParticleSystem shockwave = ParticleManager.Instance.GetParticles(ParticleManager.ParticleType.Shockwave);
        if(shockwave != null)
        {
            shockwave.transform.position = hips.position;
            shockwave.transform.localScale = Vector3.one * radius;
            shockwave.Play();
        }

        Collider[] col = Physics.OverlapSphere(hips.position, radius, shockwaveLayers);
        for (int i = 0; i < col.Length; i++)
        {
            // The rigidbody is searched from the collider upward, but Destructible is read only
            // from the collider's own object.
            Rigidbody rb = col[i].GetComponentInParent<Rigidbody>();
            if (rb)
            {
                rb.AddExplosionForce(force * 10f, hips.position, radius);
            }
            Destructible destruct = col[i].GetComponent<Destructible>();
            if(destruct)
            {
                destruct.ProcessHit(force);
            }
        }
    }
    /// <summary>
    /// Shows the beam object for half a second while the sound stays attached to the head.
    /// </summary>
    private IEnumerator LaserBeam()
    {
        AudioSource aS = AudioManager.Instance.PlaySound(AudioManager.SoundType.AtomicBreath);
        aS.transform.parent = this.transform.Find("Head");
        aS.transform.localPosition = Vector3.zero;
        laserBeam.SetActive(true);
        yield return new WaitForSeconds(0.5f);
        laserBeam.SetActive(false);
    }

    /// <summary>
    /// The timer advances by deltaTime / 5, so the breath lasts about 5 s. Each frame a 5-unit ray
    /// on fireBreathLayer deals 100 to one Destructible and starts a dissolve on it if it is still
    /// active after the hit.
    /// </summary>
    private IEnumerator FireBreath()
    {
        AudioSource fireSource = AudioManager.Instance.PlaySound(AudioManager.SoundType.Firebreath);
        fireSource.transform.parent = this.transform.Find("Head");
        fireSource.transform.localPosition = Vector3.zero;
        fireBreath.Play();
        float timer = 0f;
        while (timer < 1f)
        {
            timer += Time.deltaTime / 5f;
            RaycastHit hit;
            if (Physics.Raycast(fireBreath.transform.position, fireBreath.transform.forward, out hit, 5f, fireBreathLayer))
            {
                Destructible dest = hit.collider.gameObject.GetComponent<Destructible>();
                if (dest)
                {
                    dest.ProcessHit(100f);
                    if (dest.gameObject.activeSelf)
                    {
                        dest.StartCoroutine(dest.DissolveObject(fireDamageMat, ParticleManager.ParticleType.FireDissolve));
                    }
                }
            }
            yield return null;
        }
        fireBreath.Stop();
    }

    /// <summary>
    /// Frees the hips (no drag, stabilization overridden, no foot gravity) and throws the torso
    /// forward at 50 along the flattened hips facing. Everything is restored after 0.25 s, and
    /// currentAction stays set for 0.5 s more.
    /// </summary>
    private IEnumerator SpecialTackle()
    {
        Vector3 forwardDir = hips.transform.forward;
        forwardDir.y = 0f;
        forwardDir.Normalize();

        footGravity = false;
        stabilizer.overrideStabilization = true;

        hips.drag = 0f;
        hips.angularDrag = 0f;
        torso.AddForce(forwardDir * 50f, ForceMode.VelocityChange);
        yield return new WaitForSeconds(0.25f);
        hips.drag = defaultHipsDrag;
        hips.angularDrag = defaultHipsAngularDrag;
        footGravity = true;
        stabilizer.overrideStabilization = false;
        yield return new WaitForSeconds(0.5f);
        currentAction = null;
    }

    /// <summary>
    /// For about 1 s, each frame pushes the hips back 15 and down 25, scaled by timeScale so a
    /// paused frame adds nothing. staminaCooldown is held at 1 after each frame, so stamina cannot
    /// recharge during the move.
    /// </summary>
    private IEnumerator SpecialSit()
    {
        float timer = 0f;
        stabilizer.overrideStabilization = true;
        footGravity = false;

        hips.drag = 0f;
        hips.angularDrag = 0f;

        while (timer < 1f)
        {
            timer += Time.deltaTime;
            float timeScale = Time.timeScale;
            hips.AddForce((-hips.transform.forward * 15f + Vector3.down * 25f) * timeScale, ForceMode.VelocityChange);
            yield return null;
            staminaCooldown = 1f;
        }
        hips.drag = defaultHipsDrag;
        hips.angularDrag = defaultHipsAngularDrag;
        footGravity = true;
        stabilizer.overrideStabilization = false;
        yield return new WaitForSeconds(0.5f);
        currentAction = null;
    }

    /// <summary>
    /// Feet get 10 upward and 5 forward, with the left feet's forward push varied randomly by up to
    /// 5%. The torso gets 10 forward and 20 upward. Control returns after 0.25 s, and the whole
    /// lockout lasts 1.25 s.
    /// </summary>
    private IEnumerator SpecialJump()
    {
        float timer = 0f;
        Vector3 forwardDir = hips.transform.forward;
        forwardDir.y = 0f;
        forwardDir.Normalize();

        footGravity = false;
        stabilizer.overrideStabilization = true;

        float leftFootMod = Random.Range(0.95f, 1.05f);
        for (int i = 0; i < leftFeet.Length; i++)
        {
            leftFeet[i].GetComponent<Rigidbody>().AddForce(forwardDir * 5f * leftFootMod + Vector3.up*10f, ForceMode.VelocityChange);
        }
        for (int i = 0; i < rightFeet.Length; i++)
        {
            rightFeet[i].GetComponent<Rigidbody>().AddForce(forwardDir * 5f + Vector3.up*10f, ForceMode.VelocityChange);
        }
        torso.AddForce(forwardDir * 10f + Vector3.up * 20f, ForceMode.VelocityChange);
        yield return new WaitForSeconds(0.25f);
        footGravity = true;
        stabilizer.overrideStabilization = false;
        yield return new WaitForSeconds(1f);
        currentAction = null;
    }

    /// <summary>
    /// Raises the hips' max angular velocity to 2000 and adds 150 torque per frame about the hips'
    /// up axis for about 1 s, then restores the cached limit. It is the one move that leaves the
    /// stabilizer's override off.
    /// </summary>
    private IEnumerator SpecialSpin()
    {
        float timer = 0f;
        footGravity = false;

        hips.drag = 0f;
        hips.angularDrag = 0f;
        
        float cachedAngularVelocity = hips.maxAngularVelocity;

        hips.maxAngularVelocity = 2000f;

        while (timer < 1f)
        {
            timer += Time.deltaTime;
            float timeScale = Time.timeScale;
            hips.AddTorque(hips.transform.up * 150f * timeScale, ForceMode.VelocityChange);
            yield return null;
            staminaCooldown = 1f;
        }

        hips.maxAngularVelocity = cachedAngularVelocity;

        footGravity = true;

        hips.drag = defaultHipsDrag;
        hips.angularDrag = defaultHipsAngularDrag;
        yield return new WaitForSeconds(1f);
        currentAction = null;
    }

    /// <summary>
    /// Throws both hands forward at 30, then drives the torso down by 10 per frame for about half a
    /// second, since the timer advances at twice deltaTime.
    /// </summary>
    private IEnumerator SpecialFlop()
    {
        float timer = 0f;
        stabilizer.overrideStabilization = true;
        footGravity = false;
        Vector3 forwardDir = hips.transform.forward;
        forwardDir.y = 0f;
        forwardDir.Normalize();

        hands[0].AddForce(forwardDir * 30f, ForceMode.VelocityChange);
        hands[1].AddForce(forwardDir * 30f, ForceMode.VelocityChange);

        while (timer < 1f)
        {
            timer += Time.deltaTime * 2f;
            float timeScale = Time.timeScale;
            torso.AddForce(Vector3.down * 10f * timeScale, ForceMode.VelocityChange);
            yield return null;
            staminaCooldown = 1f;
        }
        footGravity = true;
        stabilizer.overrideStabilization = false;
        yield return null;
        yield return new WaitForSeconds(0.5f);
        currentAction = null;
    }

    /// <summary>
    /// Lasts about 4 s because the timer advances by deltaTime / 4. Each frame it spins the hips at
    /// 100 about up while pressing the hips and torso down. currentAction is cleared right at the
    /// end, with no waiting period.
    /// </summary>
    private IEnumerator SpecialSteamroller()
    {
        footGravity = false;
        stabilizer.overrideStabilization = true;

        float cachedAngularVelocity = hips.maxAngularVelocity;
        hips.maxAngularVelocity = 2000f;
        float timer = 0f;
        while (timer < 1f)
        {
            timer += Time.deltaTime / 4f;
            float timeScale = Time.timeScale;

            hips.AddForce(Vector3.down * timeScale, ForceMode.VelocityChange);
            torso.AddForce(Vector3.down * timeScale, ForceMode.VelocityChange);
            hips.AddTorque(hips.transform.up * 100f * timeScale, ForceMode.VelocityChange);
            yield return null;
            staminaCooldown = 1f;
        }
        hips.maxAngularVelocity = cachedAngularVelocity;
        footGravity = true;
        stabilizer.overrideStabilization = false;
        currentAction = null;
    }

    /// <summary>
    /// Lasts about 5 s. Each frame presses the hips down with an impulse and shakes the limbs with
    /// a sine wave. Left feet and hands move in phase and right feet move opposite.
    /// </summary>
    private IEnumerator SpecialTantrum()
    {
        footGravity = false;
        stabilizer.overrideStabilization = true;

        float timer = 0f;
        while (timer < 1f)
        {
            timer += Time.deltaTime / 5f;
            float timeScale = Time.timeScale;

            hips.AddForce(Vector3.down * 5f * timeScale, ForceMode.Impulse);

            // The sine runs on real time at 10 radians per second, so its phase ignores time
            // scale. Its amplitude of 5 is multiplied by timeScale, so a pause stops the shaking.
            float sin = Mathf.Sin(Time.realtimeSinceStartup * 10f);
            sin *= 5f * timeScale;
            for (int i = 0; i < leftFeet.Length; i++)
            {
                leftFeet[i].GetComponent<Rigidbody>().AddForce(Vector3.up * sin, ForceMode.VelocityChange);
            }
            for (int i = 0; i < rightFeet.Length; i++)
            {
                rightFeet[i].GetComponent<Rigidbody>().AddForce(-Vector3.up * sin, ForceMode.VelocityChange);
            }
            for (int i = 0; i < hands.Length; i++)
            {
                hands[i].GetComponent<Rigidbody>().AddForce(Vector3.up * sin, ForceMode.VelocityChange);
            }
            yield return null;
            staminaCooldown = 1f;
        }

        footGravity = true;
        stabilizer.overrideStabilization = false;
        currentAction = null;
    }

    /// <summary>
    /// Launches the feet upward at 30 and forward, the right feet harder (10) than the left (5).
    /// After 0.1 s the torso is pushed back 20, and after another 0.1 s the torso and head are
    /// pushed down. These pushes use the forward field last set by FixedUpdate.
    /// </summary>
    private IEnumerator SpecialFlip()
    {
        float timer = 0f;
        Vector3 forwardDir = torso.transform.forward;
        forwardDir.y = 0f;
        forwardDir.Normalize();
        footGravity = false;
        stabilizer.overrideStabilization = true;
        for (int i = 0; i < leftFeet.Length; i++)
        {
            leftFeet[i].GetComponent<Rigidbody>().AddForce(Vector3.up * 30f + forward * 5f, ForceMode.VelocityChange);
        }
        for (int i = 0; i < rightFeet.Length; i++)
        {
            rightFeet[i].GetComponent<Rigidbody>().AddForce(Vector3.up * 30f + forward * 10f, ForceMode.VelocityChange);
        }
        yield return new WaitForSeconds(0.1f);

        torso.AddForce(-forward*20f, ForceMode.VelocityChange);
        yield return new WaitForSeconds(0.1f);
        torso.AddForce(Vector3.down * 20f, ForceMode.VelocityChange);
        transform.Find("Head").GetComponent<Rigidbody>().AddForce(-forward*10f + Vector3.down * 20f, ForceMode.VelocityChange);

        yield return new WaitForSeconds(0.25f);
        footGravity = true;
        stabilizer.overrideStabilization = false;
        yield return new WaitForSeconds(1f);
        currentAction = null;
    }

    /// <summary>
    /// While alive, every 10 s drops an explosive dropping below the hips, scaled to 5% of body
    /// height, which explodes there 5 s later, so one cycle takes 15 s. The sound is moved back
    /// under the audio manager before the dropping is hidden.
    /// </summary>
    private IEnumerator ExplosiveDroppings()
    {
        while(alive)
        {
            yield return new WaitForSeconds(10f);
            float pooScale = this.GetComponent<Mutator>().GetBounds().size.y;
            ParticleSystem poop = ParticleManager.Instance.GetParticles(ParticleManager.ParticleType.ExplosiveDropping);
            if(poop != null)
            {
                // The dropping is placed one hips-mesh height below the hips along the hips' down
                // axis.
                poop.transform.position = hips.transform.position - hips.GetComponentInChildren<MeshRenderer>().bounds.size.y * hips.transform.up;
                poop.gameObject.SetActive(true);
                poop.transform.localScale = Vector3.one * 0.05f * pooScale;
                poop.Play();
                AudioSource s = AudioManager.Instance.PlaySound(AudioManager.SoundType.ExplodingPoop, poop.transform.position);
                s.transform.parent = poop.transform;
                yield return new WaitForSeconds(5f);
                ParticleSystem e = ParticleManager.Instance.GetParticles(ParticleManager.ParticleType.BasicExplosion);
                if(e != null)
                {
                    e.transform.position = poop.transform.position;
                    e.Play();
                }
                s.transform.parent = AudioManager.Instance.transform;
                poop.gameObject.SetActive(false);
                EnvironmentManager.Instance.MakeExplosion(pooScale, 50f, 50f, poop.transform.position);
            }
        }
    }

    /// <summary>
    /// Explosions shake the screen even in tutorials, arenas and under no-damage scaling, which all
    /// return before energy changes. Healing from conductive or waterhealing skips the rumble and
    /// the voice, and it can lift energy above max until the next Update clamps it.
    /// </summary>
    public void ReceiveDamage(MonsterData.HazardType hazardType, float damageAmount)
    {
        if(alive)
        {
            if(hazardType == MonsterData.HazardType.Explosion)
            {
                MainCamera.Instance.ScreenShake(damageAmount * 30f);
            }
            if (tutorialPower)
            {
                return;
            }
            if (ArenaManager.Instance != null)
            {
                return;
            }
            int index = (int)SettingsManager.damageScaling;
            if (index == 2)
            {
                return;
            }

            // Conductive turns electricity damage into equal healing, and waterhealing turns water
            // damage into healing of one third.
            if (hazardType == MonsterData.HazardType.Electricity && conductive)
            {
                currentEnergy += damageAmount;
                return;
            }
            if (hazardType == MonsterData.HazardType.Water && waterhealing)
            {
                currentEnergy += damageAmount / 3;
                return;
            }

            Rumble(0.2f, 0.25f);

            if (hazardType == MonsterData.HazardType.Explosion && explosiveMetabolism)
            {
                currentStamina = maxStamina;
                currentStamina = Mathf.Clamp(currentStamina, 0f, maxStamina);
            }

            // Resistance bonus
            float bonusMultiplier = -md.GetResistance(hazardType);
            // A resistance r changes damage by the factor 1 − r / 1.35. For example, 20 damage
            // with r 0.27 becomes 20 × 0.8 = 16, and half scaling makes it 8. A negative r raises
            // the damage.
            bonusMultiplier /= 1.35f;
            damageAmount += (damageAmount * bonusMultiplier);

            // Damage Scaling
            if (index == 1)
            {
                damageAmount /= 2;
            }

            currentEnergy -= damageAmount;
            // Makes the energy loss trail wait 1 s before it starts draining.
            previousEnergyCooldown = 1f;

            GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Hurt, false);
            if (GameplayManager.Instance != null)
            {
                GameplayManager.Instance.DisplayDamage(hazardType);
            }
        }
    }

    public int GetScore()
    {
        return currentScore;
    }
    public void ResetHipsDrag()
    {
        hips.drag = defaultHipsDrag;
        hips.angularDrag = defaultHipsAngularDrag;
    }

    /// <summary>
    /// Spends nothing in beast mode or in tutorials. Otherwise it subtracts the amount, which can
    /// go below zero until Update clamps it, restarts the recharge delay and gives the loss trail
    /// 0.25 s.
    /// </summary>
    public void UseStamina(float staminaUsed)
    {
        if (beastMode || tutorialPower) { return; }
        previousStaminaCooldown = 0.25f;
        currentStamina -= staminaUsed;
        staminaCooldown = staminaCooldownBase;
    }

    /// <summary>
    /// Acts only with the acid-blood upgrade. It spawns an acid blob at the hit point, and the
    /// given direction becomes its velocity, so its length is the speed.
    /// </summary>
    public void BallisticImpact(Vector3 pos, Vector3 direction)
    {
        if (acidBlood)
        {
            ParticleSystem acidPuddle = ParticleManager.Instance.GetParticles(ParticleManager.ParticleType.AcidTrail);
            if(acidPuddle != null)
            {
                acidPuddle.transform.position = pos;
                acidPuddle.GetComponent<Collider>().enabled = true;
                acidPuddle.GetComponent<ParticleSystem>().Play();
                acidPuddle.GetComponent<Rigidbody>().velocity = direction;
            }
        }
    }
    public void UpdateArenaScore(int newScore)
    {
        hud.arenaScoreDisplay.text = newScore.ToString();
    }

    /// <summary>
    /// Releases grips, resets the body parts, puts every rigidbody to sleep and restores the
    /// default pose. It then moves the organism to the spawn point, raised by the recomputed body
    /// height.
    /// </summary>
    public void ResetToSpawnPoint()
    {
        ReleaseAllHands();
        GetComponentInChildren<BodyStabilizer>().ResetParts();
        Rigidbody[] manyrbs = GetComponentsInChildren<Rigidbody>();
        foreach(Rigidbody rb in manyrbs)
        {
            rb.Sleep();
        }
        Mutator mutator = GetComponent<Mutator>();
        mutator.ResetToDefaultPose();
        float height = mutator.UpdateBounds().size.y;
        Utilities.MoveOrganismToPoint(transform, spawnPoint.transform.position + Vector3.up * height, spawnPoint.transform.rotation);
    }

    /// <summary>
    /// The main hands are always released; the extra hands only while active and enabled.
    /// </summary>
    public void ReleaseAllHands()
    {
        monsterHands[0].ReleaseObject();
        monsterHands[1].ReleaseObject();
        if (extraMonsterHands[0].isActiveAndEnabled)
        {
            extraMonsterHands[0].ReleaseObject();
        }
        if (extraMonsterHands[1].isActiveAndEnabled)
        {
            extraMonsterHands[1].ReleaseObject();
        }
    }

    /// <summary>
    /// Plays a 1 s rumble at full strength. If the body is still stable, it kicks the torso and
    /// every unsevered main hand upward at 10.
    /// </summary>
    private void DeathPhysics()
    {
        Rumble(1f, 1f, 1f);
        if(!stabilizer.unstable)
        {
            torso.AddForce(Vector3.up * 10f, ForceMode.VelocityChange);
            if (!monsterHands[0].severed)
            {
                monsterHands[0].GetComponent<Rigidbody>().AddForce(Vector3.up * 10f, ForceMode.VelocityChange);
            }
            if (!monsterHands[1].severed)
            {
                monsterHands[1].GetComponent<Rigidbody>().AddForce(Vector3.up * 10f, ForceMode.VelocityChange);
            }
        }
        GameplayCamera.Instance.ResetTargets();
    }
    /// <summary>
    /// Each severed part adds its penalty to the energy drain rate, so losses stack. Two parts at
    /// 0.5 drain 1 energy per second at full scaling. Any positive penalty shows the bleed
    /// indicator and a warning.
    /// </summary>
    public void PartSevered(float penalty)
    {
        Rumble(0.5f, 0.5f);
        energyDepletionRate += penalty;
        if(penalty > 0f && hud.bleedIndicator != null)
        {
            hud.bleedIndicator.gameObject.SetActive(true);
            NotificationManager.Instance.NewBasicNotification("YOU ARE BLEEDING OUT!", NotificationManager.NotificationType.Warning);
        }
    }

    /// <summary>
    /// Releases every grip so the monster holds nothing while disabled.
    /// </summary>
    private void OnDisable()
    {
        ReleaseAllHands();
    }

    #region Controller
    /// <summary>
    /// Motor 0 gets the left strength and motor 1 the right. Nothing vibrates when vibration is
    /// off, no player has joined, or the monster is dead.
    /// </summary>
    public void Rumble(float rumbleLeft, float rumbleRight, float duration)
    {
        if(SettingsManager.vibration && player != null && alive)
        { 
            player.SetVibration(0, rumbleLeft, duration);
            player.SetVibration(1, rumbleRight, duration);
        }
    }
    /// <summary>
    /// Uses the same strength on both motors.
    /// </summary>
    public void Rumble(float rumbleStrength, float duration)
    {
        Rumble(rumbleStrength, rumbleStrength, duration);
    }
    #endregion
    /// <summary>
    /// Restarts the StaminaPulse state on animator layer 0 from its beginning on every call.
    /// </summary>
    private void PulseStaminaUnavailable()
    {
        hud.staminaUnavailable.Play("StaminaPulse", 0, 0f);
    }

    /// <summary>
    /// Returns a fraction of max stamina, not an amount, for each special ability. Any other
    /// upgrade type returns 0.
    /// </summary>
    private float StaminaForAbility(MonsterUpgrade.UpgradeType ability)
    {
        float cost = 0f;
        switch (ability)
        {
            case MonsterUpgrade.UpgradeType.l2_special_flip:
                {
                    cost = 0.5f;
                    break;
                }
            case MonsterUpgrade.UpgradeType.l2_special_flop:
                {
                    cost = 0.3f;
                    break;
                }
            case MonsterUpgrade.UpgradeType.l2_special_jump:
                {
                    cost = 0.75f;
                    break;
                }
            case MonsterUpgrade.UpgradeType.l2_special_sit:
                {
                    cost = 0.3f;
                    break;
                }
            case MonsterUpgrade.UpgradeType.l2_special_spin:
                {
                    cost = 0.75f;
                    break;
                }
            case MonsterUpgrade.UpgradeType.l2_special_steamroller:
                {
                    cost = 0.25f;
                    break;
                }
            case MonsterUpgrade.UpgradeType.l2_special_tackle:
                {
                    cost = 0.75f;
                    break;
                }
            case MonsterUpgrade.UpgradeType.l2_special_tantrum:
                {
                    cost = 0.5f;
                    break;
                }
        }
        return cost;
    }

    private Coroutine boundsWarning;
}
