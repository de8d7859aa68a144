using UnityEngine;

/// <summary>
/// One mission asset: its id (the index into the saved mission progress), its kind and the scores
/// it is judged by.
/// </summary>
public class Mission : ScriptableObject
{
    public enum MissionID { Tutorial, Mission1, Mission2, Mission3, Mission4, Mission5 }
    public enum MissionType { Tutorial, Target, Survival, Global }

    public MissionID missionID;
    public MissionType missionType;
    public int targetScore;
    public int[] bonusScores = new int[0];
    /// <summary>Mission reward per extra lab token; 0 gives none.</summary>
    public int tokenRatio;
    public int masteryScore;
}
