/*
 * Drives the Lab scene through its canvas buttons, then checks LabSpawner and SaveManager state,
 * save files and notification text. The helpers build on each other: Enter loads the scene and
 * waits for the spawner, NewTitan sets the size slider and presses Create, Pick submits a preview
 * once the previews are ready, and SaveTo picks Save and a slot and waits. A restart is Host.Reset
 * plus Scenes.RegisterAll before entering again. The data folder survives a restart because Engine
 * deletes it only on Dispose, so saved slots and settings carry over.
 */
using System.IO;
using System.Linq;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>The lab's jobs through its screens and LabSpawner, on the example's Lab scene.</summary>
public class LabTests : Engine, System.IDisposable {
    /// <summary>
    /// LabTests lists IDisposable again, so this explicit method becomes the interface's Dispose
    /// for this class and is the one xUnit's disposal reaches. It clears the static creative-mode
    /// flag that some tests turn on, then runs the base cleanup.
    /// </summary>
    void System.IDisposable.Dispose() { SaveManager.creativeMode = false; Dispose(); }
    static LabSpawner Lab => LabSpawner.Instance;
    static SaveManager Save => SaveManager.Instance;

    /// <summary>
    /// Unlike the arena tests' Click, one frame runs after the listener, so the screen has updated
    /// before the next step.
    /// </summary>
    static void Click(string path) { Find("Canvas/" + path).GetComponent<Button>().onClick.Invoke(); Frames(1); }
    static string Note => Find("NotificationManager/Notification/Message").GetComponent<TMP_Text>().text;
    static string SavePath(string file) => Utilities.GetSavePath(SaveManager.saveVersion) + "/" + file;

    static void Enter() {
        Load("Lab");
        Until(() => Lab.initialized);
    }

    /// <summary>Waits for the three previews of the cycle just started, then submits one.</summary>
    static void Pick(int option) {
        // Only the third button's standby cover is watched. Once it is gone the chosen button is
        // submitted, and one frame lets the pick apply.
        Until(() => !Lab.previewButtons[2].standbyCover.activeSelf);
        EventSystem.current.Submit(Lab.previewButtons[option].gameObject);
        Frames(1);
    }

    static MonsterData NewTitan(int size = 1) {
        Find("Canvas/MainLab/TitanSize").GetComponent<Slider>().value = size;
        Click("MainLab/Create");
        Pick(0);
        return Lab.GetActiveMonster();
    }

    static void SaveTo(int slot) { Click("MainLab/Save"); Click("Slots/Slot" + slot); Frames(10); }

    /// <summary>The title's CREATIVE MODE.</summary>
    static void EnterCreative() {
        Load("TitleScreen");
        Find("TitleMenu/Creative").GetComponent<Button>().onClick.Invoke();
        // Lab is checked for existence before initialized is read, because the spawner exists only
        // once the Lab scene has loaded.
        Until(() => Host.ActiveScene == "Lab" && Lab && Lab.initialized);
    }

    /// <summary>A button of the CREATIVE UPGRADES screen: the i-th upgrade of a tier.</summary>
    static void BuyCreative(int tier, int i) {
        Click("MainLab/CreativeUpgrades");
        // Two frames let the upgrade rows fill in before the tier row's i-th button is clicked.
        Frames(2);
        Find("Canvas/Creative/Rows/Tier" + tier).transform.GetChild(i).GetComponent<Button>().onClick.Invoke();
        Click("Creative/Back");
    }

    [Fact]
    public void EnteringSavesProgressBuildsPreviewsAndStandsTheStoredTitans() {
        // Puts a stored titan in slot 2 before entering, so its dummy preview has to stand in
        // Tank2.
        File.Copy(Path.Combine(Application.streamingAssetsPath, "DefaultMonster"), SavePath("MonsterSave2"));
        Enter();
        Assert.True(File.Exists(SavePath("GameProgress")));
        Assert.Equal(new[] { "Preview0", "Preview1", "Preview2" }, Lab.mutationPreviews.Select(p => p.name));
        Assert.Equal(5, Enumerable.Range(0, 15).Count(i => Lab.storageParent.GetChild(i).gameObject.activeSelf));
        Vector3 stand = Find("Lab/Storage/Tank2/Stand").transform.position;
        Vector3 hips = Save.dummyPreviews[2].transform.Find("Hips").position;
        // Slot 2's dummy preview stands with its hips a quarter unit above Tank2's stand.
        Assert.Equal(stand + Vector3.up / 4, hips);
        Assert.True(Find("Canvas/MainLab").activeSelf);
        Assert.True(Lab.noTitanCover.activeSelf);
    }

