/*
 * Runs the lab scene: on start it saves progress, shows the test tube that matches the upgrade
 * level, builds three preview creatures and places the stored creatures on their stands. It then
 * opens a debrief, a save prompt or the main lab screen, depending on the creature brought back.
 * Each frame it handles the camera and preview input. Creation, mutation, part-mutation and
 * cross-breed coroutines fill the three previews, render each into a texture and hand it to a
 * button. PropagateFromPreview then loads the chosen preview into the tube and charges its fuel
 * cost. Only one cycle runs at a time, guarded by currentMutationCycle; previewContext records
 * which cycle ran, for re-rolls and stat counting.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Scene component that other scripts reach through the static Instance. Most methods act on
/// whichever test tube is active, so at least one tube must be active before Start's UpgradeTube
/// call.
/// </summary>
public class LabSpawner : MonoBehaviour
{
	/// <summary>
	/// Raised by SpawnToTube with no arguments after new data has been loaded into the active tube;
	/// subscribers must read GetActiveMonster themselves to see the new creature.
	/// </summary>
	public delegate void NewCreature ();
	public static event NewCreature OnNewCreature;

	/// <summary>
	/// Assigned in Awake, so it is usable from any Start, including this class's own coroutine
	/// Start.
	/// </summary>
	public static LabSpawner Instance;

	/// <summary>
	/// UpgradeTube keeps exactly the tube whose index equals the upgrade level active.
	/// GetActiveTube and GetActiveMonster take the first active tube in array order.
	/// </summary>
	public TestTube[] testTubes;
	/// <summary>
	/// Each child is one storage stand, indexed by stand number. Its first child is the point
	/// PlaceDummy puts a stored creature on. Start and UpdateStorageTanks turn on as many stands as
	/// there are save slots.
	/// </summary>
	public Transform storageParent;
	public Slider radiationSlider;
	public Slider growthSlider;
	public Slider elementalSlider;
	/// <summary>
	/// Overlay on the radiation slider whose width shrinks as the MutationLevel upgrade progresses;
	/// 375 units covers the full slider and zero covers none.
	/// </summary>
	public RectTransform radiationLimitCap;
	public Transform upgradesParent;
    public GameObject upgradeTreePrefab;
    public GameObject upgradeButtonPrefab;
    /// <summary>
    /// Each child is one upgrade tier holding three MonsterUpgradeButton children, read in Start
    /// into monsterUpgradeButtonTiers.
    /// </summary>
    public Transform monsterUpgradeParent;
    /// <summary>
    /// Child i is hidden once the research level reaches i; the sibling set
    /// monsterUpgradeCoversLevel does the same for creature level i + 1.
    /// </summary>
    public Transform monsterUpgradeCovers;
    public Transform monsterUpgradeCoversLevel;
    public GameObject monsterDataDisplay;
    public GameObject mutationChoicesScreen;

    /// <summary>
    /// Built at the end of Start, so UpdateMonsterUpgradeButtons and
    /// SoftUpdateMonsterUpgradeButtons need Start to have finished.
    /// </summary>
    Transform[] monsterUpgradeButtonTiers;
	/// <summary>
	/// Parallel with previewRenders, previewButtons and previewCameras. Index 0 to 2 is one preview
	/// slot: its creature, render texture, button and camera.
	/// </summary>
	public MonsterData[] mutationPreviews;
	public RenderTexture[] previewRenders;
	public MutationOptionPreviewButton[] previewButtons;
	public Camera[] previewCameras;
	public Transform previewParent;
	public GameObject noTitanCover;

	/// <summary>
	/// Both markers sit on a 440-unit fuel bar. They are anchored at 440 * (fuel - 1), so fuel 1
	/// gives x = 0 and fuel 0.5 gives x = -220.
	/// </summary>
	public RectTransform fuelCostMarker;
	public RectTransform fuelGainMarker;
	public GameObject fuelConverter;

	/// <summary>
	/// Static, so the slider settings outlive the scene; Start re-applies them through the Adjust
	/// methods, which re-clamp them to the current upgrade progress.
	/// </summary>
	public static float radiationLevelNormalized = 0.1f;
	public static float growthLevelNormalized = 0.2f;
	public static float elementalLevelNormalized = 0.2f;

	public GameObject mainLabUI;
	public GameObject savePromptUI;
	public GameObject slotsUI;
	public TMP_Text debriefText;
	public UIControlHandler debriefWindow;
	public RawImage debriefPortrait;
	public UIControlHandler autoMutationScreen;

	public Material ghostMat;

	/// <summary>
	/// Packed copy taken by CreateBackup before any mutation, so RestoreBackup can put the creature
	/// back if the result is rejected.
	/// </summary>
	MonsterData.SavedMonsterData monsterBackup;
	/// <summary>
	/// Slider i shows waveLevels[i]; wave values beyond the slider count still get randomised but
	/// have no slider.
	/// </summary>
	public WaveSlider[] waveSliders;

	/// <summary>
	/// Only one of these two panels is shown. Creating creatures with the WaveManipulation upgrade
	/// shows the custom panel; every other cycle shows the standard one.
	/// </summary>
	public GameObject standardResimulation;
	public GameObject customResimulation;

	/*==UI Context==*/
	public int[] crossParentSlots = new int[] { -1, -1 };
	public bool editingName;
	public TMP_InputField nameInput;
	/*==========*/

	enum PreviewContext
	{
		Creation,
		Mutation,
		Cross,
		PartMutation
	}

	private int titanSize;
	private PreviewContext previewContext;

	/// <summary>
	/// Working values read through the Get methods. growthLevel and elementalLevel are overwritten
	/// by both the radiation slider and their own sliders, so the last slider moved decides them.
	/// </summary>
	private float radiationLevel = 0.1f;
	private float growthLevel = 0.5f;
	private float elementalLevel = 0.1f; 

	public bool initialized;
	/// <summary>
	/// Six wave values, each drawn between -2 and 2 by RandomizeWaves or set one at a time by
	/// AdjustWave.
	/// </summary>
	public float[] waveLevels = new float[6];

	/// <summary>
	/// Non-null while a preview cycle runs. Every starter checks it, each cycle clears it on
	/// finishing, and Update stops the cycle and clears it if the main lab screen comes back.
	/// </summary>
	Coroutine currentMutationCycle;
	/// <summary>
	/// Fraction of the fuel bar that a cycle sets for its previews. PropagateFromPreview subtracts
	/// it when a preview is taken, and AutoMutate sets and spends it once per round.
	/// </summary>
	float propagationCost = 0;
	float refuelAmount = 0;
	float mutationMin = 2;
	float mutationMax = 5;
	/// <summary>
	/// growthMax together with growthMin, and elementalMin with elementalMax, give the ranges that
	/// AdjustRadiationLevel interpolates over.
	/// </summary>
	float growthMax = 2;
	float elementalMin = 1;
	float elementalMax = 2;
	/// <summary>
	/// Reset at the start of each preview and advanced every frame by Update; each cycle waits for
	/// it to reach 1, so previews appear at most one per second.
	/// </summary>
	float revealIntervalTimer;

	/// <summary>
	/// autoMutation is the outer AutoMutate loop, and activeAuto is the single Mutate round it is
	/// waiting on; StopAutoMutate needs both to halt mid-round.
	/// </summary>
	Coroutine autoMutation;
	Coroutine activeAuto;

	/// <summary>
	/// Set only when Start finds a creature brought back from a mission, and cleared by every path
	/// that produces a new or changed creature.
	/// </summary>
	public bool addCooldownOnSave;

	[HideInInspector]
	public SaveSlotButton.SlotSelectionContext slotSelectionContext = SaveSlotButton.SlotSelectionContext.Save;

	public RawImage[] parentPreviews;

	/// <summary>
	/// Which of the two parent entries (0 or 1) the next SetParentSlot call writes into.
	/// </summary>
	public int parentSlotContext = 0;

	/// <summary>
	/// Static so the mission scene can read the choice made by SelectAndGoToMission.
	/// </summary>
	public static bool singlePlayer = true;
	/// <summary>
	/// Part group of the last MutatePart call, kept so ResimulateMutations can repeat it.
	/// </summary>
	private int currentPartIndex = 0;
	/// <summary>
	/// Set by perk or upgrade changes to a creature that has a save slot; CheckForPostUpgradeSave
	/// consumes it.
	/// </summary>
	bool flaggedForPostUpgradeSave = false;

	float growthMin = 0f;
	public TMP_Text labUpgradesText;
	public TMP_Text titanUpgradesText;
	public TMP_Text milestonesText;
	public TMP_Text perksText;

	void Awake()
	{
		Instance = this;
	}

	void Update()
	{
		// Advances even when no cycle runs; each cycle resets it per preview before waiting on it.
		revealIntervalTimer += Time.deltaTime;

		// Input is taken only after Start has finished and while no preview cycle is running.
		if (currentMutationCycle == null && initialized)
		{
            float mouseVertical = PlayerManager.Instance.PlayerOne().GetAxis("UI_RightStickVertical");
            float mouseHorizontal = PlayerManager.Instance.PlayerOne().GetAxis("UI_RightStickHorizontal");
			float delta = Time.deltaTime;
			for (int i=0;i<mutationPreviews.Length;i++)
			{
				// Full stick deflection spins each preview 180 degrees per second about its Y
				// axis.
				mutationPreviews[i].transform.Rotate(0, -mouseHorizontal * 180 * delta, 0);
			}
            // The re-roll button works only while the mutation choice screen is open and repeats
            // the last cycle type.
            if (mutationChoicesScreen.activeSelf && PlayerManager.Instance.PlayerOne().GetButtonDown("UIExtra2"))
            {
                AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Submit);
                ResimulateMutations();
            }
            if (mainLabUI.activeSelf)
            {
                // Orbits the lab camera around the world origin at up to 90 degrees per second and
                // keeps its height between 0.5 and the top of the active tube's bounds.
                LabCamera.Instance.transform.RotateAround(Vector3.zero, Vector3.up, -mouseHorizontal * 90 * delta);
                LabCamera.Instance.lookOffset -= mouseVertical * delta * 2;
                Vector3 pos = LabCamera.Instance.transform.position;
                pos.y = Mathf.Clamp(pos.y, 0.5f, GetActiveTube().tubeBounds.max.y);
                LabCamera.Instance.transform.position = pos;
                Camera zoomer = LabCamera.Instance.GetComponent<Camera>();
                float fov = zoomer.fieldOfView;
                // Shoulder buttons zoom at 10 degrees of field of view per second, held between 10
                // and 25 on this screen.
                if (PlayerManager.Instance.PlayerOne().GetButton("UI_RightShoulderRear"))
                {
                    fov -= delta * 10;
                }
                else if (PlayerManager.Instance.PlayerOne().GetButton("UI_LeftShoulderRear"))
                {
                    fov += delta * 10;
                }
                fov = Mathf.Clamp(fov, 10, 25);
                zoomer.fieldOfView = fov;

                // Shocking the creature needs one in the tube; the shock sound is attached to the
                // camera so it follows the view.
                if (PlayerManager.Instance.PlayerOne().GetButtonDown("UI_RightToggle"))
                {
                    var creature = GetActiveMonster();
                    if (creature != null)
                    {
                        var shocker = AudioManager.Instance.PlaySound(AudioManager.SoundType.ElectricShock);
                        if (shocker != null)
                        {
                            shocker.transform.parent = LabCamera.Instance.transform;
                            shocker.transform.localPosition = Vector3.zero;
                        }
                        creature.GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Hurt, true);
                        creature.GetComponentInChildren<BodyStabilizer>().Impact();
                        StartCoroutine(GetActiveTube().PlayShock());
                    }
                }
                // With a controller, any button press closes the name field while the name is
                // being edited.
                if (editingName && !PlatformManager.Instance.noController)
                {
                    if (PlayerManager.Instance.PlayerOne().GetAnyButtonDown())
                    {
                        nameInput.DeactivateInputField();
                    }
                }
            }
            else
            {
                // Off the main screen, the camera can move only while the lab is hidden (see
                // ViewTitan); here the zoom limit is 30 instead of 25.
                if (!LabCamera.Instance.GetLabVisibility())
                {
                    LabCamera.Instance.transform.RotateAround(Vector3.zero, Vector3.up, -mouseHorizontal * 90 * delta);
                    LabCamera.Instance.lookOffset -= mouseVertical * delta * 2;
                    Vector3 pos = LabCamera.Instance.transform.position;
                    pos.y = Mathf.Clamp(pos.y, 0.5f, GetActiveTube().tubeBounds.max.y);
                    LabCamera.Instance.transform.position = pos;

                    Camera zoomer = LabCamera.Instance.GetComponent<Camera>();
                    float fov = zoomer.fieldOfView;
                    if (PlayerManager.Instance.PlayerOne().GetButton("UI_RightShoulderRear"))
                    {
                        fov -= delta * 10;
                    }
                    else if (PlayerManager.Instance.PlayerOne().GetButton("UI_LeftShoulderRear"))
                    {
                        fov += delta * 10;
                    }
                    fov = Mathf.Clamp(fov, 10, 30);
                    zoomer.fieldOfView = fov;
                }
            }
		}

		// Opening the main screen while a cycle runs stops it. The previews already filled stay as
		// they are, and the guard is cleared so a new cycle can start.
		if (currentMutationCycle != null && mainLabUI.activeSelf)
		{
			StopCoroutine(currentMutationCycle);
			currentMutationCycle = null;
		}
	}

	IEnumerator Start()
	{
		// Progress and settings are saved before anything else in the lab changes.
		SaveManager.Instance.SaveGameProgress();
        SaveManager.Instance.SavePlayerSettings();
		SceneLoader.Instance?.ResetForLoad();
		MusicManager.Instance.NewMusicLayers(false);
        UpgradeManager.Instance.UpdateAllUpgradeButtons();

        // The upgrade, mission and tube steps below run after two end-of-frame waits.
        yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		UpgradeManager.Instance.ResetUnlockedMonsterUpgrades();
		MissionManager.Instance.CheckMissionRewards();
        MissionManager.playWithOriginalMissionType = false;
		int tubeUpgradeLevel = UpgradeManager.Instance.GetUpgradeLevel(UpgradeManager.UpgradeType.TestTube);
		// Activates the tube for the current TestTube upgrade level and carries any occupant into
		// it.
		UpgradeTube(tubeUpgradeLevel);
		
		// The three previews must exist before any cycle or the Update input loop touches
		// mutationPreviews.
		yield return StartCoroutine(SetupPreviews());

		// Stored creatures come from save data, so placing them waits for loading to finish.
		while (!SaveManager.Instance.loadComplete)
		{
			yield return null;
		}
		SaveManager.Instance.ResetDummyPreviewPositions();
		// Maps stand i to a save index. Normal mode uses i for the first 15 stands and i + 15
		// above that; creative mode adds another 15. For example, i = 3 gives 3 (normal) or 18
		// (creative), and i = 16 gives 31 or 46. PlaceDummy reverses this mapping.
		for (int i = 0; i < UpgradeManager.Instance.GetAvailableSaveSlots(); i++)
		{
			storageParent.GetChild(i).gameObject.SetActive(true);
			int saveIndex = i;
			if (SaveManager.creativeMode) saveIndex += 15;
			if (i > 14) saveIndex += 15;
			PlaceDummy(saveIndex);
		}
		// Re-applies the stored slider positions. Growth and elemental run after radiation, so
		// their sliders set the final growth and elemental values.
		AdjustRadiationLevel(radiationLevelNormalized);
		AdjustGrowthLevel(growthLevelNormalized);
		AdjustElementalLevel(elementalLevelNormalized);
		SetupUpgradeButtons();
		noTitanCover.SetActive(true);

		// A creature came back from a mission. With a save slot, creative and tutorial play go
		// straight to the lab and other play shows a debrief; either way the creature is then
		// written back to its slot. Without a slot, the save prompt opens.
		if (MonsterManager.Instance.activeMonster != null)
		{
            addCooldownOnSave = true;
            MonsterData synth = MonsterManager.Instance.activeMonster.GetComponent<MonsterData>();
            
            if (synth.currentSaveSlot > -1)
			{
                if (SaveManager.creativeMode || MissionManager.Instance.GetCurrentMission().missionType == Mission.MissionType.Tutorial)
                {
                    mainLabUI.GetComponent<UIControlHandler>().Enable();
                }
                else
                {
                    CreateDebrief();
                }
                if (MissionManager.Instance.GetCurrentMission().missionType == Mission.MissionType.Tutorial)
                {
                    // In the tutorial the returning creature is also loaded into the tube, since
                    // no debrief flow precedes it.
                    SpawnToTube(MonsterManager.Instance.activeMonster.GetComponent<MonsterData>().PackData());
                }
                SaveManager.Instance.SetPendingSave(synth.PackData());
                SaveManager.Instance.SavePendingData(synth.currentSaveSlot);
			}
			else
			{
				savePromptUI.GetComponent<UIControlHandler>().Enable();
            }
		}
		else
		{
			mainLabUI.GetComponent<UIControlHandler>().Enable();

			Debug.Log("No active monster found... load default monster now...");
		}
		SaveManager.Instance.HideDummies(false);

		// From here Update processes input and the radiation slider plays its select sound.
		initialized = true;
		SceneLoader.Instance?.Disable();
        // Matched by the removal in OnDisable.
        SaveManager.OnInventoryUpdate += OnInventoryUpdate;

        monsterUpgradeButtonTiers = new Transform[monsterUpgradeParent.childCount];
        for (int i=0;i<monsterUpgradeParent.childCount;i++)
        {
            monsterUpgradeButtonTiers[i] = monsterUpgradeParent.GetChild(i);
        }

        MissionManager.Instance.ResetBonusMission();

        // Gives the wave sliders fresh values for this lab visit.
        RandomizeWaves();
	}

    private void OnDisable()
    {
        // Stops fuel updates reaching this object and hides the stored creatures while the lab is
        // off.
        SaveManager.OnInventoryUpdate -= OnInventoryUpdate;
        SaveManager.Instance.HideDummies(true);
    }

    void OnInventoryUpdate(SmartText.ContextType cType)
    {
        // Only fuel changes redraw the fuel markers; every other context is ignored.
        switch (cType)
        {
            case SmartText.ContextType.FuelLevel:
                UpdateFuelBars();
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Makes one button per lab upgrade, in UpgradeManager's order. Setting the parent keeps the
    /// world placement, so local position and scale are reset afterwards. Each call adds a further
    /// set, so this runs once, from Start.
    /// </summary>
    void SetupUpgradeButtons()
	{
		Upgrade[] creationUpgrades = UpgradeManager.Instance.labUpgrades;
		for (int i = 0; i < creationUpgrades.Length; i++)
		{
            GameObject newButton = Instantiate(upgradeButtonPrefab);
            newButton.SetActive(true);
            newButton.transform.parent = upgradesParent;
            newButton.transform.localPosition = Vector3.zero;
            newButton.transform.localScale = Vector3.one;
            newButton.GetComponent<UpgradeButton>().SetUpgrade(creationUpgrades[i]);
        }
	}

	/// <summary>
	/// Builds three preview creatures, one per frame, with gravity off. The hips can only turn
	/// about Y and cannot move in Z. Preview i is placed 50 * i units along x from this object's
	/// position, so the previews sit 0, 50 and 100 units apart.
	/// </summary>
	IEnumerator SetupPreviews()
	{
		mutationPreviews = new MonsterData[3];
		for (int i = 0; i < mutationPreviews.Length; i++)
		{
			GameObject newPreview = Instantiate(MonsterManager.Instance.defaultMonster);
			mutationPreviews[i] = newPreview.GetComponent<MonsterData>();
			mutationPreviews[i].GetComponentInChildren<Mutator>().Configure();
			Rigidbody[] rigidbodies = newPreview.GetComponentsInChildren<Rigidbody>(true);
			for (int r = 0; r < rigidbodies.Length; r++)
			{
				rigidbodies[r].useGravity = false;
				if (rigidbodies[r].name == "Hips")
				{
					rigidbodies[r].constraints = RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
				}
			}
			newPreview.transform.parent = previewParent;
			newPreview.transform.localPosition = transform.position + Vector3.right * 50 * i;
			newPreview.name = "Preview" + i.ToString();
			yield return null;
		}
	}

	/// <summary>
	/// Repositions the occupant before packing so the backup holds its settled pose; with an empty
	/// tube the earlier backup is kept.
	/// </summary>
	public void CreateBackup()
	{
		MonsterData activeMonster = GetActiveMonster();
		if (activeMonster != null)
		{
			GetActiveTube().RepositionOccupant();
			monsterBackup = activeMonster.PackData();
		}
	}

	/// <summary>
	/// With a backup, the creature is reloaded from it. With a creature but no backup, the tube is
	/// flushed instead. With no creature, nothing happens.
	/// </summary>
	public void RestoreBackup()
	{
		MonsterData activeMonster = GetActiveMonster();
		if (activeMonster != null && monsterBackup != null)
		{
			activeMonster.LoadMonster(monsterBackup);
			GetActiveTube().RepositionOccupant();
		}
		else
		{
			if (activeMonster)
			{
				GetActiveTube().FlushOrganism();
			}
		}
	}

	/// <summary>
	/// Loads the mission creature's data into every active tube, creating a template occupant first
	/// where a tube is empty; MonsterManager.activeMonster must not be null.
	/// </summary>
	void LoadActiveMonster()
	{
		foreach (TestTube tube in testTubes)
		{
			if (tube.gameObject.activeSelf)
			{
				if (tube.currentOccupant == null)
				{
					tube.CreateTemplateOrganism();
				}
				MonsterData.SavedMonsterData data = MonsterManager.Instance.activeMonster.GetComponent<MonsterData>().PackData();
				SpawnToTube(data);
				tube.RepositionOccupant();
			}
		}
	}

	/// <summary>
	/// WaveManipulation below 0 means the upgrade is not owned, so waves are randomised; with it
	/// owned the custom wave panel is shown. These panel and wave changes happen even if a cycle is
	/// already running.
	/// </summary>
	public void CreateNewMonsters()
	{
        addCooldownOnSave = false;
        if (UpgradeManager.Instance.GetUpgradeLevel(UpgradeManager.UpgradeType.WaveManipulation) < 0)
        {
            RandomizeWaves();
        }
        else
        {
            standardResimulation.SetActive(false);
            customResimulation.SetActive(true);
        }
		if (currentMutationCycle == null)
		{
			previewContext = PreviewContext.Creation;
			currentMutationCycle = StartCoroutine(CreationCycle());
		}
	}

    public void RandomizeWaves()
    {
        for (int i=0;i<waveLevels.Length;i++)
        {
            // Also moves the matching slider so the UI shows the new value.
            waveLevels[i] = UnityEngine.Random.Range(-2f, 2f);
            if (i < waveSliders.Length)
            {
                waveSliders[i].GetComponent<Slider>().value = waveLevels[i];
            }
        }
    }

    /// <summary>
    /// The index must be 0 to 5, the length of waveLevels.
    /// </summary>
    public void AdjustWave(int index, float value)
    {
        waveLevels[index] = value;
    }

	public void MutateMonsters()
	{
        addCooldownOnSave = false;
        standardResimulation.SetActive(true);
        customResimulation.SetActive(false);
		if (currentMutationCycle == null)
		{
			previewContext = PreviewContext.Mutation;
			currentMutationCycle = StartCoroutine(MutationCycle());
		}
	}

	/// <summary>
	/// Makes three mutated copies of the tube creature. The cost is totalMass / 20 * 0.2, so a mass
	/// of 50 costs 0.5 fuel. The cost marker starts at the current fuel level and is at most 440 *
	/// fuel wide. At fuel 0.8 (x = -88), a 0.5 cost draws 220 units, and a 1.0 cost is cut to 352.
	/// </summary>
	IEnumerator MutationCycle()
	{
		MonsterData activeData = GetActiveMonster();
		propagationCost = activeData != null ? activeData.GetComponent<Mutator>().totalMass / 20 * 0.2f : 0f;
		fuelCostMarker.anchoredPosition = new Vector2(440 * (SaveManager.Instance.FuelLevel() - 1), 0);
		fuelCostMarker.sizeDelta = new Vector2(Mathf.Clamp(440 * propagationCost, 0, 440 + fuelCostMarker.anchoredPosition.x), 24);
		// Without a creature in the tube, nothing is generated and only the guard is cleared.
		if (activeData != null)
		{
			CreateBackup();
			PreviewStandby();
            int availablePreviews = 3;
			for (int i = 0; i < availablePreviews; i++)
			{
				revealIntervalTimer = 0;
				// Each preview starts from a fresh packed copy of the tube creature, so mutations
				// do not stack from one preview to the next.
				MonsterData.SavedMonsterData toClone = activeData.PackData();
				mutationPreviews[i].gameObject.SetActive(true);
				mutationPreviews[i].LoadMonster(toClone);
				yield return null;
				// MutatePart with index 10 also runs this cycle under the PartMutation context, so
				// in that case only the colours are mutated.
				if (previewContext == PreviewContext.Mutation)
				{
					yield return StartCoroutine(mutationPreviews[i].Mutate(radiationLevel));
				}
				else if (previewContext == PreviewContext.PartMutation)
				{
					Debug.Log("Mutating colours");
					yield return StartCoroutine(mutationPreviews[i].MutateColour(radiationLevel));
				}

				RecenterPreview(mutationPreviews[i]);

                Mutator mutator = mutationPreviews[i].GetComponent<Mutator>();
                mutator.ToggleEyes(true);
                Rigidbody[] rigidbodies = mutationPreviews[i].GetComponentsInChildren<Rigidbody>();

				// Every body is put to sleep and given the creature's material. All parts except
				// claws and horns become non-kinematic, and the hands get opposite sideways
				// impulses so the arms spread apart.
				for (int r = 0; r < rigidbodies.Length; r++)
				{
					rigidbodies[r].Sleep();
					rigidbodies[r].GetComponentInChildren<MeshRenderer>().sharedMaterial = mutator.GetMonsterMaterial();
					if (rigidbodies[r].name == "Torso")
					{
						ParticleSystem particles = rigidbodies[r].GetComponentInChildren<ParticleSystem>();
						particles.GetComponent<Renderer>().sharedMaterial = mutator.GetMonsterMaterial();
					}
					if (rigidbodies[r].name != "Claw" && rigidbodies[r].name != "Horn")
					{
						rigidbodies[r].isKinematic = false;
					}
					rigidbodies[r].useGravity = false;
					if (rigidbodies[r].name == "Hips")
					{
						rigidbodies[r].constraints = RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
					}
					else if (rigidbodies[r].name == "HandRight")
					{
						rigidbodies[r].AddForce(Vector3.left, ForceMode.Impulse);
					}
					else if (rigidbodies[r].name == "HandLeft")
					{
						rigidbodies[r].AddForce(Vector3.right, ForceMode.Impulse);
					}
				}
				Bounds b = mutationPreviews[i].GetComponent<Mutator>().UpdateBounds();
				Camera previewCam = previewCameras[i];
				// The preview camera sits in front of the bounds centre, pulled back along -Z by
				// five times the bounds height, and renders a single frame into the slot's
				// texture.
				previewCam.transform.position = b.center - Vector3.forward * b.size.y * 5;
				previewCam.targetTexture = previewRenders[i];
				previewCam.Render();
				while (revealIntervalTimer < 1)
				{
					yield return null;
				}
				// Passes the tube creature along with the preview so the button can compare them.
				previewButtons[i].NewPreview(mutationPreviews[i].GetComponent<MonsterData>(), activeData);
			}
		}
		currentMutationCycle = null;
	}

	/// <summary>
	/// Mutates one part group on each copy at half the full mutation cost (totalMass / 20 * 0.1).
	/// The whole body is ghosted and kinematic, and only the parts of the chosen group get the
	/// creature's material, so the change stands out.
	/// </summary>
	IEnumerator PartMutationCycle(int partIndex)
	{
		MonsterData activeData = GetActiveMonster();
        propagationCost = activeData != null ? activeData.GetComponent<Mutator>().totalMass / 20 * 0.1f : 0f;
        fuelCostMarker.anchoredPosition = new Vector2(440 * (SaveManager.Instance.FuelLevel() - 1), 0);
        fuelCostMarker.sizeDelta = new Vector2(Mathf.Clamp(440 * propagationCost, 0, 440 + fuelCostMarker.anchoredPosition.x), 24);
        if (activeData != null)
		{
			CreateBackup();
			PreviewStandby();
			int availablePreviews = 3;
			for (int i = 0; i < availablePreviews; i++)
			{
				revealIntervalTimer = 0;
                MonsterData.SavedMonsterData toClone = activeData.PackData();
				mutationPreviews[i].gameObject.SetActive(true);
				mutationPreviews[i].LoadMonster(toClone);
				yield return null;

				yield return StartCoroutine(mutationPreviews[i].MutatePartGroup(partIndex));
				yield return null;
                
                Mutator mutator = mutationPreviews[i].GetComponent<Mutator>();
                mutator.ResetToDefaultPose();
                // Eyes stay visible only when the head group is being mutated.
                mutator.ToggleEyes(partIndex == (int)Mutator.PartGroup.Head);
                RecenterPreview(mutationPreviews[i]);
				Rigidbody[] rigidbodies = mutationPreviews[i].GetComponentsInChildren<Rigidbody>();

                for (int r = 0; r < rigidbodies.Length; r++)
				{
					rigidbodies[r].Sleep();
                    rigidbodies[r].GetComponentInChildren<MeshRenderer>().sharedMaterial = ghostMat;
                    if (rigidbodies[r].name == "Torso")
                    {
                        ParticleSystemRenderer particles = rigidbodies[r].GetComponentInChildren<ParticleSystemRenderer>();
                        particles.sharedMaterial = ghostMat;
                    }
					rigidbodies[r].isKinematic = true;
                    rigidbodies[r].useGravity = false;
					if (rigidbodies[r].name == "Hips")
					{
						rigidbodies[r].constraints = RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
					}
					else if (rigidbodies[r].name == "HandRight")
					{
						rigidbodies[r].AddForce(Vector3.left, ForceMode.Impulse);
					}
					else if (rigidbodies[r].name == "HandLeft")
					{
						rigidbodies[r].AddForce(Vector3.right, ForceMode.Impulse);
					}
				}

				MutablePart[] parts = mutator.GetGroupParts((Mutator.PartGroup)partIndex);
				// Used only when the group has no parts, giving a zero-size box at the torso;
				// otherwise the box grows from the first part.
				Bounds b = new Bounds(mutator.torso.position, Vector3.zero);
				if (parts.Length > 0)
				{
					// Starting at a part rather than at the torso keeps the torso from stretching
					// the framing box.
					b = new Bounds(parts[0].transform.position, Vector3.zero);
				}
				foreach (MutablePart part in parts)
				{
					Renderer render = part.GetComponentInChildren<Renderer>();
					b.Encapsulate(render.bounds);
					render.sharedMaterial = mutator.GetMonsterMaterial();
					if (part.name == "Torso")
					{
						ParticleSystemRenderer particles = part.GetComponentInChildren<ParticleSystemRenderer>();
						particles.sharedMaterial = mutator.GetMonsterMaterial();
					}
				}
				Camera previewCam = previewCameras[i];
				// The camera distance uses the largest side of the box, so groups that are wide or
				// deep are framed as well as tall ones.
				float bSize = Mathf.Max(b.size.x, b.size.y);
				bSize = Mathf.Max(bSize, b.size.z);
				previewCam.transform.position = b.center - Vector3.forward * bSize * 5;
				previewCam.targetTexture = previewRenders[i];
				previewCam.Render();
				while (revealIntervalTimer < 1)
				{
					yield return null;
				}
				previewButtons[i].NewPreview(mutationPreviews[i].GetComponent<MonsterData>(), activeData);
			}
		}
		currentMutationCycle = null;
	}

    /// <summary>
    /// Births three new creatures at no fuel cost, so the cost marker has zero width. Claws and
    /// horns keep their existing material and kinematic state, since both are set only inside the
    /// branch that skips them.
    /// </summary>
    IEnumerator CreationCycle()
	{
        TestTube tube = GetActiveTube();
		PreviewStandby();
        int availablePreviews = 3;
        propagationCost = 0f;
        fuelCostMarker.anchoredPosition = new Vector2(440 * (SaveManager.Instance.FuelLevel() - 1), 0);
        fuelCostMarker.sizeDelta = new Vector2(Mathf.Clamp(440 * propagationCost, 0, 440 + fuelCostMarker.anchoredPosition.x), 24);
        for (int i = 0; i < availablePreviews; i++)
		{
			revealIntervalTimer = 0;
			mutationPreviews[i].gameObject.SetActive(true);
			yield return StartCoroutine(mutationPreviews[i].InitialiseBirth());

			RecenterPreview(mutationPreviews[i]);
            Mutator mutator = mutationPreviews[i].GetComponent<Mutator>();
            mutator.ToggleEyes(true);
            Rigidbody[] rigidbodies = mutationPreviews[i].GetComponentsInChildren<Rigidbody>();

			for (int r = 0; r < rigidbodies.Length; r++)
			{
				rigidbodies[r].Sleep();
				if (rigidbodies[r].name == "Torso")
				{
					ParticleSystem particles = rigidbodies[r].GetComponentInChildren<ParticleSystem>();
					particles.GetComponent<Renderer>().sharedMaterial = mutator.GetMonsterMaterial();
				}
				if (rigidbodies[r].name != "Claw" && rigidbodies[r].name != "Horn")
				{
					rigidbodies[r].isKinematic = false;
					rigidbodies[r].GetComponentInChildren<MeshRenderer>().sharedMaterial = mutator.GetMonsterMaterial();
				}
				rigidbodies[r].useGravity = false;
				if (rigidbodies[r].name == "Hips")
				{
					rigidbodies[r].constraints = RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
				}
				else if (rigidbodies[r].name == "HandRight")
				{
					rigidbodies[r].AddForce(Vector3.left, ForceMode.Impulse);
				}
				else if (rigidbodies[r].name == "HandLeft")
				{
					rigidbodies[r].AddForce(Vector3.right, ForceMode.Impulse);
				}
			}
			Bounds b = mutationPreviews[i].GetComponent<Mutator>().UpdateBounds();
			Camera previewCam = previewCameras[i];
			previewCam.transform.position = b.center - Vector3.forward * b.size.y * 5;
			previewCam.targetTexture = previewRenders[i];
			previewCam.Render();
			while (revealIntervalTimer < 1)
			{
				yield return null;
			}
			previewButtons[i].NewPreview(mutationPreviews[i].GetComponent<MonsterData>());
            // Without the WaveManipulation upgrade, the wave values are re-rolled after each
            // preview is shown.
            if (UpgradeManager.Instance.GetUpgradeLevel(UpgradeManager.UpgradeType.WaveManipulation) < 0)
            {
                RandomizeWaves();
            }
		}
		currentMutationCycle = null;
	}

	private void RecenterPreview(MonsterData monster)
	{
		// Needs a direct child named "Hips". The creature is moved to the hips' position and
		// rotation.
		Transform hips = monster.transform.Find("Hips");
		Utilities.MoveOrganismToPoint(monster.transform, hips.position, hips.rotation);
	}

	/// <summary>
	/// Takes the chosen preview into the tube and subtracts propagationCost from fuel; the amount
	/// is not checked against the fuel level here. Mutation and part-mutation rounds record
	/// radiation * 5, so radiation 0.4 logs 2. Creation logs one created titan, and cross-breeding
	/// records no stat.
	/// </summary>
	public void PropagateFromPreview(int previewIndex)
	{
		addCooldownOnSave = false;
		MonsterData.SavedMonsterData data = mutationPreviews[previewIndex].PackData();
		SaveManager.Instance.AdjustFuelLevel(-propagationCost);
		SpawnToTube(data);

		if (GetActiveMonster() != null)
		{
            if (previewContext == PreviewContext.Mutation || previewContext == PreviewContext.PartMutation)
            {
                StatsManager.Instance.UpdateStat(StatsManager.Stat.MutationRounds, 1);
                StatsManager.Instance.UpdateStat(StatsManager.Stat.RadiationUsed, radiationLevel * 5);
                GetActiveMonster().IncrementGameplayStat(MonsterData.GameplayStat.MutationRounds, 1);
                GetActiveMonster().IncrementGameplayStat(MonsterData.GameplayStat.TotalRadiationAbsorbed, radiationLevel * 5);
            }
		}
		if (previewContext == PreviewContext.Creation)
        {
           SaveManager.Instance.UpdateStat(StatsManager.Stat.TitansCreated, 1);
        }
        mainLabUI.GetComponent<UIControlHandler>().Enable();
	}

	public void ShowFuelConversion()
	{
		fuelConverter.SetActive(true);
	}

	public void SpawnToTube(MonsterData.SavedMonsterData data)
	{
		// Loading any data hides the no-titan cover and shows the data panel.
		noTitanCover.SetActive(false);
		TestTube tube = GetActiveTube();
		if (tube.currentOccupant == null)
		{
			tube.CreateTemplateOrganism();
		}
		tube.currentOccupant.GetComponent<MonsterData>().LoadMonster(data);
		tube.RepositionOccupant();
		monsterDataDisplay.SetActive(true);
		OnNewCreature?.Invoke();
		if (GetActiveMonster() != null)
		{
			GetActiveMonster().GetComponent<MonsterVoice>().PlayVocalization(MonsterVoice.VocalizationType.Idle, true);
		}
	}

	/// <summary>
	/// Repositions the source occupant, then replaces the occupant of every other tube with a fresh
	/// copy of it.
	/// </summary>
	public void CloneTank(int tankIndex)
	{
		GameObject clone = testTubes[tankIndex].currentOccupant;
		testTubes[tankIndex].RepositionOccupant();
		for (int i=0;i<testTubes.Length;i++)
		{
			if (tankIndex != i)
			{
				Destroy(testTubes[i].currentOccupant);
				testTubes[i].currentOccupant = Instantiate(clone);
				testTubes[i].RepositionOccupant();
			}
		}
	}

	/// <summary>
	/// Puts the first three preview buttons into the waiting state and takes any further buttons
	/// out of it.
	/// </summary>
	private void PreviewStandby()
	{
		int creationCount = 3;
		for (int i=0;i<previewButtons.Length;i++)
		{
			if (i < creationCount)
			{
				previewButtons[i].Standby(true);
			}
			else
			{
				previewButtons[i].Standby(false);
			}
		}
	}

	/// <summary>
	/// Packs both parents once from the stored creatures in crossParentSlots and crosses them three
	/// times at a fixed cost of 0.3. CreateCross runs without a yield, so each preview is posed
	/// straight away.
	/// </summary>
	IEnumerator CrossMutationCycle()
	{
		MonsterData.SavedMonsterData parentOne = SaveManager.Instance.dummyPreviews[crossParentSlots[0]].GetComponent<MonsterData>().PackData();
		MonsterData.SavedMonsterData parentTwo = SaveManager.Instance.dummyPreviews[crossParentSlots[1]].GetComponent<MonsterData>().PackData();
		int availablePreviews = 3;
		propagationCost = 0.3f;
        fuelCostMarker.anchoredPosition = new Vector2(440 * (SaveManager.Instance.FuelLevel() - 1), 0);
        fuelCostMarker.sizeDelta = new Vector2(Mathf.Clamp(440 * propagationCost, 0, 440 + fuelCostMarker.anchoredPosition.x), 24);
        PreviewStandby();
		for (int i = 0; i < availablePreviews; i++)
		{
			revealIntervalTimer = 0;
			mutationPreviews[i].gameObject.SetActive(true);
			mutationPreviews[i].CreateCross(parentOne, parentTwo);

			RecenterPreview(mutationPreviews[i]);
            Mutator mutator = mutationPreviews[i].GetComponent<Mutator>();
            mutator.ToggleEyes(true);
            Rigidbody[] rigidbodies = mutationPreviews[i].GetComponentsInChildren<Rigidbody>();

			for (int r = 0; r < rigidbodies.Length; r++)
			{
				rigidbodies[r].Sleep();
				if (rigidbodies[r].name == "Torso")
				{
					ParticleSystem particles = rigidbodies[r].GetComponentInChildren<ParticleSystem>();
					particles.GetComponent<Renderer>().sharedMaterial = mutator.GetMonsterMaterial();
				}
				if (rigidbodies[r].name != "Claw" && rigidbodies[r].name != "Horn")
				{
					rigidbodies[r].isKinematic = false;
					rigidbodies[r].GetComponentInChildren<MeshRenderer>().sharedMaterial = mutator.GetMonsterMaterial();
				}
				rigidbodies[r].useGravity = false;
				if (rigidbodies[r].name == "Hips")
				{
					rigidbodies[r].constraints = RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
				}
				else if (rigidbodies[r].name == "HandRight")
				{
					rigidbodies[r].AddForce(Vector3.left, ForceMode.Impulse);
				}
				else if (rigidbodies[r].name == "HandLeft")
				{
					rigidbodies[r].AddForce(Vector3.right, ForceMode.Impulse);
				}
			}
			Bounds b = mutationPreviews[i].GetComponent<Mutator>().UpdateBounds();
			Camera previewCam = previewCameras[i];
			previewCam.transform.position = b.center - Vector3.forward * b.size.y * 5;
			previewCam.targetTexture = previewRenders[i];
			previewCam.Render();
			while (revealIntervalTimer < 1)
			{
				yield return null;
			}
			previewButtons[i].NewPreview(mutationPreviews[i].GetComponent<MonsterData>());
		}
		currentMutationCycle = null;
	}

	public void BeginCrossBreed()
	{
        addCooldownOnSave = false;
        standardResimulation.SetActive(true);
        customResimulation.SetActive(false);
		if (currentMutationCycle == null)
		{
			// Both parents must be chosen; otherwise a warning is shown and no cycle starts.
			if (crossParentSlots[0] >= 0 && crossParentSlots[1] >= 0)
			{
				previewContext = PreviewContext.Cross;
				currentMutationCycle = StartCoroutine(CrossMutationCycle());
			}
			else
			{
				NotificationManager.Instance.NewBasicNotification("Please select parents", NotificationManager.NotificationType.Warning);
			}
		}
	}

	/// <summary>
	/// Stops the outer loop and any running round, ends that round's mutation on the creature and
	/// repositions it. Nothing happens if no auto run is active.
	/// </summary>
	public void StopAutoMutate()
	{
		if (autoMutation != null)
		{
			StopCoroutine(autoMutation);
			if (activeAuto != null)
			{
				StopCoroutine(activeAuto);
				GetActiveMonster().GetComponent<Mutator>().EndMutation();
			}
			activeAuto = null;
			autoMutation = null;
			GetActiveTube().RepositionOccupant();
		}
	}

	/// <summary>
	/// A second call while the loop runs stops it, so one button can toggle auto mutation.
	/// </summary>
	public void StartAutoMutate()
	{
		if (autoMutation == null)
		{
			autoMutation = StartCoroutine(AutoMutate());
		}
		else
		{
			StopAutoMutate();
		}
	}

	/// <summary>
	/// Mutates the tube creature again and again while fuel lasts and it still fits the tube. Each
	/// round costs a third of a full mutation cycle, so a mass of 60 costs 0.2 per round. A backup
	/// is taken only after a round that still fits, so the backup keeps the last shape that fitted.
	/// </summary>
	IEnumerator AutoMutate()
	{
		CreateBackup();
		MonsterData monster = GetActiveMonster();
		Camera highsCam = GetActiveTube().GetComponentInChildren<Camera>(true);
		// The tube's camera is made orthographic over half the tube height, so the full tube
		// height fits in view.
		highsCam.orthographicSize = GetActiveTube().tubeBounds.size.y / 2;
		ClearCamera(highsCam);
		bool stillFits = true;
		while (stillFits)
		{
			propagationCost = monster.GetComponent<Mutator>().totalMass / 20 * 0.2f / 3;
			if (SaveManager.Instance.FuelLevel() < propagationCost)
			{
				NotificationManager.Instance.NewBasicNotification("Insufficient fuel, it will recharge eventually", NotificationManager.NotificationType.Error);
				break;
			}
			SaveManager.Instance.AdjustFuelLevel(-propagationCost);
			activeAuto = StartCoroutine(monster.Mutate(radiationLevel));
			yield return activeAuto;
			activeAuto = null;
			// The bool from RepositionOccupant is read as whether the creature still fits, and it
			// ends the loop.
			stillFits = GetActiveTube().RepositionOccupant();
			if (stillFits)
			{
				CreateBackup();
				ClearCamera(highsCam);
			}
		}
		autoMutation = null;
		autoMutationScreen.GoBack();
	}

	/// <summary>
	/// One render clears the target to the background colour. Renders after it clear only depth, so
	/// they draw over what is already there until the next ClearCamera.
	/// </summary>
	private void ClearCamera(Camera c)
	{
		c.clearFlags = CameraClearFlags.Color;
		c.Render();
		c.clearFlags = CameraClearFlags.Depth;
		c.Render();
	}

	/// <summary>
	/// coop = true sets two-player mode. GetComponentInChildren skips inactive objects, so the
	/// active tube's occupant is taken. It is moved under MonsterManager and deactivated before the
	/// mission loads. With an empty tube, only the player mode changes.
	/// </summary>
	public void SelectAndGoToMission(bool coop = true)
	{
        if (coop)
        {
            singlePlayer = false;
        }
        else
        {
            singlePlayer = true;
        }
		MonsterManager.Instance.activeMonster = GetComponentInChildren<TestTube>().currentOccupant;
		if (MonsterManager.Instance.activeMonster != null)
		{
            MissionManager.Instance.ResetMissionStats();
            MonsterManager.Instance.activeMonster.transform.parent = MonsterManager.Instance.transform;
			MonsterManager.Instance.activeMonster.SetActive(false);

			MissionManager.Instance.GoToMission();
		}
	}

    public void SelectAndReplayOriginalMission()
    {
        MissionManager.playWithOriginalMissionType = true;
        SelectAndGoToMission(false);
    }

	public void SaveActiveOrganism()
	{
		if (MonsterManager.Instance.activeMonster != null)
		{
            MonsterManager.Instance.activeMonster.GetComponent<MonsterData>().SaveMonster();
		}
        SetSaveContext();
	}

	/// <summary>
	/// A slot of -1 means the creature has no slot yet, so the save slots screen opens in Save
	/// context for the player to pick one.
	/// </summary>
	public void SaveOrganism()
	{
        int slot = GetComponentInChildren<TestTube>().SaveOrganism();
        SetSaveContext();
        if (slot > -1) SaveManager.Instance.SavePendingData(slot);
        else
        {
            var ui = mainLabUI.GetComponent<UIControlHandler>();
            ui.nextScreen = slotsUI.GetComponent<UIControlHandler>();
            ui.GoForward();
        }
	}

	public void LoadOrganism()
	{
        SaveManager.Instance.SetPendingLoad(GetComponentInChildren<TestTube>());
        SetLoadContext();
	}

	/// <summary>
	/// The limit is the MutationLevel upgrade progress, but never below 0.1. Growth reaches
	/// growthMax at half radiation: level 0.25 gives 1 and anything from 0.5 up gives 2. Elemental
	/// goes from 1 to 2 across the whole range, so 0.3 gives 1.3. With a limit of 0.6 the cap is
	/// 375 * 0.4 = 150 wide; at 1 the cap is hidden.
	/// </summary>
	public void AdjustRadiationLevel(float level)
	{
		if (initialized)
			AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Select);
		float max = UpgradeManager.Instance.GetUpgradeProgress(UpgradeManager.UpgradeType.MutationLevel);
		max = Mathf.Max(max, 0.1f, max);
		level = Mathf.Clamp(level, 0, max);
		radiationSlider.normalizedValue = level;
		radiationLevelNormalized = level;
		radiationLevel = level;
		growthLevel = Mathf.Lerp(growthMin, growthMax, level / 0.5f);
		elementalLevel = Mathf.Lerp(elementalMin, elementalMax, level);
		radiationLimitCap.sizeDelta = new Vector2(375 - ((max) * 375) , 20);
        if (max == 1f)
        {
            radiationLimitCap.gameObject.SetActive(false);
        }
	}

	public void AdjustGrowthLevel(float level)
	{
		// Growth can be set only up to the GrowthLevel upgrade progress; it maps straight from
		// growthMin to growthMax.
		level = Mathf.Clamp(level, 0, UpgradeManager.Instance.GetUpgradeProgress(UpgradeManager.UpgradeType.GrowthLevel));
		growthSlider.normalizedValue = level;
		growthLevelNormalized = level;
		growthLevel = Mathf.Lerp(growthMin, growthMax, level);
	}

	public void AdjustElementalLevel(float level)
	{
		// Clamped to the ElementalLevel upgrade progress and mapped from 0 to 0.004, a different
		// scale from the one the radiation slider uses.
		level = Mathf.Clamp(level, 0, UpgradeManager.Instance.GetUpgradeProgress(UpgradeManager.UpgradeType.ElementalLevel));
		elementalSlider.normalizedValue = level;
		elementalLevelNormalized = level;
		elementalLevel = Mathf.Lerp(0, 0.004f, level);
	}

	public float GetRadiationLevel()
	{
		return radiationLevel;
	}

	public float GetGrowthLevel()
	{
		return growthLevel;
	}

	public float GetElementalLevel()
	{
		return elementalLevel;
	}

	/// <summary>
	/// Returns the first active tube, or null if none is active.
	/// </summary>
	public TestTube GetActiveTube()
	{
		for (int i = 0; i < testTubes.Length; i++)
		{
			if (testTubes[i].gameObject.activeSelf)
			{
				return testTubes[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Only active tubes count, so a creature in an inactive tube is never returned.
	/// </summary>
	public MonsterData GetActiveMonster()
	{
		for (int i = 0; i < testTubes.Length; i++)
		{
			if (testTubes[i].gameObject.activeSelf && testTubes[i].currentOccupant != null)
			{
				return testTubes[i].currentOccupant.GetComponent<MonsterData>();
			}
		}
		return null;
	}

	/// <summary>
	/// Keeps the current occupant across the change and gives it to the tube at the new level. A
	/// level outside the array turns every tube off.
	/// </summary>
	public void UpgradeTube(int newLevel)
	{
		var occupant = GetActiveTube().currentOccupant;
		for (int i = 0; i < testTubes.Length; i++)
		{
			if (i == newLevel)
			{
				testTubes[i].gameObject.SetActive(true);
				testTubes[i].currentOccupant = occupant;
				testTubes[i].RepositionOccupant();
			}
			else
			{
				testTubes[i].gameObject.SetActive(false);
			}
		}
		LabCamera.Instance.UpdateView();
	}

	/// <summary>
	/// Repeats the last cycle type. Part mutation reuses the stored part index; each starter still
	/// checks the running-cycle guard.
	/// </summary>
	public void ResimulateMutations()
	{
		if (previewContext == PreviewContext.Mutation)
		{
			MutateMonsters();
		}
		else if (previewContext == PreviewContext.Cross)
		{
			BeginCrossBreed();
		}
		else if (previewContext == PreviewContext.Creation)
		{
			CreateNewMonsters();
		}
		else if (previewContext == PreviewContext.PartMutation)
		{
			MutatePart(currentPartIndex);
		}
	}

	public void SetSaveContext()
	{
		slotSelectionContext = SaveSlotButton.SlotSelectionContext.Save;
	}

	public void SetLoadContext()
	{
		slotSelectionContext = SaveSlotButton.SlotSelectionContext.Load;
	}

	/// <summary>
	/// Finds up to two filled slots among the first 15 of the current mode (0 to 14, or 15 to 29 in
	/// creative) and fills only parent entries still at -1. If a single slot is found, both parents
	/// use it. If none is found, the parents are left unchanged.
	/// </summary>
	public void SetParentContext()
	{
		slotSelectionContext = SaveSlotButton.SlotSelectionContext.Parent;

		//find first 2 parent candidates first
		int[] readySlots = new int[2]{-1,-1};
		int count = 0;
		for (int i = 0; i < 15; i++)
		{
			int saveIndex = i;
			if (SaveManager.creativeMode) saveIndex += 15;
			if (SaveManager.Instance.dummyPreviews[saveIndex] != null)
			{
				readySlots[count] = saveIndex;
				count++;
			}
			if (count == 2) break;
		}

		if (readySlots[1] == -1)
		{
			readySlots[1] = readySlots[0];
		}

		if (crossParentSlots[0] == -1 && readySlots[0] > -1)
		{
			Debug.Log("setting default parent from storage");
			parentSlotContext = 0;
			SetParentSlot(readySlots[0], SaveManager.Instance.snapshots[readySlots[0]]);
		}
		if (crossParentSlots[1] == -1 && readySlots[1] > -1)
		{
			parentSlotContext = 1;
			SetParentSlot(readySlots[1], SaveManager.Instance.snapshots[readySlots[1]]);
		}
	}

	public void SetParentSlotContext(int slot)
	{
		parentSlotContext = slot;
	}

	/// <summary>
	/// The texture is shown in the preview frame of the same parent entry.
	/// </summary>
	public void SetParentSlot(int slot, Texture preview)
	{
		crossParentSlots[parentSlotContext] = slot;
		parentPreviews[parentSlotContext].texture = preview;
	}

	public void UpdateUpgradeButtons()
	{
		UpgradeButton[] buttons = upgradesParent.GetComponentsInChildren<UpgradeButton>();
		for (int i=0;i<buttons.Length;i++)
		{
			buttons[i].UpdateStatus();
		}
	}

	/// <summary>
	/// A tier opens when the creature's level is above its index and the research level is at least
	/// its index. At level 2 with research 0, tier 0 opens and tiers 1 onward are locked. An
	/// unlocked tier marks all three of its buttons unlocked before assigning their upgrades. Each
	/// tier needs three buttons, and there must be at least as many tiers as the creature has
	/// upgrade groups.
	/// </summary>
	public void UpdateMonsterUpgradeButtons()
    {
        int researchLevel = UpgradeManager.Instance.GetUpgradeLevel(UpgradeManager.UpgradeType.ResearchLevel);
        for (int i=0;i < monsterUpgradeCovers.childCount;i++)
        {
            if (i <= researchLevel)
            {
                monsterUpgradeCovers.GetChild(i).gameObject.SetActive(false);
            }
            else
            {
                monsterUpgradeCovers.GetChild(i).gameObject.SetActive(true);
            }
        }
        for (int b=0;b< monsterUpgradeButtonTiers.Length;b++)
        {
            var buttons = monsterUpgradeButtonTiers[b].GetComponentsInChildren<MonsterUpgradeButton>();
            for (int s=0;s<buttons.Length;s++)
            {
                buttons[s].ResetButton();
            }
        }
        var creature = GetActiveMonster();
        if (creature != null)
        {
            for (int i=0;i<monsterUpgradeCoversLevel.childCount;i++)
            {
                if (i+1 <= creature.currentLevel)
                {
                    monsterUpgradeCoversLevel.GetChild(i).gameObject.SetActive(false);
                }
                else
                {
                    monsterUpgradeCoversLevel.GetChild(i).gameObject.SetActive(true);
                }
            }
            MonsterUpgrade.MonsterUpgradeGroup[] upgrades = creature.availableUpgrades;
            for (int i = 0; i < upgrades.Length; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (creature.currentLevel > i && i <= researchLevel)
                    {
                        if (creature.upgradeStatuses[i] == (int)MonsterUpgradeButton.UpgradeStatus.Unlocked)
                        {
                            monsterUpgradeButtonTiers[i].GetChild(j).GetComponent<MonsterUpgradeButton>().SetAsUnlocked();
                        }
                        monsterUpgradeButtonTiers[i].GetChild(j).GetComponent<MonsterUpgradeButton>().AssignUpgradeToButton(upgrades[i].upgrades[j]);
                    }
                    else
                    {
                        monsterUpgradeButtonTiers[i].GetChild(j).GetComponent<MonsterUpgradeButton>().LockButton();
                    }
                }
            }
        }
    }

	/// <summary>
	/// Only refreshes button states and needs a creature in the tube; a creature that has a save
	/// slot is queued for saving.
	/// </summary>
	public void SoftUpdateMonsterUpgradeButtons()
    {
        for (int b = 0; b < monsterUpgradeButtonTiers.Length; b++)
        {
            var buttons = monsterUpgradeButtonTiers[b].GetComponentsInChildren<MonsterUpgradeButton>();
            for (int s = 0; s < buttons.Length; s++)
            {
                buttons[s].UpdateStatus();
            }
        }
		
		if (GetActiveMonster().currentSaveSlot > -1)
		{
			flaggedForPostUpgradeSave = true;
		}
    }

	public void QuitGame()
	{
        SaveManager.Instance.SaveGameProgress();
        SaveManager.Instance.SavePlayerSettings();
        SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.TitleScreen);
	}

	public void ChangeMonsterName(string newName)
	{
		GetActiveMonster().monsterName = newName;
	}

	public float GetPropagationCost()
	{
		return propagationCost;
	}

	/// <summary>
	/// Rarity 0, 1 and 2 refuel 0.2, 0.45 and 1; any other value refuels 0, which hides the marker.
	/// The width is limited to the empty part of the bar, read from the cost marker's position. At
	/// fuel 0.8 the cost marker sits at -88, so a gain of 1 draws only 88 units.
	/// </summary>
	public void UpdateFuelGainDisplay(int rarity)
	{
		refuelAmount = 0;
		switch (rarity)
		{
			case 0:
				refuelAmount = 0.2f;
				break;
			case 1:
				refuelAmount = 0.45f;
				break;
			case 2:
				refuelAmount = 1f;
				break;
			default:
				break;
		}
		fuelGainMarker.anchoredPosition = new Vector2(440 * (SaveManager.Instance.FuelLevel() - 1), 0);
		fuelGainMarker.sizeDelta = new Vector2(Mathf.Clamp(440 * refuelAmount, 0, -fuelCostMarker.anchoredPosition.x), 24);
	}

    /// <summary>
    /// Redraws both markers from the current fuel, keeping the last cost and refuel amounts.
    /// </summary>
    void UpdateFuelBars()
    {
        fuelCostMarker.anchoredPosition = new Vector2(440 * (SaveManager.Instance.FuelLevel() - 1), 0);
        fuelCostMarker.sizeDelta = new Vector2(Mathf.Clamp(440 * propagationCost, 0, 440 + fuelCostMarker.anchoredPosition.x), 24);
        fuelGainMarker.anchoredPosition = new Vector2(440 * (SaveManager.Instance.FuelLevel() - 1), 0);
        fuelGainMarker.sizeDelta = new Vector2(Mathf.Clamp(440 * refuelAmount, 0, -fuelCostMarker.anchoredPosition.x), 24);
    }

    public void ConvertToFuel(int rarity)
	{
		bool converted = SaveManager.Instance.ConvertToFuel(rarity);
		// The converter closes only if SaveManager reports the conversion succeeded.
		if (converted) fuelConverter.GetComponent<UIControlHandler>().GoBack();
	}

	/// <summary>
	/// Indices below 10 mutate one part group. Index 10 runs the full mutation cycle, which
	/// recolours only under the PartMutation context. Higher indices start nothing, but they still
	/// set the context and part index.
	/// </summary>
	public void MutatePart(int partIndex)
	{
        standardResimulation.SetActive(true);
        customResimulation.SetActive(false);
        if (currentMutationCycle == null)
		{
            currentPartIndex = partIndex;
            previewContext = PreviewContext.PartMutation;
            if (partIndex < 10)
            {
                currentMutationCycle = StartCoroutine(PartMutationCycle(partIndex));
            }
            else if (partIndex == 10)
            {
                currentMutationCycle = StartCoroutine(MutationCycle());
            }
		}
	}

    public void UpgradePerk(MonsterData.RankPerk perk)
    {
        if (GetActiveMonster() != null)
        {
            // The perk is a direct index into the creature's assignment counts. All bonus displays
            // in the scene and the tube's stats are then refreshed.
            GetActiveMonster().rankPerkAssignments[(int)perk]++;
            RankPerkBonusDisplay[] displays = FindObjectsOfType<RankPerkBonusDisplay>();
            for (int i=0;i<displays.Length;i++)
            {
                displays[i].UpdateDisplay();
            }
            GetActiveTube().UpdateStats();

			if (GetActiveMonster().currentSaveSlot > -1)
			{
				flaggedForPostUpgradeSave = true;
			}
        }
    }

	public void ViewTitan()
	{
		LabCamera.Instance.SetLabVisibility(false);
	}

	public void ResetView()
	{
		LabCamera.Instance.SetLabVisibility(true);
	}

	public void EditMonsterName(bool editing)
	{
		editingName = editing;
	}

	public void AttemptBypassLevel()
	{
		MissionManager.Instance.AttemptBypassMission();
	}

	public void CheckForUpdatedMenus()
	{
		bool labUpgradeAvailable = false;
		for (int i=0;i<UpgradeManager.Instance.labUpgrades.Length;i++)
		{
			int level = UpgradeManager.Instance.GetUpgradeLevel(UpgradeManager.Instance.labUpgrades[i].upgradeType);
			// An upgrade counts when it has a next tier whose token cost is strictly below the
			// token total; equal tokens do not count. If that tier names a prerequisite mission,
			// the mission must be completed.
			if (level + 1 < UpgradeManager.Instance.labUpgrades[i].upgradeTiers.Length && UpgradeManager.Instance.labUpgrades[i].upgradeTiers[level + 1].tokenCost < SaveManager.Instance.TotalLabTokens())
            {
				if (UpgradeManager.Instance.labUpgrades[i].upgradeTiers[level + 1].prereqMission != null)
				{
					bool prereqMetExtra = SaveManager.Instance.IsMissionCompleted(UpgradeManager.Instance.labUpgrades[i].upgradeTiers[level + 1].prereqMission.missionID);
					if (prereqMetExtra)
					{
						labUpgradeAvailable = true;
						break;
					}
				}
				else
				{
					labUpgradeAvailable = true;
					break;
				}
            }
		}
		if (labUpgradeAvailable)
		{
			labUpgradesText.text = "LAB UPGRADES <size=75%><color=#BB3910FF>AVAILABLE";
		}
		else
		{
			labUpgradesText.text = "LAB UPGRADES";
		}

		bool monsterUpgradeAvailable = false;
		MonsterData creature = GetActiveMonster();
		if (creature != null)
		{
			// Tiers 0 to 4 are checked. A tier counts if research reaches it, the creature's level
			// is above its index, it is still Locked, and any of its three upgrades is affordable.
			// The break leaves only the inner loop, but the flag stays set.
			for (int i=0;i<5;i++)
			{
				if (UpgradeManager.Instance.GetUpgradeLevel(UpgradeManager.UpgradeType.ResearchLevel) >= i)
				{
					if (creature.currentLevel >= i + 1 && creature.upgradeStatuses[i] == (int)MonsterUpgradeButton.UpgradeStatus.Locked)
					{
						for (int j = 0; j < 3; j++)
						{
							if (SaveManager.Instance.HasMutableMaterials(creature.availableUpgrades[i].upgrades[j].cost))
							{
								monsterUpgradeAvailable = true;
								break;
							}
						}
					}
				}
			}
			if (monsterUpgradeAvailable)
			{
				titanUpgradesText.text = "TITAN UPGRADES <size=75%><color=#BB3910FF>AVAILABLE";
			}
			else
			{
				titanUpgradesText.text = "TITAN UPGRADES";
			}

			if (creature.GetAvailableRankPerks() > 0)
            {
				perksText.text = "RANK PERKS <size=75%><color=#BB3910FF>AVAILABLE";
            }
			else
            {
				perksText.text = "RANK PERKS";
            }
		}
		else
		{
			titanUpgradesText.text = "TITAN UPGRADES";
			perksText.text = "RANK PERKS";
		}

		bool milestoneAvailable = false;
		for (int i=0;i<StatsManager.Instance.milestones.Length;i++)
		{
			int tier = SaveManager.Instance.GetMilestoneTier(StatsManager.Instance.milestones[i].stat);
			float amount = SaveManager.Instance.GetStat(StatsManager.Instance.milestones[i].stat);
			// A milestone counts while a tier remains and the stat is strictly above that tier's
			// target.
			if (tier < StatsManager.Instance.milestones[i].tiers.Length && amount > StatsManager.Instance.milestones[i].tiers[tier].target)
			{
				milestoneAvailable = true;
				break;
			}
		}
		
		if (milestoneAvailable)
		{
			milestonesText.text = "MILESTONES <size=75%><color=#BB3910FF>AVAILABLE";
		}
		else
		{
			milestonesText.text = "MILESTONES";
		}
	}

	public void CheckForPostUpgradeSave()
	{
		if (flaggedForPostUpgradeSave)
		{
			// The flag is cleared first, so a save that opens the slot screen is not repeated on
			// the next check.
			flaggedForPostUpgradeSave = false;
			SaveOrganism();
			SaveManager.Instance.SaveGameProgress();
		}
	}

	public void ClearActiveFieldMonster()
	{
		if (MonsterManager.Instance.activeMonster != null)
		{
			Destroy(MonsterManager.Instance.activeMonster);
			MonsterManager.Instance.activeMonster = null;
		}
	}

	/// <summary>
	/// Turns a save index back into a stand index, the reverse of Start's mapping. Creative mode
	/// subtracts 15, and anything still above 29 loses another 15: creative slot 46 gives 31 and
	/// then 16. The creature is placed a quarter unit above the stand, turned 180 degrees about Y
	/// from the stand's rotation. An empty slot is left alone.
	/// </summary>
	public void PlaceDummy(int slot)
	{
		int standIndex = slot;
		if (SaveManager.creativeMode) standIndex -= 15;
		if (standIndex > 29) standIndex -= 15;
		Transform stand = storageParent.GetChild(standIndex).GetChild(0);
		GameObject preview = SaveManager.Instance.dummyPreviews[slot];
		if (preview != null)
		{
			Utilities.MoveOrganismToPoint(preview.transform, stand.position + Vector3.up / 4, stand.parent.rotation * Quaternion.Euler(0, 180, 0));
		}
	}

	public void UpdateStorageTanks()
	{
		// Only turns stands on; stands beyond the slot count are not turned off here.
		for (int i=0;i<UpgradeManager.Instance.GetAvailableSaveSlots();i++)
		{
			storageParent.GetChild(i).gameObject.SetActive(true);
		}
	}

	public void SetTitanSize(int size)
	{
		titanSize = size;
	}

	public int GetTitanSize()
	{
		return titanSize;
	}

	/// <summary>
	/// Compares the returning creature with the copy stored in its save slot. Gains appear only
	/// when positive: archived level 3 and current level 5 give "LEVELS GAINED: 2". The downtime
	/// line covers counts above 1, exactly 1 and 0; a negative count adds no line.
	/// </summary>
	void CreateDebrief()
	{
		debriefWindow.Enable();
		MonsterData activeCreature = MonsterManager.Instance.activeMonster.GetComponent<MonsterData>();
		MonsterData archivedCreature = SaveManager.Instance.GetSlotData(activeCreature.currentSaveSlot);
        debriefPortrait.texture = SaveManager.Instance.snapshots[activeCreature.currentSaveSlot];
		int levelDif = activeCreature.currentLevel - archivedCreature.currentLevel;
        int rankDif = activeCreature.GetCurrentRank() - archivedCreature.GetCurrentRank();
		int borrowedLength = UpgradeManager.Instance.GetSlotDowntime();
		string monsterMoneyEarned = "$" + MissionManager.Instance.fundingEarnedThisMission.ToString("N0");
        string missionTime = Utilities.GetTimeFromFloat(MissionManager.Instance.timeSpentThisMission);
        string levelBonusText = string.Empty;
		if (levelDif > 0)
		{
			levelBonusText = "\n- LEVELS GAINED: " + levelDif.ToString();
		}
        string rankBonusText = string.Empty;
        if (rankDif > 0)
        {
            rankBonusText = "\n- RANKS GAINED: " + rankDif.ToString();
        }
		string borrowedLengthText = string.Empty;
		if (borrowedLength > 1)
		{
			borrowedLengthText = activeCreature.monsterName + " WILL BE READY TO USE AGAIN IN " + borrowedLength.ToString() + " MISSIONS.";
		}
		else if (borrowedLength == 1)
		{
			borrowedLengthText = activeCreature.monsterName + " WILL BE READY TO USE AGAIN IN 1 MISSION.";
		}
		else if (borrowedLength == 0)
		{
			borrowedLengthText = activeCreature.monsterName + " IS ALL READY TO USE AGAIN.";
		}
		string additionalInfo = string.Empty;
		// The upgrades note appears only when levels were gained and the research level is below
		// the creature's new level.
		if (levelDif > 0 && UpgradeManager.Instance.GetUpgradeLevel(UpgradeManager.UpgradeType.ResearchLevel) < activeCreature.currentLevel)
		{
			additionalInfo += "\n\n" + activeCreature.monsterName + " HAS NEW UPGRADES AVAILABLE.";
		}
        debriefText.text = activeCreature.monsterName + " PROGRESS REPORT:\n" + levelBonusText + rankBonusText + "\n- TIME IN THE FIELD: " + missionTime + additionalInfo + "\n\n" + borrowedLengthText;
	}
}
