/*
 * Drives the Arena scene frame by frame through the Engine helpers. Input comes from ReInput
 * buttons, UI submits and bodies moved by hand, and results are read from canvas texts,
 * ArenaManager's score array and its gameplayActive flag. StartMatch is the shared setup: a mode
 * button, two joins and the wait for configuration. Assertions about resets, timers and wins rest
 * on how many frames ran before them, so a changed frame count can put an assertion on the other
 * side of a transition.
 */
using System.Linq;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>The arena from the start: a mode picked from its button, two players joining on their titans, then
/// each mode's scoring, the timer, pause and the end menu, through ArenaManager on the example's Arena scene.
/// Moving a body or titan part stands in for the pushes and falls the plain physics has no gravity or contact for.</summary>
public class ArenaTests : Engine {
    static ArenaManager Arena => ArenaManager.Instance;
    /// <summary>
    /// Index 0 is the RED side and index 1 the BLUE side in every assertion below; for example, a
    /// RED goal gives playerScores {1, 0}.
    /// </summary>
    static PlayerController Titan(int i) => Arena.GetPlayers()[i];
    /// <summary>
    /// Gives an empty string while the banner object is inactive, so asserting "" checks that the
    /// banner is hidden, not that its text was cleared.
    /// </summary>
    static string Winner => Find("Canvas/Winner").activeSelf ? Find("Canvas/Winner/Text").GetComponent<TMP_Text>().text : "";
    static string Timer => Find("Canvas/Timer").GetComponent<TMP_Text>().text;
    static Transform ModeObject(string mode) => Find("Arena/Modes/" + mode).transform;

    /// <summary>
    /// Holds the button for one frame and releases it for one, so the press and the release land in
    /// separate frames; each tap costs two frames.
    /// </summary>
    static void Tap(int player, string action) {
        var p = ReInput.players.GetPlayer(player);
        p.SetButton(action, true);
        Frames(1);
        p.SetButton(action, false);
        Frames(1);
    }

    /// <summary>Submits the mode's button, both players join on their titans' prompts, the match configures.</summary>
    static void StartMatch(string mode, bool load = true) {
        // load is false when the caller arrives from another scene, here through the ArenaLab's
        // Arena button, which has already loaded Arena.
        if (load) Load("Arena");
        // The mode buttons are taken to follow the order of Arena/Modes' children, so a mode's
        // sibling index is its button's index; the first test shows button 2, CHECKPOINT, starting
        // the Checkpoint mode.
        var button = Find("Canvas/ModeSelect/Grid").transform.GetChild(ModeObject(mode).GetSiblingIndex());
        EventSystem.current.Submit(button.gameObject);
        Frames(2);
        Tap(0, "UIEnter");
        Tap(1, "UIEnter");
        // Thirty frames cover the configuration, because right after the taps gameplayActive is
        // still false, as the first test checks.
        Frames(30);
    }

    static void Click(string path) => Find("Canvas/" + path).GetComponent<Button>().onClick.Invoke();

    /// <summary>The titan's hips reach a point (a walk or a shove in the game).</summary>
    static void Move(PlayerController pc, Vector3 to) {
        // The two frames let the move apply and let the mode's checks react before the caller
        // asserts.
        pc.hips.MovePosition(to);
        Frames(2);
    }

    [Fact]
    public void ModeButtonStartsTheModeAndBothPlayersJoinTheConfiguredMatch() {
        Load("Arena");
        var grid = Find("Canvas/ModeSelect/Grid").transform;
        // Cast<Transform> walks the grid's children with the Transform enumerator, which pins down
        // the button order that StartMatch relies on.
        Assert.Equal(new[] { "END ZONE", "SUMO", "CHECKPOINT", "IS IT", "CITY DEFENSE" }, grid.Cast<Transform>().Select(b => b.GetComponent<TMP_Text>().text));
        Assert.Same(grid.GetChild(0).gameObject, EventSystem.current.currentSelectedGameObject);
        EventSystem.current.Submit(grid.GetChild(2).gameObject);
        Frames(2);
        Assert.True(ModeObject("Checkpoint").gameObject.activeSelf);
        Assert.True(Find("Canvas/HUD1/JoinPrompt").activeSelf);
        Tap(0, "UIEnter");
        Tap(1, "UIEnter");
        Assert.False(Find("Canvas/HUD2/JoinPrompt").activeSelf);
        Assert.False(ArenaManager.gameplayActive);
        Frames(30);
        Assert.True(ArenaManager.gameplayActive);
        Assert.Equal(2, PlayerManager.Instance.GetActivePlayerCount());
        Assert.All(new[] { 0, 1 }, i => Assert.True(Titan(i).GetComponent<MonsterData>().HasUpgrade(MonsterUpgrade.UpgradeType.l1_stats_staminaPlus2)));
        Assert.Equal("0:59", Timer);
        Assert.False(Find("Canvas/ModeSelect").activeSelf);
        Assert.True(Find("Canvas/Rounds").activeSelf);
        Assert.Single(ModeObject("Checkpoint").GetComponentsInChildren<ArenaBounds>());
        Assert.Contains(Find("MusicManager").GetComponents<AudioSource>(), a => a.isPlaying && a.clip.name.StartsWith("MissionTrack"));
    }

