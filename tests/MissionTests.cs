/*
 * Drives the mission scene through player one's Rewired input and the game's singletons, then
 * checks the titan, the HUD, the city and the save data as the game leaves them. Small static
 * helpers read live state on every access: the active monster's PlayerController, player one's
 * HUD, the HUD's stamina and energy fills, and the score. Because stamina and energy come from the
 * fill bars, assertions compare what the HUD shows. Hold presses or releases a button over one
 * frame, Tap builds on Hold, and Play loads the mission, grants upgrades, waits out the intro and
 * joins. Most tests start with Play; the rest load the scene themselves to look at states before
 * joining or to change the setup first.
 */
using System;
using System.IO;
using System.Linq;
using Rewired;
using TMPro;
using UnityEngine;
using Xunit;
using UT = MonsterUpgrade.UpgradeType;

/// <summary>The mission scene: the titan's growth, controls, powers and damage, the city's destruction, the enemy
/// vehicle, the cameras, screenshots and the environment, through the game's own code.</summary>
public class MissionTests : Engine {
    /// <summary>
    /// Player one's Rewired player; SetButton and SetAxis on it are how every test feeds input to
    /// the titan.
    /// </summary>
    static Player P1 => ReInput.players.GetPlayer(0);
    /// <summary>
    /// Looked up again on each use, so it follows whichever monster MonsterManager holds as active
    /// at that moment.
    /// </summary>
    static PlayerController Titan => MonsterManager.Instance.activeMonster.GetComponent<PlayerController>();
    static PlayerHUD Hud => GameplayManager.Instance.GetPlayerHUD(0);
    /// <summary>
    /// Fill amounts, so 1 means a full bar and a cost shows as a fraction of the bar rather than in
    /// stat points.
    /// </summary>
    static float Stamina => Hud.staminaFill.fillAmount;
    static float Energy => Hud.energyFill.fillAmount;
    static int Score => GameplayManager.Instance.GetScore();
    static T Get<T>(string path) => Find(path).GetComponent<T>();
    /// <summary>
    /// Setting the button and then running one frame lets the caller assert the effect of the press
    /// or release straight after the call.
    /// </summary>
    static void Hold(string action, bool down) { P1.SetButton(action, down); Frames(1); }
    /// <summary>
    /// The button stays down for the given number of frames and the release costs one more frame.
    /// For example, Tap("Game_RightFoot", 3) holds for three frames and returns four frames after
    /// it began.
    /// </summary>
    static void Tap(string action, int frames = 1) { Hold(action, true); Frames(frames - 1); Hold(action, false); }

    /// <summary>Opens the mission (the lab's default titan, given these upgrades before it is placed), waits out
    /// the growth and joins as player one. The truck's gun is off unless wanted.</summary>
    static void Play(bool gun, params UT[] upgrades) {
        Host.LoadSceneNow("Mission");
        // The handler removes itself before doing anything, so it runs once, at the start of the
        // first frame after the load, and adds the upgrades only once.
        Action give = null;
        give = () => { Host.FrameStarted -= give; MonsterManager.Instance.activeMonster.GetComponent<MonsterData>().unlockedUpgrades.AddRange(upgrades); };
        Host.FrameStarted += give;
        // Set straight after the load so that, with gun false, the truck never fires on its own
        // during the test.
        UnityEngine.Object.FindObjectOfType<Turret>().automatic = gun;
        // 320 frames covers the growth and countdown: the first test shows the mission still
        // waiting at frame 201 and running by frame 311. UIEnter then joins player one.
        Frames(320);
        Tap("UIEnter");
    }

