using UnityEngine;

/// <summary>
/// Where one player's titan enters the level. In the arena it spawns the titan when its mode
/// starts and registers it with the ArenaManager.
/// </summary>
public class MonsterSpawnPoint : MonoBehaviour
{
    public int playerIndex;

    /// <summary>In the arena every point spawns; a player who has not joined yet joins on the titan's prompt.</summary>
    void Start()
    {
        if (ArenaManager.Instance != null)
        {
            SpawnMonster();
        }
    }

    /// <summary>
    /// Makes a copy of the active titan (or the default one when none is set), stands it here
    /// and hands it to this point's player.
    /// </summary>
    public GameObject SpawnMonster()
    {
        GameObject source = MonsterManager.Instance.activeMonster != null ? MonsterManager.Instance.activeMonster : MonsterManager.Instance.defaultMonster;
        GameObject monster = Instantiate(source);
        monster.transform.parent = null;
        monster.SetActive(true);
        // The arena adds upgrades to the copy, which rebuilds its limbs, so the copy's mutator must be
        // configured: a titan packed as it left the lab is loaded from that data (as the lab loads a
        // saved titan), one without data is configured as it is.
        if (ArenaManager.Instance != null)
        {
            MonsterData.SavedMonsterData data = source.GetComponent<MonsterData>().data;
            if (data != null && data.meshDatas != null)
                monster.GetComponent<MonsterData>().LoadMonster(data);
            else
                monster.GetComponent<Mutator>().Configure();
        }
        return PlaceMonster(monster);
    }

    /// <summary>
    /// Stands a titan on this point, facing its way, and binds it to this point's player.
    /// </summary>
    public GameObject PlaceMonster(GameObject monster)
    {
        PlayerController pc = monster.GetComponent<PlayerController>();
        pc.spawnPoint = this;
        // Off first, so enabling runs OnEnable again with this point's player.
        pc.enabled = false;
        pc.AssignPlayer(playerIndex);
        pc.ResetToSpawnPoint();

        if (ArenaManager.Instance != null)
        {
            ArenaManager.Instance.AddPlayer(pc, playerIndex);
        }
        return monster;
    }
}
