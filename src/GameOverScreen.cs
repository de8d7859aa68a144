/*
 * Runs the end-of-mission results screen. SetGameOver activates it, writes the result into every
 * text under resultText and starts the GameOverFlow coroutine. The coroutine counts up the mission
 * reward and play time, shows the token reward and a verdict, then reveals the continue options.
 * Every pause and count-up uses unscaled time and ends early once Update sees UIEnter. On success
 * it marks the mission complete and focuses the continue button. Either way, it then records the
 * new best, clears the bonus mission and grants lab tokens.
 */
using UnityEngine;
using System.Collections;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class GameOverScreen : MonoBehaviour {

    public GameObject resultText;
    public GameObject continueOptions;
    public Selectable continueButton;
    public Selectable returnButton;

    public TMP_Text totalRewardText = null;
    public TMP_Text targetScoreText = null;
    public TMP_Text timeText;
    public TMP_Text tokenRewardText;
    public TMP_Text totalFundingText;
    public TMP_Text gameplayCommentText;

    public GameObject skipPrompt;

    /// <summary>
    /// Once set it stays set, so every remaining pause is skipped and each count-up jumps straight
    /// to its final value.
    /// </summary>
    bool skipFlow;

    public RectTransform[] actionShots;

    IEnumerator GameOverFlow(bool success)
    {
        FindObjectOfType<ResourceManager>().CleanupResources();

        GameplayCamera.Instance.ActivateCinemaCamera(true);

        MonsterData activeMonsterData = MonsterManager.Instance.activeMonster.GetComponent<MonsterData>();

        int currentExp = activeMonsterData.experiencePoints;
        int targetExp = MonsterManager.Instance.GetExperienceTarget(activeMonsterData.currentLevel + 1);

        float expProgress = (float)currentExp / targetExp;

        PlayerController pc = FindObjectOfType<PlayerController>();

        int missionRewards = GameplayManager.Instance.GetScore();
        
        totalRewardText.text = "$0";
        timeText.text = "0:00";

        int initFunding = StatsManager.Instance.previousFundingAmount;
        totalFundingText.text = initFunding.ToString("N0");
                
        tokenRewardText.text = "1";
        if (SaveManager.creativeMode)
        {
            tokenRewardText.text = "-";
        }


        Mission m = MissionManager.Instance.GetCurrentMission();
        // The target line is hidden for non-bonus missions that are already completed or are not
        // Target missions. Because && binds tighter than ||, a bonus mission always shows it.
        if (SaveManager.Instance.IsMissionCompleted(m.missionID) && !MissionManager.Instance.IsBonusMission() || m.missionType != Mission.MissionType.Target && !MissionManager.Instance.IsBonusMission())
        {
            targetScoreText.gameObject.SetActive(false);
        }
        else
        {
            if (MissionManager.Instance.IsBonusMission())
            {
                targetScoreText.text = "$" + m.bonusScores[MissionManager.Instance.bonusMissionTier].ToString("N0");
            }
            else
            {
                if (m.missionType == Mission.MissionType.Target)
                {
                    targetScoreText.text = "$" + m.targetScore.ToString("N0");
                }
            }
        }

        int tokensReward = 0;
        // Bonus tokens are the reward integer-divided by tokenRatio, e.g. 2500 / 1000 = 2.
        // Tutorials, and a ratio of 0 or less, give none. The base token is added when tokens are
        // granted at the end.
        if(m.tokenRatio > 0 && m.missionType!=Mission.MissionType.Tutorial)
        {
            tokensReward += missionRewards / m.tokenRatio;
        }
        

        continueOptions.SetActive(false);

        float timer = 0;
        // Unscaled time keeps these waits running even when Time.timeScale is 0.
        while (timer < 1f && !skipFlow)
        {
            timer += Time.unscaledDeltaTime;
            yield return null;
        }

        if(success == false)
        {
            MusicManager.Instance.NewMusicLayers(true);
        }

        timer = 0;
        while (timer < 1f && !skipFlow)
        {
            timer += Time.unscaledDeltaTime;
            // Lerp clamps its t at 1, so the last frame's overshoot never shows more than the
            // reward. The line after the loop writes the exact figure however the loop ends.
            totalRewardText.text = "$" + Mathf.Lerp(0, missionRewards, timer).ToString("N0");
            AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Select);
            yield return null;
        }
        totalRewardText.text = "$" + missionRewards.ToString("N0");

        timer = 0;
        while (timer < 0.5f && !skipFlow)
        {
            timer += Time.unscaledDeltaTime;
            yield return null;
        }

        float timePlayed = StatsManager.Instance.GetMissionStat(StatsManager.Stat.GameplayTime);

        timer = 0;
        while(timer < 1f && !skipFlow)
        {
            timer += Time.unscaledDeltaTime;
            float timeAmount = Mathf.Lerp(0f, timePlayed, timer);
            timeText.text = Utilities.GetTimeFromFloat(timeAmount);
            AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Select);
            yield return null;
        }
        timeText.text = Utilities.GetTimeFromFloat(timePlayed);

        timer = 0;
        while (timer < 0.5f && !skipFlow)
        {
            timer += Time.unscaledDeltaTime;
            yield return null;
        }


        // Creative mode keeps the "-" display, yet the call at the end still passes 1 +
        // tokensReward.
        if (tokensReward > 0 && !SaveManager.creativeMode)
        {
            tokenRewardText.text = "1 + " + tokensReward.ToString();
            AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Submit);
        }

        timer = 0;
        while (timer < 0.5f && !skipFlow)
        {
            timer += Time.unscaledDeltaTime;
            yield return null;
        }


        // Graded verdicts use reward over target on a first Target attempt, or reward over the
        // tier's bonus score on bonus missions. For example, 1300 / 1000 = 1.3 gives AMAZING JOB!.
        if (m.missionType == Mission.MissionType.Target && !SaveManager.Instance.IsMissionCompleted(m.missionID) && !MissionManager.playWithOriginalMissionType)
        {
            int targetScore = m.targetScore;
            float percentage = (float)missionRewards / targetScore;
            SelectGameplayComment(percentage);
        }
        else if(MissionManager.Instance.IsBonusMission())
        {
            int bonusScore = m.bonusScores[MissionManager.Instance.bonusMissionTier];
            float percentage = (float)missionRewards / bonusScore;
            SelectGameplayComment(percentage);
        }
        else if(success || SaveManager.Instance.IsMissionCompleted(m.missionID) && !MissionManager.playWithOriginalMissionType)
        {
            gameplayCommentText.text = "GREAT JOB!";
        }
        else
        {
            gameplayCommentText.text = "BETTER LUCK NEXT TIME";
        }

        gameplayCommentText.gameObject.SetActive(true);

        timer = 0;
        while (timer < 0.5f && !skipFlow)
        {
            timer += Time.unscaledDeltaTime;
            yield return null;
        }

        continueOptions.SetActive(true);

        skipPrompt.SetActive(false);

        if (success)
        {
            MissionManager.Instance.MissionCompleted();

            continueButton.gameObject.SetActive(true);

            // The button both receives a select event and becomes the EventSystem's current
            // selection.
            continueButton.OnSelect(new BaseEventData(EventSystem.current));
            EventSystem.current.SetSelectedGameObject(continueButton.gameObject);

            returnButton.gameObject.SetActive(false);
        }

        MissionManager.Instance.SetNewBest(missionRewards);
        MissionManager.Instance.ClearBonusMission();

        // Tokens are granted on failure as well: the base 1 plus any bonus.
        SaveManager.Instance.AdjustLabTokens(1 + tokensReward);
        
    }

    private void Update()
    {
        // Only the first UIEnter press matters; the flag is never cleared in this class.
        if(!skipFlow && PlayerManager.Instance.PlayerOne().GetButtonDown("UIEnter"))
        {
            skipFlow = true;
        }
    }

    void SelectGameplayComment(float percent)
    {
        // Bands are checked in ascending order with strict less-than, so each threshold falls into
        // the band above it: exactly 1.0 gives GREAT JOB!, and 0.5 gives HALF-WAY THERE!.
        if(percent < 0.1f)
        {
            gameplayCommentText.text = "FAILURE! RETURN TO THE LAB!";
        }
        else if(percent < 0.2f)
        {
            gameplayCommentText.text = "FAILURE! THIS TITAN IS INADEQUATE!";
        }
        else if(percent < 0.3f)
        {
            gameplayCommentText.text = "FAILURE! CONSIDER A NEW TITAN!";
        }
        else if(percent < 0.4f)
        {
            gameplayCommentText.text = "FAILURE! NEEDS IMPROVEMENT!";
        }
        else if(percent < 0.5f)
        {
            gameplayCommentText.text = "FAILURE! NOT GOOD ENOUGH!";
        }
        else if(percent < 0.6f)
        {
            gameplayCommentText.text = "HALF-WAY THERE!";
        }
        else if(percent < 0.7f)
        {
            gameplayCommentText.text = "CLOSE. BUT NOT GOOD ENOUGH";
        }
        else if(percent < 0.8f)
        {
            gameplayCommentText.text = "NOT BAD. KEEP GOING!";
        }
        else if(percent < 0.9f)
        {
            gameplayCommentText.text = "GOOD EFFORT!";
        }
        else if (percent < 1f)
        {
            gameplayCommentText.text = "SO CLOSE! TRY AGAIN!";
        }
        else if(percent < 1.2f)
        {
            gameplayCommentText.text = "GREAT JOB!";
        }
        else if(percent < 1.4f)
        {
            gameplayCommentText.text = "AMAZING JOB!";
        }
        else if(percent < 1.6f)
        {
            gameplayCommentText.text = "OUTSTANDING JOB!";
        }
        else
        {
            gameplayCommentText.text = "WOW! YOU KILLED IT!";
        }
    }

    public void SetGameOver(string result, bool success)
    {
        // Activation must come first, because StartCoroutine fails on an inactive object.
        gameObject.SetActive(true);
        // The coroutine runs synchronously up to its first yield, so the reward, time and target
        // texts are set before the result string is written below.
        StartCoroutine(GameOverFlow(success));

        TMP_Text[] texts = resultText.GetComponentsInChildren<TMP_Text>();
        for (int i = 0; i < texts.Length; i++)
        {
            texts[i].text = result;
        }
    }
}