    /// <summary>
    /// Walks the intro on the frame clock without Play, then ends a Target mission with two hits.
    /// The power station's 500 stays under the lowered target, and the office's reward takes the
    /// score past it. This brings up the success screen, marks the mission completed and pays one
    /// lab token.
    /// </summary>
    [Fact]
    public void TitanGrowsCountsDownThenTheTargetEndsTheMissionWithItsTally() {
        Host.LoadSceneNow("Mission");
        UnityEngine.Object.FindObjectOfType<Turret>().automatic = false;
        Frames(201);
        Assert.Equal("READY", Get<TMP_Text>("Canvas/HUD/BigText").text);
        Assert.False(GameplayManager.Instance.IsMissionStarted());
        Assert.True(Titan.transform.localScale.x < 1f);
        Frames(110);
        Assert.True(GameplayManager.Instance.IsMissionStarted());
        Assert.Equal(Vector3.one, Titan.transform.localScale);
        Assert.False(Find("Canvas/HUD/BigText").activeSelf);

        var mission = MissionManager.Instance.GetCurrentMission();
        Assert.Equal(Mission.MissionType.Target, mission.missionType);
        // With the target at 700, the result depends only on the two hits below: the station's 500
        // must not end the mission and the office's reward must.
        mission.targetScore = 700;
        Get<PowerStation>("City/Block5,1/PowerStation").ProcessHit(100f);
        Frames(2);
        Assert.Equal(500, Score);
        // The "N0" format adds thousands separators, so a score of 1200 is expected to read
        // "$1,200".
        Assert.Equal("$" + Score.ToString("N0"), Get<TMP_Text>("Canvas/HUD/Score").text);
        Assert.False(Find("Canvas/GameOver").activeSelf);
        // Read before the winning hit so the payout can be checked as exactly one more token.
        int tokens = SaveManager.Instance.gameProgress.labTokens;
        Find("City/Block2,1/Building").GetComponent<ProceduralStructure>().ProcessHit(100f);
        Frames(2);
        Assert.True(GameplayManager.Instance.gameover);
        Assert.Equal("TARGET REACHED!", Get<TMP_Text>("Canvas/GameOver/Result/Title").text);
        // The 400 frames give the game-over screen time to fill in its reward, target, time and
        // verdict before they are read.
        Frames(400);
        Assert.Equal("$" + Score.ToString("N0"), Get<TMP_Text>("Canvas/GameOver/Reward").text);
        Assert.Equal("$700", Get<TMP_Text>("Canvas/GameOver/Target").text);
        Assert.StartsWith("0:0", Get<TMP_Text>("Canvas/GameOver/Time").text);
        Assert.Equal("GREAT JOB!", Get<TMP_Text>("Canvas/GameOver/Verdict").text);
        Assert.True(Find("Canvas/GameOver/Options/Continue").activeSelf);
        Assert.True(SaveManager.Instance.IsMissionCompleted(mission.missionID));
        Assert.Equal(tokens + 1, SaveManager.Instance.gameProgress.labTokens);
    }

    /// <summary>
    /// Switches the current mission to the first Survival mission in MissionManager's list and
    /// shortens its time to 2 seconds. The 420 frames then cover the intro plus the countdown to
    /// 0:00. The result is a success screen with no target line.
    /// </summary>
    [Fact]
    public void SurvivalCountsDownAndEndsInSuccessWithoutTarget() {
        Load("Mission");
        MissionManager.Instance.currentMission = MissionManager.Instance.missions.First(m => m.missionType == Mission.MissionType.Survival);
        GameplayManager.Instance.survivalTime = 2f;
        Frames(420);
        Assert.Equal("0:00", Get<TMP_Text>("Canvas/HUD/Timer").text);
        Assert.Equal("SURVIVED!", Get<TMP_Text>("Canvas/GameOver/Result/Title").text);
        Assert.False(Find("Canvas/GameOver/Target").activeSelf);
        Frames(400);
        Assert.Equal("GREAT JOB!", Get<TMP_Text>("Canvas/GameOver/Verdict").text);
    }

    [Fact]
    public void StickWalksFootButtonsStepAndAQuickTapKicks() {
        Play(false);
        var torso = Titan.torso;
        float z = torso.position.z;
        // Holding the vertical axis at 1 for 40 frames must carry the torso more than one unit
        // along +z.
        P1.SetAxis("Game_PlayerVerticalAxis", 1f);
        Frames(40);
        P1.SetAxis("Game_PlayerVerticalAxis", 0f);
        Assert.True(torso.position.z > z + 1f, "the titan walks the way the camera looks");
        Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<Projector>());

        Rigidbody left = Titan.leftFeet[0].GetComponent<Rigidbody>(), right = Titan.rightFeet[0].GetComponent<Rigidbody>();
        Frames(60);
        // One frame after the press, the held foot must be rising faster than the other one.
        // Holding it for 20 more frames costs no stamina.
        Hold("Game_LeftFoot", true);
        Frames(1);
        Assert.True(left.velocity.y > right.velocity.y, "the held foot lifts while the other is pressed down");
        Frames(20);
        Hold("Game_LeftFoot", false);
        Assert.Equal(1f, Stamina, 2);