    [Fact]
    public void NewTitansArePickedIntoTheTubeAndTheDefaultTitanLoads() {
        Enter();
        var titan = NewTitan();
        Assert.Same(Lab.GetActiveTube().currentOccupant, titan.gameObject);
        // A new titan costs no fuel: the tank is still full, and TitansCreated counts the titan.
        Assert.Equal(1f, Save.FuelLevel());
        Assert.Equal(1f, Save.GetStat(StatsManager.Stat.TitansCreated));
        Assert.False(Lab.noTitanCover.activeSelf);
        Lab.GetActiveTube().FlushOrganism();
        // With the tube flushed, Default loads the default titan, which belongs to no slot (-1).
        Click("MainLab/Default");
        Assert.NotNull(Lab.GetActiveMonster());
        Assert.Equal(-1, Lab.GetActiveMonster().currentSaveSlot);
    }

    [Fact]
    public void MutationsChargeFuelAndChangeWhatTheyShould() {
        Enter();
        var titan = NewTitan();
        // Leg and arm scales are recorded so that each targeted mutation can be shown to change
        // only its own part.
        Vector3 leg = titan.transform.Find("UpperLegLeft").localScale, arm = titan.transform.Find("UpperArmLeft").localScale;
        Click("MainLab/MutateArms");
        Pick(1);
        // A targeted mutation charges one propagation cost from the full tank, compared to four
        // decimal places.
        Assert.Equal(1f - Lab.GetPropagationCost(), Save.FuelLevel(), 4);
        Assert.Equal(leg, titan.transform.Find("UpperLegLeft").localScale);
        Assert.NotEqual(arm, titan.transform.Find("UpperArmLeft").localScale);
        Color skin = titan.skinColour;
        leg = titan.transform.Find("UpperLegLeft").localScale;
        Click("MainLab/MutateColour");
        Pick(0);
        Assert.NotEqual(skin, titan.skinColour);
        Assert.Equal(leg, titan.transform.Find("UpperLegLeft").localScale);
        float fuel = Save.FuelLevel();
        Click("MainLab/Mutate");
        Pick(2);
        Assert.Equal(fuel - Lab.GetPropagationCost(), Save.FuelLevel(), 4);
        Assert.Equal(3f, Save.GetStat(StatsManager.Stat.MutationRounds));
        Assert.NotEqual(leg, titan.transform.Find("UpperLegLeft").localScale);
    }

    [Fact]
    public void AutoMutationStopsWhenFuelRunsOutOrTheTitanOutgrowsTheTube() {
        Enter();
        var titan = NewTitan();
        // From a full tank, -0.9 leaves 0.1, which is too little to keep auto-mutating.
        Save.AdjustFuelLevel(-0.9f);
        Click("MainLab/AutoMutate");
        Until(() => !Find("Canvas/AutoMutation").activeSelf);
        Assert.Equal("INSUFFICIENT FUEL, IT WILL RECHARGE EVENTUALLY", Note);
        // The remaining fuel must be below totalMass / 20 * 0.2 / 3; with totalMass 60 that bound
        // is 60 / 20 * 0.2 / 3 = 0.2.
        Assert.True(Save.FuelLevel() < titan.GetComponent<Mutator>().totalMass / 20 * 0.2f / 3);
        Assert.True(Find("Canvas/MainLab").activeSelf);

        Save.AdjustFuelLevel(1f);
        var tube = Lab.GetActiveTube();
        // The tube is cut to 1.02 times the titan's current bounds, so a growing titan soon fills
        // it. The run must still stop and leave an occupant that RepositionOccupant can place.
        tube.tubeBounds = new Bounds(tube.tubeBounds.center, titan.GetComponent<Mutator>().UpdateBounds().size * 1.02f);
        Click("MainLab/AutoMutate");
        Until(() => !Find("Canvas/AutoMutation").activeSelf);
        Assert.True(tube.RepositionOccupant());
    }

