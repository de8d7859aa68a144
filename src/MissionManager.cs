using UnityEngine;

/// <summary>
/// Holds the missions and the one being played, loads the mission scene, and carries the mission's
/// results back to the lab. Survives scene loads.
/// </summary>
public class MissionManager : MonoBehaviour
{
    public static MissionManager Instance;

    /// <summary>Replay a completed mission as first played, judged by its target, not as a bonus mission.</summary>
    public static bool playWithOriginalMissionType;

    public Mission[] missions = new Mission[0];
    /// <summary>The mission chosen to play; when none is chosen GoToMission takes the next story mission.</summary>
    public Mission currentMission;
    /// <summary>Index into the mission's bonusScores while playing a bonus mission, else -1.</summary>
    public int bonusMissionTier = -1;

    public int fundingEarnedThisMission;
    public float timeSpentThisMission;
    bool rewardsPending;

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

    /// <summary>The chosen mission, else the one GoToMission would take (the lab reads it when a titan returns).</summary>
    public Mission GetCurrentMission()
    {
        return currentMission != null ? currentMission : NextStoryMission();
    }

    public Mission GetMissionFromID(Mission.MissionID missionID)
    {
        for (int i = 0; i < missions.Length; i++)
        {
            if (missions[i].missionID == missionID)
            {
                return missions[i];
            }
        }
        return null;
    }

    public bool IsBonusMission()
    {
        return bonusMissionTier > -1;
    }

    public void ResetBonusMission()
    {
        bonusMissionTier = -1;
    }

    public void ClearBonusMission()
    {
        bonusMissionTier = -1;
    }

    public void ResetMissionStats()
    {
        fundingEarnedThisMission = 0;
        timeSpentThisMission = 0f;
        rewardsPending = false;
    }

    public void MissionCompleted()
    {
        SaveManager.Instance.SetMissionCompleted(currentMission.missionID);
    }

    /// <summary>Records the finished mission's reward and time; the lab pays them out in CheckMissionRewards.</summary>
    public void SetNewBest(int score)
    {
        SaveManager.Instance.UpdateMissionProgress(currentMission.missionID, score);
        fundingEarnedThisMission = score;
        timeSpentThisMission = StatsManager.Instance.GetMissionStat(StatsManager.Stat.GameplayTime);
        rewardsPending = true;
    }

    /// <summary>Once per finished mission: adds its funding and counts down the slot downtimes.</summary>
    public void CheckMissionRewards()
    {
        if (!rewardsPending)
        {
            return;
        }
        rewardsPending = false;
        SaveManager.Instance.AdjustFunds(fundingEarnedThisMission);
        SaveManager.Instance.DecreaseDowntime();
    }

    /// <summary>
    /// A completed mission replayed without playWithOriginalMissionType is a bonus mission against
    /// the first bonus score above the best score so far (the last one once all are beaten).
    /// </summary>
    public void GoToMission()
    {
        if (currentMission == null)
        {
            currentMission = NextStoryMission();
        }
        bonusMissionTier = -1;
        Mission.MissionID id = currentMission.missionID;
        if (!playWithOriginalMissionType && currentMission.bonusScores.Length > 0 && SaveManager.Instance.IsMissionCompleted(id))
        {
            int best = SaveManager.Instance.gameProgress.missionProgress[(int)id].bestScore;
            bonusMissionTier = 0;
            while (bonusMissionTier < currentMission.bonusScores.Length - 1 && best >= currentMission.bonusScores[bonusMissionTier])
            {
                bonusMissionTier++;
            }
        }
        SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.Mission);
    }

    /// <summary>Skips the tutorial: when the next story mission is an uncompleted tutorial it is marked completed.</summary>
    public void AttemptBypassMission()
    {
        Mission next = NextStoryMission();
        if (next != null && next.missionType == Mission.MissionType.Tutorial && !SaveManager.Instance.IsMissionCompleted(next.missionID))
        {
            SaveManager.Instance.SetMissionCompleted(next.missionID);
            SaveManager.Instance.SaveGameProgress();
        }
    }

    /// <summary>The first mission in list order not yet completed, or the last one when all are.</summary>
    Mission NextStoryMission()
    {
        for (int i = 0; i < missions.Length; i++)
        {
            if (!SaveManager.Instance.IsMissionCompleted(missions[i].missionID))
            {
                return missions[i];
            }
        }
        return missions.Length > 0 ? missions[missions.Length - 1] : null;
    }
}
