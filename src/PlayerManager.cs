/*
 * Caches every Rewired player once, in the surviving instance's Awake, and keeps a matching array
 * of join flags. Lookups read the cached array, ActivatePlayer sets a flag, and
 * GetActivePlayerCount counts the set flags.
 */
using UnityEngine;
using Rewired;

/// <summary>
/// Persistent list of the Rewired players and which of them have joined the game.
/// </summary>
public class PlayerManager : MonoBehaviour
{
    public static PlayerManager Instance;

    public Color[] playerColours;

    private Player[] players;
    private bool[] activePlayers;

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
            return;
        }
        // A duplicate returns before this point, so only the kept instance builds the arrays.
        players = new Player[ReInput.players.playerCount];
        for (int i = 0; i < players.Length; i++)
        {
            players[i] = ReInput.players.GetPlayer(i);
        }
        activePlayers = new bool[players.Length];
    }

    public Player[] AllPlayers()
    {
        return players;
    }

    /// <summary>The player with that index, or null when there is none.</summary>
    public Player GetPlayer(int index)
    {
        // With two players, index 2 or -1 gives null instead of throwing.
        return index >= 0 && index < players.Length ? players[index] : null;
    }

    public Player PlayerOne()
    {
        return GetPlayer(0);
    }

    public Player PlayerTwo()
    {
        return GetPlayer(1);
    }

    public bool IsPlayerActive(int index)
    {
        // Unlike GetPlayer, this and ActivatePlayer need an index below the player count.
        return activePlayers[index];
    }

    public void ActivatePlayer(int index)
    {
        activePlayers[index] = true;
    }

    public int GetActivePlayerCount()
    {
        // Activating an index twice still counts it once.
        int count = 0;
        for (int i = 0; i < activePlayers.Length; i++)
        {
            if (activePlayers[i]) count++;
        }
        return count;
    }
}
