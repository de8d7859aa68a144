using UnityEngine;
using Steam;

/// <summary>
/// Persistent link to the Steam service: cloud copies of the save files, lifetime stats and the
/// mission leaderboards.
/// </summary>
public class SteamController : MonoBehaviour
{
    public static SteamController Instance;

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

    public void SaveFileToSteamCloud(string fileName, byte[] data)
    {
        SteamService.FileWrite(fileName, data);
    }

    /// <summary>The cloud copy of the file, or null when there is none.</summary>
    public byte[] LoadFileFromSteamCloud(string fileName)
    {
        return SteamService.FileRead(fileName);
    }

    /// <summary>Submits a score to the board; the board keeps the best.</summary>
    public void UpdateLeaderboard(int score, string boardName)
    {
        SteamService.UploadLeaderboardScore(boardName, score);
    }

    public void UpdateStat(float amount, StatsManager.Stat stat)
    {
        string statName = stat.ToString();
        SteamService.SetStat(statName, SteamService.GetStat(statName) + amount);
    }
}