    [Fact]
    public void BoulderInAGoalScoresOnePointForThatSideAndTheArenaResets() {
        StartMatch("EndZone");
        var boulder = Find("Arena/Modes/EndZone/Boulder").GetComponent<Rigidbody>();
        // A +z velocity change of 30 carries the boulder into the goal that scores for RED, and
        // the -z push below scores for BLUE.
        boulder.AddForce(new Vector3(0, 0, 30), ForceMode.VelocityChange);
        Frames(30);
        Assert.Equal("RED SCORES", Winner);
        Assert.Equal(new[] { 1, 0 }, Arena.playerScores.Take(2));
        Assert.Equal("1", Find("Canvas/HUD1/ArenaScore").GetComponent<TMP_Text>().text);
        Assert.Equal(Color.red, Find("Canvas/Rounds/Round1").GetComponent<Image>().color);
        // A goal stops play. After 80 frames play is back, the banner is hidden, the boulder is at
        // its start (0, 1.5, 0) and the overlay is in its Reset state.
        Assert.False(ArenaManager.gameplayActive);
        Frames(80);
        Assert.True(ArenaManager.gameplayActive);
        Assert.Equal("", Winner);
        Assert.Equal(new Vector3(0, 1.5f, 0), boulder.position);
        Assert.Equal("Reset", Find("Canvas/ResetOverlay").GetComponent<Animator>().currentStateName);
        boulder.AddForce(new Vector3(0, 0, -30), ForceMode.VelocityChange);
        Frames(30);
        Assert.Equal("BLUE SCORES", Winner);
    }

    [Fact]
    public void TheThirdGoalEndsTheMatchWithoutAnotherReset() {
        StartMatch("EndZone");
        var boulder = Find("Arena/Modes/EndZone/Boulder").GetComponent<Rigidbody>();
        for (int i = 0; i < 3; i++) {
            boulder.AddForce(new Vector3(0, 0, 30), ForceMode.VelocityChange);
            Frames(110);
        }
        Frames(30);
        Assert.Equal(3, Arena.playerScores[0]);
        Assert.Equal("RED WINS", Winner);
        Assert.False(ArenaManager.gameplayActive);
        Assert.True(Find("Canvas/EndMenu").activeSelf);
        Assert.NotEqual(new Vector3(0, 1.5f, 0), boulder.position);
    }

    [Fact]
    public void TitanOutOfTheRingLosesTheRoundAndTheLastStandingScores() {
        StartMatch("Sumo");
        // (10, 2, 0) lies outside the ring, so the titan is disabled within Move's two frames and
        // BLUE takes the round point.
        Move(Titan(0), new Vector3(10, 2, 0));
        Assert.False(Titan(0).enabled);
        Assert.Equal("BLUE STANDS TALL", Winner);
        Assert.Equal(1, Arena.playerScores[1]);
        Move(Titan(1), new Vector3(-10, 2, 0));
        Assert.True(Titan(1).enabled);
        Frames(80);
        Assert.True(Titan(0).enabled);
        Assert.Equal(new Vector3(0, 0, -3), Titan(0).spawnPoint.transform.position);
        Assert.True(ArenaManager.gameplayActive);
    }

    [Fact]
    public void ReachingTheActiveCheckpointScoresAndMovesIt() {
        StartMatch("Checkpoint");
        var first = ModeObject("Checkpoint").GetComponentsInChildren<ArenaBounds>().Single();
        Move(Titan(1), first.transform.position);
        Assert.Equal("BLUE SCORES", Winner);
        Assert.Equal(1, Arena.playerScores[1]);
        // Stepping off the first checkpoint. When the next one is read, the first is inactive and
        // a different ArenaBounds is the single active one.
        Move(Titan(1), Titan(1).spawnPoint.transform.position);
        var next = ModeObject("Checkpoint").GetComponentsInChildren<ArenaBounds>().Single();
        Assert.NotSame(first, next);
        Assert.False(first.gameObject.activeSelf);
        Move(Titan(0), next.transform.position);
        Assert.Equal(new[] { 1, 1 }, Arena.playerScores.Take(2));
        Assert.Equal("RED SCORES", Winner);
    }

