/*
 * Keeps the player's progress, settings and saved creatures in one instance that survives scene
 * loads. Awake reads GameProgress and PlayerSettings from BinaryFormatter files under
 * Utilities.GetSavePath(saveVersion), and replaces or merges them with a cloud copy from
 * SteamController when one comes back. Start then walks every creature slot one at a time: it
 * loads the file, builds a preview creature and renders a thumbnail into snapshots. It then pads
 * older progress with MakeSaveDataSafe and grants default upgrades before setting loadComplete.
 * Saving a creature takes two calls, SetPendingSave and then SelectSlot or SavePendingData. The
 * many inventory, mission, upgrade, stat and downtime methods change gameProgress in memory, and
 * those changes reach disk through SaveGameProgress.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

public class SaveManager : MonoBehaviour
{
    /// <summary>
    /// Passed to Utilities.GetSavePath on every read and write here, so all save files share the
    /// directory it yields for this value.
    /// </summary>
    public static int saveVersion = 6;
    public static string releaseVersion = "1.02";
    public GameProgress gameProgress;
    public PlayerSettings playerSettings;
    /// <summary>
    /// Width and height in pixels of each slot's snapshot texture created in Start.
    /// </summary>
    int thumbnailSize = 512;
    public int storyAvailable = 50;
    /// <summary>
    /// Number of creature slots. It sizes slotData, dummyPreviews and snapshots, bounds the scan in
    /// LoadDefaultLabMonster, and is the minimum length MakeSaveDataSafe gives slotDowntime.
    /// </summary>
    private int saveSlots = 60;

    /// <summary>
    /// Raised after funds, lab tokens, fuel or materials change, with a context value telling
    /// listeners which figure to refresh.
    /// </summary>
    public static event InventoryUpdate OnInventoryUpdate;
    public delegate void InventoryUpdate(SmartText.ContextType cType);

    //singleton
    public static SaveManager Instance;

    //creative mode
    public static bool creativeMode;


    /// <summary>
    /// Casts to an index into gameProgress.mutableMaterials: Common is 0, Uncommon 1 and Rare 2,
    /// matching that array's length of 3.
    /// </summary>
    public enum MutableMaterialRarity
    {
        Common, Uncommon, Rare
    }

    /// <summary>
    /// Only the first instance survives scene loads. Progress and settings are read here, so they
    /// are in memory before this object's Start builds the slot previews.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            // Destroy takes effect later in the frame, so the return is what stops the duplicate
            // from grabbing a camera and reloading files first.
            Destroy(gameObject);
            return;
        }

        // This child camera renders thumbnails into its targetTexture, which CreateDummyPreview
        // and CreateEmptyThumbnail then read back.
        pcam = GetComponentInChildren<Camera>();

        //Load our save files to memory
        LoadGameProgress();
        LoadGameSettings();
    }

    //temporary storage while the save process continues
    MonsterData.SavedMonsterData pendingSaveData;
    TestTube pendingLoadTube;

    /// <summary>
    /// One entry per Mission.MissionID, found by the ID's integer value.
    /// </summary>
    [System.Serializable]
    public class MissionProgress
    {
        public bool missionCompleted;
        public int bestScore;
    }

    /// <summary>
    /// Matched by upgradeName, which holds the UpgradeType's ToString() text. A currentTier of -1
    /// means no tier is owned, the same value GetUpgradeTier returns for an absent entry.
    /// </summary>
    [System.Serializable]
    public class UpgradeProgress
    {
        public string upgradeName;
        public int currentTier = -1;
    }

    /// <summary>
    /// Indexed by StatsManager.Stat. The amount grows through UpdateStat and currentTier through
    /// MilestoneTierUp.
    /// </summary>
    [System.Serializable]
    public class MilestoneData
    {
        public float amount;
        public int currentTier;
    }

    /// <summary>
    /// Serialized whole by BinaryFormatter into the GameProgress file. Arrays that start empty or
    /// short here are grown by MakeSaveDataSafe after load, and the accessors that index
    /// missionProgress, milestoneData and slotDowntime need that to have run.
    /// </summary>
    [System.Serializable]
    public class GameProgress
    {
        public int storyProgress;
        public int totalMoney;
        public int labTokens;
        public MissionProgress[] missionProgress = new MissionProgress[0];
        public List<UpgradeProgress> upgradeProgress = new List<UpgradeProgress>();
        public int storyUnlocked = 1;
        public float fuelLevel = 1;
        /// <summary>
        /// Counts per MutableMaterialRarity: index 0 Common, 1 Uncommon, 2 Rare.
        /// </summary>
        public int[] mutableMaterials = new int[3];
        public List<int> tutorialProgress = new List<int>();
        public MilestoneData[] milestoneData = new MilestoneData[0];

        //expanded timers!
        public int[] slotDowntime = new int[16];
    }

    /// <summary>
    /// savedSettings is indexed by a SettingsManager.Setting cast to int, as in AdjustGameSetting.
    /// </summary>
    [System.Serializable]
    public class PlayerSettings
    {
        public float[] savedSettings;
    }

    /// <summary>
    /// Cached creature save data for each save slot
    /// </summary>
    private MonsterData.SavedMonsterData[] slotData;

    /// <summary>
    /// Dummy Creatures storing generic creatures for the save slots
    /// </summary>
    public GameObject[] dummyPreviews;

    /// <summary>
    /// Creature Snapshot Images stored from creating Thumbnails with coroutine, stored for quick reference in LabPreview canvas
    /// </summary>
    public Texture2D[] snapshots;

    /// <summary>
    /// Last full mons created in the game
    /// </summary>
    public GameObject cachedOrganism;

    private Camera pcam;

    /// <summary>
    /// Placed beside the preview creature's left foot for filled-slot thumbnails and hidden for
    /// empty ones.
    /// </summary>
    public Transform scaleHuman;

    /// <summary>
    /// Becomes true only after Start has handled every slot, MakeSaveDataSafe and
    /// LoadDefaultUpgrades.
    /// </summary>
    public bool loadComplete;

    // Use this for initialization
    IEnumerator Start()
    {
        // After these arrays are allocated, the yield resumes the coroutine next frame, after
        // other scene objects' Start methods. CreateDummyPreview relies on MonsterManager.Instance
        // and LabSpawner.Instance.
        slotData = new MonsterData.SavedMonsterData[saveSlots];
        dummyPreviews = new GameObject[saveSlots];
        snapshots = new Texture2D[saveSlots];

        yield return null;

        // Each slot waits for its own preview coroutine, so the shared camera and render texture
        // hold one slot at a time. The bar gets i / saveSlots, e.g. 0.5 at slot 30 of 60, so it
        // never reaches 1 inside the loop.
        for (int i = 0; i < saveSlots; i++)
        {
            snapshots[i] = new Texture2D(thumbnailSize, thumbnailSize, TextureFormat.ARGB32, false);
            // Each slot gets its own texture. Slots with a file render a creature; the rest render
            // the backdrop alone.
            slotData[i] = LoadData(i);
            if (slotData[i] != null)
            {
                yield return StartCoroutine(CreateDummyPreview(i));
            }
            else
            {
                yield return StartCoroutine(CreateEmptyThumbnail(i));
            }

            if (SceneLoader.Instance != null)
            {
                SceneLoader.Instance.UpdateLoadingBar(i * 1.0f / saveSlots, "Loading Titan " + i + " / " + saveSlots);
            }
        }

        // Padding runs after the slot loop. IsMissionCompleted, UpdateStat and similar index-based
        // accessors need the padded arrays.
        MakeSaveDataSafe();

        LoadDefaultUpgrades();

        loadComplete = true;
    }

    /// <summary>
    /// Grants tier 0 of every lab upgrade flagged tierOneDefault. UpdateUpgrade only ever raises a
    /// tier, so repeating this at each start never lowers an upgrade bought further.
    /// </summary>
    void LoadDefaultUpgrades()
    {
        Upgrade[] defaultUpgrades = UpgradeManager.Instance.labUpgrades;

        for (int i = 0; i < defaultUpgrades.Length; i++)
        {
            if (defaultUpgrades[i].tierOneDefault)
            {
                UpdateUpgrade(defaultUpgrades[i].upgradeTiers[0]);
            }
        }
    }

    public void CacheOrganism(GameObject organism)
    {
    }

    public void SetCreativeMode(bool on)
    {
        creativeMode = on;
    }

    /// <summary>
    /// Builds or reuses the slot's preview creature, loads slotData[slot] into it, renders
    /// snapshots[slot], then rescales and parks it. The first call instantiates
    /// MonsterManager.Instance.defaultMonster; later calls reuse that object, so saving over a slot
    /// reconfigures it rather than replacing it.
    /// </summary>
    IEnumerator CreateDummyPreview(int slot)
    {
        bool newDummy = false;
        if (dummyPreviews[slot] == null)
        {
            dummyPreviews[slot] = Instantiate(MonsterManager.Instance.defaultMonster);
            newDummy = true;
        }

        // The scale is reset because the end of this coroutine rescales the dummy. A reused dummy
        // would otherwise start from its last size, and the bounds and camera distance would
        // follow that size.
        dummyPreviews[slot].transform.localScale = Vector3.one;

        dummyPreviews[slot].SetActive(true);

        //configure the dummy monster to have the slot's save data
        Mutator mutator = dummyPreviews[slot].GetComponent<Mutator>();
        mutator.Configure();

        dummyPreviews[slot].GetComponent<MonsterData>().LoadMonster(slotData[slot]);

        // Every body gets drag 10 and no gravity. Hips has its position frozen as the anchor and
        // the others are non-kinematic. Bodies with "Hand" in the name get a downward velocity
        // change of 10.
        foreach (Rigidbody rb in dummyPreviews[slot].GetComponentsInChildren<Rigidbody>())
        {
            rb.drag = 10;
            rb.useGravity = false;

            if (rb.name != "Hips")
            {
                rb.isKinematic = false;
                if (!rb.name.Contains("Hand"))
                {
                    rb.useGravity = false;
                }
                else
                {
                    rb.AddForce(Vector3.down * 10, ForceMode.VelocityChange);
                }
            }
            else
            {
                rb.constraints = RigidbodyConstraints.FreezePosition;
            }
        }

        //Make it a child of the Slot Manager
        dummyPreviews[slot].transform.parent = this.transform;
        // The dummy sits at this object's origin while it is photographed and moves to its parking
        // spot only after rendering.
        dummyPreviews[slot].transform.localPosition = Vector3.zero;

        //distance the camara by size
        yield return new WaitForSeconds(0.1f);
        // Bounds are measured after a 0.1 s wait, during which physics moves the loose bodies. The
        // camera backs off along -Z by five times the creature's height: a 2-unit creature puts it
        // 10 units behind the bounds centre.
        Bounds bounds = mutator.UpdateBounds();
        pcam.transform.position = bounds.center - Vector3.forward * bounds.size.y*5;

        MeshRenderer leftFoot = dummyPreviews[slot].transform.Find("FootLeft").GetComponentInChildren<MeshRenderer>();
        Bounds footB = leftFoot.bounds;
        // The reference figure stands at the foot's lowest point and is shifted right by the
        // foot's width, level with the creature's base.
        scaleHuman.position = footB.center - footB.extents.y*Vector3.up + footB.size.x*Vector3.right;
        scaleHuman.gameObject.SetActive(true);
        // Every thumbnail path uses this two-pass render: first a SolidColor clear, then a
        // Depth-only clear. The camera is left in Depth mode afterwards.
        pcam.clearFlags = CameraClearFlags.SolidColor;
        pcam.Render();
        pcam.clearFlags = CameraClearFlags.Depth;
        pcam.Render();

        // ReadPixels copies from RenderTexture.active, so the camera's target must be made active
        // first. Apply uploads the copied pixels so the texture can be displayed.
        RenderTexture.active = pcam.targetTexture;
        snapshots[slot].ReadPixels(new Rect(0, 0, pcam.targetTexture.width, pcam.targetTexture.height), 0, 0);
        snapshots[slot].Apply();

        // After the snapshot every body turns non-kinematic, including Hips, whose position stays
        // frozen by its constraints.
        foreach (Rigidbody rb in dummyPreviews[slot].GetComponentsInChildren<Rigidbody>())
        {
            rb.isKinematic = false;
        }

        Bounds dummyBounds = dummyPreviews[slot].GetComponent<Mutator>().UpdateBounds();
        // Height is normalised to 1.5 units: a creature 3 units tall gets scale 1 * 1.5 / 3 = 0.5.
        // It is then parked 10 units right per slot plus one, e.g. slot 4 at 50 units right of
        // this object.
        dummyPreviews[slot].transform.localScale *= 1.5f/dummyBounds.size.y;
        dummyPreviews[slot].transform.position = transform.position + Vector3.right*10*(slot+1);


        //disable the dummy
        dummyPreviews[slot].SetActive(false);
        dummyPreviews[slot].SetActive(true);

        //position in the Lab
        if (LabSpawner.Instance == null || !LabSpawner.Instance.initialized)
        {
            // Without an initialised LabSpawner the dummy stays hidden; otherwise LabSpawner
            // places it in the lab.
            dummyPreviews[slot].SetActive(false);
        }
        else
        {
            LabSpawner.Instance.PlaceDummy(slot);
        }
    }

    /// <summary>
    /// Moves every existing dummy back to the parking spot CreateDummyPreview uses, 10 units right
    /// per slot index plus one.
    /// </summary>
    public void ResetDummyPreviewPositions()
    {
        for (int i = 0; i < dummyPreviews.Length; i++)
        {
            if (dummyPreviews[i] != null)
            {
                dummyPreviews[i].transform.position = transform.position + Vector3.right * 10 * (i + 1);
            }
        }
    }

    /// <summary>
    /// Renders the camera's current view with the reference figure hidden into this slot's
    /// snapshot. It yields once at the end, so Start's loop continues on the next frame.
    /// </summary>
    IEnumerator CreateEmptyThumbnail(int slot)
    {
        scaleHuman.gameObject.SetActive(false);
        pcam.clearFlags = CameraClearFlags.SolidColor;
        pcam.Render();
        pcam.clearFlags = CameraClearFlags.Depth;
        pcam.Render();

        RenderTexture.active = pcam.targetTexture;
        snapshots[slot].ReadPixels(new Rect(0, 0, pcam.targetTexture.width, pcam.targetTexture.height), 0, 0);
        snapshots[slot].Apply();

        yield return null;
    }

    /// <summary>
    /// Set up the save data associated with the screenshot and other info, and send it off to be processed and stored
    /// </summary>
    /// <param name="saveData">stored monster data</param>
    public void SetPendingSave(MonsterData.SavedMonsterData saveData)
    {
        // Only keeps the reference; nothing is written until SavePendingData, which needs this set
        // first because it reads currentSaveSlot from it.
        pendingSaveData = saveData;
    }

    /// <summary>
    /// Writes pendingSaveData to the slot's file, sets that slot's downtime, caches the data in
    /// slotData and rebuilds the slot preview. The cache holds the same object as pendingSaveData,
    /// not a copy.
    /// </summary>
    public void SavePendingData(int slot)
    {
        // Downtime is zero when the data had no slot (-1) and the lab adds no cooldown, or during
        // a Tutorial mission. Otherwise it is the upgrade-based downtime when addCooldownOnSave is
        // set. In any remaining case the slot keeps its current downtime.
        if ((pendingSaveData.currentSaveSlot == -1 && !LabSpawner.Instance.addCooldownOnSave)
            || (MissionManager.Instance.GetCurrentMission() != null && MissionManager.Instance.GetCurrentMission().missionType == Mission.MissionType.Tutorial))
        {
            gameProgress.slotDowntime[slot] = 0;
        }
        else if (LabSpawner.Instance.addCooldownOnSave)
        {
            gameProgress.slotDowntime[slot] = UpgradeManager.Instance.GetSlotDowntime();
        }

        // The slot number is stored on the data before serializing, so the file records which slot
        // it belongs to.
        pendingSaveData.currentSaveSlot = slot;

        // In a Tutorial mission with an empty tube, the edited creature is tagged with the slot
        // and packed into the tube. This must come before it is destroyed below.
        if (LabSpawner.Instance.GetActiveMonster() == null && MissionManager.Instance.GetCurrentMission() != null && MissionManager.Instance.GetCurrentMission().missionType == Mission.MissionType.Tutorial)
        {
            MonsterData monsterData = MonsterManager.Instance.activeMonster.GetComponent<MonsterData>();
            monsterData.currentSaveSlot = slot;
            LabSpawner.Instance.SpawnToTube(MonsterManager.Instance.activeMonster.GetComponent<MonsterData>().PackData());
        }


        //destroy the generic monster being currently edited
        if (MonsterManager.Instance.activeMonster != null)
        {
            // When an edited creature exists it is destroyed and cleared. Only when there is none
            // does the tube's creature take the new slot number.
            Destroy(MonsterManager.Instance.activeMonster);
            MonsterManager.Instance.activeMonster = null;
        }
        else if (LabSpawner.Instance.GetActiveMonster() != null)
        {
            LabSpawner.Instance.GetActiveMonster().currentSaveSlot = slot;
        }

        //save the new data
        BinaryFormatter formatter = new BinaryFormatter();
        // One file per slot, named MonsterSave plus the number, e.g. MonsterSave7, the same name
        // LoadData reads. File.Create overwrites any earlier file.
        FileStream saveFile = File.Create(Utilities.GetSavePath(saveVersion) + "/" + "MonsterSave" + slot);

        formatter.Serialize(saveFile, pendingSaveData);
        saveFile.Close();

        //update cache
        slotData[slot] = pendingSaveData;

        // The preview coroutine keeps running after this method returns, so the thumbnail
        // refreshes about 0.1 s later while the notice shows at once.
        StartCoroutine(CreateDummyPreview(slot));
        NotificationManager.Instance.NewBasicNotification("CREATURE SAVED SUCCESSFULLY", NotificationManager.NotificationType.Success);
    }

    /// <summary>
    /// Overwrites the local GameProgress file. When SteamController.Instance exists, the same bytes
    /// are uploaded under GameProgress, and LoadGameProgress prefers that copy on the next start.
    /// </summary>
    public void SaveGameProgress()
    {
        BinaryFormatter formatter = new BinaryFormatter();

        string savePath = Utilities.GetSavePath(saveVersion) + "/GameProgress";
        FileStream saveFile = File.Create(savePath);

        formatter.Serialize(saveFile, gameProgress);
        saveFile.Close();
        
        if (SteamController.Instance)
        {
            SteamController.Instance.SaveFileToSteamCloud("GameProgress", File.ReadAllBytes(savePath));
        }
    }

    /// <summary>
    /// Same pattern for settings. Changes made with AdjustGameSetting stay in memory until this
    /// runs.
    /// </summary>
    public void SavePlayerSettings()
    {
        BinaryFormatter formatter = new BinaryFormatter();

        string savePath = Utilities.GetSavePath(saveVersion) + "/PlayerSettings";
        FileStream saveFile = File.Create(savePath);

        formatter.Serialize(saveFile, playerSettings);
        saveFile.Close();

        if (SteamController.Instance)
        {
            SteamController.Instance.SaveFileToSteamCloud("PlayerSettings", File.ReadAllBytes(savePath));
        }
    }

    /// <summary>
    /// A local file is read first, then a non-empty cloud copy replaces it outright, so the cloud
    /// wins whenever both exist. With neither, the existing object is kept with fuelLevel set to 1.
    /// </summary>
    void LoadGameProgress()
    {
        string savePath = Utilities.GetSavePath(saveVersion) + "/GameProgress";
        if (File.Exists(savePath))
        {
            BinaryFormatter formatter = new BinaryFormatter();
            FileStream saveFile = File.Open(savePath, FileMode.Open);

            gameProgress = (GameProgress)formatter.Deserialize(saveFile);
            saveFile.Close();
        }
        else
        {
            //New game offer bonus materials
            gameProgress.fuelLevel = 1;
        }

        //If on steam, use the cloud version when there is one
        if (SteamController.Instance)
        {
            byte[] bytes = SteamController.Instance.LoadFileFromSteamCloud("GameProgress");

            if (bytes != null && bytes.Length > 0)
            {
                using (MemoryStream mStream = new MemoryStream(bytes))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    gameProgress = (GameProgress)formatter.Deserialize(mStream);
                }
            }
        }
    }

    /// <summary>
    /// A saved array shorter than the defaults is padded. With 10 defaults and 8 saved, entries 0
    /// to 7 come from the file and 8 and 9 keep their defaults. A shorter cloud copy then
    /// overwrites only the leading entries; an equal or longer one replaces the settings whole.
    /// </summary>
    void LoadGameSettings()
    {
        string savePath = Utilities.GetSavePath(saveVersion) + "/PlayerSettings";
        if (File.Exists(savePath))
        {
            BinaryFormatter formatter = new BinaryFormatter();
            FileStream saveFile = File.Open(savePath, FileMode.Open);

            playerSettings = (PlayerSettings)formatter.Deserialize(saveFile);
            saveFile.Close();

            //save settings but incase new settings were added since last save, create new ones from scratch
            PlayerSettings defaultSettings = SettingsManager.DefaultSettings();
            if (defaultSettings.savedSettings.Length > playerSettings.savedSettings.Length)
            {
                for(int i = 0; i < playerSettings.savedSettings.Length; i++)
                {
                    defaultSettings.savedSettings[i] = playerSettings.savedSettings[i];
                }
                playerSettings = defaultSettings;
            }
        }
        else
        {
            playerSettings = SettingsManager.DefaultSettings();
        }
        //If on steam, use the cloud version when there is one
        if (SteamController.Instance)
        {
            byte[] bytes = SteamController.Instance.LoadFileFromSteamCloud("PlayerSettings");

            if (bytes != null && bytes.Length > 0)
            {
                using (MemoryStream mStream = new MemoryStream(bytes))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    var cloud = (PlayerSettings)formatter.Deserialize(mStream);
                    //an older build's copy has fewer settings, so it goes over the padded ones
                    if (cloud.savedSettings.Length < playerSettings.savedSettings.Length)
                    {
                        Array.Copy(cloud.savedSettings, playerSettings.savedSettings, cloud.savedSettings.Length);
                    }
                    else
                    {
                        playerSettings = cloud;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Changes memory only. The Setting's integer value must be within the array that
    /// LoadGameSettings produced.
    /// </summary>
    public void AdjustGameSetting(SettingsManager.Setting setting, float value)
    {
        playerSettings.savedSettings[(int)setting] = value;
    }

    public void SetPendingLoad(TestTube toLoad)
    {
        pendingLoadTube = toLoad;
    }

    /// <summary>
    /// Reads the slot's file on every call instead of the slotData cache, and returns null when no
    /// file exists.
    /// </summary>
    public MonsterData.SavedMonsterData LoadData(int slot)
    {
        string path = Utilities.GetSavePath(saveVersion) + "/MonsterSave" + slot;
        if (File.Exists(path))
        {
            BinaryFormatter formatter = new BinaryFormatter();
            FileStream saveFile = File.Open(path, FileMode.Open);

            MonsterData.SavedMonsterData data = (MonsterData.SavedMonsterData)formatter.Deserialize(saveFile);
            saveFile.Close();

            return data;
        }
        return null;
    }

    /// <summary>
    /// Returns the MonsterData on the slot's preview creature, or null for a slot that never had
    /// one. This reflects what CreateDummyPreview loaded, not the file.
    /// </summary>
    public MonsterData GetSlotData(int slot)
    {
        MonsterData md = null;
        if (dummyPreviews[slot] != null)
        {
            md = dummyPreviews[slot].GetComponent<MonsterData>();
        }
        return md;
    }

    /// <summary>
    /// A slot without a file does nothing here: nothing is spawned and no message is shown.
    /// </summary>
    public void LoadDataToTube(int slot)
    {
        //Load the data
        MonsterData.SavedMonsterData data = LoadData(slot);

        if (data != null)
        {
            LabSpawner.Instance.SpawnToTube(data);
        }
    }

    /// <summary>
    /// Shows only the chosen slot's dummy and hides the rest before the two-pass render. An index
    /// outside the array hides them all.
    /// </summary>
    public void PreviewSlot(int slot)
    {
        for (int i = 0; i < dummyPreviews.Length; i++)
        {
            if (dummyPreviews[i] != null)
            {
                dummyPreviews[i].SetActive(i == slot);
            }
        }

        pcam.clearFlags = CameraClearFlags.SolidColor;
        pcam.Render();
        pcam.clearFlags = CameraClearFlags.Depth;
        pcam.Render();

    }

    //CONFIRM UPGRADE
    public void UpdateUpgrade(Upgrade.UpgradeTier tier)
    {
        // Entries are matched by the UpgradeType's name and only ever move up: owning tier 2 and
        // confirming tier 1 leaves 2. Every entry with that name is updated, and a missing one is
        // appended.
        List<UpgradeProgress> upgrades = gameProgress.upgradeProgress;

        bool containsUpgrade = false;
        for (int i = 0; i < upgrades.Count; i++)
        {
            //found an upgrade listed
            if (upgrades[i].upgradeName == tier.uType.ToString())
            {
                if (upgrades[i].currentTier < tier.tier)
                {
                    upgrades[i].currentTier = tier.tier;
                }
                containsUpgrade = true;
            }
        }

        //otherwise, create the upgrade!
        if (!containsUpgrade)
        {
            UpgradeProgress newProgress = new UpgradeProgress();
            newProgress.upgradeName = tier.uType.ToString();
            newProgress.currentTier = tier.tier;
            upgrades.Add(newProgress);
        }
    }

    /// <summary>
    /// In creativeMode this returns the last tier index of the matching lab upgrade, e.g. 2 for
    /// three tiers. If none matches, or outside creativeMode, it returns the saved tier, or -1 when
    /// none is saved.
    /// </summary>
    public int GetUpgradeTier(UpgradeManager.UpgradeType uType)
    {
        if (creativeMode)
        {
            for (int i = 0; i < UpgradeManager.Instance.labUpgrades.Length; i++)
            {
                if (UpgradeManager.Instance.labUpgrades[i].upgradeType == uType)
                {
                    return UpgradeManager.Instance.labUpgrades[i].upgradeTiers.Length -1;
                }
            }
        }

        List<UpgradeProgress> upgrades = gameProgress.upgradeProgress;
        for (int i = 0; i < upgrades.Count; i++)
        {
            //found an upgrade listed
            if (upgrades[i].upgradeName == uType.ToString())
            {
                return upgrades[i].currentTier;
            }
        }

        //did not find in the save data
        return -1;
    }

    /// <summary>
    /// The best score is kept as a maximum per mission, only in single player without the cheating
    /// flag. The leaderboard gets every such score, not only new bests.
    /// </summary>
    public void UpdateMissionProgress(Mission.MissionID missionID, int newScore)
    {
        if (creativeMode)
        {
            return;
        }

        if (gameProgress.missionProgress.Length == 0)
        {
            gameProgress.missionProgress = new MissionProgress[MissionManager.Instance.missions.Length];
        }

        //Only submit scores from Single Player missions!
        if (LabSpawner.singlePlayer && !GameplayManager.Instance.cheating)
        {
            Debug.Log("Updating previous best for mission " + missionID.ToString());
            int currentScore = Instance.gameProgress.missionProgress[(int)missionID].bestScore;
            if (currentScore < newScore)
            {
                gameProgress.missionProgress[(int)missionID].bestScore = newScore;
            }

            if (SteamController.Instance != null)
            {
                SteamController.Instance.UpdateLeaderboard(newScore, missionID.ToString());
            }
        }
    }

    /// <summary>
    /// Acts on first completion only. It marks the mission, adds one to the TotalMissionsCompleted
    /// milestone and, for Global, Survival or Tutorial missions, raises storyUnlocked by one. Later
    /// calls change nothing.
    /// </summary>
    public void SetMissionCompleted(Mission.MissionID missionID)
    {
        if (creativeMode)
        {
            return;
        }

        //is it the un completion of a story mission?
        if (!IsMissionCompleted(missionID))
        {
            gameProgress.missionProgress[(int)missionID].missionCompleted = true;

            gameProgress.milestoneData[(int)StatsManager.Stat.TotalMissionsCompleted].amount++;

            if (MissionManager.Instance.GetMissionFromID(missionID).missionType == Mission.MissionType.Global
                || MissionManager.Instance.GetMissionFromID(missionID).missionType == Mission.MissionType.Survival
                || MissionManager.Instance.GetMissionFromID(missionID).missionType == Mission.MissionType.Tutorial)
            {
                gameProgress.storyUnlocked++;
            }
        }
    }

    /// <summary>
    /// Move the cutscene to play the next story line (at endgame)
    /// </summary>
    public void AdvanceStoryProgress()
    {
        gameProgress.storyProgress++;
    }

    /// <summary>
    /// Reads by the mission ID's integer value, so missionProgress must already be sized by
    /// MakeSaveDataSafe.
    /// </summary>
    public bool IsMissionCompleted(Mission.MissionID missionID)
    {
        if (creativeMode)
        {
            return true;
        }

        return gameProgress.missionProgress[(int)missionID].missionCompleted;
    }

    /// <summary>
    /// The best score must be strictly greater than the mastery score: a best of 100 against a
    /// mastery score of 100 is not mastered.
    /// </summary>
    public bool IsMissionMastered(Mission.MissionID missionID)
    {
        if (creativeMode)
        {
            return true;
        }

        return gameProgress.missionProgress[(int)missionID].bestScore > MissionManager.Instance.GetMissionFromID(missionID).masteryScore;
    }

    /// <summary>
    /// Routes a slot click by LabSpawner's current context. Save writes pendingSaveData and Load
    /// spawns the slot's file into the tube. Parent passes the slot and its snapshot only if a
    /// preview creature exists. Any other context does nothing.
    /// </summary>
    public void SelectSlot(int slotIndex)
    {
        if (LabSpawner.Instance.slotSelectionContext == SaveSlotButton.SlotSelectionContext.Save)
        {
            SavePendingData(slotIndex);
        }
        else if (LabSpawner.Instance.slotSelectionContext == SaveSlotButton.SlotSelectionContext.Load)
        {
            LoadDataToTube(slotIndex);
        }
        else if (LabSpawner.Instance.slotSelectionContext == SaveSlotButton.SlotSelectionContext.Parent)
        {
            if (dummyPreviews[slotIndex] != null)
            {
                LabSpawner.Instance.SetParentSlot(slotIndex, snapshots[slotIndex]);
            }
            else
            {
                NotificationManager.Instance.NewBasicNotification("Parent slot not valid", NotificationManager.NotificationType.Error);
            }
        }
    }

    /// <summary>
    /// Adjust the total money, which is automatically clamped to the range of allowed values
    /// </summary>
    /// <param name="amount"></param>
    public void AdjustFunds(int amount)
    {
        // Applies in creativeMode too, and the result is clamped to 0 through GetFundingCap(-1).
        // With a cap of 1000 and 900 held, adding 300 leaves 1000; subtracting 1200 leaves 0.
        gameProgress.totalMoney += amount;
        gameProgress.totalMoney = Mathf.Clamp(gameProgress.totalMoney, 0, UpgradeManager.Instance.GetFundingCap(-1));
        if (OnInventoryUpdate != null)
        {
            OnInventoryUpdate(SmartText.ContextType.FundsAvailable);
        }
    }

    public int TotalFunds()
    {
        return gameProgress.totalMoney;
    }

    //lab tokens
    public int TotalLabTokens()
    {
        return gameProgress.labTokens;
    }

    public void AdjustLabTokens(int amount)
    {
        if (creativeMode)
        {
            return;
        }
        // Unlike funds and fuel, tokens are not clamped here; ConvertToFuel checks the balance
        // before subtracting.
        gameProgress.labTokens += amount;
        if (OnInventoryUpdate != null)
        {
            OnInventoryUpdate(SmartText.ContextType.LabTokens);
        }
    }

    //fuel level
    public void AdjustFuelLevel(float amount)
    {
        if (creativeMode)
        {
            return;
        }

        // Fuel stays between 0 and 1: at 0.9, adding 0.45 gives 1.
        gameProgress.fuelLevel += amount;
        gameProgress.fuelLevel = Mathf.Clamp(gameProgress.fuelLevel, 0, 1);
        if (OnInventoryUpdate != null)
        {
            OnInventoryUpdate(SmartText.ContextType.FuelLevel);
        }
    }

    public float FuelLevel()
    {
        if (creativeMode)
        {
            return 1;
        }
        return gameProgress.fuelLevel;
    }

    /// <summary>
    /// Rarities 3, 4 and 5 cost 5, 10 or 20 lab tokens for 0.2, 0.45 or 1 fuel. Rarities 0, 1 and 2
    /// spend one material of that rarity for 0.2, 0.5 or 1. Because fuel caps at 1, converting at
    /// 0.9 still spends the full cost. In creativeMode nothing is spent or gained, but true is
    /// returned if the balance check passes.
    /// </summary>
    public bool ConvertToFuel(int rarity)
    {
        if (rarity == 3)
        {
            if (gameProgress.labTokens >= 5)
            {
                AdjustFuelLevel(0.2f);
                AdjustLabTokens(-5);
                return true;
            }
            NotificationManager.Instance.NewBasicNotification("Insufficient tokens", NotificationManager.NotificationType.Error);
            return false;
        }
        else if (rarity == 4)
        {
            if (gameProgress.labTokens >= 10)
            {
                AdjustFuelLevel(0.45f);
                AdjustLabTokens(-10);
                return true;
            }
            NotificationManager.Instance.NewBasicNotification("Insufficient tokens", NotificationManager.NotificationType.Error);
            return false;
        }
        else if (rarity == 5)
        {
            if (gameProgress.labTokens >= 20)
            {
                AdjustFuelLevel(1f);
                AdjustLabTokens(-20);
                return true;
            }
            NotificationManager.Instance.NewBasicNotification("Insufficient tokens", NotificationManager.NotificationType.Error);
            return false;
        }
        else
        {
            if (gameProgress.mutableMaterials[rarity] > 0)
            {
                float amount = 0;
                switch (rarity)
                {
                    case 0:
                        amount = 0.2f;
                        break;
                    case 1:
                        amount = 0.5f;
                        break;
                    case 2:
                        amount = 1f;
                        break;
                    default:
                        break;
                }

                AdjustFuelLevel(amount);
                AdjustMutableMaterials((MutableMaterialRarity)rarity, -1);
                return true;

            }
            NotificationManager.Instance.NewBasicNotification("Materials not available", NotificationManager.NotificationType.Error);
            return false;
        }
    }

    //materials
    public void AdjustMutableMaterials(MutableMaterialRarity rarity, int amount)
    {
        if (creativeMode)
        {
            return;
        }

        // Counts are not clamped, and the IsotopesAvailable event fires on every call, so the
        // array helpers raise it once per rarity.
        gameProgress.mutableMaterials[(int)rarity] += amount;
        if (OnInventoryUpdate != null)
        {
            OnInventoryUpdate(SmartText.ContextType.IsotopesAvailable);
        }
    }

    public void SubtractMutableMaterials(int [] amount)
    {
        if (creativeMode)
        {
            return;
        }

        // Element i is the amount for rarity i: {2, 0, 1} removes two Common and one Rare.
        for (int i = 0; i < amount.Length; i++)
        {
            AdjustMutableMaterials((MutableMaterialRarity)i, -amount[i]);
        }
    }

    public void AddMutableMaterials(int amount)
    {
        if (creativeMode)
        {
            return;
        }

        // Adds the same amount to each of the three rarities.
        for (int i = 0; i < 3; i++)
        {
            AdjustMutableMaterials((MutableMaterialRarity)i, amount);
        }
    }

    public void AddMutableMaterials(int [] amount)
    {
        if (creativeMode)
        {
            return;
        }

        for (int i = 0; i < amount.Length; i++)
        {
            AdjustMutableMaterials((MutableMaterialRarity)i, amount[i]);
        }
    }

    public int [] TotalMutableMaterials()
    {
        return gameProgress.mutableMaterials;
    }

    public bool HasMutableMaterials(int[] amount)
    {
        if (creativeMode)
        {
            return true;
        }
        // True only if each requested count is at most the count held; an empty array returns
        // true.
        for (int i = 0; i < amount.Length; i++)
        {
            if (amount[i] > gameProgress.mutableMaterials[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Automatically setup the default monster in the Lab
    /// </summary>
    public void LoadDefaultLabMonster(bool useSavedData = true)
    {
        // Takes the first slot in index order whose downtime is zero and whose file exists. If
        // none qualifies, or useSavedData is false, it falls back to the DefaultMonster file in
        // streaming assets. That file is tagged with slot -1, the value SavePendingData checks
        // when deciding downtime.
        MonsterData.SavedMonsterData monsterData = null;
        if (useSavedData)
        {
            //take the first monster with no downtime (i.e. will need to changes later) or append to default mode if all are downtiming
            monsterData = null;
            // Reads slotDowntime up to saveSlots, relying on MakeSaveDataSafe having grown it to
            // that length.
            for (int i = 0; i < saveSlots; i++)
            {
                if (gameProgress.slotDowntime[i] == 0)
                {
                    //Load the data
                    monsterData = LoadData(i);

                    //do we have some saved data to use?
                    if (monsterData != null)
                    {
                        break;
                    }
                }
            }
        }

        if(monsterData == null)
        {

            Debug.Log("No previously saved monster was found...");
            //go with defaults
            string path = Application.streamingAssetsPath + "/DefaultMonster";

            if (File.Exists(path))
            {
                Debug.Log("Load the default monster from streaming assets");
                BinaryFormatter formatter = new BinaryFormatter();
                FileStream saveFile = File.OpenRead(path);

                monsterData = (MonsterData.SavedMonsterData)formatter.Deserialize(saveFile);
                saveFile.Close();
                monsterData.currentSaveSlot = -1;
            }
        }

        // If neither source yields data, only a log line is written and nothing is spawned.
        if (monsterData != null)
        {
            Debug.Log("Loading the default monster into the tube now");
            LabSpawner.Instance.SpawnToTube(monsterData);
        }
        else
        {
            Debug.Log("No default monster could be found... this is probably a bug!");
        }
    }

    public bool IsTutorialCompleted(TutorialManager.TutorialType tType)
    {
        if (creativeMode)
        {
            return true;
        }
        int tutType = (int)tType;
        // Completed tutorials are stored as the enum's integer values, so membership in the list
        // means completed.
        if (gameProgress.tutorialProgress.Contains(tutType))
        {
            return true;
        }
        return false;
    }

    public void TutorialCompleted(TutorialManager.TutorialType tType)
    {
        int tutType = (int)tType;
        // Each tutorial is added once; repeated calls leave the list unchanged.
        if (!gameProgress.tutorialProgress.Contains(tutType))
        {
            gameProgress.tutorialProgress.Add(tutType);
        }
    }

    public void UpdateStat(StatsManager.Stat stat, float additionalAmount)
    {
        if (creativeMode)
        {
            return;
        }

        // The increment is added locally and, when SteamController exists, the same increment is
        // forwarded to it.
        gameProgress.milestoneData[(int)stat].amount += additionalAmount;

        if (SteamController.Instance == null)
        {
            return;
        }

        SteamController.Instance.UpdateStat(additionalAmount, stat);
    }

    public float GetStat(StatsManager.Stat stat)
    {
        // The stat accessors index milestoneData by the Stat's integer value, so it must already
        // be sized by MakeSaveDataSafe.
        return gameProgress.milestoneData[(int)stat].amount;
    }

    public void MilestoneTierUp(StatsManager.Stat stat)
    {
        gameProgress.milestoneData[(int)stat].currentTier++;
    }

    public int GetMilestoneTier(StatsManager.Stat stat)
    {
        return gameProgress.milestoneData[(int)stat].currentTier;
    }

    public void ClearData()
    {
        // Only gameProgress is reset; slot files and settings are left alone. The fresh object is
        // padded, given its default upgrades and saved, including the cloud upload when available,
        // before returning to the title screen.
        gameProgress = new GameProgress();
        gameProgress.fuelLevel = 1;
        gameProgress.storyProgress = 0;
        gameProgress.storyUnlocked = 1;
        MakeSaveDataSafe();
        LoadDefaultUpgrades();
        SaveGameProgress();
        SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.TitleScreen);
    }

    public void DecreaseDowntime()
    {
        if (creativeMode)
        {
            return;
        }
        // Each positive downtime drops by one and stops at zero: {3, 0, 1} becomes {2, 0, 0}.
        for (int i = 0; i < gameProgress.slotDowntime.Length; i++)
        {
            if (gameProgress.slotDowntime[i] > 0)
            {
                gameProgress.slotDowntime[i] -= 1;
            }
        }

        if (MonsterManager.Instance.activeMonster != null)
        {
            // The slot of the creature being edited, if it has one, is set back to the full
            // downtime on every call.
            int saveSlot = MonsterManager.Instance.activeMonster.GetComponent<MonsterData>().currentSaveSlot;
            if (saveSlot > -1)
            {
                gameProgress.slotDowntime[saveSlot] = UpgradeManager.Instance.GetSlotDowntime();
            }
        }
    }

    public void HideDummies(bool hide)
    {
        // Applies to every existing preview, whatever slot is currently shown.
        for (int i = 0; i < dummyPreviews.Length; i++)
        {
            if (dummyPreviews[i] != null)
            {
                dummyPreviews[i].SetActive(!hide);
            }
        }
    }
    //App Control

    void OnApplicationQuit()
    {
        // Outside the editor the running process is killed here, ending shutdown at once; in the
        // editor quitting proceeds normally.
        if (!Application.isEditor)
        {
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }

    /// <summary>
    /// Grows loaded arrays to the current enum sizes so index-based lookups stay in range. A save
    /// with 12 mission entries when the enum has 15 keeps entries 0 to 11 and gets fresh ones for
    /// 12 to 14. Arrays already long enough are left as they are.
    /// </summary>
    private void MakeSaveDataSafe()
    {
        //EXTEND!! any save data to prevent errors when an additional property is added to a saveable condition
        int missionIDs = Enum.GetValues(typeof(Mission.MissionID)).Length;

        if (gameProgress.missionProgress == null)
        {
            gameProgress.missionProgress = new MissionProgress[0];
        }

        if (gameProgress.missionProgress.Length < missionIDs)
        {
            MissionProgress[] temp = new MissionProgress[missionIDs];
            for (int i = 0; i < temp.Length; i++)
            {
                temp[i] = new MissionProgress();
            }

            for (int i = 0; i < gameProgress.missionProgress.Length; i++)
            {
                temp[i] = gameProgress.missionProgress[i];
            }
            gameProgress.missionProgress = temp;
        }

        int milestones = Enum.GetValues(typeof(StatsManager.Stat)).Length;
        if (gameProgress.milestoneData.Length < milestones)
        {
            MilestoneData[] temp = new MilestoneData[milestones];
            for (int i = 0; i < temp.Length; i++)
            {
                temp[i] = new MilestoneData();
            }

            for (int i = 0; i < gameProgress.milestoneData.Length; i++)
            {
                temp[i] = gameProgress.milestoneData[i];
            }
            gameProgress.milestoneData = temp;
        }

        if (gameProgress.tutorialProgress == null)
        {
            gameProgress.tutorialProgress = new List<int>();
        }

        //down timers for freemium save banks
        if (gameProgress.slotDowntime == null)
        {
            // Array.Resize keeps existing timers and fills the new entries with zero, so the
            // 16-entry default becomes 60 with the added slots free.
            gameProgress.slotDowntime = new int[saveSlots];
        }
        else if (gameProgress.slotDowntime.Length < saveSlots)
        {
            Array.Resize(ref gameProgress.slotDowntime, saveSlots);
        }

        // A storyUnlocked of 0 becomes 1, the field's default and the value ClearData sets.
        if (gameProgress.storyUnlocked == 0)
        {
            gameProgress.storyUnlocked++;
        }
    }
}