    [Fact]
    public void CrossBreedingNeedsParentsAndBreedsTwoStoredTitans() {
        Enter();
        Click("MainLab/CrossBreed");
        // Breed with no parents only gives a warning, and the two Back clicks leave the choice
        // screen and then the cross-breed screen.
        Click("CrossBreed/Breed");
        Assert.Equal("PLEASE SELECT PARENTS", Note);
        Click("Choices/Back");
        Click("CrossBreed/Back");
        NewTitan(0);
        SaveTo(0);
        NewTitan(3);
        SaveTo(1);
        Click("MainLab/CrossBreed");
        // The two saved slots, 0 and 1, are preselected as parents when the screen opens.
        Assert.Equal(new[] { 0, 1 }, Lab.crossParentSlots);
        Click("CrossBreed/Breed");
        Pick(0);
        var child = Lab.GetActiveMonster();
        // New titans leave the tank full, so the breed and its pick together took 1 - 0.7 = 0.3.
        Assert.Equal(0.7f, Save.FuelLevel(), 4);
        Assert.Equal(-1, child.currentSaveSlot);
        Assert.Equal(child.data.vocalizations[0].duration, child.transform.Find("Head/Voice0").GetComponent<AudioGrainPlayer>().duration);
    }

    [Fact]
    public void TheCameraOrbitsZoomsAndTheTitanCanBeShocked() {
        Enter();
        var titan = NewTitan();
        var cam = LabCamera.Instance;
        var player = ReInput.players.GetPlayer(0);
        // Fifty frames of right stick plus rear shoulder orbit the camera past x = 10 and leave
        // the field of view at 10.
        player.SetAxis("UI_RightStickHorizontal", 1f);
        player.SetButton("UI_RightShoulderRear", true);
        Frames(50);
        player.SetAxis("UI_RightStickHorizontal", 0f);
        player.SetButton("UI_RightShoulderRear", false);
        Assert.Equal(10f, cam.GetComponent<Camera>().fieldOfView);
        Assert.True(cam.transform.position.x > 10f);
        // RightToggle shocks the titan: the camera's audio source plays ElectricShock, and the
        // body stabilizer becomes unstable.
        player.SetButton("UI_RightToggle", true);
        Frames(2);
        var shock = cam.GetComponentInChildren<AudioSource>();
        Assert.Equal("ElectricShock", shock.clip.name);
        Assert.True(shock.isPlaying);
        Assert.True(titan.GetComponentInChildren<BodyStabilizer>().unstable);

        Click("MainLab/ViewTitan");
        // Titan view renders only the Monster layer, and within one frame it brings a raised
        // camera back down to the top of the tube.
        Assert.Equal(LayerMask.GetMask("Monster"), cam.GetComponent<Camera>().cullingMask);
        cam.transform.position += Vector3.up * 50f;
        Frames(1);
        Assert.Equal(Lab.GetActiveTube().tubeBounds.max.y, cam.transform.position.y, 3);
        Click("TitanView/Back");
        Assert.True(cam.GetLabVisibility());
    }

    [Fact]
    public void CreativeModeSavesAndLoadsItsOwnSlotsAndLeavesTheGamesSlots() {
        // A normal save in slot 2 whose bytes must not change while creative mode saves to its own
        // slot 2.
        File.Copy(Path.Combine(Application.streamingAssetsPath, "DefaultMonster"), SavePath("MonsterSave2"));
        byte[] normal = File.ReadAllBytes(SavePath("MonsterSave2"));
        EnterCreative();
        string first = NewTitan().monsterName;
        SaveTo(2);
        NewTitan();
        SaveTo(3);
        Assert.Equal(normal, File.ReadAllBytes(SavePath("MonsterSave2")));
        // Creative slot n is file n + 15: slot 2 loads as 17, slot 3 writes MonsterSave18, and
        // slot 3's dummy preview, index 18, stands in Tank3.
        Assert.Equal(first, Save.LoadData(17).monsterName);
        Assert.True(File.Exists(SavePath("MonsterSave18")));
        Assert.Equal(Find("Lab/Storage/Tank3/Stand").transform.position + Vector3.up / 4, Save.dummyPreviews[18].transform.Find("Hips").position);
        Click("MainLab/Load");
        Click("Slots/Slot2");
        Assert.Equal(first, Lab.GetActiveMonster().monsterName);
    }

