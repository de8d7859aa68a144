/*
 * Keeps one monster's heritable look and its progress in one Unity component: skin, eyes, digits,
 * bits, mesh offsets and colours for each body part, hazard resistances, base stats, upgrades, XP
 * and gameplay tallies. Birth and the mutation rounds run as coroutines that hand the geometry
 * work to the sibling Mutator. PackData flattens the live state into a serializable
 * SavedMonsterData and stores it in `data`, which SaveMonster queues with SaveManager. LoadMonster
 * reverses this: it reads the saved body parts back in the order PackData wrote them, then
 * rebuilds the mesh and the voice. CreateCross blends two saved parents into a new snapshot and
 * loads it. The stat, resistance and rank getters combine base values with unlocked upgrades and
 * assigned rank perks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Linq;

public class MonsterData : MonoBehaviour {
	/// <summary>
	/// PackData writes these into a 5 by 3 grid, and LoadMonster rebuilds exactly five groups of
	/// three, so the array must fit that shape.
	/// </summary>
	public MonsterUpgrade.MonsterUpgradeGroup[] availableUpgrades;
	/// <summary>
	/// GetStat, GetResistance and the Has* queries read this list. UnlockNewUpgrade adds only types
	/// that are not already present.
	/// </summary>
	public List<MonsterUpgrade.UpgradeType> unlockedUpgrades = new List<MonsterUpgrade.UpgradeType>();
	/// <summary>
	/// Indexed by HazardType. At birth each entry is a product of a value in [-1,1] and a value in
	/// [0,0.5], so it lands in [-0.5,0.5] and clusters near zero.
	/// </summary>
	public float[] hazardResistances;
	/// <summary>
	/// Indexed by StatType. Birth sets every entry to 1, and GetStat treats it as a factor on that
	/// stat's flat bonus.
	/// </summary>
	public float[] stats;
	public int skinTextureIndex;
	public float skinTextureScale;
	public Vector3[] eyePositions = new Vector3[0];
	public float eyeScale;
	/// <summary>
	/// Two entries each. PackData and CreateCross address indices 0 and 1 directly.
	/// </summary>
	public float[] irisScale = new float[2];
	public float[] pupilScale = new float[2];
	/// <summary>
	/// PackData writes into the six-slot SavedMonsterData.eyeColour, so this array must not hold
	/// more than six colours when it is packed.
	/// </summary>
	public Color[] eyeColour = new Color[6];
	public Color skinColour;
	public Color secondarySkinColour;
	public float irisRadius;
	public float pupilRadius;
	public float irisEdgeWidth;
	public int eyelidIndex;
	public int digitConfig;
	public int digitSegments;
	public int toeConfig;
	public Vector3 digitScale = new Vector3(1f, 1f, 1f);
	public string monsterName;
	public int experiencePoints;
	/// <summary>
	/// Fractional accumulator behind experiencePoints. AddExperiencePoints truncates it, so 2.7 XP
	/// shows as 2 while the 0.7 carries over to the next call.
	/// </summary>
	float softExperiencePoints;
	public int currentLevel;
	/// <summary>
	/// Set to -1 at birth and returned unchanged by SaveMonster. The value travels through the save
	/// data.
	/// </summary>
	public int currentSaveSlot = -1;
	/// <summary>
	/// Indexed by GameplayStat and parallel to gameplayStatThresholds. GetCurrentRank turns each
	/// entry into rank points.
	/// </summary>
	public float[] monsterGameplayStats;
	/// <summary>
	/// Number of rank points spent on each RankPerk. GetAvailableRankPerks subtracts their sum from
	/// the current rank.
	/// </summary>
	public int[] rankPerkAssignments;
	/// <summary>
	/// Indexed by the researchLevel that UnlockNewUpgrade receives, so valid levels are 0 to 4.
	/// </summary>
	public int[] upgradeStatuses = new int[5] {
		0, 0, 0, 0, 0
	};
	public List<int> mutationSeeds = new List<int>();
	public int bitsIndex;
	/// <summary>
	/// CreateCross always makes this even and sizes bitsVertexIndices to half of it, one vertex
	/// index per pair.
	/// </summary>
	public int bitsCount;
	public Vector3 bitsSize;
	public int[] bitsVertexIndices;
	public enum GameplayStat {
		TotalCashEarned, TotalMissionsPlayed, MutationRounds, Generation, HumansSquished, VehiclesDestroyed, GameplayTime, DistanceTravelled, HelicoptersDestroyed, TreesSplintered, BuildingsDestabilized, TotalRadiationAbsorbed, HostilesStomped, EnemyVehiclesDestroyed, HumansEaten
	}
	/// <summary>
	/// One threshold per GameplayStat, with all 15 in enum order. Each full multiple of a threshold
	/// earns one rank point, capped at perkCap: 45000 cash earned gives (int)(45000/20000) = 2.
	/// </summary>
	public static float[] gameplayStatThresholds = new float[] { 20000, 5, 5, 2, 15, 15, 300, 1000, 3, 15, 20, 10, 10, 15, 3 };
	/// <summary>
	/// One multiplier per RankPerk, in enum order. GetStat adds MaxEnergy perk points without
	/// multiplying them, which matches the 1 in the first slot. The others turn each point into a
	/// 1% or 0.5% bonus.
	/// </summary>
	public static float[] perkMultipliers = new float[] { 1f, 0.01f, 0.01f, 0.005f, 0.005f, 0.005f, 0.005f };
	/// <summary>
	/// Largest number of rank points that any single gameplay stat can contribute.
	/// </summary>
	public static int perkCap = 5;
	public enum RankPerk {
		StatMaxEnergyBonus, StatStaminaRechargeBonus, StatStaminaCooldownBonus, HazardElectricityBonus, HazardExplosionBonus, HazardPiercingBonus, HazardWaterBonus
	}
	//SAVE/LOAD DATA
	[System.Serializable]
	public class SavedMonsterData {
		public float[] hazardResistances;
		public float[] stats;
		public SavedColour skinColour;
		public SavedColour secondarySkinColour;
		public float eyeScale;
		public float irisRadius;
		public float pupilRadius;
		public float irisEdgeWidth;
		public int eyelidIndex;
		/// <summary>
		/// Flat list in body-part enum order, then in GetBodyParts order within each part.
		/// LoadMonster walks it with a single running index, so the order is part of the format.
		/// </summary>
		public List<MutablePart.PartData> parts = new List<MutablePart.PartData>();
		/// <summary>
		/// One entry for each Mutator.BodyPart value, indexed by that enum.
		/// </summary>
		public SavedMeshData[] meshDatas;
		public int skinTextureIndex;
		public float skinTextureScale;
		public int experiencePoints;
		public int currentLevel;
		/// <summary>
		/// Indexed [group, slot], and each cell holds an UpgradeType cast to int. Cells that were
		/// never written stay 0 and load back as enum value 0.
		/// </summary>
		public int[,] availableUpgrades;
		public int[] unlockedUpgrades;
		public int digitConfig;
		public int digitSegments;
		public int toeConfig;
		public string monsterName;
		public SavedVocalization[] vocalizations;
		/// <summary>
		/// Three indices into AudioManager.Instance.monsterSounds, one for each vocalization.
		/// </summary>
		public int[] vocalizationSourceIndexes;
		public int bitsIndex;
		public int bitsCount;
		public SavedVector3 bitsSize;
		public int[] bitsVertexIndices;
		public int[] upgradeStatuses = new int[5] {
		0, 0, 0, 0, 0
	};
		public int currentSaveSlot = -1;
		public float[] monsterGameplayStats;
		public int[] rankPerkAssignments;
		public SavedVector3 digitScale = new SavedVector3(1f, 1f, 1f);
		public SavedVector3[] eyePositions = new SavedVector3[0];
		public float[] irisScale = new float[2];
		public float[] pupilScale = new float[2];
		public SavedColour[] eyeColour = new SavedColour[6];
	}
	[System.Serializable]
	public class SavedMeshData {
		public float[] vertexOffsets;
		public float[] vertexOffsetsCollider;
		public SavedColour[] vertexColours;
		public float[] colliderG;
		public float[] colliderA;
	}
	[System.Serializable]
	public class SavedVocalization {
		public SavedAnimationCurve[] ampEnvelopes;
		public SavedAnimationCurve[] pitchEnvelopes;
		public float[] scrubPosition;
		public float[] rate;
		public float[] grainSize;
		public float[] driftRange;
		public float duration;
	}
	[System.Serializable]
	public class SavedAnimationCurve {
		public SavedAnimationKeyframe[] keys;
	}
	[System.Serializable]
	public class SavedAnimationKeyframe {
		public float time;
		public float value;
		/// <summary>
		/// Passes time and value through Utilities.Round with precision 2, the same argument
		/// SavedColour uses. SavedVector3 passes 3.
		/// </summary>
		public SavedAnimationKeyframe(float newTime, float newValue) {
			time = Utilities.Round(newTime, 2);
			value = Utilities.Round(newValue, 2);
		}
	}
	[System.Serializable]
	public class SavedColour {
		public float r;
		public float g;
		public float b;
		public float a;
		/// <summary>
		/// Alpha defaults to 1. Skin and eye colours are saved with three arguments and so always
		/// store a = 1, while vertex colours pass their alpha explicitly.
		/// </summary>
		public SavedColour(float red, float green, float blue, float alpha = 1f) {
			r = Utilities.Round(red, 2);
			g = Utilities.Round(green, 2);
			b = Utilities.Round(blue, 2);
			a = Utilities.Round(alpha, 2);
		}
	}

	[System.Serializable]
	public class SavedVector3 {
		public float x;
		public float y;
		public float z;

		public SavedVector3(float nX, float nY, float nZ) {
			x = Utilities.Round(nX, 3);
			y = Utilities.Round(nY, 3);
			z = Utilities.Round(nZ, 3);
		}
	}
	/// <summary>
	/// The most recent packed or loaded snapshot. It is also the only place the vocalization data
	/// lives: PackData copies the vocalizations out of it before replacing it, and UpdateVoice
	/// reads them from here.
	/// </summary>
	public SavedMonsterData data;
	[System.Serializable]
	public class MeshData {
		public float[] vertexOffsets;
		public float[] vertexOffsetsCollider;
		public float[] colliderG;
		public float[] colliderA;
		public Color[] vertexColors;
	}
	public MeshData[] meshDatas;

	public enum StatType {
		MaxEnergy, EnergyEfficiency, StaminaCooldown, StaminaRecharge
	}
	public enum HazardType {
		Electricity, Fire, Explosion, Piercing, Water
	}

	Mutator m;
	/// <summary>
	/// Looks up the Mutator on this GameObject on first access and caches it, so later reads skip
	/// GetComponent.
	/// </summary>
	Mutator mutator {
		get {
			if (m == null) {
				m = GetComponent<Mutator>();
			}
			return m;
		}
	}



	/// <summary>
	/// Coroutine for a brand-new monster. It resets progression, rolls resistances, sets base
	/// stats, draws a name and allocates zeroed gameplay and perk arrays. It then waits for the
	/// Mutator's Birth coroutine to finish, and only after that generates and applies
	/// vocalizations.
	/// </summary>
	public IEnumerator InitialiseBirth() {
		
			//Initial XP and level
			currentSaveSlot = -1;
			// Creative mode starts at l5. AddExperiencePoints treats that level as the cap and
			// returns 1 without adding anything.
			currentLevel = SaveManager.creativeMode ? (int)MonsterManager.MonsterLevel.l5 : (int)MonsterManager.MonsterLevel.l0;
			experiencePoints = 0;
			softExperiencePoints = 0;
			upgradeStatuses = new int[5] {
			0, 0, 0, 0, 0
		};

			// Replaces the offered upgrades only when an UpgradeManager exists. Otherwise the
			// previous groups are kept.
			NewAvailableUpgrades();
			unlockedUpgrades.Clear();

			//Hazard resistances
			hazardResistances = new float[System.Enum.GetValues(typeof(HazardType)).Length];
			for (int i = 0; i < hazardResistances.Length; i++) {
				// Example: a first roll of -0.6 and a second of 0.4 give a resistance of -0.24.
				hazardResistances[i] = Random.Range(-1f, 1f) * Random.Range(0f, 0.5f);
			}
			//Base stats
			stats = new float[System.Enum.GetValues(typeof(StatType)).Length];
			for (int i = 0; i < stats.Length; i++) {
				stats[i] = 1;
			}
			monsterName = MonsterManager.Instance.GetNewMonsterName();
			//Gameplay stats
			monsterGameplayStats = new float[System.Enum.GetValues(typeof(GameplayStat)).Length];
			rankPerkAssignments = new int[System.Enum.GetValues(typeof(RankPerk)).Length];

			//Birth
			yield return StartCoroutine(mutator.Birth());
			GenerateNewVocalizations();
	}
		
	/// <summary>
	/// Runs ten Mutator rounds at the given radiation level and yields a frame after each one.
	/// Extra mutation scales are reset first, and EndMutation closes the sequence.
	/// </summary>
	public IEnumerator Mutate(float radiationLevel = 1f) {
		mutator.ResetExtraMutationScales();
		for (int i = 0; i < 10; i++) {
			yield return StartCoroutine(mutator.Mutate(radiationLevel));
			yield return null;
		}
		mutator.EndMutation();
	}

	/// <summary>
	/// Colour-only variant of Mutate. It leaves the extra mutation scales as they are.
	/// </summary>
	public IEnumerator MutateColour(float radiationLevel = 1f) {
		for (int i = 0; i < 10; i++) {
			yield return StartCoroutine(mutator.MutateColourOnly(radiationLevel));
			yield return null;
		}
		mutator.EndMutation();
	}

	/// <summary>
	/// Ten rounds limited to one part group. Unlike Mutate, it adds no extra frame yield between
	/// rounds.
	/// </summary>
	public IEnumerator MutatePartGroup(int groupIndex) {
		mutator.ResetExtraMutationScales();
		for (int i = 0; i < 10; i++) {
			yield return StartCoroutine(mutator.MutatePartGroup(groupIndex));
		}
		mutator.EndMutation();
	}

	/// <summary>
	/// Builds a SavedMonsterData from the live state, stores it in `data` and returns it. Arrays
	/// that are cloned or rebuilt are independent of the component. bitsVertexIndices,
	/// monsterGameplayStats, rankPerkAssignments and upgradeStatuses are assigned by reference, so
	/// later changes to those fields also show in the returned snapshot.
	/// </summary>
	public SavedMonsterData PackData() {
			SavedMonsterData newData = new SavedMonsterData();
			newData.hazardResistances = (float[])hazardResistances.Clone();
			newData.stats = (float[])stats.Clone();
			// Only RGB is passed, so the saved alpha is the default 1.
			newData.skinColour = new SavedColour(skinColour.r, skinColour.g, skinColour.b);
			newData.secondarySkinColour = new SavedColour(secondarySkinColour.r, secondarySkinColour.g, secondarySkinColour.b);
			newData.skinTextureIndex = skinTextureIndex;
			newData.skinTextureScale = Utilities.Round(skinTextureScale, 2);
			newData.eyePositions = new SavedVector3[eyePositions.Length];
			for (int i = 0; i < eyePositions.Length; i++) {
				newData.eyePositions[i] = Utilities.SavedVector3FromVector3(eyePositions[i]);
			}
			newData.eyeScale = eyeScale;
			newData.monsterName = monsterName;
			newData.digitConfig = digitConfig;
			newData.digitSegments = digitSegments;
			newData.toeConfig = toeConfig;
			newData.digitScale = Utilities.SavedVector3FromVector3(digitScale);
			// newData.eyeColour already holds six slots from its field initializer.
			for (int i = 0; i < eyeColour.Length; i++) {
				newData.eyeColour[i] = new SavedColour(eyeColour[i].r, eyeColour[i].g, eyeColour[i].b);
			}
			newData.irisScale = new float[] { irisScale[0], irisScale[1] };
			newData.irisRadius = irisRadius;
			newData.irisEdgeWidth = irisEdgeWidth;
			newData.pupilRadius = pupilRadius;
			newData.pupilScale = new float[] { pupilScale[0], pupilScale[1] };
			newData.eyelidIndex = eyelidIndex;
			// Vocalizations are taken from the previous `data`, so they must already be there from
			// GenerateNewVocalizations or LoadMonster.
			newData.vocalizations = data.vocalizations;
			newData.vocalizationSourceIndexes = data.vocalizationSourceIndexes;
			newData.bitsCount = bitsCount;
			newData.bitsIndex = bitsIndex;
			newData.bitsSize = Utilities.SavedVector3FromVector3(bitsSize);
			newData.bitsVertexIndices = bitsVertexIndices;
			newData.monsterGameplayStats = monsterGameplayStats;
			newData.rankPerkAssignments = rankPerkAssignments;


			// Fixed 5 by 3 grid. Any group or slot that availableUpgrades lacks is left as 0.
			newData.availableUpgrades = new int[5, 3];
			for (int i = 0; i < availableUpgrades.Length; i++) {
				for (int j = 0; j < availableUpgrades[i].upgrades.Length; j++) {
					newData.availableUpgrades[i, j] = (int)availableUpgrades[i].upgrades[j].UType;
				}
			}
			newData.unlockedUpgrades = new int[unlockedUpgrades.Count];
			for (int i = 0; i < unlockedUpgrades.Count; i++) {
				newData.unlockedUpgrades[i] = (int)unlockedUpgrades[i];
			}
			newData.currentLevel = currentLevel;
			newData.experiencePoints = experiencePoints;
			newData.upgradeStatuses = upgradeStatuses;
			newData.currentSaveSlot = currentSaveSlot;


			// One SavedMeshData per body part, read from meshDatas by the same index, so meshDatas
			// needs an entry for each enum value.
			int numParts = System.Enum.GetValues(typeof(Mutator.BodyPart)).Length;
			newData.meshDatas = new SavedMeshData[numParts];

			for (int i = 0; i < numParts; i++) {
				newData.meshDatas[i] = new SavedMeshData();
				newData.meshDatas[i].vertexOffsets = (float[])meshDatas[i].vertexOffsets.Clone();
				newData.meshDatas[i].vertexOffsetsCollider = (float[])meshDatas[i].vertexOffsetsCollider.Clone();
				newData.meshDatas[i].colliderA = (float[])meshDatas[i].colliderA.Clone();
				newData.meshDatas[i].colliderG = (float[])meshDatas[i].colliderG.Clone();
				newData.meshDatas[i].vertexColours = new SavedColour[meshDatas[i].vertexColors.Length];
				for (int j = 0; j < newData.meshDatas[i].vertexColours.Length; j++) {
					Color cl = meshDatas[i].vertexColors[j];
					newData.meshDatas[i].vertexColours[j] = new SavedColour(cl.r, cl.g, cl.b, cl.a);
				}
				//PartData
				Transform[] parts = mutator.GetBodyParts((Mutator.BodyPart)i);
				for (int j = 0; j < parts.Length; j++) {
					MutablePart mp = parts[j].GetComponent<MutablePart>();
					MutablePart.PartData pd = mp.MakeSaveablePartData();
					newData.parts.Add(pd);
				}
			}
			// Storing the snapshot keeps `data` as the source of the vocalizations for the next
			// PackData or UpdateVoice.
			data = newData;
			return data;
		}

	/// <summary>
	/// Packs the current state and hands it to SaveManager as a pending save. It returns the slot
	/// the monster currently records, which is -1 for a newborn.
	/// </summary>
	public int SaveMonster() {
		SavedMonsterData data = PackData();
		SaveManager.Instance.SetPendingSave(data);
		return currentSaveSlot;
	}

	/// <summary>
	/// Applies a saved snapshot to this monster. It sets fields and material properties, fills in
	/// defaults for fields that older snapshots may lack, rebuilds upgrades and digits, feeds
	/// PartData back to each MutablePart in saved order, and then regenerates the mesh, voice and
	/// step timing. The snapshot itself becomes `data`, and several of its arrays are used directly
	/// rather than copied.
	/// </summary>
	public void LoadMonster(SavedMonsterData loadedData) {
			//reset
			name = loadedData.monsterName;
			unlockedUpgrades.Clear();
		data = loadedData;
			// Configure runs before the material, digits and parts are touched, so the later
			// GetBodyParts calls see a configured Mutator.
			mutator.Configure();
			hazardResistances = loadedData.hazardResistances;
			stats = loadedData.stats;
			skinColour = new Color(loadedData.skinColour.r, loadedData.skinColour.g, loadedData.skinColour.b);
			secondarySkinColour = new Color(loadedData.secondarySkinColour.r, loadedData.secondarySkinColour.g, loadedData.secondarySkinColour.b);
			Material material = GetComponent<Mutator>().GetMonsterMaterial();
			material.SetColor("_Color", skinColour);
			material.SetColor("_Color2", secondarySkinColour);
			// An index past the available normal maps falls back to map 0, but skinTextureIndex
			// still keeps the saved value.
			if (loadedData.skinTextureIndex < mutator.skinNormals.Length) {
				material.SetTexture("_NormalMap", mutator.skinNormals[loadedData.skinTextureIndex]);
			} else {
				material.SetTexture("_NormalMap", mutator.skinNormals[0]);
			}
			material.SetTextureScale("_NormalMap", Vector2.one * loadedData.skinTextureScale);
			skinTextureScale = loadedData.skinTextureScale;
			skinTextureIndex = loadedData.skinTextureIndex;
			bitsCount = loadedData.bitsCount;
			bitsIndex = loadedData.bitsIndex;
			bitsSize = Utilities.Vector3FromSavedVector3(loadedData.bitsSize);
			bitsVertexIndices = loadedData.bitsVertexIndices;

			digitConfig = loadedData.digitConfig;
			digitSegments = loadedData.digitSegments;
			toeConfig = loadedData.toeConfig;
			// Snapshots without digitScale load with a scale of (1,1,1).
			if (loadedData.digitScale != null) {
				digitScale = Utilities.Vector3FromSavedVector3(loadedData.digitScale);
			} else {
				digitScale = Vector3.one;
			}

			monsterGameplayStats = loadedData.monsterGameplayStats;
			rankPerkAssignments = loadedData.rankPerkAssignments;

			upgradeStatuses = loadedData.upgradeStatuses;
			if (upgradeStatuses == null) upgradeStatuses = new int[5] { 0, 0, 0, 0, 0 };
			if (monsterGameplayStats == null) {
				monsterGameplayStats = new float[System.Enum.GetValues(typeof(GameplayStat)).Length];
			}
			// Pads shorter saved arrays to the current enum size. For example, 12 saved tallies go
			// into a 15-entry array, and the last 3 stay 0.
			if(monsterGameplayStats.Length < System.Enum.GetValues(typeof(GameplayStat)).Length) {
				monsterGameplayStats = new float[System.Enum.GetValues(typeof(GameplayStat)).Length];
				for(int i = 0; i < loadedData.monsterGameplayStats.Length; i++) {
					monsterGameplayStats[i] = loadedData.monsterGameplayStats[i];
				}
			}
			if(rankPerkAssignments == null) {
				rankPerkAssignments = new int[System.Enum.GetValues(typeof(RankPerk)).Length];
			}
			eyePositions = new Vector3[loadedData.eyePositions.Length];
			for (int i = 0; i < eyePositions.Length; i++) {
				eyePositions[i] = Utilities.Vector3FromSavedVector3(loadedData.eyePositions[i]);
			}
			eyeScale = loadedData.eyeScale;
			// The eyes sit under Head/Head/Eyes. Every child is scaled uniformly by eyeScale.
			Transform eyesParent = transform.Find("Head").Find("Head").Find("Eyes");
			for (int i = 0; i < eyesParent.childCount; i++) {
				Transform child = eyesParent.GetChild(i);
				child.localScale = Vector3.one * loadedData.eyeScale;
			}
			eyeColour = new Color[loadedData.eyeColour.Length];
			for (int i = 0; i < loadedData.eyeColour.Length; i++) {
				// The three-argument Color constructor sets alpha to 1.
				eyeColour[i] = new Color(loadedData.eyeColour[i].r, loadedData.eyeColour[i].g, loadedData.eyeColour[i].b);
			}
			irisRadius = loadedData.irisRadius;
			irisEdgeWidth = loadedData.irisEdgeWidth;
			irisScale = loadedData.irisScale;
			pupilRadius = loadedData.pupilRadius;
			pupilScale = loadedData.pupilScale;
			eyelidIndex = loadedData.eyelidIndex;
			// These arrays are shared with the snapshot. PackData clones them on the way out.
			meshDatas = new MeshData[System.Enum.GetValues(typeof(Mutator.BodyPart)).Length];
			for (int i = 0; i < meshDatas.Length; i++) {
				meshDatas[i] = new MeshData();
				meshDatas[i].vertexOffsets = loadedData.meshDatas[i].vertexOffsets;
				meshDatas[i].vertexOffsetsCollider = loadedData.meshDatas[i].vertexOffsetsCollider;
				meshDatas[i].colliderA = loadedData.meshDatas[i].colliderA;
				meshDatas[i].colliderG = loadedData.meshDatas[i].colliderG;
				SavedColour[] savedColours = loadedData.meshDatas[i].vertexColours;
				meshDatas[i].vertexColors = new Color[savedColours.Length];
				for (int j = 0; j < savedColours.Length; j++) {
					meshDatas[i].vertexColors[j] = new Color(savedColours[j].r, savedColours[j].g, savedColours[j].b, savedColours[j].a);
				}
			}

			experiencePoints = loadedData.experiencePoints;
			softExperiencePoints = loadedData.experiencePoints;
			currentLevel = loadedData.currentLevel;
			monsterName = loadedData.monsterName;
			currentSaveSlot = loadedData.currentSaveSlot;
		//Get upgrades in enum form
		//then convert to actual upgrades
		if (UpgradeManager.Instance != null) {
			availableUpgrades = new MonsterUpgrade.MonsterUpgradeGroup[5];
			for (int i = 0; i < 5; i++) {
				availableUpgrades[i] = new MonsterUpgrade.MonsterUpgradeGroup();
				availableUpgrades[i].upgrades = new MonsterUpgrade.MU[3];
				for (int j = 0; j < 3; j++) {
					availableUpgrades[i].upgrades[j] = new MonsterUpgrade.MU();
					// The temporary MU only carries the type, and the next line swaps in the
					// manager's instance for that type.
					availableUpgrades[i].upgrades[j].UType = (MonsterUpgrade.UpgradeType)loadedData.availableUpgrades[i, j];
					availableUpgrades[i].upgrades[j] = UpgradeManager.Instance.GetMonsterUpgradeFromEnum(availableUpgrades[i].upgrades[j].UType);
				}
			}
		}
			for (int i = 0; i < loadedData.unlockedUpgrades.Length; i++) {
				MonsterUpgrade.UpgradeType UType = (MonsterUpgrade.UpgradeType)loadedData.unlockedUpgrades[i];
				unlockedUpgrades.Add(UType);
			}
		
			// Extra mutations and digits are cleared and the digits rebuilt before part data is
			// applied, so GetBodyParts(Digit) returns the new digit set.
			mutator.ResetExtraMutations();
			mutator.ClearDigits();
		
	
		mutator.ConfigureDigits(true);
		// Running position in loadedData.parts. It advances once for each non-digit part instance,
		// mirroring the order PackData appended them.
		int slice = 0;
		for (int i = 0; i < System.Enum.GetValues(typeof(Mutator.BodyPart)).Length; i++) {
				Mutator.BodyPart partType = (Mutator.BodyPart)i;
				
			// Every digit instance shares the one saved "Digit" entry, since the number of digits
			// can differ from when the data was packed.
			if (partType != Mutator.BodyPart.Digit) {
				Transform[] parts = mutator.GetBodyParts(partType);
				for (int j = 0; j < parts.Length; j++) {
					MutablePart mp = parts[j].GetComponent<MutablePart>();
					mp.LoadPartData(loadedData.parts[slice]);
						slice++;

					}
			} else {
				//if loading digit need to specifically get the ONE digit part in list
				MutablePart.PartData digitData = loadedData.parts.First(d => d.name.Contains("Digit"));
				Transform[] digits = mutator.GetBodyParts(Mutator.BodyPart.Digit);
				for (int j = 0; j < digits.Length; j++) {
					MutablePart mp = digits[j].GetComponent<MutablePart>();
					mp.LoadPartData(digitData);
				}
			}
		}
		
		// Rebuilds the geometry from the mesh data and part data loaded above, so it has to come
		// after all of them.
		mutator.MutateFromData();
		//deal with vocalizations
		data.vocalizations = loadedData.vocalizations;
		data.vocalizationSourceIndexes = loadedData.vocalizationSourceIndexes;
		UpdateVoice();

		// update AI stats based on new leg parts
		Renderer upper = transform.Find("UpperLegRight").GetComponentInChildren<Renderer>();
		Renderer lower = transform.Find("LowerLegRight").GetComponentInChildren<Renderer>();
		float legLength = upper.bounds.size.y + lower.bounds.size.y;
		GetComponent<PlayerController>().autostepTimerStep = legLength / 2f;
	}		

	/// <summary>
	/// Breeds a child from two saved parents and loads it onto this monster. Continuous traits are
	/// blended with Lerp at a random weighting in [0.1,0.9], so a larger weighting moves the result
	/// toward parentTwo. Discrete traits either come from parentOne or are chosen by the weighting
	/// or a coin flip. Progression restarts, with freshly rolled upgrade offers and a filtered
	/// subset of the parents' unlocked upgrades.
	/// </summary>
	public void CreateCross(SavedMonsterData parentOne, SavedMonsterData parentTwo) {
		float weighting = Random.Range(0.1f, 0.9f);
		SavedMonsterData newData = new SavedMonsterData();
		// Example: eye scales of 1 and 2 at a weighting of 0.3 give 1.3.
		newData.eyeScale = Mathf.Lerp(parentOne.eyeScale, parentTwo.eyeScale, weighting);
		newData.skinColour = Utilities.SavedColourLerp(parentOne.skinColour, parentTwo.skinColour, weighting);
		newData.secondarySkinColour = Utilities.SavedColourLerp(parentOne.secondarySkinColour, parentTwo.secondarySkinColour, weighting);
		newData.skinTextureScale = Mathf.Lerp(parentOne.skinTextureScale, parentTwo.skinTextureScale, weighting);
		newData.skinTextureIndex = parentOne.skinTextureIndex;
		newData.hazardResistances = new float[parentOne.hazardResistances.Length];
		newData.stats = new float[parentOne.stats.Length];
		// Here a weighting above 0.5 picks parentOne, while the eyelid and bits choices below pick
		// parentTwo. The array is shared with the chosen parent.
		newData.eyePositions = (weighting > 0.5f ? parentOne.eyePositions : parentTwo.eyePositions);
		newData.eyeColour = new SavedColour[parentOne.eyeColour.Length];
		for (int i = 0; i < newData.eyeColour.Length; i++) {
			newData.eyeColour[i] = Utilities.SavedColourLerp(parentOne.eyeColour[i], parentTwo.eyeColour[i], weighting);
		}
		newData.irisScale[0] = Mathf.Lerp(parentOne.irisScale[0], parentTwo.irisScale[0], weighting);
		newData.irisScale[1] = Mathf.Lerp(parentOne.irisScale[1], parentTwo.irisScale[1], weighting);
		newData.pupilScale[0] = Mathf.Lerp(parentOne.pupilScale[0], parentTwo.pupilScale[0], weighting);
		newData.pupilScale[1] = Mathf.Lerp(parentOne.pupilScale[1], parentTwo.pupilScale[1], weighting);
		newData.irisRadius = Mathf.Lerp(parentOne.irisRadius, parentTwo.irisRadius, weighting);
		newData.pupilRadius = Mathf.Lerp(parentOne.pupilRadius, parentTwo.pupilRadius, weighting);
		newData.irisEdgeWidth = Mathf.Lerp(parentOne.irisEdgeWidth, parentTwo.irisEdgeWidth, weighting);
		newData.eyelidIndex = weighting > 0.5f ? parentTwo.eyelidIndex : parentOne.eyelidIndex;
		newData.bitsIndex = weighting > 0.5f ? parentTwo.bitsIndex : parentOne.bitsIndex;
		// The arguments run from parentTwo to parentOne, so a weighting of 0.3 lands 30% of the
		// way toward parentOne.
		newData.bitsSize = Utilities.SavedVector3Lerp(parentTwo.bitsSize, parentOne.bitsSize, weighting);
		// The range works on halves, and the result is doubled again to stay even. With counts of
		// 10 and 16, the integer Range(5,8) gives 5 to 7, so the count is 10, 12 or 14.
		newData.bitsCount = Random.Range(parentTwo.bitsCount/2, parentOne.bitsCount/2) * 2;
		newData.bitsVertexIndices = new int[newData.bitsCount / 2];
		for (int i = 0; i < newData.bitsVertexIndices.Length; i++) {
			// -1 marks a slot missing from that parent. A slot either parent has is taken from
			// whichever has it, with a coin flip when both do, and stays -1 only when neither has
			// it.
			int idxOne = -1;
			int idxTwo = -1;
			if (parentTwo.bitsVertexIndices.Length > i) { idxOne = parentTwo.bitsVertexIndices[i]; }
			if (parentOne.bitsVertexIndices.Length > i) { idxTwo = parentOne.bitsVertexIndices[i]; }
			if (idxOne == -1) {
				newData.bitsVertexIndices[i] = idxTwo;
			} else if (idxTwo == -1) {
				newData.bitsVertexIndices[i] = idxOne;
			} else {
				newData.bitsVertexIndices[i] = Random.value > 0.5f ? idxTwo : idxOne;
			}
		}
		newData.digitConfig = parentOne.digitConfig;
		newData.digitSegments = parentOne.digitSegments;
		// Lengths come from parentOne, so parentTwo's arrays must be at least as long.
		for (int i = 0; i < newData.hazardResistances.Length; i++) {
			newData.hazardResistances[i] = Mathf.Lerp(parentOne.hazardResistances[i], parentTwo.hazardResistances[i], weighting);
		}
		for (int i = 0; i < newData.stats.Length; i++) {
			newData.stats[i] = Mathf.Lerp(parentOne.stats[i], parentTwo.stats[i], weighting);
		}
		int numParts = System.Enum.GetValues(typeof(Mutator.BodyPart)).Length;
		newData.meshDatas = new SavedMeshData[numParts];
		// Each body part blends with its own weighting, re-rolled at the end of every pass. Array
		// lengths again follow parentOne.
		for (int i = 0; i < numParts; i++) {
			newData.meshDatas[i] = new SavedMeshData();
			newData.meshDatas[i].vertexColours = new SavedColour[parentOne.meshDatas[i].vertexColours.Length];
			for (int j = 0; j < newData.meshDatas[i].vertexColours.Length; j++) {
				newData.meshDatas[i].vertexColours[j] = Utilities.SavedColourLerp(parentOne.meshDatas[i].vertexColours[j], parentTwo.meshDatas[i].vertexColours[j], weighting);
			}
			newData.meshDatas[i].vertexOffsets = new float[parentOne.meshDatas[i].vertexOffsets.Length];
			for (int j = 0; j < newData.meshDatas[i].vertexOffsets.Length; j++) {
				newData.meshDatas[i].vertexOffsets[j] = Mathf.Lerp(parentOne.meshDatas[i].vertexOffsets[j], parentTwo.meshDatas[i].vertexOffsets[j], weighting);
			}
			newData.meshDatas[i].vertexOffsetsCollider = new float[parentOne.meshDatas[i].vertexOffsetsCollider.Length];
			for (int j = 0; j < newData.meshDatas[i].vertexOffsetsCollider.Length; j++) {
				newData.meshDatas[i].vertexOffsetsCollider[j] = Mathf.Lerp(parentOne.meshDatas[i].vertexOffsetsCollider[j], parentTwo.meshDatas[i].vertexOffsetsCollider[j], weighting);
			}
			newData.meshDatas[i].colliderA = new float[parentOne.meshDatas[i].colliderA.Length];
			for (int j = 0; j < newData.meshDatas[i].colliderA.Length; j++) {
				newData.meshDatas[i].colliderA[j] = Mathf.Lerp(parentOne.meshDatas[i].colliderA[j], parentTwo.meshDatas[i].colliderA[j], weighting);
			}
			newData.meshDatas[i].colliderG = new float[parentOne.meshDatas[i].colliderG.Length];
			for (int j = 0; j < newData.meshDatas[i].colliderG.Length; j++) {
				newData.meshDatas[i].colliderG[j] = Mathf.Lerp(parentOne.meshDatas[i].colliderG[j], parentTwo.meshDatas[i].colliderG[j], weighting);
			}
			weighting = Random.Range(0.1f, 0.9f);
		}
		//vocalizations
		newData.vocalizations = new SavedVocalization[3];
		for (int i = 0; i < newData.vocalizations.Length; i++) {
			newData.vocalizations[i] = new SavedVocalization();
			newData.vocalizations[i].duration = Mathf.Lerp(parentOne.vocalizations[i].duration, parentTwo.vocalizations[i].duration, weighting);
			newData.vocalizations[i].ampEnvelopes = Random.value < 0.5f ? parentOne.vocalizations[i].ampEnvelopes : parentTwo.vocalizations[i].ampEnvelopes;
			newData.vocalizations[i].pitchEnvelopes = Random.value < 0.5f ? parentOne.vocalizations[i].pitchEnvelopes : parentTwo.vocalizations[i].pitchEnvelopes;
			// The grain layers come whole from one parent.
			SavedVocalization grains = Random.value < 0.5f ? parentOne.vocalizations[i] : parentTwo.vocalizations[i];
			newData.vocalizations[i].scrubPosition = grains.scrubPosition;
			newData.vocalizations[i].rate = grains.rate;
			newData.vocalizations[i].grainSize = grains.grainSize;
			newData.vocalizations[i].driftRange = grains.driftRange;
		}
		newData.vocalizationSourceIndexes = new int[3];
		for (int i = 0; i < newData.vocalizationSourceIndexes.Length; i++) {
			newData.vocalizationSourceIndexes[i] = Random.value < 0.5f ? parentOne.vocalizationSourceIndexes[i] : parentTwo.vocalizationSourceIndexes[i];
		}
		//geometry
		newData.parts = new List<MutablePart.PartData>();
		// Part count and names follow parentOne. Where parentTwo has no entry at an index, its
		// rotation and scale fall back to parentOne's, so the blend returns parentOne's values.
		for (int i = 0; i < parentOne.parts.Count; i++) {
			newData.parts.Add(new MutablePart.PartData());
			//Part data
			newData.parts[i].name = parentOne.parts[i].name;
			Quaternion rotationOne = Quaternion.Euler(Utilities.Vector3FromSavedVector3(parentOne.parts[i].rotation));
			Quaternion rotationTwo = rotationOne;
			if (parentTwo.parts.Count > i) {
				rotationTwo = Quaternion.Euler(Utilities.Vector3FromSavedVector3(parentTwo.parts[i].rotation));
			}
			// Blends the orientations as quaternions rather than lerping the Euler numbers, which
			// wrap at 360.
			Quaternion finalRot = Quaternion.Lerp(rotationOne, rotationTwo, weighting);
			Vector3 finalRotV3 = finalRot.eulerAngles;
			newData.parts[i].rotation = new SavedVector3(finalRotV3.x, finalRotV3.y, finalRotV3.z);

			SavedVector3 sdOne = parentOne.parts[i].scale;
            SavedVector3 sdTwo = sdOne;
            if (parentTwo.parts.Count > i) {
                sdTwo = parentTwo.parts[i].scale;
            }
            newData.parts[i].scale = Utilities.SavedVector3Lerp(sdOne, sdTwo, weighting);
			string name = newData.parts[i].name;
			// Weighting is re-rolled after every part not named "Right", so a right part and the
			// left part that follows it in the list share one blend and stay symmetric; this
			// relies on the saved part order (GetBodyParts lists the right part first).
			if (!name.Contains("Right")) {
				weighting = Random.Range(0.1f, 0.9f);
			}
		}
		// Uses the weighting left after the last part.
		newData.digitScale = Utilities.SavedVector3Lerp(parentOne.digitScale, parentTwo.digitScale, weighting);
		//Name
		monsterName = MonsterManager.Instance.GetNewMonsterName();
		newData.monsterName = monsterName;
		//Gameplay stats
		newData.monsterGameplayStats = new float[System.Enum.GetValues(typeof(GameplayStat)).Length];
		newData.rankPerkAssignments = new int[System.Enum.GetValues(typeof(RankPerk)).Length];
		//Upgrades
		MonsterUpgrade.MonsterUpgradeGroup[] runningAvailableUpgrades = UpgradeManager.Instance.UniqueAvailableUpgrades();
		
		newData.availableUpgrades = new int[5, 3];
		for (int i = 0; i < runningAvailableUpgrades.Length; i++) {
			for (int j = 0; j < runningAvailableUpgrades[i].upgrades.Length; j++) {
				newData.availableUpgrades[i, j] = (int)runningAvailableUpgrades[i].upgrades[j].UType;
			}
		}
		
		newData.unlockedUpgrades = new int[0];
		List<int> unlockedUpgradeList = new List<int>();
		// For each index up to the longer parent list, a coin picks one parent. If that parent has
		// no upgrade at the index, nothing is inherited for that slot.
		int maxParentalUpgrades = Mathf.Max(parentOne.unlockedUpgrades.Length, parentTwo.unlockedUpgrades.Length);

        for (int i = 0; i < maxParentalUpgrades; i++) {
			weighting = Random.value;
			SavedMonsterData parent = weighting > 0.5f ? parentOne : parentTwo;
			if (parent.unlockedUpgrades.Length > i) {
				int uInt = parent.unlockedUpgrades[i];
				MonsterUpgrade.UpgradeType uType = (MonsterUpgrade.UpgradeType)uInt;
                // The second character of the enum name is read as the upgrade's level. An upgrade
                // named l2_... is kept only if the CrossBreedAccess level is at least 2.
                int level = int.Parse(uType.ToString().Substring(1, 1));
                if (UpgradeManager.Instance.GetUpgradeLevel(UpgradeManager.UpgradeType.CrossBreedAccess) >= level) {
                    unlockedUpgradeList.Add(uInt);
                }
				
			}
		}
		newData.unlockedUpgrades = unlockedUpgradeList.ToArray();
        // Outside creative mode, level and XP keep the snapshot defaults of 0, as do
        // upgradeStatuses, and the save slot stays -1.
        if (SaveManager.creativeMode) {
            newData.currentLevel = (int)MonsterManager.MonsterLevel.l5;
        }
	
		LoadMonster(newData);
	}

	/// <summary>
	/// Adds XP and returns progress toward the next level, from 0 to 1. At l5 it returns 1 without
	/// adding. With a target of 100, going from 40 to 60 XP returns 0.6. Going from 80 to 110
	/// raises the level, resets XP to 0 without keeping the 10 over the target, and returns 0, or 1
	/// if the new level is l5.
	/// </summary>
	public float AddExperiencePoints(float newExp) {
		if (currentLevel == (int)MonsterManager.MonsterLevel.l5) return 1f; 
		softExperiencePoints += newExp;
		experiencePoints = (int)softExperiencePoints;
		int target = MonsterManager.Instance.GetExperienceTarget(currentLevel);
		if (experiencePoints >= target) {
			softExperiencePoints = 0;
			experiencePoints = 0;
			currentLevel++;
			NotificationManager.Instance.NewBasicNotification("LEVEL UP", NotificationManager.NotificationType.Warning);
			AudioManager.Instance.PlayOneoffSound(AudioManager.Instance.levelupClip, 1f, 1f);
			SaveManager.Instance.UpdateStat(StatsManager.Stat.TitansLevelledUp, 1f);
			if(currentLevel >= (int)MonsterManager.MonsterLevel.l5) {
				return 1f;
			}
			return 0f;
		} else {
			return (float)experiencePoints / target;
		}
	}
	//Vocalization
	void GenerateNewVocalizations() {
		//1) Make vocalization data
		data.vocalizations = new SavedVocalization[3];
		// One pitch centre per layer index, shared by all three vocalizations, so layer j sits
		// around the same pitch in each.
		float[] overallMaxPitches = new float[] { Random.Range(0.3f, 1f), Random.Range(0.3f, 1f), Random.Range(0.3f, 1f) };
		for(int i = 0; i < data.vocalizations.Length; i++) {
			data.vocalizations[i] = new SavedVocalization();
			data.vocalizations[i].ampEnvelopes = new SavedAnimationCurve[3];
			data.vocalizations[i].pitchEnvelopes = new SavedAnimationCurve[3];
			data.vocalizations[i].scrubPosition = new float[3];
			data.vocalizations[i].rate = new float[3];
			data.vocalizations[i].grainSize = new float[3];
			data.vocalizations[i].driftRange = new float[3];
			for(int j = 0; j < 3; j++) {
				data.vocalizations[i].ampEnvelopes[j] = new SavedAnimationCurve();
				SavedAnimationKeyframe[] aK = new SavedAnimationKeyframe[3];

				// Each roll starts from the previous time, so the three times are ascending. The
				// amplitude holds at 1 between the first two keys and falls to 0 at the third.
				float timeOne = Random.Range(0f, 0.5f);
				float timeTwo = Random.Range(timeOne, 0.75f);
				float timeThree = Random.Range(timeTwo, 1f);
				aK[0] = new SavedAnimationKeyframe(timeOne, 1);
				aK[1] = new SavedAnimationKeyframe(timeTwo, 1);
				aK[2] = new SavedAnimationKeyframe(timeThree, 0);
				data.vocalizations[i].ampEnvelopes[j].keys = aK;
				data.vocalizations[i].pitchEnvelopes[j] = new SavedAnimationCurve();
				// The integer Range(2,4) gives 2 or 3 keys, at unordered random times. Their
				// values are the layer's centre plus or minus 0.2, so a centre of 0.5 gives values
				// from 0.3 to 0.7.
				SavedAnimationKeyframe[] pK = new SavedAnimationKeyframe[Random.Range(2,4)];
				for(int p = 0; p < pK.Length; p++) {
					pK[p] = new SavedAnimationKeyframe(Random.value, Random.Range(overallMaxPitches[j] - 0.2f, overallMaxPitches[j] + 0.2f));
				}
				data.vocalizations[i].pitchEnvelopes[j].keys = pK;
				data.vocalizations[i].scrubPosition[j] = Random.Range(0.1f, 0.9f);
				// The integer ranges give rates of 10 to 49 and grain sizes of 60 to 239, stored
				// as floats.
				data.vocalizations[i].rate[j] = Random.Range(10, 50);
				data.vocalizations[i].grainSize[j] = Random.Range(60, 240);
				data.vocalizations[i].driftRange[j] = Random.Range(0f, 0.1f);
			}
			data.vocalizations[i].duration = Random.Range(1f, 4f);
		}

		data.vocalizationSourceIndexes = new int[3];
		for(int i = 0; i < 3; i++) {
			// The integer range's upper bound is exclusive, so every index is valid for
			// monsterSounds.
			data.vocalizationSourceIndexes[i] = Random.Range(0, AudioManager.Instance.monsterSounds.Length);
		}
		
		//3) Update MonsterVoice
		UpdateVoice();
	}
	void UpdateVoice() {
		GetComponent<MonsterVoice>().LoadVoiceData(data.vocalizations, data.vocalizationSourceIndexes);
	}

	/// <summary>
	/// Leaves availableUpgrades unchanged when no UpgradeManager exists.
	/// </summary>
	void NewAvailableUpgrades() {
		if(UpgradeManager.Instance != null) {
			availableUpgrades = UpgradeManager.Instance.UniqueAvailableUpgrades();
		}
	}
	/// <summary>
	/// Adds an upgrade that is not yet unlocked. The backup is taken before the list changes. When
	/// UpdateForMonsterUpgrades reports false, the method returns with the size error before
	/// upgradeStatuses is touched. researchLevel indexes the five-entry upgradeStatuses.
	/// </summary>
	public bool UnlockNewUpgrade(MonsterUpgrade.UpgradeType uType, out string errorMessage, int researchLevel) {
		if (!unlockedUpgrades.Contains(uType)) {
			if(LabSpawner.Instance != null) { LabSpawner.Instance.CreateBackup(); }
			unlockedUpgrades.Add(uType);
			bool pass = mutator.UpdateForMonsterUpgrades();
			if (!pass) {
				errorMessage = "UPGRADED MONSTER IS TOO BIG";
				return false;
			}
			upgradeStatuses[researchLevel] = (int)MonsterUpgradeButton.UpgradeStatus.Unlocked;
			errorMessage = string.Empty;
			return true;
		} else {
			errorMessage = "UPGRADE ALREADY UNLOCKED";
			return false;
		}
	}

	//STATS
	public float GetStat(StatType stat) {
		float returnFloat = stats[(int)stat];
		float multiplier = 1f;
		float flatBonus = 0f;
		float perkBonus = 0f;
		switch (stat) {
			case StatType.MaxEnergy:
				perkBonus += rankPerkAssignments[(int)RankPerk.StatMaxEnergyBonus];
				if (unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l1_stats_energyPlus1)) {
					multiplier += 0.1f;
				}
				if (unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l1_stats_energyPlus2)) {
					multiplier += 0.2f;
				}
				if (unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l1_stats_energyPlus3)) {
					multiplier += 0.3f;
				}
				flatBonus = GetComponent<Mutator>().totalMass * 2.5f;
				break;
			case StatType.StaminaCooldown:
				multiplier -= (rankPerkAssignments[(int)RankPerk.StatStaminaCooldownBonus] * perkMultipliers[(int)RankPerk.StatStaminaCooldownBonus]);
				if (unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l1_stats_staminaCooldownBoost)) {
					multiplier -= 0.5f;
				}
				flatBonus = 1f;
				break;
			case StatType.EnergyEfficiency:
				// No perk or upgrade affects this stat. A mass of 60 gives 5.
				flatBonus = GetComponent<Mutator>().totalMass * 5 / 60f;
				break;
			case StatType.StaminaRecharge:
				multiplier += (rankPerkAssignments[(int)RankPerk.StatStaminaRechargeBonus] * perkMultipliers[(int)RankPerk.StatStaminaRechargeBonus]);
				if (unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l1_stats_staminaPlus1)) {
					multiplier += 0.1f;
				}
				if (unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l1_stats_staminaPlus2)) {
					multiplier += 0.2f;
				}
				if (unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l1_stats_staminaPlus3)) {
					multiplier += 0.3f;
				}
				flatBonus = 15f;
				break;
		}
		// From here on, multiplier holds the base value times the accumulated multiplier.
		multiplier = returnFloat * multiplier;
		return flatBonus * multiplier + perkBonus;
	}
	/// <summary>
	/// Base resistance plus that hazard's perk bonus plus the general resist upgrades, with no
	/// clamping. Fire has no perk. A Water base of 0.1 with 4 perks (+0.02), resistPlus1 and
	/// resistPlus2 (+0.15) gives 0.27.
	/// </summary>
	public float GetResistance(HazardType hazard) {
		float returnFloat = hazardResistances[(int)hazard];
		switch (hazard) {
			case HazardType.Electricity:
				returnFloat += rankPerkAssignments[(int)RankPerk.HazardElectricityBonus] * perkMultipliers[(int)RankPerk.HazardElectricityBonus];
				break;
			case HazardType.Explosion:
				returnFloat += rankPerkAssignments[(int)RankPerk.HazardExplosionBonus] * perkMultipliers[(int)RankPerk.HazardExplosionBonus];
				break;
			case HazardType.Water:
				returnFloat += rankPerkAssignments[(int)RankPerk.HazardWaterBonus] * perkMultipliers[(int)RankPerk.HazardWaterBonus];
				break;
			case HazardType.Piercing:
				if (unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l1_stats_bulletProof)) {
					returnFloat += 0.5f;
				}
				returnFloat += rankPerkAssignments[(int)RankPerk.HazardPiercingBonus] * perkMultipliers[(int)RankPerk.HazardPiercingBonus];
				break;
		}
		if (unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l1_stats_resistPlus1)) {
			returnFloat += 0.05f;
		}
		if (unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l1_stats_resistPlus2)) {
			returnFloat += 0.1f;
		}
		if(unlockedUpgrades.Contains(MonsterUpgrade.UpgradeType.l1_stats_resistPlus3)) {
			returnFloat += 0.15f;
		}
		return returnFloat;
	}

	public bool HasUpgrade(MonsterUpgrade.UpgradeType uType) {
		if (unlockedUpgrades.Contains(uType)) {
			return true;
		} else {
			return false;
		}
	}

	/// <summary>
	/// Matches on the enum name, so any upgrade type whose name contains "_special_" counts.
	/// </summary>
	public bool HasSpecialUpgrade() {
		for(int i = 0; i < unlockedUpgrades.Count; i++) {
			if(unlockedUpgrades[i].ToString().Contains("_special_")) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Same name match as HasSpecialUpgrade, using "_power_".
	/// </summary>
	public bool HasPowerUpgrade() {
		for (int i = 0; i < unlockedUpgrades.Count; i++) {
			if (unlockedUpgrades[i].ToString().Contains("_power_")) {
				return true;
			}
		}
		return false;
	}

	//RANKING
	public void IncrementGameplayStat(GameplayStat stat, float addedValue) {
		// Creative-mode play adds nothing to the tallies, so it cannot raise rank.
		if (SaveManager.creativeMode) {
			return;
		}
		monsterGameplayStats[(int)stat] += addedValue;
	} 

	/// <summary>
	/// Sums the rank points of every gameplay stat, each capped at perkCap. For example, 45000 cash
	/// (2), 12 missions (2) and 3000 gameplay time (10, capped to 5) give 9. gameplayStatThresholds
	/// must be at least as long as monsterGameplayStats.
	/// </summary>
	public int GetCurrentRank() {
		int total = 0;
		for(int i = 0; i < monsterGameplayStats.Length; i++) {
			int perks = (int)(monsterGameplayStats[i] / gameplayStatThresholds[i]);
			perks = Mathf.Clamp(perks, 0, perkCap);
			total += perks;
		}
		return total;
	}
	/// <summary>
	/// Earned rank minus the points already assigned to perks.
	/// </summary>
	public int GetAvailableRankPerks() {
		int total = GetCurrentRank();
		for(int i = 0; i < rankPerkAssignments.Length; i++) {
			total -= rankPerkAssignments[i];
		}
		return total;
	}
}