    [Fact]
    public void FirstCarrierGainsAPointEveryTwoSecondsUpToTheTarget() {
        StartMatch("Carrier");
        Assert.Equal("PLAYER 1 IS IT!", Timer);
        Assert.Same(Titan(0), Arena.activeCarrier);
        int start = Arena.playerScores[0];
        Frames(200);
        Assert.Equal(start + 2, Arena.playerScores[0]);
        Frames(2900);
        // After 3100 frames in all, scoring has stopped at exactly the 30-point target with a RED
        // win, and BLUE, never the carrier, has 0.
        Assert.Equal(30, Arena.playerScores[0]);
        Assert.Equal("RED WINS", Winner);
        Assert.Equal(0, Arena.playerScores[1]);
    }

    [Fact]
    public void TouchingTheCarriersTitanMakesTheOtherTitanTheCarrier() {
        StartMatch("Carrier");
        // After twenty frames, BLUE's hips are moved onto RED's first hand, and that counts as a
        // touch.
        Frames(20);
        Move(Titan(1), Titan(0).hands[0].position);
        Assert.Equal("PLAYER 2 IS IT!", Timer);
        Frames(100);
        Assert.True(Arena.playerScores[1] > 0);
    }

    [Fact]
    public void AttackerConquersWithFourPiecesDownThenSidesSwapAndTheDefenderHoldsOnTime() {
        StartMatch("CityDefense");
        var city = ModeObject("CityDefense");
        var pieces = city.GetComponentsInChildren<ArenaPoint>();
        Assert.Equal(6, pieces.Length);
        int defender = pieces[0].playerIndex, attacker = 1 - defender;
        // The spawns face 180 degrees times the defender's index: 0° when RED defends and 180°
        // when BLUE does.
        Assert.Equal(180f * defender, city.Find("Spawns").localEulerAngles.y, 3);
        for (int i = 0; i < 4; i++) {
            // A downward velocity change of 30 topples a piece, and toppling four of the six, 15
            // frames apart, conquers the city.
            pieces[i].GetComponent<Rigidbody>().AddForce(new Vector3(0, -30, 0), ForceMode.VelocityChange);
            Frames(15);
        }
        Assert.Equal((attacker == 0 ? "RED" : "BLUE") + " CONQUERS", Winner);
        Assert.Equal(1, Arena.playerScores[attacker]);
        Frames(80);
        // After the 80-frame reset the sides swap: all six pieces belong to the former attacker,
        // and the spawns turn to match.
        pieces = city.GetComponentsInChildren<ArenaPoint>();
        Assert.Equal(6, pieces.Length);
        Assert.All(pieces, p => Assert.Equal(attacker, p.playerIndex));
        Assert.Equal(180f * attacker, city.Find("Spawns").localEulerAngles.y, 3);
        // 3030 frames with no piece knocked let the round time out, so the new defender holds and
        // gets its second point.
        Frames(3030);
        Assert.Equal((attacker == 0 ? "RED" : "BLUE") + " DEFENDS", Winner);
        Assert.Equal(2, Arena.playerScores[attacker]);
    }

    [Fact]
    public void TheMatchWinningCityRoundShowsTheWinner() {
        StartMatch("CityDefense");
        var city = ModeObject("CityDefense");
        // Each round knocks over four pieces of whichever side defends, so the attacker scores and
        // the sides swap. The loop ends once a match win stops gameplay, and five rounds bound it.
        for (int round = 0; round < 5 && ArenaManager.gameplayActive; round++) {
            foreach (var p in city.GetComponentsInChildren<ArenaPoint>().Take(4)) {
                p.GetComponent<Rigidbody>().AddForce(new Vector3(0, -30, 0), ForceMode.VelocityChange);
                Frames(15);
            }
            Frames(90);
        }
        int winner = Arena.playerScores[0] == 3 ? 0 : 1;
        Assert.Equal(3, Arena.playerScores[winner]);
        Assert.Equal((winner == 0 ? "RED" : "BLUE") + " WINS", Winner);
    }

    [Fact]
    public void TimerRunsOutIntoSuddenDeathWhoseNextPointWinsOnce() {
        StartMatch("Checkpoint");
        // 3000 frames with no points run the 0:59 timer out on a 0-0 tie, which leads to sudden
        // death and not to a win.
        Frames(3000);
        Assert.Equal("SUDDEN DEATH", Timer);
        // After 80 frames play resumes, and the next point both ends the match and leaves the
        // score at 1.
        Frames(80);
        Assert.True(ArenaManager.gameplayActive);
        Move(Titan(0), ModeObject("Checkpoint").GetComponentsInChildren<ArenaBounds>().Single().transform.position);
        Assert.Equal("RED WINS", Winner);
        // Assert.Single with a predicate demands exactly one source playing GameOver, so the clip
        // is not started on two sources.
        Assert.Single(Find("AudioManager").GetComponentsInChildren<AudioSource>(), a => a.isPlaying && a.clip.name == "GameOver");
        Assert.Equal(1, Arena.playerScores[0]);
    }