    [Fact]
    public void AQuadrupedTitanLoadsAfterARestartAndMutates() {
        EnterCreative();
        NewTitan(0);
        // Tier 3 button 8 is the quadruped upgrade, and buying it hides the HandLeft part.
        BuyCreative(3, 8);
        Assert.False(Lab.GetActiveMonster().transform.Find("HandLeft").gameObject.activeSelf);
        SaveTo(0);
        // The quadruped upgrade has to survive this restart through slot 0's file and must still
        // let the legs mutate.
        Host.Reset();
        Scenes.RegisterAll();
        EnterCreative();
        Click("MainLab/Load");
        Click("Slots/Slot0");
        var titan = Lab.GetActiveMonster();
        Assert.True(titan.HasUpgrade(MonsterUpgrade.UpgradeType.l3_mutation_quadruped));
        Vector3 leg = titan.transform.Find("UpperLegLeft").localScale;
        Click("MainLab/Mutate");
        Pick(1);
        Assert.NotEqual(leg, titan.transform.Find("UpperLegLeft").localScale);
    }

    [Fact]
    public void ANewTitansStatsAndNameShowAndAPerkNeedsAFreePointThatTheMenuShows() {
        Enter();
        var input = Find("Canvas/MainLab/Name").GetComponent<TMP_InputField>();
        // After Create, the name field and the titan's name agree.
        input.text = "GODZILLO";
        var titan = NewTitan();
        Assert.Equal(titan.monsterName, input.text);
        float energy = Utilities.Round(titan.GetStat(MonsterData.StatType.MaxEnergy), 1);
        Assert.Equal(energy.ToString(), Find("Canvas/MainLab/TitanDisplay/MaxEnergy").GetComponent<TMP_Text>().text);
        Click("MainLab/Perks");
        Click("Perks/StatMaxEnergyBonus");
        // With no free rank point, the perk click assigns nothing.
        Assert.Equal(0, titan.rankPerkAssignments[(int)MonsterData.RankPerk.StatMaxEnergyBonus]);
        // Five mutation rounds earn a free point. After save, restart and load, that point makes
        // the Perks label carry its AVAILABLE suffix.
        titan.IncrementGameplayStat(MonsterData.GameplayStat.MutationRounds, 5);
        Click("Perks/Back");
        SaveTo(3);
        Host.Reset();
        Scenes.RegisterAll();
        Enter();
        Click("MainLab/Load");
        Click("Slots/Slot3");
        var perks = Find("Canvas/MainLab/Perks/Label").GetComponent<TMP_Text>();
        Assert.Equal("RANK PERKS <size=75%><color=#BB3910FF>AVAILABLE", perks.text);
        titan = Lab.GetActiveMonster();
        Click("MainLab/Perks");
        Click("Perks/StatMaxEnergyBonus");
        Click("Perks/StatMaxEnergyBonus");
        // Of the two clicks only the first spends a point, and with no points left the label drops
        // its suffix.
        Assert.Equal(1, titan.rankPerkAssignments[(int)MonsterData.RankPerk.StatMaxEnergyBonus]);
        Assert.Equal(0, titan.GetAvailableRankPerks());
        Assert.Equal("RANK PERKS", perks.text);
    }

    [Fact]
    public void ACreativeQuadrupedTakesWingsArmsAndTentaclesAndTheNextTitanCanStillBeOne() {
        EnterCreative();
        var titan = NewTitan();
        foreach (int upgrade in new[] { 8, 2, 1, 5 }) BuyCreative(3, upgrade); // QUADRUPED, WINGS, MOREARMS, TENTACLES
        Assert.True(titan.HasUpgrade(MonsterUpgrade.UpgradeType.l3_mutation_tentacles));
        Click("MainLab/Mutate");
        Pick(1);
        Assert.True(Find("Canvas/MainLab").activeSelf);
        Assert.True(titan.transform.Find("Wings").gameObject.activeSelf);
        NewTitan();
        Click("MainLab/CreativeUpgrades");
        // A new titan can buy the quadruped again, because the old titan's upgrades do not disable
        // the button.
        Assert.True(Find("Canvas/Creative/Rows/Tier3").transform.GetChild(8).GetComponent<Button>().interactable);
    }