        // The right foot's vertical speed is saved first so the kick can be judged as a gain of
        // more than 1 over it. The three-frame tap counts as a quick tap and costs one sixth of
        // the bar, leaving 50/60.
        float fall = right.velocity.y;
        Tap("Game_RightFoot", 3);
        Assert.Equal(50f / 60f, Stamina, 2);
        Assert.True(right.velocity.y > fall + 1f, "the kick swings the foot up");
    }

    /// <summary>
    /// monsterHands[1] is bound to the left arm button. A press shows the open-hand icon and costs
    /// one sixth of stamina. Within two frames the hand has moved more than a unit.
    /// </summary>
    [Fact]
    public void ArmsPunchGrabAndThrowThrowCrouchesAndDanceWithStaminaOnTheHud() {
        Play(false);
        var leftHand = Titan.monsterHands[1];
        Assert.Equal("Game_LeftArm", leftHand.buttonString);
        Vector3 before = leftHand.transform.position;
        Hold("Game_LeftArm", true);
        Assert.Equal("OpenHand", Hud.leftHandIndicator.sprite.name);
        Assert.Equal(50f / 60f, Stamina, 2);
        Frames(2);
        Assert.True((leftHand.transform.position - before).magnitude > 1f, "the left arm punches with the left hand");

        // In this scene the punch ends on City/Dish, which is held by a FixedJoint on the hand. On
        // release the closed-hand icon shows at once and the joint is gone one frame later.
        Assert.Same(Get<Rigidbody>("City/Dish"), leftHand.GetComponent<FixedJoint>().connectedBody);
        Hold("Game_LeftArm", false);
        Assert.Equal("ClosedHand", Hud.leftHandIndicator.sprite.name);
        Frames(1);
        Assert.Null(leftHand.GetComponent<FixedJoint>());

        // A second punch takes another sixth, to 40/60, and the stamina-loss bar stays at or above
        // the live fill.
        Tap("Game_RightArm");
        Assert.Equal(40f / 60f, Stamina, 2);
        Assert.True(Hud.staminaLoss.fillAmount >= Stamina);

        var rightHand = Titan.monsterHands[0];
        // A 20-unit crate is built at the right hand so the grab has a known body. Pressing Throw
        // drops the joint in the same frame and launches the crate at about 20 units per second,
        // checked to whole units.
        var box = new GameObject("Crate");
        box.AddComponent<BoxCollider>().size = Vector3.one * 20f;
        var body = box.AddComponent<Rigidbody>();
        box.transform.position = rightHand.transform.position;
        Hold("Game_RightArm", true);
        Frames(1);
        Assert.Same(body, rightHand.GetComponent<FixedJoint>().connectedBody);
        Hold("Game_Throw", true);
        Assert.Null(rightHand.GetComponent<FixedJoint>());
        Assert.Equal(20f, body.velocity.magnitude, 0);
        Frames(1);
        // Throw held past the release sets the stabilizer's collapse flag. Both collapse and
        // dancing are set on the press and cleared on the release.
        var stabilizer = Titan.GetComponentInChildren<BodyStabilizer>();
        Assert.True(stabilizer.collapse, "holding throw crouches");
        Hold("Game_Throw", false);
        Assert.False(stabilizer.collapse);
        Hold("Game_Dance", true);
        Assert.True(stabilizer.dancing);
        Hold("Game_Dance", false);
        Assert.False(stabilizer.dancing);
    }

    [Fact]
    public void SpecialsCostStaminaAndChargedPowersFireWhenFull() {
        // The order of the upgrades sets the starting selection: the HUD icons name the first
        // special and the first power granted.
        Play(false, UT.l2_special_sit, UT.l2_special_tantrum, UT.l5_power_laserbeam, UT.l5_power_firebreath);
        Assert.Equal("l2_special_sit", Hud.abilityIcon.sprite.name);
        Assert.Equal("l5_power_laserbeam", Hud.powerIcon.sprite.name);
        var stabilizer = Titan.GetComponentInChildren<BodyStabilizer>();
        // The sit costs 0.3 of the bar and takes over stabilization until it ends within 200
        // frames. The tantrum that follows leaves stamina at zero.
        Tap("Game_Special");
        Assert.Equal(0.7f, Stamina, 2);
        Assert.True(stabilizer.overrideStabilization, "the sit drives the body itself");
        Tap("Game_ChangeSpecial");
        Assert.Equal("l2_special_tantrum", Hud.abilityIcon.sprite.name);
        Frames(200);
        Assert.False(stabilizer.overrideStabilization);
        Tap("Game_Special");
        Assert.Equal(0f, Stamina, 2);

        // Pressed before the charge fills, the power does nothing. In the 145 frames that follow
        // the icon is expected to turn white. Then the laser fires, the tank placed at its origin
        // is gone a frame later, and the beam is off again within 30 frames.
        Tap("Game_Power");
        Assert.False(Titan.laserBeam.activeSelf, "an empty charge does nothing");
        var tank = Get<Explodable>("City/GasTank");
        Frames(350 - 205);
        Assert.Equal(Color.white, Hud.powerIcon.color);
        tank.transform.position = Titan.laserBeam.transform.position;
        Tap("Game_Power");
        Assert.True(Titan.laserBeam.activeSelf);
        Frames(1);
        Assert.False(tank.gameObject.activeSelf, "the beam burns through what it touches");
        Frames(30);
        Assert.False(Titan.laserBeam.activeSelf);

        // Switching to fire breath is followed by a 600-frame wait before firing. The truck is put
        // 2 units ahead of the mouth along its forward axis. Within two frames the score must rise
        // by exactly the truck's reward.
        Tap("Game_ChangePower");
        Assert.Equal("l5_power_firebreath", Hud.powerIcon.sprite.name);
        Frames(600);
        var car = Get<EnemyVehicle>("City/EnemyVehicle");
        var mouth = Titan.fireBreath.transform;
        car.transform.position = mouth.position + mouth.forward * 2f;
        int score = Score;
        Tap("Game_Power");
        Assert.True(Titan.fireBreath.isPlaying);
        Frames(2);
        Assert.Equal(score + car.rewardPoints, Score);
    }

    /// <summary>
    /// The upgrades go onto the lab's active monster before SelectAndGoToMission, so they must
    /// reach the mission titan through the game's own scene change instead of Play's frame hook.
    /// Each wait steps one frame at a time until its condition holds.
    /// </summary>
    [Fact]
    public void ALabTitansEyesRoarAndSelfDestructFireWhenCharged() {
        Load("Lab");
        while (!LabSpawner.Instance.initialized) Frames(1);
        SaveManager.Instance.LoadDefaultLabMonster(false);
        LabSpawner.Instance.GetActiveMonster().unlockedUpgrades.AddRange(new[] { UT.l5_power_lasereyes, UT.l5_power_roar, UT.l5_power_selfDestruct });
        LabSpawner.Instance.SelectAndGoToMission(false);
        while (!GameplayManager.Instance) Frames(1);
        UnityEngine.Object.FindObjectOfType<Turret>().automatic = false;
        while (!GameplayManager.Instance.IsMissionStarted()) Frames(1);
        Tap("UIEnter");

        Frames(100);
        var eyes = Titan.transform.Find("Head/Head/Eyes");
        var tank = Get<Explodable>("City/GasTank");
        // The tank sits 1.5 units ahead of the eyes along their forward axis and must be gone
        // within five frames of firing.
        tank.transform.position = eyes.position + eyes.forward * 1.5f;
        Tap("Game_Power");
        Frames(5);
        Assert.False(tank.gameObject.activeSelf, "both eyes' lasers leave the head and burn through the tank");

        Tap("Game_ChangePower");
        Assert.Equal("l5_power_roar", Hud.powerIcon.sprite.name);
        // After 1500 frames of charge, the dish's velocity component pointing away from the hips
        // must exceed 0.3. The dot product takes the unnormalized velocity against a unit
        // direction.
        Frames(1500);
        var dish = Get<Rigidbody>("City/Dish");
        Tap("Game_Power");
        Assert.True(Vector3.Dot(dish.velocity, (dish.position - Titan.hips.position).normalized) > 0.3f, "the roar blows debris away");
        Assert.True(Get<ParticleSystem>("Shockwave(Clone)").isPlaying);

        Tap("Game_ChangePower");
        // After 3000 frames the energy is set to full just before firing. The blast must leave the
        // titan with no CharacterJoint and an Explosion in the scene. The titan must still be
        // alive above 0.9 energy, with the bleed indicator showing.
        Frames(3000);
        Titan.OverrideSetEnergy(1f);
        Tap("Game_Power");
        Assert.Empty(Titan.GetComponentsInChildren<CharacterJoint>());
        Assert.NotNull(UnityEngine.Object.FindObjectOfType<Explosion>());
        Assert.True(Titan.IsAlive && Energy > 0.9f, "the blast refills the energy it then bleeds");
        Assert.True(Hud.bleedIndicator.gameObject.activeSelf);
    }

    [Fact]
    public void HazardsDrainEnergyByResistanceAndPassivesUntilTheTitanExpires() {
        Play(false, UT.l4_passive_conductive);
        var md = Titan.GetComponent<MonsterData>();
        var torso = Titan.torso;
        float maxEnergy = md.GetStat(MonsterData.StatType.MaxEnergy);
        // The lance starts 1.2 units behind the torso and moves forward at 10 units per second, so
        // it strikes within three frames. Its source is the truck's turret. Once it has stuck with
        // a FixedJoint, the hit has cost 2 energy points, which the bar shows as 2/maxEnergy: with
        // a MaxEnergy stat of 100 it would read 0.98.
        var lance = UnityEngine.Object.Instantiate(Scenes.LancePrefab(), torso.position + Vector3.back * 1.2f, Quaternion.identity).GetComponent<Lance>();
        lance.source = Find("City/EnemyVehicle/Turret").transform;
        lance.GetComponent<Rigidbody>().velocity = Vector3.forward * 10f;
        Frames(3);
        Assert.NotNull(lance.GetComponent<FixedJoint>());
        Assert.Equal(1f - 2f / maxEnergy, Energy, 3);

        float beforeZone = Energy;
        // With the conductive passive, standing in the hazard zone must raise energy.
        Find("City/HazardZone").transform.position = torso.position;
        Frames(2);
        Assert.True(Energy > beforeZone, "a conductive titan feeds on electricity");

        float beforeWater = Energy;
        var hydrant = Get<FireHydrant>("City/Hydrant");
        // The hydrant is burst 1.5 units under the torso so its water drains energy over 20
        // frames. It is deactivated afterwards so the water does not go on draining during the
        // later checks.
        hydrant.transform.position = torso.position + Vector3.down * 1.5f;
        hydrant.ProcessHit(100f);
        Frames(20);
        Assert.True(Energy < beforeWater, "the hydrant's water drains energy");
        Assert.True(hydrant.GetComponentInChildren<ParticleSystem>().isPlaying);
        hydrant.gameObject.SetActive(false);

        float beforeBlast = Energy;
        EnvironmentManager.Instance.MakeExplosion(8f, 30f, 60f, torso.position);
        Frames(2);
        Assert.True(Energy < beforeBlast);

        // A fire resistance entry of 1.35 must leave energy unchanged to three decimals after 50
        // fire damage, so a resistance above 1 is not expected to heal.
        md.hazardResistances[(int)MonsterData.HazardType.Fire] = 1.35f;
        float beforeFire = Energy;
        Titan.ReceiveDamage(MonsterData.HazardType.Fire, 50f);
        Frames(1);
        Assert.Equal(beforeFire, Energy, 3);

        // Piercing damage of 1000 ends the titan within two frames and shows the out-of-energy
        // game over.
        Titan.ReceiveDamage(MonsterData.HazardType.Piercing, 1000f);
        Frames(2);
        Assert.False(Titan.IsAlive);
        Assert.True(GameplayManager.Instance.gameover);
        Assert.Equal("OUT OF ENERGY", Get<TMP_Text>("Canvas/GameOver/Result/Title").text);
    }

    [Fact]
    public void AHydrantStampedByBothFeetInOneStepPaysOnce() {
        Play(false);
        Rigidbody left = Titan.leftFeet[0].GetComponent<Rigidbody>(), right = Titan.rightFeet[0].GetComponent<Rigidbody>();
        var hydrant = Get<FireHydrant>("City/Hydrant");
        // The hydrant is centred between the feet and stretched along x to the gap between them
        // plus one unit, so both feet come down on it. Both are driven down at 10 units per
        // second, and the score must rise by one reward, not two.
        hydrant.transform.position = (left.position + right.position) / 2f;
        hydrant.transform.localScale = new Vector3(Vector3.Distance(left.position, right.position) + 1f, 1f, 1f);
        left.velocity = right.velocity = Vector3.down * 10f;
        int score = Score;
        Frames(2);
        Assert.Equal(score + hydrant.rewardPoints, Score);
    }

    [Fact]
    public void BuildingsCollapseOnceTheTankBlowsUpItsNeighboursAndTheStationCutsItsLines() {
        Play(false);
        Frames(60);
        var office = Find("City/Block2,1/Building").GetComponent<ProceduralStructure>();
        int score = Score;
        // A 10-damage hit leaves the renderer on. The 100-damage hit then collapses the office
        // within 15 frames: it pays its reward, hides the mesh and spawns two humans. It also
        // frees every child Rigidbody and counts one destabilized building.
        office.ProcessHit(10f);
        Assert.True(office.GetComponent<MeshRenderer>().enabled, "a light hit leaves it standing");
        office.ProcessHit(100f);
        Frames(15);
        Assert.Equal(score + office.rewardPoints, Score);
        Assert.False(office.GetComponent<MeshRenderer>().enabled);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<Human>().Count(h => h.name.StartsWith("Human(Clone)")));
        Assert.All(office.GetComponentsInChildren<Rigidbody>(), rb => Assert.False(rb.isKinematic));
        Assert.Equal(1f, StatsManager.Instance.GetMissionStat(StatsManager.Stat.BuildingsDestabilized));

        var tank = Get<Explodable>("City/GasTank");
        var hydrant = Get<FireHydrant>("City/Hydrant");
        // The tank's blast must also burst the hydrant next to it, disabling its collider and
        // starting its particles.
        tank.ProcessHit(100f);
        Frames(2);
        Assert.False(tank.gameObject.activeSelf);
        Assert.False(hydrant.GetComponent<Collider>().enabled, "the blast bursts the hydrant beside it");
        Assert.True(hydrant.GetComponentInChildren<ParticleSystem>().isPlaying);

        var station = Get<PowerStation>("City/Block5,1/PowerStation");
        var line = station.connectedLines[0].GetComponent<PowerLine>();
        // Block2,1 has power before the hit. Then station == null uses Unity's overloaded
        // equality, which is true once the object is destroyed. The office block must lose power
        // through the chain of lines, and the first line's final segments all turn non-kinematic.
        Assert.True(Get<CityBlock>("City/Block2,1").hasPower);
        station.ProcessHit(100f);
        Frames(2);
        Assert.True(station == null);
        Assert.False(Get<CityBlock>("City/Block2,1").hasPower, "the cut reaches the office's line through the shop's");
        Assert.All(line.finalSegments, s => Assert.False(s.isKinematic));
        Assert.Equal("TARGET ELIMINATED", Get<TMP_Text>("NotificationManager/Notification/Message").text);
    }

    [Fact]
    public void AVehicleAtATunnelMouthComesOutOfATunnelWithALinkedNode() {
        Load("Mission");
        var truck = Get<EnemyVehicle>("City/EnemyVehicle");
        // Roads 2, 5 and 6 become tunnels, and Road2's left node and every node on Road5 lose
        // their links. This leaves Road6's left node as the only tunnel mouth that still has
        // links. The emptied mouth must offer no target, and by frame 101 the hidden truck
        // reappears heading for Road6's left node.
        foreach (int i in new[] { 2, 5, 6 }) Get<RoadSection>("City/Road" + i).tunnel = true;
        var mouth = Get<TrafficNode>("City/Road2/TrafficNodeLeft");
        mouth.connectedNodes = new TrafficNode[0];
        foreach (var n in Find("City/Road5").GetComponentsInChildren<TrafficNode>()) n.connectedNodes = new TrafficNode[0];
        Assert.Null(mouth.GetBestTarget(Vector3.left, truck.gameObject));
        Assert.False(truck.gameObject.activeSelf);
        Frames(101);
        Assert.True(truck.gameObject.activeSelf);
        Assert.Same(Find("City/Road6/TrafficNodeLeft").transform, truck.target);
    }

    [Fact]
    public void TruckFollowsTheRoadTowardTheTitanAndBurnsThenExplodesWhenHit() {
        Play(false);
        var car = Get<EnemyVehicle>("City/EnemyVehicle");
        Assert.Equal("TrafficNodeLeft", car.target.name);
        Frames(250);
        // After 250 frames both the truck and its current node must have moved toward smaller x.
        Assert.True(car.transform.position.x < 20f);
        Assert.True(car.target.position.x < 17f, "each node reached hands it the next one toward the titan");
        int score = Score;
        // One frame after the hit the reward, the stat and a spawned human are in place, while no
        // object named Explosion exists yet. 151 frames later the body is dark grey and an
        // Explosion component exists.
        car.ProcessHit(100f);
        Frames(1);
        Assert.Equal(score + car.rewardPoints, Score);
        Assert.Equal(1f, StatsManager.Instance.GetMissionStat(StatsManager.Stat.EnemyVehiclesDestroyed));
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Human>(), h => h.name == "Human(Clone)");
        Assert.Null(UnityEngine.Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == "Explosion"));
        Frames(151);
        Assert.Equal(new Color(0.2f, 0.2f, 0.2f), car.GetComponent<MeshRenderer>().material.GetColor("_Color"));
        Assert.NotNull(UnityEngine.Object.FindObjectsOfType<Explosion>().FirstOrDefault());
    }

    [Fact]
    public void CameraFollowsCinemaCameraTogglesAndShakes() {
        Play(false);
        var pivot = Find("CameraPivot").transform;
        P1.SetAxis("Game_PlayerVerticalAxis", 1f);
        Frames(60);
        P1.SetAxis("Game_PlayerVerticalAxis", 0f);
        // After 60 frames of walking the pivot is past z = 1 but short of the torso.
        Assert.True(pivot.position.z > 1f && pivot.position.z < Titan.torso.position.z, "the pivot trails the torso");
        var follow = Get<MainCamera>("CameraPivot/GameplayCamera");
        Assert.Same(follow, MainCamera.Instance);
        // Each tap swaps MainCamera.Instance between the follow and cinema cameras, and the HUD is
        // hidden only while the cinema camera is on.
        Tap("Game_CinemaCamera");
        Assert.Same(Get<MainCamera>("CinemaCamera"), MainCamera.Instance);
        Assert.False(Find("Canvas/HUD").activeSelf);
        Tap("Game_CinemaCamera");
        Assert.Same(follow, MainCamera.Instance);
        Assert.True(Find("Canvas/HUD").activeSelf);
        // The shake setting gets a frame to take effect before the rest position is saved.
        // ScreenShake then moves the follow camera's local position by the next frame.
        SettingsManager.screenShake = true;
        Frames(1);
        Vector3 rest = follow.transform.localPosition;
        follow.ScreenShake(100f);
        Frames(1);
        Assert.NotEqual(rest, follow.transform.localPosition);
    }

    [Fact]
    public void Alpha1SavesAScreenshotAndSaysSo() {
        Play(false);
        Input.TapKey(KeyCode.Alpha1);
        Frames(2);
        // Exactly one file matching TTT_Capture*.png must be in the Screenshots folder under data
        // two frames after the Alpha1 tap.
        var shots = Directory.GetFiles(Path.Combine(data, "Screenshots"), "TTT_Capture*.png");
        Assert.Single(shots);
        Assert.Equal("SCREENSHOT SAVED", Get<TMP_Text>("NotificationManager/Notification/Message").text);
    }

    [Fact]
    public void TimeAndWeatherAreSetAtTheStartAndAStormStartsOnce() {
        // Logged gathers the log output produced while the block runs, so the storm message can be
        // counted after all its steps.
        string log = Logged(() => {
            Load("Mission");
            var env = EnvironmentManager.Instance;
            // The hour, cut to a whole number, must be one of desiredHours, and the stars are
            // shown only when IsDay is false.
            Assert.Contains((int)env.hour, env.desiredHours);
            Assert.Equal(!env.IsDay(), env.stars.activeSelf);
            Assert.Equal(0.75f, env.waterMat.GetColor("_Color").a);
            // With a 0.95 chance, two one-hour steps must start the rain. Yet the log holds
            // exactly one "A storm is brewing" line.
            env.chanceOfPrecipitation = 0.95f;
            env.AdjustTime(1);
            env.AdjustTime(1);
            Assert.True(env.rain.isPlaying);
            Frames(1);
        });
        Assert.Single(log.Split('\n'), l => l.Contains("A storm is brewing"));
    }

    [Fact]
    public void RumbleDrivesBothMotorsAndSpecialWithoutAbilityKeepsTheFrame() {
        Play(false);
        SettingsManager.vibration = true;
        // The first two arguments become the strengths of motors 0 and 1.
        Titan.Rumble(0.2f, 0.7f, 1f);
        Assert.Equal(0.2f, P1.GetVibration(0));
        Assert.Equal(0.7f, P1.GetVibration(1));
        // Dance is set without running a frame, so Dance and Special are read in the same frame
        // that Hold runs. With no special unlocked, Special must not stop the rest of that frame's
        // input, and stamina stays full.
        P1.SetButton("Game_Dance", true);
        Hold("Game_Special", true);
        Assert.True(Titan.GetComponentInChildren<BodyStabilizer>().dancing, "the rest of the frame's input still runs");
        Assert.Equal(1f, Stamina, 2);
    }

    [Fact]
    public void TankExplodesEvenWhenItsParticlePoolIsSpent() {
        Play(false);
        var pm = ParticleManager.Instance;
        // Each non-null return takes one more BlockExplosion from the pool, so the loop ends only
        // when the pool refuses.
        while (pm.PlayParticles(ParticleManager.ParticleType.BlockExplosion, Vector3.zero) != null) { }
        int score = Score;
        var tank = Get<Explodable>("City/GasTank");
        // No frame runs after the hit: the deactivation, the reward and the Explosion must all
        // come straight from ProcessHit.
        tank.ProcessHit(100f);
        Assert.False(tank.gameObject.activeSelf);
        Assert.Equal(score + tank.rewardPoints, Score);
        Assert.NotNull(UnityEngine.Object.FindObjectOfType<Explosion>());
    }

    [Fact]
    public void CoopTitansExpiringInTheSameFrameBothDie() {
        // singlePlayer is static, so the finally block restores it for later tests.
        LabSpawner.singlePlayer = false;
        try {
            Host.LoadSceneNow("Mission");
            // A second spawn point for player index 1 sits 8 units along x. A clone of the first
            // HUD under the same parent gives the second titan a HUD.
            new GameObject("SpawnPoint2").AddComponent<MonsterSpawnPoint>().playerIndex = 1;
            Find("SpawnPoint2").transform.position = new Vector3(8f, 0f, 0f);
            var gm = GameplayManager.Instance;
            gm.playerHUDs = new[] { gm.playerHUDs[0], UnityEngine.Object.Instantiate(gm.playerHUDs[0], gm.playerHUDs[0].transform.parent) };
            UnityEngine.Object.FindObjectOfType<Turret>().automatic = false;
            Frames(320);
            var titans = gm.GetActivePlayers();
            Assert.Equal(2, titans.Length);
            // Both titans take lethal damage in the same frame and must both be dead one frame
            // later.
            foreach (var t in titans) t.ReceiveDamage(MonsterData.HazardType.Piercing, 1000f);
            Frames(1);
            Assert.All(titans, t => Assert.False(t.IsAlive));
        } finally { LabSpawner.singlePlayer = true; }
    }

    [Fact]
    public void ALanceChainRunsEndToEndBackToItsLauncher() {
        Play(false);
        var torso = Titan.torso;
        var launcher = new GameObject("Launcher").transform;
        // The launcher sits just behind and to the side of the torso, so the lance's chain runs
        // from it to the stuck lance.
        launcher.position = torso.position + new Vector3(0.3f, 0.4f, -3.1f);
        var lance = UnityEngine.Object.Instantiate(Scenes.LancePrefab(), torso.position + Vector3.back * 1.2f, Quaternion.identity).GetComponent<Lance>();
        lance.source = launcher;
        lance.GetComponent<Rigidbody>().velocity = Vector3.forward * 10f;
        Frames(3);
        // Links are sorted by distance from the launcher. The nearest sits at the launcher, and
        // each link's y scale equals its distance from the one before, to three decimals. So the
        // links meet end to end.
        var links = UnityEngine.Object.FindObjectsOfType<CharacterJoint>().Where(j => j.name == "Chain(Clone)").Select(j => j.transform)
            .OrderBy(t => Vector3.Distance(t.position, launcher.position)).ToArray();
        Assert.True(links.Length > 2);
        Assert.Equal(launcher.position, links[0].position);
        for (int i = 1; i < links.Length; i++)
            Assert.Equal(links[i].localScale.y, Vector3.Distance(links[i - 1].position, links[i].position), 3);
    }

    [Fact]
    public void ThePhotoEffectTurnsOnAndTakesAFilterWithNoMaterial() {
        Host.LoadSceneNow("Mission");
        var photo = PhotoCamera.Instance;
        var fx = photo.postEffects;
        Frames(2);
        // Re-enabling the effect with no material and then changing the filter must log no
        // exception. Filter 1 must bring the Filters/Noir shader.
        Assert.DoesNotContain("Exception", Logged(() => {
            fx.enabled = false;
            fx.postMaterial = null;
            fx.enabled = true;
            photo.ChangeFilter(1);
        }));
        Assert.Equal("Filters/Noir", fx.postMaterial.shader.name);
    }
}
