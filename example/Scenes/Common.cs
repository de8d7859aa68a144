/*
 * Creates the managers each scene needs. Persistent first makes any cross-scene manager whose
 * Instance is missing. It reuses the missions of a surviving MissionManager, so the save manager
 * and the lab upgrades refer to the same Mission assets. It then creates the per-scene managers on
 * every call and fills their clip, sprite, milestone and upgrade tables. The helpers below build
 * missions from MissionID, the lab and titan upgrade tiers, the save manager's starting progress
 * and the monster manager's parts.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The managers every scene starts with, as the managers prefab of each scene file holds them. The persistent
/// ones (kept across scene loads) are made only when none survives from an earlier scene; the others belong to
/// the scene.
/// </summary>
public static partial class Scenes {

    public static void Persistent() {
        // Unity's bool test treats a destroyed manager as missing, so it is recreated once its
        // object is gone.
        if (!SteamController.Instance) new GameObject("SteamController").AddComponent<SteamController>();
        // missions has to be settled before AddSaveManager and LabUpgrades use it: it comes from a
        // surviving MissionManager or is created along with a new one.
        var missions = MissionManager.Instance ? MissionManager.Instance.missions : null;
        if (!MissionManager.Instance) {
            missions = NewMissions();
            new GameObject("MissionManager").AddComponent<MissionManager>().missions = missions;
        }
        if (!SaveManager.Instance) AddSaveManager(missions);
        if (!MonsterManager.Instance) AddMonsterManager();
        if (!MusicManager.Instance) {
            var music = new GameObject("MusicManager").AddComponent<MusicManager>();
            music.missionClips = new[] { Art.Clip("MissionTrackA", 60f), Art.Clip("MissionTrackB", 60f) };
            music.musicLayers = new[] { Art.Clip("LabBass", 30f), Art.Clip("LabPads", 30f) };
            music.failureLayers = new[] { Art.Clip("FailureSting", 4f) };
        }
        if (!PlayerManager.Instance)
            new GameObject("PlayerManager").AddComponent<PlayerManager>().playerColours = new[] { Color.red, Color.blue, Color.green, Color.yellow };
        if (!PlatformManager.Instance) AddPlatformManager();
        if (!SceneLoadManager.Instance) new GameObject("SceneLoadManager").AddComponent<SceneLoadManager>();
        if (!SceneLoader.Instance) {
            var loader = new GameObject("SceneLoader").AddComponent<SceneLoader>();
            loader.loadingScreen = Art.Child("LoadingScreen", loader.transform);
            loader.loadingBar = Art.Child("Bar", loader.loadingScreen.transform).AddComponent<Image>();
            loader.loadingText = Text("Label", loader.loadingScreen.transform, "");
            // The loading screen is built complete and then hidden.
            loader.loadingScreen.SetActive(false);
        }

        // From here on, the managers are created on every call with no check for a surviving
        // instance.
        new GameObject("SettingsManager").AddComponent<SettingsManager>();
        var upgrades = new GameObject("UpgradeManager").AddComponent<UpgradeManager>();
        upgrades.labUpgrades = LabUpgrades(missions);
        upgrades.monsterUpgrades = MonsterUpgradeTiers();

        var stats = new GameObject("StatsManager").AddComponent<StatsManager>();
        var statTypes = (StatsManager.Stat[])Enum.GetValues(typeof(StatsManager.Stat));
        stats.milestones = new StatsManager.Milestone[statTypes.Length];
        // There is one milestone per Stat value in enum order, each with tier targets 5, 25 and
        // 100.
        for (int i = 0; i < statTypes.Length; i++)
            stats.milestones[i] = new StatsManager.Milestone {
                stat = statTypes[i],
                tiers = new[] { new StatsManager.MilestoneTier { target = 5 }, new StatsManager.MilestoneTier { target = 25 }, new StatsManager.MilestoneTier { target = 100 } }
            };

        var audio = new GameObject("AudioManager").AddComponent<AudioManager>();
        // Each enum name gets one clip named after it; UI clips last 0.2 seconds.
        audio.sounds = Clips(Enum.GetNames(typeof(AudioManager.SoundType)), 1f);
        audio.uiSounds = Clips(Enum.GetNames(typeof(AudioManager.UISoundType)), 0.2f);
        audio.footstomps = Clips(new[] { "Stomp1", "Stomp2" }, 0.5f);
        audio.levelupClip = Art.Clip("LevelUp", 1f);
        audio.monsterSounds = Clips(new[] { "Growl", "Roar", "Hiss" }, 3f);

        var notes = new GameObject("NotificationManager").AddComponent<NotificationManager>();
        notes.basicNotification = Art.Child("Notification", notes.transform);
        notes.basicNotification.AddComponent<Animator>();
        Text("Message", notes.basicNotification.transform, "");
        Art.Child("Icon", notes.basicNotification.transform).AddComponent<Image>();
        notes.icons = new[] { Art.Sprite("IconSuccess"), Art.Sprite("IconError"), Art.Sprite("IconWarning"), Art.Sprite("IconTip") };

        var tutorial = new GameObject("TutorialManager").AddComponent<TutorialManager>();
        var popup = Art.Child("TutorialPopup", tutorial.transform);
        tutorial.tutorialDisplay = popup.AddComponent<UIControlHandler>();
        Text("Text", popup.transform, "WELCOME TO THE LAB");
        popup.SetActive(false);
    }

    static AudioClip[] Clips(string[] names, float seconds) {
        var clips = new AudioClip[names.Length];
        for (int i = 0; i < names.Length; i++) clips[i] = Art.Clip(names[i], seconds);
        return clips;
    }

    /// <summary>One mission per MissionID, in id order.</summary>
    static Mission[] NewMissions() {
        var ids = (Mission.MissionID[])Enum.GetValues(typeof(Mission.MissionID));
        Mission.MissionType[] types = { Mission.MissionType.Tutorial, Mission.MissionType.Target, Mission.MissionType.Survival,
            Mission.MissionType.Target, Mission.MissionType.Survival, Mission.MissionType.Global };
        var missions = new Mission[ids.Length];
        for (int i = 0; i < ids.Length; i++) {
            var m = missions[i] = Art.Asset<Mission>(ids[i].ToString());
            m.missionID = ids[i];
            // The types cycle through six entries, so the seventh mission (i = 6) is a Tutorial
            // again.
            m.missionType = types[i % types.Length];
            // The third mission (i = 2) targets 30000, has bonuses of 60000 and 120000, and needs
            // 150000 for mastery; the first mission has no bonus scores.
            m.targetScore = 10000 * (i + 1);
            m.bonusScores = i == 0 ? new int[0] : new[] { 20000 * (i + 1), 40000 * (i + 1) };
            m.tokenRatio = 5000;
            m.masteryScore = 50000 * (i + 1);
        }
        return missions;
    }

    /// <summary>
    /// There is one tier per cost, in the order given, and firstTierOwned sets tierOneDefault,
    /// which AddSaveManager reads.
    /// </summary>
    static Upgrade Lab(UpgradeManager.UpgradeType type, bool firstTierOwned, params int[] costs) {
        var u = new Upgrade { upgradeType = type, tierOneDefault = firstTierOwned, upgradeTiers = new Upgrade.UpgradeTier[costs.Length] };
        for (int i = 0; i < costs.Length; i++) u.upgradeTiers[i] = new Upgrade.UpgradeTier { tokenCost = costs[i] };
        return u;
    }

    /// <summary>The lab upgrades with their tiers' token costs; the last tube needs the third mission.</summary>
    static Upgrade[] LabUpgrades(Mission[] missions) {
        var tube = Lab(UpgradeManager.UpgradeType.TestTube, true, 0, 10, 25);
        // The tube's third tier requires missions[3], or the last mission when fewer than four
        // exist. An empty array gives index -1 and throws.
        tube.upgradeTiers[2].prereqMission = missions[Math.Min(3, missions.Length - 1)];
        return new[] {
            tube,
            Lab(UpgradeManager.UpgradeType.MutationLevel, true, 0, 5, 10, 20),
            Lab(UpgradeManager.UpgradeType.GrowthLevel, true, 0, 5, 10),
            Lab(UpgradeManager.UpgradeType.ElementalLevel, false, 5, 10, 15),
            Lab(UpgradeManager.UpgradeType.ResistanceCaps, true, 0, 5, 10, 15),
            Lab(UpgradeManager.UpgradeType.ResearchLevel, true, 0, 5, 10, 15, 20),
            Lab(UpgradeManager.UpgradeType.WaveManipulation, false, 15),
            Lab(UpgradeManager.UpgradeType.CrossBreedAccess, false, 5, 10, 15, 20, 25),
            Lab(UpgradeManager.UpgradeType.CashToFuel, false, 5),
            Lab(UpgradeManager.UpgradeType.StorageSlots, false, 10, 20),
            Lab(UpgradeManager.UpgradeType.SlotDowntime, false, 5, 10, 15),
            Lab(UpgradeManager.UpgradeType.FundingCap, false, 5, 10, 20, 40),
        };
    }

    /// <summary>Every titan upgrade in the pool of its tier (the digit after the "l"); higher tiers cost more isotopes.</summary>
    static UpgradeManager.MonsterUpgradeTier[] MonsterUpgradeTiers() {
        var pools = new List<MonsterUpgrade>[5];
        for (int i = 0; i < pools.Length; i++) pools[i] = new List<MonsterUpgrade>();
        foreach (MonsterUpgrade.UpgradeType t in Enum.GetValues(typeof(MonsterUpgrade.UpgradeType))) {
            // The tier comes from the name's second character: l1_stats_staminaPlus1 gives '1' -
            // '1' = 0. A second character outside 1 to 5 falls outside the five pools and throws.
            int tier = t.ToString()[1] - '1';
            // The costs are {tier + 1, tier, tier / 2} with integer division, so tier 3 gives {4,
            // 3, 1}.
            pools[tier].Add(new MonsterUpgrade { mu = new MonsterUpgrade.MU { UType = t, upgradeIcon = Art.Sprite(t.ToString()), cost = new[] { tier + 1, tier, tier / 2 } } });
        }
        var tiers = new UpgradeManager.MonsterUpgradeTier[5];
        for (int i = 0; i < tiers.Length; i++) tiers[i] = new UpgradeManager.MonsterUpgradeTier { upgrades = pools[i].ToArray() };
        return tiers;
    }

    /// <summary>
    /// SaveManager with its snapshot camera and scale figure. A new save holds the first tier of each default
    /// lab upgrade and a blank record per mission, as the inspector's progress does.
    /// </summary>
    static void AddSaveManager(Mission[] missions) {
        var sm = new GameObject("SaveManager").AddComponent<SaveManager>();
        // The manager, and with it the snapshot camera and the scale figure, sit 200 units below
        // the origin.
        sm.transform.position = new Vector3(0, -200f, 0);
        sm.gameProgress = new SaveManager.GameProgress();
        // LabUpgrades is called again here only to see which upgrades own tier one. Each of those
        // gets a progress entry at tier 0, named by its enum value.
        foreach (var u in LabUpgrades(missions))
            if (u.tierOneDefault) sm.gameProgress.upgradeProgress.Add(new SaveManager.UpgradeProgress { upgradeName = u.upgradeType.ToString(), currentTier = 0 });
        sm.gameProgress.missionProgress = new SaveManager.MissionProgress[missions.Length];
        for (int i = 0; i < missions.Length; i++) sm.gameProgress.missionProgress[i] = new SaveManager.MissionProgress();
        var cam = Art.Child("SnapshotCamera", sm.transform).AddComponent<Camera>();
        // The snapshot camera renders into a 256×256 target with a 16-bit depth buffer.
        cam.targetTexture = new RenderTexture(256, 256, 16);
        sm.scaleHuman = Art.Block("ScaleHuman", sm.transform, Vector3.zero, false).transform;
        // The figure has no collider and is scaled to 0.1 × 0.2 × 0.1.
        sm.scaleHuman.localScale = new Vector3(0.1f, 0.2f, 0.1f);
    }

    static void AddMonsterManager() {
        var mm = new GameObject("MonsterManager").AddComponent<MonsterManager>();
        mm.defaultMonster = TitanPrefab();
        mm.eyeMaterial = Art.Material("Eye");
        mm.skinMaterial = Art.Material("Skin");
        mm.skinMaterial.color = new Color(0.35f, 0.6f, 0.3f);
        mm.eyelids = new[] { Art.Cube("LidRound"), Art.Cube("LidSlit") };
        mm.eyePrefab = eyePrefab;
        mm.toothPrefab = toothPrefab;
        mm.digitPrefab = digitPrefab;
        mm.bits = bitPrefabs;
        // TitanMeshes is called twice, with false for partMeshDefaults and with true for
        // partMeshColliderDefaults.
        mm.partMeshDefaults = TitanMeshes(false);
        mm.partMeshColliderDefaults = TitanMeshes(true);
    }
}