    [Fact]
    public void AShockwaveBoughtInTheLabFiresOnAHardStompInTheMission() {
        EnterCreative();
        Click("MainLab/Default");
        // Tier 4 button 5 is the shockwave that this test buys for the default titan.
        BuyCreative(4, 5);
        Click("MainLab/Mission");
        Until(() => GameplayManager.Instance && GameplayManager.Instance.IsMissionStarted());
        ReInput.players.GetPlayer(0).SetButton("UIEnter", true);
        Frames(50);
        var foot = MonsterManager.Instance.activeMonster.GetComponent<PlayerController>().rightFeet[0].GetComponent<Rigidbody>();
        // The right foot is placed at height 2 moving down at 18 units per second, and a landing
        // that hard must start a Shockwave clone's particles within 5 frames.
        foot.position = new Vector3(foot.position.x, 2f, foot.position.z);
        foot.velocity = Vector3.down * 18f;
        Frames(5);
        Assert.True(Find("Shockwave(Clone)").GetComponent<ParticleSystem>().isPlaying);
    }

    [Fact]
    public void TitansAreSavedLoadedBackedUpAndCloned() {
        Enter();
        var titan = NewTitan();
        string name = titan.monsterName;
        SaveTo(3);
        Assert.True(File.Exists(SavePath("MonsterSave3")));
        // Saving to slot 3 writes MonsterSave3 and ties the titan to slot 3.
        Assert.Equal(3, titan.currentSaveSlot);
        Assert.Equal(name, Save.LoadData(3).monsterName);
        // The backup is taken before the next titan replaces this one, so Undo brings back the
        // saved name.
        Lab.CreateBackup();
        NewTitan();
        Assert.NotEqual(name, Lab.GetActiveMonster().monsterName);
        Click("MainLab/Undo");
        Assert.Equal(name, Lab.GetActiveMonster().monsterName);
        NewTitan();
        Click("MainLab/Load");
        Click("Slots/Slot3");
        Assert.Equal(name, Lab.GetActiveMonster().monsterName);
        Click("MainLab/Clone");
        var copy = Lab.testTubes[1].currentOccupant.GetComponent<MonsterData>();
        Assert.Equal(name, copy.monsterName);
        // Configure runs on the cloned copy in the second tube before UnlockNewUpgrade, which must
        // report true.
        copy.GetComponent<Mutator>().Configure();
        string message;
        Assert.True(copy.UnlockNewUpgrade(MonsterUpgrade.UpgradeType.l3_mutation_horn, out message, 2));
    }

    [Fact]
    public void UpgradesPerksAndTheCreativeScreen() {
        Enter();
        NewTitan();
        Click("MainLab/LabUpgrades");
        var tubeButton = Find("Canvas/LabUpgrades/List").transform.GetChild(0).GetComponent<Button>();
        tubeButton.onClick.Invoke();
        // The first lab upgrade fails without enough tokens; after 12 more are added, the purchase
        // leaves 2.
        Assert.Equal("NOT ENOUGH LAB TOKENS", Note);
        Save.AdjustLabTokens(12);
        tubeButton.onClick.Invoke();
        Assert.Equal(2, Save.TotalLabTokens());
        // The second tube becomes the active one, the first is hidden, and the titan is carried
        // into the new tube.
        Assert.True(Lab.testTubes[1].gameObject.activeSelf && !Lab.testTubes[0].gameObject.activeSelf);
        Assert.NotNull(Lab.testTubes[1].currentOccupant);
        Click("LabUpgrades/Back");

        Lab.GetActiveMonster().IncrementGameplayStat(MonsterData.GameplayStat.MutationRounds, 5);
        Click("MainLab/Perks");
        Click("Perks/HazardWaterBonus");
        // Five mutation rounds give the point, and one HazardWaterBonus rank shows as "1 (+0.5%)".
        Assert.Equal(1, Lab.GetActiveMonster().rankPerkAssignments[(int)MonsterData.RankPerk.HazardWaterBonus]);
        Assert.Equal("1 (+0.5%)", Find("Canvas/Perks/HazardWaterBonus/Bonus").GetComponent<TMP_Text>().text);
        Click("Perks/Back");

        Save.SetCreativeMode(true);
        var titan = NewTitan(4);
        Click("MainLab/CreativeUpgrades");
        Frames(2);
        var rows = Find("Canvas/Creative/Rows").transform;
        // Across the five tier rows there is one button for each UpgradeType value.
        Assert.Equal(System.Enum.GetValues(typeof(MonsterUpgrade.UpgradeType)).Length, Enumerable.Range(0, 5).Sum(i => rows.GetChild(i).childCount));
        rows.GetChild(2).GetChild(0).GetComponent<Button>().onClick.Invoke();
        Assert.Equal("UPGRADE UNLOCKED", Note);
        Assert.True(titan.transform.Find("Tail").gameObject.activeSelf);
        var tube = Lab.GetActiveTube();
        // The tube is set to the titan's bounds plus 0.01, so the long-neck upgrade is refused as
        // too big and none of it is kept, while the tail bought first stays.
        tube.tubeBounds = new Bounds(tube.tubeBounds.center, titan.GetComponent<Mutator>().UpdateBounds().size + Vector3.one * 0.01f);
        rows.GetChild(2).GetChild(3).GetComponent<Button>().onClick.Invoke();
        Assert.Equal("UPGRADED MONSTER IS TOO BIG", Note);
        Assert.False(titan.HasUpgrade(MonsterUpgrade.UpgradeType.l3_mutation_longneck));
        Assert.False(titan.transform.Find("LongNeck").gameObject.activeSelf);
        Assert.True(titan.HasUpgrade(MonsterUpgrade.UpgradeType.l3_mutation_tail));
    }

