/*
 * Builds two scenes from code. ArenaLab reuses the lab scene and wires an ArenaLabManager's
 * GoToArena to a button on the lab's main UI. Arena sets up the persistent managers, a camera rig
 * and a ground slab. It also builds a canvas whose timer, round markers, winner banner, menus and
 * four player HUDs are handed to an ArenaManager. Under Modes it adds one inactive child per mode,
 * each with two spawn points and its own props.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UT = MonsterUpgrade.UpgradeType;

/// <summary>The arena's creature lab (the lab with ArenaLabManager) and the arena: ArenaManager with its five modes,
/// two players' spawn points per mode, the HUDs, the pause and end menus and ArenaCamera.</summary>
public static partial class Scenes {

    /// <summary>The lab, marked as the arena's (titans are born at the arena scale), with a button to the arena.</summary>
    static void ArenaLab() {
        LabScene();
        var alm = new GameObject("ArenaLabManager").AddComponent<ArenaLabManager>();
        // This relies on LabScene having created a LabSpawner; without one, reading mainLabUI
        // throws.
        var main = Object.FindObjectOfType<LabSpawner>().mainLabUI.transform;
        LabButton("Arena", main, "GO TO ARENA", alm.GoToArena);
    }

    static GameObject ArenaBox(string name, Transform parent, Vector3 pos, Vector3 scale, bool trigger = false) {
        // Block is called with its collider on, so the GetComponent below always finds a
        // BoxCollider, and the scale stretches the cube and its collider together.
        var go = Art.Block(name, parent, pos);
        go.transform.localScale = scale;
        go.GetComponent<BoxCollider>().isTrigger = trigger;
        return go;
    }
    static Image ArenaImage(string name, Transform parent) => Art.Child(name, parent).AddComponent<Image>();
    static UIControlHandler ArenaMenu(string name, Transform parent) {
        var go = Art.Child(name, parent);
        // The object is deactivated before the UIControlHandler is added, so the component's Awake
        // waits until the menu is first shown.
        go.SetActive(false);
        return go.AddComponent<UIControlHandler>();
    }

    /// <summary>A mode child: inactive until its button is submitted; a "Spawns" group with two players' points.</summary>
    static ArenaModeBase ArenaModeChild(Transform parent, string name, ArenaModeBase.ArenaMode mode, string display, UT upgrade, float apart) {
        var go = Art.Child(name, parent);
        go.SetActive(false);
        var m = go.AddComponent<ArenaModeBase>();
        // Each mode carries exactly one upgrade, and its icon sprite is named after the child.
        m.arenaMode = mode; m.displayName = display; m.modeIcon = Art.Sprite(name); m.addedUpgrades = new[] { upgrade };
        var spawns = Art.Child("Spawns", go.transform).transform;
        for (int i = 0; i < 2; i++) {
            var p = Art.Child("Spawn" + (i + 1), spawns).AddComponent<MonsterSpawnPoint>();
            p.playerIndex = i;
            // Player 0 stands at z = -apart facing +z, and player 1 stands at +apart turned 180°
            // to face back; with apart 6 they start 12 units apart.
            p.transform.localPosition = new Vector3(0, 0, i == 0 ? -apart : apart);
            p.transform.localRotation = Quaternion.Euler(0, i == 0 ? 0 : 180, 0);
        }
        return m;
    }

    /// <summary>A city block of either layout (three pieces stacked, or side by side on a wide base), each piece an ArenaPoint.</summary>
    static GameObject ArenaCityBlock(bool wide) => Host.NewPrefab("Building", go => {
        // The base is 3 tall and centred at y 1.5, so its top is at y 3, and the unit-cube pieces
        // centred at 3.6 start 0.1 above it. The stacked layout puts the pieces at y 3.6, 4.7 and
        // 5.8, and the wide layout at x -1.5, 0 and 1.5 on a 4.5-wide base.
        ArenaBox("Base", go.transform, new Vector3(0, 1.5f, 0), new Vector3(wide ? 4.5f : 1.5f, 3, 1.5f));
        for (int i = 0; i < 3; i++) {
            var piece = ArenaBox("Piece" + (i + 1), go.transform, wide ? new Vector3(i * 1.5f - 1.5f, 3.6f, 0) : new Vector3(0, 3.6f + i * 1.1f, 0), Vector3.one);
            // Each piece is its own Rigidbody with drag 1 and an ArenaPoint, while the base keeps
            // only its collider and no Rigidbody.
            piece.AddComponent<Rigidbody>().drag = 1f;
            piece.AddComponent<ArenaPoint>();
        }
    });

    static void Arena() {
        Persistent();
        // Opened by name: the default titan waits under MonsterManager, as for a mission opened by name.
        if (Live(MonsterManager.Instance).activeMonster == null) Host.FrameStarted += DefaultTitanFromLab;
        AddEventSystem();
        AddParticleManager();
        var rig = new GameObject("ArenaCamera");
        rig.AddComponent<ArenaCamera>();
        var cam = Art.Child("MainCamera", rig.transform);
        // The camera sits 25 up and 25 back and is pitched 45° down, so its view axis passes
        // through the origin.
        cam.transform.localPosition = new Vector3(0, 25, -25);
        cam.transform.localRotation = Quaternion.Euler(45, 0, 0);
        cam.AddComponent<Camera>();
        cam.AddComponent<MainCamera>();
        // The 60×2×60 slab centred at y -1 has its top face at y 0, where the modes' props stand.
        ArenaBox("Ground", null, new Vector3(0, -1, 0), new Vector3(60, 2, 60)).layer = LayerMask.NameToLayer("Ground");

        var canvas = new GameObject("Canvas").transform;
        canvas.gameObject.AddComponent<Canvas>();
        var arena = new GameObject("Arena");
        var am = arena.AddComponent<ArenaManager>();
        var select = Art.Child("ModeSelect", canvas);
        select.SetActive(false);
        select.AddComponent<UIAutofocus>().enabled = false;
        Art.Child("Grid", select.transform).AddComponent<GridLayoutGroup>();
        am.arenaModeButtonsParent = select.transform;
        am.arenaModeButtonPrefab = Host.NewPrefab("ModeButton", go => {
            go.AddComponent<Button>();
            go.AddComponent<UIButton>();
            go.AddComponent<TextMeshProUGUI>();
            Art.Child("Icon", go.transform).AddComponent<Image>();
        });
        var score = Art.Child("Rounds", canvas);
        score.SetActive(false);
        // There are five round markers, Round1 to Round5, under a hidden Rounds group.
        for (int i = 0; i < 5; i++) ArenaImage("Round" + (i + 1), score.transform);
        am.scoreDisplay = score.transform;
        am.timerDisplay = Text("Timer", canvas, "");
        am.winnerDisplay = Art.Child("Winner", canvas);
        Text("Text", am.winnerDisplay.transform, "");
        am.winnerDisplay.SetActive(false);
        am.resetOverlay = Art.Child("ResetOverlay", canvas).AddComponent<Animator>();
        am.pauseScreen = ArenaMenu("Pause", canvas);
        AddButton("Resume", am.pauseScreen.transform, "RESUME", am.ResumeBattle);
        am.endGameOptions = ArenaMenu("EndMenu", canvas);
        AddButton("PlayAgain", am.endGameOptions.transform, "PLAY AGAIN", am.PlayAgain);
        AddButton("ReturnToLab", am.endGameOptions.transform, "RETURN TO LAB", am.ReturnToLab);
        am.playerHUDs = new PlayerHUD[4];
        for (int i = 0; i < 4; i++) {
            var hud = am.playerHUDs[i] = PlayerHud(canvas, "HUD" + (i + 1));
            // Every HUD has its arena score display switched on first, and the HUD itself is then
            // hidden.
            hud.arenaScoreDisplay.gameObject.SetActive(true);
            hud.gameObject.SetActive(false);
        }
        string[] colours = { "Red", "Blue", "Green", "Yellow" };
        Color[] tints = { Color.red, Color.blue, Color.green, Color.yellow };
        am.playerMaterials = new Material[4];
        // Material i takes tints[i], so player 0 is red, 1 is blue, 2 is green and 3 is yellow.
        for (int i = 0; i < 4; i++) (am.playerMaterials[i] = Art.Material(colours[i])).color = tints[i];
        am.scorePointSound = Art.Clip("ScorePoint", 1f);
        am.gameoverSound = Art.Clip("GameOver", 2f);

        var modes = Art.Child("Modes", arena.transform).transform;
        am.modesParent = modes;
        var end = ArenaModeChild(modes, "EndZone", ArenaModeBase.ArenaMode.EndZone, "END ZONE", UT.l1_stats_staminaPlus1, 6f);
        for (int i = 0; i < 2; i++) {
            // Goal 0, GoalRed with scoringIndex 0, is at z 16, and goal 1, GoalBlue, is at z -16.
            // Both are 10×6×2 trigger boxes, and the spawns at z ±6 lie between them.
            var goal = ArenaBox(i == 0 ? "GoalRed" : "GoalBlue", end.transform, new Vector3(0, 3, i == 0 ? 16 : -16), new Vector3(10, 6, 2), true);
            goal.AddComponent<ArenaScoreZone>().scoringIndex = i;
        }
        // Block is called without a box collider, so the sphere is the boulder's only collider. At
        // scale 3 its radius is 1.5, and with its centre at y 1.5 it rests on the ground.
        var boulder = Art.Block("Boulder", end.transform, new Vector3(0, 1.5f, 0), false);
        boulder.transform.localScale = Vector3.one * 3f;
        boulder.tag = "ScoreTrigger";
        boulder.AddComponent<SphereCollider>();
        boulder.AddComponent<Rigidbody>().drag = 0.5f;
        boulder.AddComponent<SuperBoulder>();

        var sumo = ArenaModeChild(modes, "Sumo", ArenaModeBase.ArenaMode.Sumo, "SUMO", UT.l1_stats_staminaCooldownBoost, 3f);
        var ringOut = Art.Child("RingOut", sumo.transform);
        ringOut.AddComponent<ArenaBounds>();
        for (int i = 0; i < 4; i++) {
            var c = ringOut.AddComponent<BoxCollider>();
            c.isTrigger = true;
            // s alternates +1 and -1. Boxes 0 and 1 are 4-thick walls at x +10 and -10 running 24
            // along z, and boxes 2 and 3 are the same at z +10 and -10, so the open square inside
            // spans -8 to 8 on both axes.
            float s = i % 2 == 0 ? 1 : -1;
            c.center = i < 2 ? new Vector3(10 * s, 2, 0) : new Vector3(0, 2, 10 * s);
            c.size = i < 2 ? new Vector3(4, 4, 24) : new Vector3(24, 4, 4);
        }

        var check = ArenaModeChild(modes, "Checkpoint", ArenaModeBase.ArenaMode.Checkpoint, "CHECKPOINT", UT.l1_stats_staminaPlus2, 6f);
        Vector3[] spots = { new Vector3(-10, 2, 0), new Vector3(10, 2, 0), new Vector3(0, 2, 12) };
        for (int i = 0; i < spots.Length; i++) {
            var cp = ArenaBox("Checkpoint" + (i + 1), check.transform, spots[i], new Vector3(4, 4, 4), true);
            cp.AddComponent<ArenaBounds>();
            // The three 4-unit checkpoint triggers start inactive.
            cp.SetActive(false);
        }

        // Carrier gets only its spawn points and no props.
        ArenaModeChild(modes, "Carrier", ArenaModeBase.ArenaMode.Carrier, "IS IT", UT.l1_stats_cheapKicks, 6f);

        // City Defense uses the TowerDefense mode value, and its players start 24 units apart.
        var city = ArenaModeChild(modes, "CityDefense", ArenaModeBase.ArenaMode.TowerDefense, "CITY DEFENSE", UT.l1_stats_energyPlus1, 12f);
        GameObject[] blocks = { ArenaCityBlock(false), ArenaCityBlock(true) };
        for (int i = 0; i < 2; i++) {
            var spawner = Art.Child("Block" + (i + 1), city.transform).AddComponent<RandomSpawner>();
            spawner.transform.localPosition = new Vector3(i == 0 ? -4 : 4, 0, -5);
            // Both spawners share the narrow and wide prefabs; they stand at x -4 and 4, five
            // units toward -z.
            spawner.prefabs = blocks;
        }
    }
}
