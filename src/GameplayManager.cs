using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

/// <summary>
/// Runs a mission: brings the titan in and grows it, starts the mission, keeps the score, the
/// HUD, big texts and compass markers, and ends the mission by its type's rule through the
/// game-over screen.
/// </summary>
public class GameplayManager : MonoBehaviour
{
    public static GameplayManager Instance;

    public PlayerHUD[] playerHUDs;
    public GameObject hudParent;
    public TMP_Text scoreDisplay;
    public TMP_Text timerDisplay;
    public TMP_Text bigText;
    /// <summary>Plays the state named after the hazard (Fire, Water, ...).</summary>
    public Animator damageDisplay;
    public GameObject compassMarkerPrefab;
    public Transform compassParent;
    public Destructible[] missionTargets;
    public GameOverScreen gameOverScreen;
    /// <summary>Seconds to hold out in a Survival mission.</summary>
    public float survivalTime = 180f;
    public float experiencePerPoint = 0.01f;

    public bool gameover;
    public bool cheating;

    private bool missionStarted;
    private int score;
    private List<PlayerController> players = new List<PlayerController>();
    private Dictionary<GameObject, Transform> compassTargets = new Dictionary<GameObject, Transform>();

    void Awake()
    {
        Instance = this;
    }

    IEnumerator Start()
    {
        Time.timeScale = 1f;
        if (SceneLoader.Instance != null)
        {
            SceneLoader.Instance.Disable();
        }
        if (MusicManager.Instance != null)
        {
            MusicManager.Instance.NewMissionMusic(MusicManager.Instance.NewRandomClip());
        }

        // Player one plays the titan brought from the lab; in co-op the other points get a copy.
        foreach (MonsterSpawnPoint point in FindObjectsOfType<MonsterSpawnPoint>())
        {
            GameObject monster = null;
            if (point.playerIndex == 0)
            {
                monster = MonsterManager.Instance.activeMonster;
                if (monster != null)
                {
                    monster.SetActive(true);
                    point.PlaceMonster(monster);
                }
                else
                {
                    monster = point.SpawnMonster();
                }
            }
            else if (!LabSpawner.singlePlayer)
            {
                monster = point.SpawnMonster();
            }
            if (monster != null)
            {
                players.Add(monster.GetComponent<PlayerController>());
            }
        }

        foreach (Destructible target in missionTargets)
        {
            target.MarkAsTarget();
        }
        UpdateScoreDisplay();

        // One frame for the titans' own Start (the controller takes its HUD, the mutator its
        // controller) before they grow.
        yield return null;

        Coroutine growth = null;
        for (int i = 0; i < players.Count; i++)
        {
            Coroutine c = StartCoroutine(players[i].GetComponent<Mutator>().GrowUp(i == 0));
            if (i == 0)
            {
                growth = c;
            }
        }
        if (growth != null)
        {
            yield return growth;
        }
        // The grown titan's left foot gives the footprints their shape and size.
        if (FootPrinter.Instance != null)
        {
            FootPrinter.Instance.MakeFootprintTexture();
        }
        missionStarted = true;
    }

    void Update()
    {
        foreach (KeyValuePair<GameObject, Transform> marker in compassTargets)
        {
            if (marker.Value != null)
            {
                // The marker turns on the HUD to point where the target lies from the camera's view.
                Vector3 toTarget = marker.Value.position - MainCamera.Instance.transform.position;
                toTarget.y = 0f;
                float angle = Vector3.SignedAngle(MainCamera.Instance.cameraForward, toTarget, Vector3.up);
                marker.Key.transform.localEulerAngles = new Vector3(0f, 0f, -angle);
            }
        }

        if (!missionStarted || gameover)
        {
            return;
        }
        Mission m = MissionManager.Instance.GetCurrentMission();
        int target = TargetScore();
        if (m.missionType == Mission.MissionType.Survival && !MissionManager.Instance.IsBonusMission())
        {
            float missionTime = StatsManager.Instance.GetMissionStat(StatsManager.Stat.GameplayTime);
            timerDisplay.text = Utilities.GetTimeFromFloat(Mathf.Max(0f, survivalTime - missionTime));
            if (missionTime >= survivalTime)
            {
                EndMission("SURVIVED!", true);
            }
        }
        else if (target > 0 && score >= target)
        {
            EndMission("TARGET REACHED!", true);
        }
    }