    [Fact]
    public void MaterialsAndTokensBecomeFuelAndTheBarsRedraw() {
        Enter();
        NewTitan();
        Save.AdjustFuelLevel(-0.99f);
        Click("MainLab/Mutate");
        // Without the Frames(1) that Pick adds, the note is read straight after the submit.
        Until(() => !Lab.previewButtons[0].standbyCover.activeSelf);
        EventSystem.current.Submit(Lab.previewButtons[0].gameObject);
        Assert.Equal("INSUFFICIENT FUEL, IT WILL RECHARGE EVENTUALLY", Note);
        // The refused mutation takes no fuel, so 1 - 0.99 = 0.01 is still left.
        Assert.Equal(0.01f, Save.FuelLevel(), 4);
        Click("Choices/Back");
        Click("MainLab/Fuel");
        Click("FuelConverter/Common");
        Assert.Equal("MATERIALS NOT AVAILABLE", Note);
        Save.AdjustMutableMaterials(SaveManager.MutableMaterialRarity.Uncommon, 1);
        Click("FuelConverter/Uncommon");
        // One uncommon material adds 0.5, giving 0.01 + 0.5 = 0.51; index 1 of the material counts
        // is the uncommon entry, and it is back at 0.
        Assert.Equal(0.51f, Save.FuelLevel(), 4);
        Assert.Equal(0, Save.TotalMutableMaterials()[1]);
        Assert.False(Find("Canvas/FuelConverter").activeSelf);
        // The cost marker sits at 440 * (level - 1), here 440 * (0.51 - 1) = -215.6.
        Assert.Equal(440 * (0.51f - 1), Lab.fuelCostMarker.anchoredPosition.x, 2);
        Save.AdjustLabTokens(5);
        Click("MainLab/Fuel");
        Click("FuelConverter/Tokens5");
        // Five tokens add 0.2, giving 0.51 + 0.2 = 0.71, which the bar shows as "71%".
        Assert.Equal(0.71f, Save.FuelLevel(), 4);
        Assert.Equal("71%", Find("Canvas/MainLab/FuelBar/Level").GetComponent<TMP_Text>().text);
        Save.AdjustFunds(5000);
        Assert.Equal("$5,000", Find("Canvas/MainLab/Funds").GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void RenamingSlidersCappedByProgressAndWaves() {
        Enter();
        var titan = NewTitan();
        var input = Find("Canvas/MainLab/Name").GetComponent<TMP_InputField>();
        input.text = "GODZILLO";
        // The rename is committed through onEndEdit, invoked here with the same text.
        input.onEndEdit.Invoke("GODZILLO");
        Assert.Equal("GODZILLO", titan.monsterName);
        Find("Canvas/MainLab/Radiation").GetComponent<Slider>().value = 1f;
        Find("Canvas/MainLab/Elemental").GetComponent<Slider>().value = 1f;
        // Both sliders are at 1, but the fresh save caps radiation at 0.25 and elemental at 0.
        Assert.Equal(0.25f, Lab.GetRadiationLevel());
        Assert.Equal(0f, Lab.GetElementalLevel());
        Save.AdjustLabTokens(15);
        // The seventh lab upgrade, bought with 15 tokens, makes Create open the custom
        // resimulation panel, whose wave sliders write straight into waveLevels.
        Find("Canvas/LabUpgrades/List").transform.GetChild(6).GetComponent<Button>().onClick.Invoke();
        Click("MainLab/Create");
        Assert.True(Lab.customResimulation.activeSelf);
        Lab.waveSliders[2].GetComponent<Slider>().value = 1.5f;
        Assert.Equal(1.5f, Lab.waveLevels[2]);
    }

    [Fact]
    public void AnEmptyTubeNeitherMutatesNorThrows() {
        Enter();
        Click("MainLab/Mutate");
        Click("Choices/Back");
        Click("MainLab/MutateLegs");
        Frames(5);
        Assert.Null(Lab.GetActiveMonster());
        Assert.Equal(1f, Save.FuelLevel());
    }

    [Fact]
    public void QuadrupedFeetJoinTheControllerOnceAndPupilsUseTheirOwnScale() {
        Enter();
        Save.SetCreativeMode(true);
        var titan = NewTitan(0);
        string message;
        Assert.True(titan.UnlockNewUpgrade(MonsterUpgrade.UpgradeType.l3_mutation_quadruped, out message, 2));
        titan.GetComponent<Mutator>().UpdateForMonsterUpgrades();
        var pc = titan.GetComponent<PlayerController>();
        // Unlocking the quadruped and updating gives two feet on each side, not more.
        Assert.Equal(2, pc.rightFeet.Length);
        Assert.Equal(2, pc.leftFeet.Length);
        titan.GetComponent<Mutator>().Blink(true);
        var eye = titan.transform.Find("Head/Head/Eyes").GetChild(0).GetComponent<Renderer>().sharedMaterial;
        // After a blink, the first eye's material takes its Y pupil scale from pupilScale[1].
        Assert.Equal(titan.pupilScale[1], eye.GetFloat("_PupilScaleY"));
    }

    [Fact]
    public void ATitanBackFromAMissionGetsItsDebriefAndIsWrittenBack() {
        Enter();
        var titan = NewTitan();
        string name = titan.monsterName;
        SaveTo(2);
        Click("MainLab/SkipTutorial");
        Click("MainLab/Mission");
        Frames(1);
        Assert.Equal("Mission", Host.ActiveScene);
        Until(() => GameplayManager.Instance && GameplayManager.Instance.IsMissionStarted());
        var pc = MonsterManager.Instance.activeMonster.GetComponent<PlayerController>();
        ReInput.players.GetPlayer(0).SetButton("UIEnter", true);
        Frames(2);
        // 5000 piercing damage ends the mission and leads to the game-over Return button.
        pc.ReceiveDamage(MonsterData.HazardType.Piercing, 5000f);
        Until(() => Find("Canvas/GameOver/Options/Return").activeInHierarchy);
        Find("Canvas/GameOver/Options/Return").GetComponent<Button>().onClick.Invoke();
        Frames(1);
        Until(() => Host.ActiveScene == "Lab" && Lab.initialized);
        // Back in the lab, the debrief names the titan, and the titan is written back to slot 2
        // with downtime recorded for that slot.
        Assert.True(Find("Canvas/Debrief").activeSelf);
        Assert.Contains(name + " PROGRESS REPORT", Find("Canvas/Debrief/Report").GetComponent<TMP_Text>().text);
        Assert.Equal("CREATURE SAVED SUCCESSFULLY", Note);
        var saved = Save.LoadData(2);
        Assert.Equal(name, saved.monsterName);
        Assert.True(Save.gameProgress.slotDowntime[2] > 0);
    }

    [Fact]
    public void AnOlderBuildsSettingsLoadIntoTheLongerList() {
        Enter();
        Save.playerSettings.savedSettings = new float[3]; // vibration off, before the later settings
        Save.SavePlayerSettings();
        Host.Reset();
        Scenes.RegisterAll();
        Enter();
        // On load the stored three-value list is lengthened to the full Setting count, and its
        // stored zero still turns vibration off.
        Assert.Equal(System.Enum.GetValues(typeof(SettingsManager.Setting)).Length, Save.playerSettings.savedSettings.Length);
        Assert.False(SettingsManager.vibration);
    }
}
