using System;
using UnityEngine;

/// <summary>
/// Counts statistics for the current scene's mission and passes each change on to the lifetime
/// totals in SaveManager; holds the milestone targets.
/// </summary>
public class StatsManager : MonoBehaviour
{
    public static StatsManager Instance;

    /// <summary>Index into SaveManager's milestone data, so the order must stay fixed.</summary>
    public enum Stat
    {
        TotalMissionsCompleted, GameplayTime, MutationRounds, RadiationUsed, TitansCreated, TitansLevelledUp,
        BuildingsDestabilized, EnemyVehiclesDestroyed
    }

    [Serializable]
    public class MilestoneTier
    {
        public float target;
    }

    [Serializable]
    public class Milestone
    {
        public Stat stat;
        public MilestoneTier[] tiers;
    }

    public Milestone[] milestones;

    /// <summary>The funds held when this scene started.</summary>
    public int previousFundingAmount;

    private float[] missionStats = new float[Enum.GetValues(typeof(Stat)).Length];

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        if (SaveManager.Instance != null)
        {
            previousFundingAmount = SaveManager.Instance.TotalFunds();
        }
    }

    void Update()
    {
        if (GameplayManager.Instance != null && GameplayManager.Instance.IsMissionStarted() && !GameplayManager.Instance.gameover)
        {
            UpdateStat(Stat.GameplayTime, Time.deltaTime);
        }
    }

    public void UpdateStat(Stat stat, float amount)
    {
        missionStats[(int)stat] += amount;
        if (SaveManager.Instance != null)
        {
            SaveManager.Instance.UpdateStat(stat, amount);
        }
    }

    public float GetMissionStat(Stat stat)
    {
        return missionStats[(int)stat];
    }
}