    [Fact]
    public void TimerRunsOutIntoAWinForTheSingleLeader() {
        StartMatch("Checkpoint");
        Move(Titan(1), ModeObject("Checkpoint").GetComponentsInChildren<ArenaBounds>().Single().transform.position);
        Frames(3000);
        Assert.Equal("BLUE WINS", Winner);
        Assert.False(ArenaManager.gameplayActive);
    }

    [Fact]
    public void StartPausesResumeContinuesAndTheEndMenuPlaysAgainOrReturnsToTheLab() {
        StartMatch("Sumo");
        ReInput.players.GetPlayer(1).SetButton("start", true);
        Frames(1);
        Assert.Equal(0f, Time.timeScale);
        Assert.True(Find("Canvas/Pause").activeSelf);
        Frames(50);
        Find("Canvas/Pause/Resume").GetComponent<Button>().onClick.Invoke();
        Assert.Equal(1f, Time.timeScale);
        Assert.False(Find("Canvas/Pause").activeSelf);
        // Three knockouts of RED, each followed by 90 frames for the round to end and reset, give
        // BLUE 3 points.
        for (int i = 0; i < 3; i++) {
            Move(Titan(0), new Vector3(10, 2, 0));
            Frames(90);
        }
        Assert.Equal("BLUE WINS", Winner);
        Frames(30);
        Assert.True(Find("Canvas/EndMenu").activeSelf);
        // Play Again reloads Arena at its mode select with the scores cleared, and ReturnToLab
        // then loads the ArenaLab scene.
        Find("Canvas/EndMenu/PlayAgain").GetComponent<Button>().onClick.Invoke();
        Frames(2);
        Assert.Equal("Arena", Host.ActiveScene);
        Assert.True(Find("Canvas/ModeSelect").activeSelf);
        Assert.Equal(0, Arena.playerScores[1]);
        Arena.ReturnToLab();
        Frames(2);
        Assert.Equal("ArenaLab", Host.ActiveScene);
        Assert.NotNull(ArenaLabManager.Instance);
    }

    [Fact]
    public void ATitanSavedInTheArenaLabComesBackFromTheMatchAndLoadsFromItsSlot() {
        Load("ArenaLab");
        Frames(250);
        Click("MainLab/Default");
        // The default titan is saved to slot 3; then the lab's Arena button loads Arena, which is
        // why StartMatch must not load it again.
        Click("MainLab/Save");
        Click("Slots/Slot3");
        Frames(10);
        Click("MainLab/Arena");
        Frames(2);
        StartMatch("Sumo", false);
        for (int i = 0; i < 3; i++) {
            Move(Titan(0), new Vector3(10, 2, 0));
            Frames(90);
        }
        Frames(30);
        // Returning to the lab writes the titan back, as the notification confirms, and loading
        // slot 3 then gives the saved titan with its six DigitToe parts.
        Click("EndMenu/ReturnToLab");
        Frames(250);
        Assert.True(Find("Canvas/MainLab").activeSelf);
        Assert.Equal("CREATURE SAVED SUCCESSFULLY", Find("NotificationManager/Notification/Message").GetComponent<TMP_Text>().text);
        Click("MainLab/Load");
        Click("Slots/Slot3");
        Frames(10);
        var titan = LabSpawner.Instance.GetActiveTube().currentOccupant;
        Assert.Equal("DONGRAZIL", titan.name);
        Assert.Equal(6, titan.GetComponentsInChildren<MutablePart>().Count(p => p.name.StartsWith("DigitToe")));
    }

    [Fact]
    public void AShakeSettlesBackWhereTheCameraStood() {
        Load("Arena");
        SettingsManager.screenShake = true;
        var cam = Find("ArenaCamera/MainCamera");
        Vector3 rest = cam.transform.localPosition;
        // One frame after ScreenShake(300f) the camera is off its rest position, and 200 frames
        // later it must be back within 0.01 of it.
        cam.GetComponent<MainCamera>().ScreenShake(300f);
        Frames(1);
        Assert.NotEqual(rest, cam.transform.localPosition);
        Frames(200);
        Assert.True(Vector3.Distance(rest, cam.transform.localPosition) < 0.01f);
    }
}
