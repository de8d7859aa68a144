/*
 * Builds the lab scene in code and fills a LabSpawner's fields with everything it drives. The
 * scene gets a tagged main camera with LabCamera, three test tubes of rising height, fifteen
 * storage tanks and three preview camera and render texture pairs, then thirteen inactive
 * UIControlHandler screens under one canvas. Screens are chained through Go, so each screen's
 * GoBack returns to the one that opened it. Button lambdas either change screen and then call
 * LabSpawner, or call it and then change screen, and each keeps its order. Several arrays line up
 * by index: preview cameras, render textures and preview buttons, and the slot buttons with the
 * storage tanks.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The lab: LabSpawner with its test tubes, storage tanks, preview creatures and cameras, LabCamera, and the
/// lab's screens (each a UIControlHandler) whose buttons call LabSpawner as the scene's button events do.
/// </summary>
public static partial class Scenes {

    /// <summary>
    /// The object is switched off before the handler is added, so the screen stays hidden until a
    /// Go or LabSpawner turns it on. Unity also holds back a component's Awake while its object is
    /// inactive.
    /// </summary>
    static UIControlHandler LabScreen(string name, Transform parent) {
        var go = Art.Child(name, parent);
        go.SetActive(false);
        return go.AddComponent<UIControlHandler>();
    }
    /// <summary>
    /// The label is a text child that callers later find with GetComponentInChildren. onClick may
    /// be null when another component supplies the behaviour, as with the titan upgrade tier
    /// buttons.
    /// </summary>
    static Button LabButton(string name, Transform parent, string label, UnityAction onClick) {
        var b = Art.Child(name, parent).AddComponent<Button>();
        Text("Label", b.transform, label);
        if (onClick != null) b.onClick.AddListener(onClick);
        return b;
    }
    /// <summary>
    /// The range is set before the listener is attached, so any clamping caused by setting it
    /// reaches no handler.
    /// </summary>
    static Slider LabSlider(string name, Transform parent, float min, float max, UnityAction<float> onChange) {
        var s = Art.Child(name, parent).AddComponent<Slider>();
        s.minValue = min;
        s.maxValue = max;
        if (onChange != null) s.onValueChanged.AddListener(onChange);
        return s;
    }
    /// <summary>
    /// This is a bare RectTransform object, parented with worldPositionStays false so it keeps its
    /// local layout. It serves as a marker: the radiation limit cap and the fuel cost and gain
    /// positions.
    /// </summary>
    static RectTransform Rect(string name, Transform parent) {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }
    /// <summary>Leaves one screen for another, which then goes back to it.</summary>
    static void Go(UIControlHandler from, UIControlHandler to) {
        // nextScreen is overwritten on every call, so a screen reached from several places goes
        // forward from whichever screen called last. Slots, for example, is reached from main,
        // cross and prompt.
        from.nextScreen = to;
        from.GoForward();
    }
    /// <summary>A stat or resistance readout of the creature displays.</summary>
    static void StatDisplays(Transform parent) {
        // Each StatType gets a display with useStat set, followed by one display for each
        // HazardType whose object name ends in "Resistance". valueText is the TMP_Text that Text
        // created on the same object.
        foreach (MonsterData.StatType st in Enum.GetValues(typeof(MonsterData.StatType))) {
            var d = Text(st.ToString(), parent, "").gameObject.AddComponent<StatDisplay>();
            d.useStat = true;
            d.stat = st;
            d.valueText = d.GetComponent<TMP_Text>();
        }
        foreach (MonsterData.HazardType h in Enum.GetValues(typeof(MonsterData.HazardType))) {
            var d = Text(h + "Resistance", parent, "").gameObject.AddComponent<StatDisplay>();
            d.resistance = h;
            d.valueText = d.GetComponent<TMP_Text>();
        }
    }

    static void LabScene() {
        // Persistent objects and the EventSystem come first, before any UI is built.
        Persistent();
        AddEventSystem();

        var camGo = new GameObject("LabCamera");
        // The MainCamera tag lets Camera.main find this camera.
        camGo.tag = "MainCamera";
        camGo.transform.position = new Vector3(0, 2.5f, -11f);
        camGo.AddComponent<Camera>().fieldOfView = 20f;
        var labCam = camGo.AddComponent<LabCamera>();
        // ~0 sets every bit, so the normal mask shows all layers. The other mask shows only the
        // Monster layer.
        labCam.normalLayerMask = ~0;
        labCam.monsterOnlyMask = LayerMask.GetMask("Monster");
        Art.Child("LookTarget", camGo.transform);

        var lab = new GameObject("Lab").AddComponent<LabSpawner>();
        Transform lt = lab.transform;
        // MissionMapBoard builds the map as its own root object, and its return value is not kept
        // here.
        lab.ghostMat = Art.Material("Ghost");
        MissionMapBoard();

        // One tube per TestTube upgrade level, all on the same spot; LabSpawner turns on the owned one.
        Transform tubes = Art.Child("Tubes", lt).transform;
        // There is one height per tube. For h = 6 the bounds center is (0, 3, 0) and the size is
        // (4.8, 6, 4.8), so the tube stands on y = 0.
        float[] heights = { 6f, 8f, 11f };
        lab.testTubes = new TestTube[heights.Length];
        for (int i = 0; i < heights.Length; i++) {
            var tube = lab.testTubes[i] = Art.Child("Tube" + i, tubes).AddComponent<TestTube>();
            float h = heights[i];
            tube.tubeBounds = new Bounds(new Vector3(0, h / 2f, 0), new Vector3(h * 0.8f, h, h * 0.8f));
            // The glass block sits at the bounds center and is scaled to the bounds size, so it
            // fills the tube's volume exactly.
            Art.Block("Glass", tube.transform, tube.tubeBounds.center, false).transform.localScale = tube.tubeBounds.size;
            var highs = Art.Child("HighsCam", tube.transform).AddComponent<Camera>();
            highs.orthographic = true;
            highs.enabled = false;
            // The camera is disabled so it does not draw every frame. It renders into a 128×256
            // texture with a 16-bit depth buffer.
            highs.targetTexture = new RenderTexture(128, 256, 16);
            // Only the first tube starts active.
            tube.gameObject.SetActive(i == 0);
        }

        lab.storageParent = Art.Child("Storage", lt).transform;
        // The 15 tanks form 3 rows of 5: i % 5 picks the column and i / 5 the row. For i = 7,
        // column 2 gives x = -8 + 8 = 0 and row 1 gives z = 15.
        for (int i = 0; i < 15; i++) {
            var tank = Art.Child("Tank" + i, lab.storageParent);
            tank.transform.localPosition = new Vector3(-8f + 4f * (i % 5), 0, 10f + 5f * (i / 5));
            // A 180° turn about y makes each tank face back toward the camera at negative z.
            tank.transform.localRotation = Quaternion.Euler(0, 180, 0);
            Art.Block("Stand", tank.transform, Vector3.zero, false);
            // Tanks start hidden.
            tank.SetActive(false);
        }

        // The previews root sits outside the lab hierarchy, 300 units down z, well away from the
        // lab geometry.
        lab.previewParent = new GameObject("Previews").transform;
        lab.previewParent.position = new Vector3(0, 0, 300f);
        Transform previewCams = Art.Child("PreviewCameras", lt).transform;
        // Camera i, render texture i and previewButtons[i] below belong together, so all three
        // arrays hold 3 entries.
        lab.previewCameras = new Camera[3];
        lab.previewRenders = new RenderTexture[3];
        for (int i = 0; i < 3; i++) {
            lab.previewCameras[i] = Art.Child("PreviewCam" + i, previewCams).AddComponent<Camera>();
            lab.previewCameras[i].enabled = false;
            lab.previewRenders[i] = new RenderTexture(256, 256, 16) { name = "Preview" + i };
        }

        Transform canvas = new GameObject("Canvas").transform;
        canvas.gameObject.AddComponent<Canvas>();
        var main = LabScreen("MainLab", canvas);
        var choices = LabScreen("Choices", canvas);
        var auto = LabScreen("AutoMutation", canvas);
        var cross = LabScreen("CrossBreed", canvas);
        var slots = LabScreen("Slots", canvas);
        var prompt = LabScreen("SavePrompt", canvas);
        var debrief = LabScreen("Debrief", canvas);
        var labUpgrades = LabScreen("LabUpgrades", canvas);
        var titanUpgrades = LabScreen("TitanUpgrades", canvas);
        var perks = LabScreen("Perks", canvas);
        var fuel = LabScreen("FuelConverter", canvas);
        var titanView = LabScreen("TitanView", canvas);
        var creativeScreen = LabScreen("Creative", canvas);
        // Some LabSpawner fields take the screen's GameObject and others take the UIControlHandler
        // itself.
        lab.mainLabUI = main.gameObject;
        lab.mutationChoicesScreen = choices.gameObject;
        lab.autoMutationScreen = auto;
        // Any onGoBack from the auto-mutation screen runs RestoreBackup.
        auto.onGoBack.AddListener(lab.RestoreBackup);
        lab.slotsUI = slots.gameObject;
        lab.savePromptUI = prompt.gameObject;
        lab.debriefWindow = debrief;
        lab.fuelConverter = fuel.gameObject;

        // Main lab screen
        Transform m = main.transform;
        // These buttons switch to the choices screen before asking LabSpawner to build the
        // options.
        LabButton("Create", m, "CREATE NEW TITANS", () => { Go(main, choices); lab.CreateNewMonsters(); });
        LabButton("Mutate", m, "MUTATE", () => { Go(main, choices); lab.MutateMonsters(); });
        string[] groups = { "Head", "Body", "Arms", "Legs" };
        for (int g = 0; g < groups.Length; g++) {
            // The copy is needed because a for variable is shared by all iterations. Without it
            // every lambda would pass 4.
            int group = g;
            LabButton("Mutate" + groups[g], m, "MUTATE " + groups[g].ToUpper(), () => { Go(main, choices); lab.MutatePart(group); });
        }
        // The four body groups pass 0 to 3, while colour passes 10.
        LabButton("MutateColour", m, "MUTATE COLOUR", () => { Go(main, choices); lab.MutatePart(10); });
        LabButton("AutoMutate", m, "AUTO-MUTATE", () => { Go(main, auto); lab.StartAutoMutate(); });
        LabButton("Undo", m, "UNDO", lab.RestoreBackup);
        LabButton("CrossBreed", m, "CROSS-BREED", () => { lab.SetParentContext(); Go(main, cross); });
        LabButton("Save", m, "SAVE", lab.SaveOrganism);
        LabButton("Load", m, "LOAD", () => { lab.LoadOrganism(); Go(main, slots); });
        // The clone index is the active tube's place in testTubes. IndexOf gives -1 when the tube
        // is not in the array.
        LabButton("Clone", m, "CLONE TANK", () => lab.CloneTank(Array.IndexOf(lab.testTubes, lab.GetActiveTube())));
        LabButton("Default", m, "DEFAULT TITAN", () => SaveManager.Instance.LoadDefaultLabMonster());
        // GetComponentInChildren(true) also searches inactive children, so it finds the label that
        // LabButton created.
        lab.labUpgradesText = LabButton("LabUpgrades", m, "LAB UPGRADES", () => { lab.UpdateUpgradeButtons(); Go(main, labUpgrades); }).GetComponentInChildren<TMP_Text>(true);
        lab.titanUpgradesText = LabButton("TitanUpgrades", m, "TITAN UPGRADES", () => { lab.UpdateMonsterUpgradeButtons(); Go(main, titanUpgrades); }).GetComponentInChildren<TMP_Text>(true);
        lab.perksText = LabButton("Perks", m, "RANK PERKS", () => Go(main, perks)).GetComponentInChildren<TMP_Text>(true);
        lab.milestonesText = Text("Milestones", m, "MILESTONES");
        // The button is always built but is switched on only if creative mode is set when the
        // scene is built.
        LabButton("CreativeUpgrades", m, "CREATIVE UPGRADES", () => Go(main, creativeScreen)).gameObject.SetActive(SaveManager.creativeMode);
        LabButton("Fuel", m, "CONVERT TO FUEL", () => Go(main, fuel));
        LabButton("ViewTitan", m, "VIEW TITAN", () => { lab.ViewTitan(); Go(main, titanView); });
        LabButton("Mission", m, "GO TO MISSION", () => lab.SelectAndGoToMission(false));
        LabButton("Coop", m, "CO-OP MISSION", () => lab.SelectAndGoToMission(true));
        LabButton("Replay", m, "REPLAY ORIGINAL MISSION", lab.SelectAndReplayOriginalMission);
        LabButton("SkipTutorial", m, "SKIP TUTORIAL", lab.AttemptBypassLevel);
        LabButton("Quit", m, "QUIT", lab.QuitGame);
        var input = lab.nameInput = Art.Child("Name", m).AddComponent<TMP_InputField>();
        input.textComponent = Text("Text", input.transform, "");
        // Selecting the field turns name editing on. Ending the edit renames the titan first and
        // then turns editing off.
        input.onSelect.AddListener(_ => lab.EditMonsterName(true));
        input.onEndEdit.AddListener(n => { lab.ChangeMonsterName(n); lab.EditMonsterName(false); });
        input.gameObject.SetActive(false); // shown with the first titan in the tube (TestTube)
        lab.radiationSlider = LabSlider("Radiation", m, 0, 1, lab.AdjustRadiationLevel);
        // The limit cap is a marker nested inside the radiation slider.
        lab.radiationLimitCap = Rect("LimitCap", lab.radiationSlider.transform);
        lab.growthSlider = LabSlider("Growth", m, 0, 1, lab.AdjustGrowthLevel);
        lab.elementalSlider = LabSlider("Elemental", m, 0, 1, lab.AdjustElementalLevel);
        // The slider snaps to whole numbers from 0 to 4, and the float is cast to int for
        // SetTitanSize.
        LabSlider("TitanSize", m, 0, 4, v => lab.SetTitanSize((int)v)).wholeNumbers = true;
        // The fuel bar holds a level readout and two marker rects, one for cost and one for gain.
        Transform bar = Art.Child("FuelBar", m).transform;
        Text("Level", bar, "").gameObject.AddComponent<SmartText>().contextType = SmartText.ContextType.FuelLevel;
        lab.fuelCostMarker = Rect("Cost", bar);
        lab.fuelGainMarker = Rect("Gain", bar);
        Text("Funds", m, "").gameObject.AddComponent<SmartText>().contextType = SmartText.ContextType.FundsAvailable;
        Text("Tokens", m, "").gameObject.AddComponent<SmartText>().contextType = SmartText.ContextType.LabTokens;
        // Each isotope rarity gets its own SmartText readout.
        foreach (SaveManager.MutableMaterialRarity r in Enum.GetValues(typeof(SaveManager.MutableMaterialRarity))) {
            var iso = Text("Isotopes" + r, m, "").gameObject.AddComponent<SmartText>();
            iso.contextType = SmartText.ContextType.IsotopesAvailable;
            iso.rarity = r;
        }
        // The stats panel stays hidden and the no-titan cover stays until the spawner has a titan
        // to show.
        lab.monsterDataDisplay = Art.Child("TitanDisplay", m);
        StatDisplays(lab.monsterDataDisplay.transform);
        lab.monsterDataDisplay.SetActive(false);
        lab.noTitanCover = Text("NoTitan", m, "NO TITAN IN THE TUBE").gameObject;

        // Preview choices: Options/Option<i>/Button, so a button's parent index is its preview index.
        Transform options = Art.Child("Options", choices.transform).transform;
        // Button i shows preview render i.
        lab.previewButtons = new MutationOptionPreviewButton[3];
        for (int i = 0; i < 3; i++) {
            var button = Art.Child("Button", Art.Child("Option" + i, options).transform);
            button.AddComponent<Button>();
            button.AddComponent<RawImage>().texture = lab.previewRenders[i];
            var pb = lab.previewButtons[i] = button.AddComponent<MutationOptionPreviewButton>();
            pb.bigPreview = Art.Child("BigPreview", button.transform);
            pb.bigPreview.AddComponent<RawImage>();
            pb.bigPreview.SetActive(false);
            // The standby cover and the hidden big preview sit on each preview button.
            pb.standbyCover = Text("Standby", button.transform, "Please Standby...").gameObject;
            StatDisplays(Art.Child("Stats", button.transform).transform);
        }
        // The custom resimulation panel, with its six wave sliders ranging from -2 to 2, starts
        // hidden. The sliders have no change handler; WaveSlider is added on each slider's own
        // object.
        lab.standardResimulation = Text("Resimulate", choices.transform, "RESIMULATE").gameObject;
        lab.customResimulation = Art.Child("CustomResimulate", choices.transform);
        lab.waveSliders = new WaveSlider[6];
        for (int i = 0; i < lab.waveSliders.Length; i++)
            lab.waveSliders[i] = LabSlider("Wave" + i, lab.customResimulation.transform, -2, 2, null).gameObject.AddComponent<WaveSlider>();
        lab.customResimulation.SetActive(false);
        // BACK returns to whichever screen last went forward into choices.
        LabButton("Back", choices.transform, "BACK", choices.GoBack);

        LabButton("Stop", auto.transform, "STOP", () => { lab.StopAutoMutate(); auto.GoBack(); });

        lab.parentPreviews = new RawImage[2];
        for (int p = 0; p < 2; p++) {
            // The parent index is copied for the lambda for the same reason as the group copy
            // above.
            int parent = p;
            // The parent slot context is set before moving to slots, so the slot chosen there
            // fills this parent.
            var pick = LabButton("Parent" + p, cross.transform, "PARENT " + (p + 1), () => { lab.SetParentSlotContext(parent); Go(cross, slots); });
            lab.parentPreviews[p] = Art.Child("Portrait", pick.transform).AddComponent<RawImage>();
        }
        LabButton("Breed", cross.transform, "BREED", () => { Go(cross, choices); lab.BeginCrossBreed(); });
        LabButton("Back", cross.transform, "BACK", cross.GoBack);

        // There is one slot button per storage tank. At this point only the 15 tanks sit under
        // storageParent, so there are 15 slots. Slot i is labelled i + 1, so slot 0 reads "SLOT
        // 1".
        for (int i = 0; i < lab.storageParent.childCount; i++)
            LabButton("Slot" + i, slots.transform, "SLOT " + (i + 1), slots.GoBack).gameObject.AddComponent<SaveSlotButton>().slotIndex = i;
        LabButton("Back", slots.transform, "BACK", slots.GoBack);

        // previousScreen is written after Go, as the last write, so backing out of slots from here
        // targets main instead of the prompt.
        LabButton("Save", prompt.transform, "SAVE TITAN", () => { lab.SaveActiveOrganism(); Go(prompt, slots); slots.previousScreen = main; });
        // Discarding clears the field titan before returning to the main screen.
        LabButton("Discard", prompt.transform, "DISCARD", () => { lab.ClearActiveFieldMonster(); Go(prompt, main); });

        lab.debriefText = Text("Report", debrief.transform, "");
        lab.debriefPortrait = Art.Child("Portrait", debrief.transform).AddComponent<RawImage>();
        LabButton("Continue", debrief.transform, "CONTINUE", () => Go(debrief, main));

        lab.upgradesParent = Art.Child("List", labUpgrades.transform).transform;
        // Host.NewPrefab builds the upgrade button template through the lambda: a button, an
        // UpgradeButton and an empty label.
        lab.upgradeButtonPrefab = Host.NewPrefab("UpgradeButton", go => { go.AddComponent<Button>(); go.AddComponent<UpgradeButton>(); Text("Label", go.transform, ""); });
        LabButton("Back", labUpgrades.transform, "BACK", labUpgrades.GoBack);

        lab.monsterUpgradeParent = Art.Child("Tiers", titanUpgrades.transform).transform;
        lab.monsterUpgradeCovers = Art.Child("ResearchCovers", titanUpgrades.transform).transform;
        lab.monsterUpgradeCoversLevel = Art.Child("LevelCovers", titanUpgrades.transform).transform;
        // Tiers run from 1 to 5 with 3 buttons each and no onClick handler. Each tier also gets a
        // research cover and a titan level cover showing its number.
        for (int t = 1; t <= 5; t++) {
            Transform tier = Art.Child("Tier" + t, lab.monsterUpgradeParent).transform;
            for (int j = 0; j < 3; j++) {
                var b = LabButton("Upgrade" + j, tier, "", null);
                b.gameObject.AddComponent<MonsterUpgradeButton>();
            }
            Text("Cover" + t, lab.monsterUpgradeCovers, "NEEDS RESEARCH LEVEL " + t);
            Text("Cover" + t, lab.monsterUpgradeCoversLevel, "NEEDS TITAN LEVEL " + t);
        }
        // Possible saves are checked before leaving the upgrade screen.
        LabButton("Back", titanUpgrades.transform, "BACK", () => { lab.CheckForPostUpgradeSave(); titanUpgrades.GoBack(); });

        foreach (MonsterData.RankPerk perk in Enum.GetValues(typeof(MonsterData.RankPerk))) {
            // With no active monster, ?. yields null and null > 0 is false, so nothing happens.
            // The foreach variable perk is a fresh variable each iteration, so each lambda keeps
            // its own perk.
            var b = LabButton(perk.ToString(), perks.transform, perk.ToString().ToUpper(), () => { if (lab.GetActiveMonster()?.GetAvailableRankPerks() > 0) { lab.UpgradePerk(perk); lab.CheckForUpdatedMenus(); } });
            Text("Bonus", b.transform, "").gameObject.AddComponent<RankPerkBonusDisplay>().perk = perk;
        }
        LabButton("Back", perks.transform, "BACK", () => { lab.CheckForPostUpgradeSave(); perks.GoBack(); });

        // The six sources map to indices 0 to 5. Clicking converts that source, and selecting it
        // only updates the fuel gain preview.
        string[] sources = { "Common", "Uncommon", "Rare", "Tokens5", "Tokens10", "Tokens20" };
        for (int r = 0; r < sources.Length; r++) {
            int rarity = r;
            LabButton(sources[r], fuel.transform, sources[r].ToUpper(), () => lab.ConvertToFuel(rarity)).gameObject.AddComponent<SelectTrigger>().onSelect = () => lab.UpdateFuelGainDisplay(rarity);
        }
        LabButton("Back", fuel.transform, "BACK", fuel.GoBack);

        // The view is reset before returning from the titan view.
        LabButton("Back", titanView.transform, "BACK", () => { lab.ResetView(); titanView.GoBack(); });

        var creative = creativeScreen.gameObject.AddComponent<CreativeUpgradesScreen>();
        Transform rows = Art.Child("Rows", creativeScreen.transform).transform;
        rows.gameObject.AddComponent<UIAutofocus>();
        // The five tier containers get Selectables that are not interactable.
        creative.upgradeContainers = new Transform[5];
        for (int i = 0; i < 5; i++) {
            creative.upgradeContainers[i] = Art.Child("Tier" + (i + 1), rows).transform;
            creative.upgradeContainers[i].gameObject.AddComponent<Selectable>().interactable = false;
        }
        Art.Child("Scroll", creativeScreen.transform).AddComponent<Scrollbar>();
        creative.creativeUpgradeButtonPrefab = Host.NewPrefab("CreativeUpgradeButton", go => {
            go.AddComponent<Button>();
            Text("Label", go.transform, "");
            go.AddComponent<MonsterUpgradeButton>();
        }).GetComponent<MonsterUpgradeButton>();
        LabButton("Back", creativeScreen.transform, "BACK", creativeScreen.GoBack);
    }
}

/// <summary>Calls onSelect when the EventSystem selects its object, as a scene's EventTrigger Select entry does.</summary>
public class SelectTrigger : MonoBehaviour, ISelectHandler {
    /// <summary>
    /// It must be set before the object can be selected, because OnSelect calls it directly.
    /// </summary>
    public UnityAction onSelect;
    public void OnSelect(BaseEventData eventData) => onSelect();
}
