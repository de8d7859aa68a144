/*
 * Singleton set in Awake that groups the prefab array into one list per editor category. Each list
 * holds the prefabs flagged includeInEditor, ordered by sortOrder. Categories are a fixed table
 * pairing a SerializableType with a display name, and a list's index follows the table's order
 * rather than the enum's. Prefab indices themselves stay those of the prefabs array, which saves
 * refer to.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class LevelObjectBank : MonoBehaviour
{
    public static LevelObjectBank Instance;

    public GameObject[] prefabs;
    /// <summary>
    /// Parallel to levelObjectCategories: objectBanks[i] holds the prefabs shown under
    /// levelObjectCategories[i].
    /// </summary>
    public List<GameObject>[] objectBanks;

    [HideInInspector]
    public LevelObjectCategory[] levelObjectCategories = new LevelObjectCategory[] {
        new LevelObjectCategory(LevelObject.SerializableType.Block, "Bases"),
        new LevelObjectCategory(LevelObject.SerializableType.Road, "Roads"),
        new LevelObjectCategory(LevelObject.SerializableType.Building, "Buildings"),
        new LevelObjectCategory(LevelObject.SerializableType.Structures, "Structures"),
        new LevelObjectCategory(LevelObject.SerializableType.Vehicle, "Vehicles"),
        new LevelObjectCategory(LevelObject.SerializableType.Barrier, "Barriers"),
        new LevelObjectCategory(LevelObject.SerializableType.Prop, "Props"),
        new LevelObjectCategory(LevelObject.SerializableType.Power, "Obstacles"),
        new LevelObjectCategory(LevelObject.SerializableType.Misc, "Gameplay"),
        new LevelObjectCategory(LevelObject.SerializableType.Development, "Development")
    };

    public class LevelObjectCategory
    {
        public LevelObject.SerializableType sType;
        public string categoryName;

        public LevelObjectCategory(LevelObject.SerializableType newType, string newName)
        {
            sType = newType;
            categoryName = newName;
        }
    }

    void Awake()
    {
        Instance = this;
        InitializeBanks();
    }

    void InitializeBanks()
    {
        objectBanks = new List<GameObject>[levelObjectCategories.Length];

        for (int i = 0; i < prefabs.Length; i++)
        {
            LevelObject lO = prefabs[i].GetComponent<LevelObject>();
            LevelObject.SerializableType sType = lO.sType;
            // Looks up the category whose type matches; e.g. a Block prefab maps to index 0, a
            // Power prefab to index 7.
            int index = System.Array.IndexOf(levelObjectCategories, levelObjectCategories.FirstOrDefault(x => x.sType == sType));

            // A category's list is created even when every prefab in it is excluded. A category
            // with no prefabs at all gets an empty list in the ordering pass below.
            if(objectBanks[index] == null)
            {
                objectBanks[index] = new List<GameObject>();
            }

            if (lO.includeInEditor)
            {
                objectBanks[index].Add(prefabs[i]);
            }
        }

        for (int i = 0; i < objectBanks.Length; i++)
        {
            // OrderBy is a stable sort, so prefabs with equal sortOrder keep their order from the
            // prefabs array.
            objectBanks[i] = (objectBanks[i] ?? new List<GameObject>()).OrderBy(g => g.GetComponent<LevelObject>().sortOrder).ToList();
        }
    }
}
