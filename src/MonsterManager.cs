using UnityEngine;

/// <summary>
/// Holds the monster template and the shared monster assets, names new monsters, sets the
/// experience per level, and carries the active monster between scenes (it survives scene loads).
/// </summary>
public class MonsterManager : MonoBehaviour
{
    public static MonsterManager Instance;

    public enum MonsterLevel { l0, l1, l2, l3, l4, l5 }

    public Material eyeMaterial;
    public Material skinMaterial;
    public Mesh[] eyelids;
    public GameObject defaultMonster;
    public GameObject eyePrefab;
    public GameObject toothPrefab;
    public GameObject digitPrefab;
    public GameObject[] bits;
    /// <summary>One mesh per Mutator.BodyPart, in enum order.</summary>
    public Mesh[] partMeshDefaults;
    public Mesh[] partMeshColliderDefaults;
    /// <summary>Experience needed to leave level 0; each level needs this much more.</summary>
    public int experiencePerLevel = 120;

    /// <summary>The creature taken from the lab to a mission, kept as a child of this object.</summary>
    public GameObject activeMonster;

    static readonly string[] nameSyllables = { "GOR", "ZAR", "MOK", "THU", "RAX", "KRO", "VEL", "DON", "GRA", "ZIL", "BRO", "TOR", "NAK", "OOM" };

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>Two or three random syllables, e.g. "GORTHU".</summary>
    public string GetNewMonsterName()
    {
        string monsterName = string.Empty;
        int count = Random.Range(2, 4);
        for (int i = 0; i < count; i++)
        {
            monsterName += nameSyllables[Random.Range(0, nameSyllables.Length)];
        }
        return monsterName;
    }

    /// <summary>Experience needed to level up from the given level: 120 at level 0, 240 at level 1.</summary>
    public int GetExperienceTarget(int level)
    {
        return experiencePerLevel * (level + 1);
    }
}
