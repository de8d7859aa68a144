/*
 * Runs an arena match. Awake builds one menu button per mode child, the chosen mode's
 * ArenaModeBase calls ConfigureArena, and Update then drives the countdown, pausing and carrier
 * scoring. Zones, arena points and eliminations report into AwardPoint, AwardMiniPoint or
 * CheckForWinner, which lead on to ScoreRoundPoint, EvaluateScores and GameOver. Between rounds
 * the ResetArena coroutine puts the mode's pieces back and advances currentRound. The static
 * gameplayActive flag gates all of this and is cleared while a reset or the end screen is running.
 */
using System.Collections;
using System.Collections.Generic;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ArenaManager : MonoBehaviour
{
	public static ArenaManager Instance;

	public enum ScoringMode
	{
		TargetScore,
		Lives
	}

	public static float defaultMonsterScale = 0.75f;

	public Material[] playerMaterials;

    /// <summary>
    /// Set in ConfigureArena from the active player count; the loops use it rather than the array
    /// length of four.
    /// </summary>
    private int playerCount = 0;

	private PlayerController[] players = new PlayerController[4];

	/// <summary>
	/// Points per player, or per team in team modes, where indices 2 and 3 are folded onto 0 and 1.
	/// </summary>
	public int[] playerScores = new int[4];

    private string[] playerColourNames = {"RED", "BLUE", "GREEN", "YELLOW"};

	public PlayerHUD[] playerHUDs;

	private int targetScore = 5;

	private float targetDuration = 60f;

	public Transform scoreDisplay;

	public UIControlHandler pauseScreen;

	public AudioClip[] musicTracks;

	public AudioClip gameoverSound;

	public AudioClip scorePointSound;

	public bool randomMode;

	private int roundScore;

	private int currentRound;

	/// <summary>
	/// Counts down while positive; -1 means no timer is running, either because the mode has none
	/// or because its expiry was already handled.
	/// </summary>
	private float gameTimer;

	public TMP_Text timerDisplay;

	private int winningIndex;

	public GameObject winnerDisplay;

	public UIControlHandler endGameOptions;

	public Animator resetOverlay;


	public Transform modesParent;

	public static bool gameplayActive;

	/// <summary>
	/// Set by SuddenDeath; once true, the next point ends the match whatever the totals are.
	/// </summary>
	private bool nextPointWins;

	public ArenaModeBase currentArenaModeBase;

	public GameObject arenaModeButtonPrefab;

	public Transform arenaModeButtonsParent;

	/// <summary>
	/// Either 0 or 1 in tower defense; the attacker is the other of the two.
	/// </summary>
	private int defendingIndex;

	public PlayerController activeCarrier;

	private float carrierChangeCooldown;

	/// <summary>
	/// Starts at zero, so the first carrier point is scored on the first Carrier frame, then one
	/// every 2 seconds.
	/// </summary>
	private float carrierScoreCooldown;

	private void Awake()
	{
		if (SceneLoader.Instance != null)
		{
			SceneLoader.Instance.Disable();
		}

		// Time.timeScale outlives scene loads, so a match left paused would otherwise start
		// frozen.
		Time.timeScale = 1f;

		Instance = this;

		// Static, so it is cleared here; ConfigureArena sets it once the mode is ready.
		gameplayActive = false;

		// In random mode one mode child is switched on at once, and its ArenaModeBase.Start begins
		// configuration without going through the menu.
		if (randomMode)
		{
			int modeIndex = Random.Range(0, modesParent.childCount);
			modesParent.GetChild(modeIndex).gameObject.SetActive(true);
		}

		arenaModeButtonsParent.gameObject.SetActive(true);

		for (int i = 0; i < modesParent.childCount; i++)
		{
			GameObject modeButton = Object.Instantiate(arenaModeButtonPrefab);
			modeButton.transform.parent = arenaModeButtonsParent.GetComponentInChildren<GridLayoutGroup>().transform;
			modeButton.transform.localScale = Vector3.one;
			modeButton.transform.localPosition = Vector3.zero;
			modeButton.transform.localRotation = Quaternion.identity;
			UIButton uiButton = modeButton.GetComponent<UIButton>();
			// Each button is given the mode's GameObject, label and icon; the mode's own Start
			// only runs once that object is active.
			uiButton.enableOnSubmit = modesParent.GetChild(i).gameObject;
			modeButton.GetComponent<TMP_Text>().text = modesParent.GetChild(i).GetComponent<ArenaModeBase>().displayName;
			modeButton.GetComponentInChildren<Image>().sprite = modesParent.GetChild(i).GetComponent<ArenaModeBase>().modeIcon;
		}

		arenaModeButtonsParent.GetComponent<UIAutofocus>().enabled = true;
	}

	public void PauseBattle()
	{
		pauseScreen.Enable();
		// With timeScale at 0, Time.deltaTime is 0, so the countdown and carrier cooldowns stop
		// while paused.
		Time.timeScale = 0f;
	}

	public void ResumeBattle()
	{
		pauseScreen.Disable();
		Time.timeScale = 1f;
	}

	private void Update()
	{
		if (gameplayActive)
		{
            for (int i = 0; i < playerCount; i++)
            {
                // Any active player's start button pauses the battle.
                Player player = PlayerManager.Instance.GetPlayer(i);
                if (player != null && player.GetButtonDown("start"))
                {
                    PauseBattle();
                }
            }

			float deltaTime = Time.deltaTime;

			// Example: at 75.4 seconds the display reads 1:15 and the timer keeps falling; the
			// first frame at or below zero drops into the next branch.
			if (gameTimer > 0f)
			{
				UpdateTimerDisplay();
				gameTimer -= deltaTime;
			}
			else if (gameTimer > -1f)
			{
				// Setting -1 makes this expiry branch run only once.
				gameTimer = -1f;

				if (currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.TowerDefense)
				{
					// When tower defense time runs out, the defenders held the city and take the
					// round.
					SetResultText(playerColourNames[defendingIndex] + " DEFENDS");
					AwardPoint(defendingIndex);
				}
				else
				{
					EvaluateScores();
				}
			}

			if (currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.Carrier)
			{
				carrierChangeCooldown -= deltaTime;
				carrierScoreCooldown -= deltaTime;

				if (carrierScoreCooldown <= 0)
				{
                    // Example: with targetScore 30 and one point every 2 seconds, a player must
                    // carry for 60 seconds in total to win.
                    AwardPoint(activeCarrier.spawnPoint.playerIndex);
					carrierScoreCooldown = 2;
				}
			}
		}
	}

	public void AddPlayer(PlayerController pc, int playerIndex)
	{
		players[playerIndex] = pc;
	}

	public PlayerController[] GetPlayers()
	{
		return players;
	}

	private void UpdateTimerDisplay()
	{
		string str = string.Empty;

		// Minutes first, then seconds padded to two digits.
		str += Mathf.FloorToInt(gameTimer / 60).ToString("N0");

		str += ":";

		str += Mathf.FloorToInt(gameTimer % 60).ToString("00");

		timerDisplay.text = str;
	}

	public IEnumerator ConfigureArena(ArenaModeBase arenaModeBase)
	{
		MusicManager.Instance.NewMissionMusic(MusicManager.Instance.NewRandomClip());
		SceneLoader.Instance.ResetForLoad();

		arenaModeButtonsParent.gameObject.SetActive(false);
		scoreDisplay.gameObject.SetActive(true);

		LevelEditor.ConfigureRoadNodes();

		currentArenaModeBase = arenaModeBase;

		// The player count and the players array are read only after this wait, so the AddPlayer
		// calls must have been made by then.
		yield return new WaitForSeconds(0.5f);

		playerCount = PlayerManager.Instance.GetActivePlayerCount();

		for (int i = 0; i < playerCount; i++)
		{
			for (int j = 0; j < arenaModeBase.addedUpgrades.Length; j++)
			{
				string message;
				players[i].GetComponent<MonsterData>().UnlockNewUpgrade(arenaModeBase.addedUpgrades[j], out message, 0);
			}

			players[i].GetComponent<Mutator>().UpdateForMonsterUpgrades();
		}

		if (currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.TowerDefense)
		{
			timerDisplay.text = string.Empty;
			targetScore = 3;

			// Picks defender 0 or 1; the spawn layout is turned 180 degrees when player 1 defends,
			// which swaps the sides.
			defendingIndex = Random.Range(0, 2);
			Transform spawnParent = currentArenaModeBase.GetComponentInChildren<MonsterSpawnPoint>(true).transform.parent;
			spawnParent.Rotate(0f, 180 * defendingIndex, 0f);

			for (int i = 0; i < playerCount; i++)
			{
				players[i].ResetToSpawnPoint();
			}

			StartCoroutine(SetupCityDefense());
		}
		else if (currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.EndZone)
		{
			gameTimer = -1f;
			targetScore = 3;
		}
		else if (currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.Sumo)
		{
			gameTimer = -1f;
			targetScore = 3;
		}
		else if (currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.Checkpoint)
		{
			// Of these modes, only Checkpoint starts the countdown from targetDuration; EndZone,
			// Sumo and Carrier set it to -1.
			gameTimer = targetDuration;
			NewCheckpoint();
		}
		else if (currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.Carrier)
		{
			gameTimer = -1f;
			targetScore = 30;
			// Player 0 starts as the carrier.
			ChangeCarrier(players[0]);
		}

		SceneLoader.Instance.Disable();

		gameplayActive = true;
	}

	public void AwardMiniPoint()
	{
		// The gameTimer check ignores cash-outs once the round has already been decided.
		if (currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.TowerDefense && gameTimer > -1f)
		{
			roundScore--;

			// SetupCityDefense sets roundScore to 4 each round, so the fourth point destroyed
			// gives the round to the attacker, (defendingIndex + 1) % 2.
			if (roundScore == 0)
			{
				int playerIndex = (defendingIndex + 1) % 2;
				gameTimer = -1f;
				SetResultText(playerColourNames[playerIndex] + " CONQUERS");
				AwardPoint(playerIndex);
			}
		}
	}

	/// <summary>
	/// The branch taken depends on the mode. EndZone and Checkpoint count the point through
	/// ScoreRoundPoint, which also ends the game in sudden death.
	/// </summary>
	public void AwardPoint(int playerIndex)
	{
		if (currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.Sumo)
		{

		}
		else if (currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.EndZone || currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.Checkpoint)
		{
			SetResultText(GetPlayerColourName(playerIndex) + " SCORES");

			ScoreRoundPoint(playerIndex);

			if (currentArenaModeBase.useTeams)
			{

			}
			else
			{
				players[playerIndex].UpdateArenaScore(playerScores[playerIndex]);
			}
		}
		else if (currentArenaModeBase.arenaMode == ArenaModeBase.ArenaMode.TowerDefense)
		{
			if (ScoreRoundPoint(playerIndex))
			{
				StartCoroutine(ResetArena());
			}
		}
		else
		{
			// For Carrier, a running total that ends the match at targetScore or on any point
			// during sudden death.
			playerScores[playerIndex]++;
			players[playerIndex].UpdateArenaScore(playerScores[playerIndex]);

			if (playerScores[playerIndex] >= targetScore || nextPointWins)
			{
				GameOver(playerIndex);
			}
		}
	}

	private bool ScoreRoundPoint(int playerIndex)
	{
		// In team modes players 2 and 3 score for teams 0 and 1.
		if (currentArenaModeBase.useTeams && playerIndex > 1)
		{
			playerIndex -= 2;
		}

		playerScores[playerIndex]++;



		// Each round's marker in scoreDisplay takes the scorer's colour; rounds beyond the last
		// marker are counted without one.
		if (currentRound < scoreDisplay.childCount)
		{
			scoreDisplay.GetChild(currentRound).GetComponent<Image>().color = PlayerManager.Instance.playerColours[playerIndex];
		}

		AudioManager.Instance.PlayOneoffSound(scorePointSound, 1f, 1f);

		if (nextPointWins)
		{
			GameOver(playerIndex);
			return false;
		}

		// Returns true only when the match goes on, so callers then run ResetArena; 3 points wins
		// outright, and when currentRound reaches 4 the totals decide.
		if (playerScores[playerIndex] >= 3)
		{
			GameOver(playerIndex);
			return false;
		}

		if (currentRound == 4)
		{
			EvaluateScores();
			return false;
		}

		return true;
	}

	/// <summary>
	/// Example: scores {2, 2, 1} leave two players on the top score, so sudden death follows; if
	/// all scores are zero, leader stays -1, which also means sudden death.
	/// </summary>
	private void EvaluateScores()
	{
		int topScore = 0;
		int leader = -1;

		for (int i = 0; i < playerCount; i++)
		{
			if (playerScores[i] > topScore)
			{
				topScore = playerScores[i];
				leader = i;
			}
		}

		if (leader == -1)
		{
			SuddenDeath();
		}
		else
		{
			int playersOnTopScore = 0;

			for (int j = 0; j < playerCount; j++)
			{
				if (playerScores[j] == topScore)
				{
					playersOnTopScore++;
				}
			}

			if (playersOnTopScore > 1)
			{
				SuddenDeath();
			}
			else
			{
				GameOver(leader);
			}
		}
	}

	private void SuddenDeath()
	{
		timerDisplay.text = "SUDDEN DEATH";
		nextPointWins = true;
		// Starts another round with nextPointWins set.
		StartCoroutine(ResetArena());
	}

	private void GameOver(int winningPlayerIndex)
	{
		gameplayActive = false;

		winningIndex = winningPlayerIndex;

		StartCoroutine(GameOverFlow());
	}

	private IEnumerator GameOverFlow()
	{
		SetResultText(GetPlayerColourName(winningIndex) + " WINS");

		AudioManager.Instance.PlayOneoffSound(gameoverSound, 1f, 1f);
		MusicManager.Instance.NewMusicLayers(false);

		// The end options appear two seconds after the win text and sound.
		yield return new WaitForSeconds(2f);

		endGameOptions.Enable();
	}

	private void SetResultText(string newText)
	{
		winnerDisplay.SetActive(true);

		foreach (TMP_Text text in winnerDisplay.GetComponentsInChildren<TMP_Text>())
		{
			text.text = newText;
		}
	}

	private void HideResultText()
	{
		winnerDisplay.SetActive(false);
	}

	public void PlayAgain()
	{
		SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.Arena);
	}

	public void ReturnToLab()
	{
		// As from a mission, the lab's titan comes back shown, so the lab packs it whole.
		MonsterManager.Instance.activeMonster.SetActive(true);
		SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.ArenaLab);
	}

	public IEnumerator ResetArena()
	{
		int highestScore = 0;

		// The highest score is taken before the round changes; Sumo sudden death uses it to choose
		// who returns.
		for (int i = 0; i < playerScores.Length; i++)
		{
			if (playerScores[i] > highestScore)
				highestScore = playerScores[i];
		}

		currentRound++;

		gameplayActive = false;

		MonsterHand[] mHands = FindObjectsOfType<MonsterHand>();

		// Objects held in monster hands are released before anything is moved back.
		for (int j = 0; j < mHands.Length; j++)
		{
			mHands[j].ReleaseObject();
		}

		yield return null;

		yield return new WaitForSeconds(1f);

		resetOverlay.Play("Reset");

		yield return new WaitForSeconds(0.5f);

		HideResultText();

		switch (currentArenaModeBase.arenaMode)
		{
			case ArenaModeBase.ArenaMode.EndZone:

				for (int k = 0; k < playerCount; k++)
				{
					players[k].enabled = true;
					players[k].ResetToSpawnPoint();
				}

				ArenaScoreZone[] zones = currentArenaModeBase.GetComponentsInChildren<ArenaScoreZone>();

				for (int l = 0; l < zones.Length; l++)
				{
					zones[l].ResetZone();
				}

				FindObjectOfType<SuperBoulder>().ResetPosition();
				break;
			case ArenaModeBase.ArenaMode.Sumo:

				for (int m = 0; m < playerCount; m++)
				{
					// Example: in sudden death with scores {2, 1, 2}, players 0 and 2 return and
					// player 1 is disabled and hidden; outside sudden death everyone returns.
					if ((nextPointWins && playerScores[m] == highestScore) || !nextPointWins)
					{
						players[m].enabled = true;
						players[m].ResetToSpawnPoint();
					}
					else if (nextPointWins && playerScores[m] < highestScore)
					{
						players[m].enabled = false;
						players[m].gameObject.SetActive(false);
					}
				}

				FindObjectOfType<ArenaBounds>().ResetTrigger();
				break;
			case ArenaModeBase.ArenaMode.TowerDefense:
				defendingIndex++;
				defendingIndex %= 2;
				Transform spawnParent = currentArenaModeBase.GetComponentInChildren<MonsterSpawnPoint>(true).transform.parent;
				// Sets the angle outright from the new defender, where ConfigureArena turns the
				// layout by it instead.
				spawnParent.localEulerAngles = new Vector3(0, 180 * defendingIndex, 0);

				for (int i = 0; i < playerCount; i++)
				{
					players[i].ResetToSpawnPoint();
				}

				// Gameplay resumes only after the city has been rebuilt.
				yield return StartCoroutine(SetupCityDefense());
				break;
		}

		gameplayActive = true;
	}

	public bool IsFinalPlayer()
	{
		int enabledPlayers = 0;

		for (int i = 0; i < playerCount; i++)
		{
			if (players[i].enabled)
			{
				enabledPlayers++;
			}
		}

		// Counts enabled controllers; one or none left means the round is over.
		if (enabledPlayers <= 1)
		{
			return true;
		}

		return false;
	}

	public void CheckForWinner()
	{
		if (IsFinalPlayer() && gameplayActive)
		{
			int playerIndex = -1;

			// The first enabled player takes the round.
			for (int i = 0; i < playerCount; i++)
			{
				if (players[i].enabled)
				{
					playerIndex = i;
					SetResultText(GetPlayerColourName(i) + " STANDS TALL");

					break;
				}
			}

			if (ScoreRoundPoint(playerIndex))
			{
				StartCoroutine(ResetArena());
			}
		}
	}

	public void NewCheckpoint()
	{
		ArenaBounds[] bounds = currentArenaModeBase.transform.GetComponentsInChildren<ArenaBounds>(true);

		int activeIndex = -1;

		for (int i = 0; i < bounds.Length; i++)
		{
			if (bounds[i].gameObject.activeSelf)
			{
				activeIndex = i;
				break;
			}
		}

		// Draws again until the index differs from the active one; with none active, activeIndex
		// is -1 and the first draw is accepted.
		int nextIndex = activeIndex;

		while (nextIndex == activeIndex)
		{
			nextIndex = UnityEngine.Random.Range(0, bounds.Length);
		}

		if (activeIndex >= 0)
			bounds[activeIndex].gameObject.SetActive(false);

		bounds[nextIndex].gameObject.SetActive(true);

		bounds[nextIndex].ResetTrigger();
	}

	public void ChangeCarrier(PlayerController pc)
	{
		// A half-second cooldown blocks another carrier change within that time; the display shows
		// a 1-based player number.
		if (carrierChangeCooldown <= 0f)
		{
			activeCarrier = pc;

			timerDisplay.text = "PLAYER " + (pc.spawnPoint.playerIndex + 1) + " IS IT!";

			carrierChangeCooldown = .5f;
		}
	}

	private string GetPlayerColourName(int playerIndex)
	{
		bool team = false;

		// Example: in team mode index 3 gives "BLUE TEAM" and index 2 gives "RED TEAM"; otherwise
		// the plain colour is used.
		if (playerIndex > 1 && currentArenaModeBase.useTeams)
		{
			team = true;
			playerIndex -= 2;
		}

		string str = playerColourNames[playerIndex];

		if (team)
			str += " TEAM";

		return str;
	}

	private IEnumerator SetupCityDefense()
	{
		// Each defense round restarts with 60 seconds and 4 points to destroy.
		gameTimer = 60f;
		roundScore = 4;

		// Old humans are destroyed and the roads rebuilt before the spawners refill the city.
		Human[] humans = FindObjectsOfType<Human>();

		for (int i = 0; i < humans.Length; i++)
		{
			Destroy(humans[i].gameObject);
		}

		LevelEditor.ConfigureRoads();
		LevelEditor.ConfigureRoadNodes();

		RandomSpawner[] rs = currentArenaModeBase.GetComponentsInChildren<RandomSpawner>();
		for (int i = 0; i < rs.Length; i++)
		{
			rs[i].Spawn();
		}

		yield return new WaitForSeconds(0.1f); // Ensure humans spawned before defense bases set

		ArenaPoint[] arenaPoints = currentArenaModeBase.GetComponentsInChildren<ArenaPoint>();

		for (int i = 0; i < arenaPoints.Length; i++)
		{
			// Every arena point takes the defender's material and index, so its cash-out counts
			// toward the attacker's conquest.
			arenaPoints[i].AssignPlayer(playerMaterials[defendingIndex], defendingIndex);
		}
	}
}