    /// <summary>
    /// The score that ends the mission: the bonus score of a bonus mission, else the target of a
    /// Target or Tutorial mission not yet completed (or replayed as first played); 0 for none.
    /// </summary>
    int TargetScore()
    {
        Mission m = MissionManager.Instance.GetCurrentMission();
        if (MissionManager.Instance.IsBonusMission())
        {
            return m.bonusScores[MissionManager.Instance.bonusMissionTier];
        }
        if (SaveManager.Instance.IsMissionCompleted(m.missionID) && !MissionManager.playWithOriginalMissionType)
        {
            return 0;
        }
        if (m.missionType == Mission.MissionType.Target || m.missionType == Mission.MissionType.Tutorial)
        {
            return m.targetScore;
        }
        return 0;
    }

    void EndMission(string result, bool success)
    {
        gameover = true;
        float time = StatsManager.Instance.GetMissionStat(StatsManager.Stat.GameplayTime);
        foreach (PlayerController pc in players)
        {
            MonsterData md = pc.GetComponent<MonsterData>();
            md.IncrementGameplayStat(MonsterData.GameplayStat.TotalMissionsPlayed, 1f);
            md.IncrementGameplayStat(MonsterData.GameplayStat.GameplayTime, time);
        }
        gameOverScreen.SetGameOver(result, success);
    }

    public bool IsMissionStarted()
    {
        return missionStarted;
    }

    public int GetScore()
    {
        return score;
    }

    /// <summary>
    /// Adds to the mission's reward and gives every titan in play research experience for it.
    /// </summary>
    public void ScorePoints(int points)
    {
        if (gameover)
        {
            return;
        }
        score += points;
        UpdateScoreDisplay();
        foreach (PlayerController pc in GetActivePlayers())
        {
            MonsterData md = pc.GetComponent<MonsterData>();
            md.IncrementGameplayStat(MonsterData.GameplayStat.TotalCashEarned, points);
            float fill = md.AddExperiencePoints(points * experiencePerPoint);
            if (pc.hud)
            {
                pc.hud.expFill.fillAmount = fill;
                pc.hud.expLabel.text = "RESEARCH LEVEL " + md.currentLevel;
            }
        }
    }

    void UpdateScoreDisplay()
    {
        scoreDisplay.text = "$" + score.ToString("N0");
    }

    /// <summary>
    /// Called by a titan whose energy ran out. When no titan in play is left alive the mission
    /// ends: a success only where there was a score to reach and it was reached, or no target
    /// at all outside Survival.
    /// </summary>
    public void PlayerExpired()
    {
        foreach (PlayerController pc in GetActivePlayers())
        {
            if (pc.IsAlive)
            {
                return;
            }
        }
        if (gameover)
        {
            return;
        }
        Mission m = MissionManager.Instance.GetCurrentMission();
        int target = TargetScore();
        bool success = target > 0 ? score >= target : m.missionType != Mission.MissionType.Survival || MissionManager.Instance.IsBonusMission();
        EndMission("OUT OF ENERGY", success);
    }

    /// <summary>
    /// The titans in play, also one still waiting for its controller to join (enemies find it from
    /// the start of the mission).
    /// </summary>
    public PlayerController[] GetActivePlayers()
    {
        List<PlayerController> active = new List<PlayerController>();
        foreach (PlayerController pc in players)
        {
            if (pc != null)
            {
                active.Add(pc);
            }
        }
        return active.ToArray();
    }

    public PlayerHUD GetPlayerHUD(int playerIndex)
    {
        return playerHUDs[playerIndex];
    }

    public void ToggleHUDVisibility(bool visible)
    {
        hudParent.SetActive(visible);
    }

    /// <summary>
    /// Big centre text; an empty string hides it.
    /// </summary>
    public void SetBigText(string text)
    {
        bigText.text = text;
        bigText.gameObject.SetActive(!string.IsNullOrEmpty(text));
    }

    public void DisplayDamage(MonsterData.HazardType hazardType)
    {
        damageDisplay.Play(hazardType.ToString(), 0, 0f);
    }

    /// <summary>
    /// A compass marker on the HUD that points at the target until TargetEliminated.
    /// </summary>
    public GameObject SetCompassTarget(Transform target)
    {
        GameObject marker = Instantiate(compassMarkerPrefab, compassParent);
        marker.SetActive(true);
        compassTargets[marker] = target;
        return marker;
    }

    public void TargetEliminated(GameObject marker)
    {
        compassTargets.Remove(marker);
        NotificationManager.Instance.NewBasicNotification("TARGET ELIMINATED", NotificationManager.NotificationType.Success);
    }
}
