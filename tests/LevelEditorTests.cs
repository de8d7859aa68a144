/*
 * Drives the level editor scene through player one's Rewired input and checks the scene objects it
 * builds. Helpers set buttons and axes on that player, call Frames between changes, and find
 * objects by path under CityParent, EditorUI and Terrain. Each test loads the LevelEditor scene
 * and walks one feature: cursor and camera, terrain sculpting and paint, placement rules, roads
 * and power, editing, saving and loading, test play and photo mode, and the Lab's creative mission
 * map. Some tests write .lvl files under the data directory and read them back through the menus
 * or through LevelLoader directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The level editor on the example's LevelEditor scene, driven by player one's actions.</summary>
public class LevelEditorTests : Engine {
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test. It resets two
    /// static fields that tests change (one sets currentlyLoadedFile to "harbour.lvl", another
    /// turns creativeMode on), so an earlier test's values never reach the next scene load.
    /// </summary>
    public LevelEditorTests() {
        LevelEditorTool.currentlyLoadedFile = string.Empty;
        SaveManager.creativeMode = false;
    }

    /// <summary>
    /// Player 0 is the only player the tests drive, and the test-play test checks that the spawned
    /// titan is bound to this same player.
    /// </summary>
    static Player P => ReInput.players.GetPlayer(0);
    static LevelEditorTool Tool => LevelEditorTool.Instance;
    /// <summary>
    /// The button is pressed for one frame and released for one more, so the release is seen before
    /// the next input. Each tap costs two frames.
    /// </summary>
    static void Tap(string action) { P.SetButton(action, true); Frames(1); P.SetButton(action, false); Frames(1); }
    /// <summary>
    /// The button stays down for the given number of frames. In HeightMap mode, Hold("UIEnter", 5)
    /// lifts the cursor to 0.5, which is 0.1 per frame.
    /// </summary>
    static void Hold(string action, int frames) { P.SetButton(action, true); Frames(frames); P.SetButton(action, false); Frames(1); }

    /// <summary>Moves the cursor by whole units (at brush 10 it goes one unit a frame).</summary>
    static void Move(int dx, int dz) {
        // Horizontal moves first, then vertical. Each axis is pushed at full sign for |d| frames
        // and then zeroed for a frame. Move(10, -5) gives 10 frames at +1, then 5 frames at -1,
        // and the first test expects the cursor at (10, 0, -5).
        foreach (var (axis, d) in new[] { ("UI_LeftStickHorizontal", dx), ("UI_LeftStickVertical", dz) }) {
            // A zero component is skipped, so it adds no idle frame.
            if (d == 0) continue;
            P.SetAxis(axis, Mathf.Sign(d));
            Frames(Mathf.Abs(d));
            P.SetAxis(axis, 0f);
            Frames(1);
        }
    }
    /// <summary>
    /// Taps until the mode matches. The first test shows the cycle MainMenu, HeightMap, Colour,
    /// CityBuilding, CityEdit, so any mode takes at most four taps. The loop has no limit, so the
    /// target must be in that cycle.
    /// </summary>
    static void Mode(LevelEditorTool.EditMode mode) { while (Tool.currentEditMode != mode) Tap("UI_RightShoulder"); }
    static void Category(int index) {
        // Sets the category slider directly instead of stepping through it with input. The indexes
        // used map, by the parents the tests check, to 0 Block, 1 Road, 2 Building, 4 Vehicle, 5
        // Barrier, 6 Prop, 7 Power and 8 the monster spawn point under MiscParent.
        Find("EditorUI/Modes/CityBuilding/Category").GetComponent<Slider>().value = index;
        Frames(2);
    }
    static void Place(int category) { Mode(LevelEditorTool.EditMode.CityBuilding); Category(category); Tap("UIEnter"); }
    /// <summary>
    /// This label shows failures and also confirmations such as "LEVEL SAVED".
    /// </summary>
    static string Error => Find("EditorUI/Error/Text").GetComponent<TMP_Text>().text;
    /// <summary>
    /// Placed objects become children of CityParent/&lt;type&gt;Parent, so counting children counts
    /// placements.
    /// </summary>
    static Transform Parent(string type) => Find("CityParent/" + type + "Parent").transform;
    static Mesh Terrain => Find("Terrain").GetComponent<MeshFilter>().sharedMesh;
    /// <summary>
    /// Picks the vertex nearest p by squared 3D distance and returns its colour. OrderBy is stable,
    /// so on a tie the lowest index wins.
    /// </summary>
    static Color TerrainColourAt(Vector3 p) {
        var v = Terrain.vertices;
        int i = Enumerable.Range(0, v.Length).OrderBy(k => (v[k] - p).sqrMagnitude).First();
        return Terrain.colors[i];
    }
    /// <summary>
    /// Calls the button's onClick directly, without input or selection, and then gives it one
    /// frame.
    /// </summary>
    static void Click(string path) { Find(path).GetComponent<Button>().onClick.Invoke(); Frames(1); }
    /// <summary>
    /// Opens Save As from the main menu, types the name into the NewFile field and fires onEndEdit,
    /// which the tests treat as confirming the save.
    /// </summary>
    static void SaveAs(string name) {
        Mode(LevelEditorTool.EditMode.MainMenu);
        Click("EditorUI/Modes/MainMenu/Menu/SaveAs");
        var input = Find("EditorUI/Modes/MainMenu/SaveSlots/NewFile").GetComponent<TMP_InputField>();
        input.text = name;
        input.onEndEdit.Invoke(name);
        Frames(1);
    }
    /// <summary>
    /// For "harbour" this gives data/Levels/v&lt;saveVersion&gt;/harbour.lvl. The same path appears
    /// as a mission button's customPath.
    /// </summary>
    string LevelFile(string name) => Path.Combine(data, "Levels", "v" + SaveManager.saveVersion, name + ".lvl");

    [Fact]
    public void OpensAndMovesTheCursorBrushAndCameraAndCyclesModes() {
        Load("LevelEditor");
        // The editor runs with time stopped. Test play sets timeScale to 1.
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal(LevelEditorTool.EditMode.MainMenu, Tool.currentEditMode);
        Assert.True(Find("EditorUI/Modes/MainMenu").activeSelf);
        Move(10, -5);
        Assert.Equal(new Vector3(10f, 0f, -5f), Tool.transform.position);
        Assert.Equal(Tool.transform.position, Camera.main.transform.parent.position);
        // Thirty frames of right stick down grow the brush from 10 to between 17 and 19.
        P.SetAxis("UI_RightStickVertical", -1f); Frames(30); P.SetAxis("UI_RightStickVertical", 0f); Frames(1);
        float brush = Tool.transform.localScale.x;
        Assert.InRange(brush, 17f, 19f);
        // The camera's local offset scales with the brush as (0, 40, -60) × brush / 10. At brush
        // 18 that is (0, 72, -108).
        Assert.True((new Vector3(0, 40, -60) * brush / 10f - Camera.main.transform.localPosition).magnitude < 0.001f);
        // Fifty frames of right stick right turn the camera pivot until its yaw reads about 270
        // degrees.
        P.SetAxis("UI_RightStickHorizontal", 1f); Frames(50); P.SetAxis("UI_RightStickHorizontal", 0f); Frames(1);
        Assert.InRange(Camera.main.transform.parent.eulerAngles.y, 268f, 272f);
        var seen = new List<LevelEditorTool.EditMode>();
        for (int i = 0; i < 5; i++) { Tap("UI_RightShoulder"); seen.Add(Tool.currentEditMode); }
        Assert.Equal(new[] { LevelEditorTool.EditMode.HeightMap, LevelEditorTool.EditMode.Colour, LevelEditorTool.EditMode.CityBuilding,
            LevelEditorTool.EditMode.CityEdit, LevelEditorTool.EditMode.MainMenu }, seen);
        Assert.True(Find("EditorUI/Modes/MainMenu").activeSelf);
        // The left shoulder steps the cycle backwards, from MainMenu to CityEdit, and closes the
        // menu panel.
        Tap("UI_LeftShoulder");
        Assert.Equal(LevelEditorTool.EditMode.CityEdit, Tool.currentEditMode);
        Assert.False(Find("EditorUI/Modes/MainMenu").activeSelf);
    }

    [Fact]
    public void SculptsAndPaintsTerrainButNotUnderObjects() {
        Load("LevelEditor");
        Mode(LevelEditorTool.EditMode.HeightMap);
        // Raise at 0.1 per frame, lower two frames to 0.3, then one frame of UIExtra2 flattens to
        // 0, and the terrain mesh is flat again.
        Hold("UIEnter", 5);
        Assert.Equal(0.5f, Tool.transform.position.y, 3);
        Hold("UIExtra1", 2);
        Assert.Equal(0.3f, Tool.transform.position.y, 3);
        Hold("UIExtra2", 1);
        Assert.Equal(0f, Tool.transform.position.y, 3);
        Assert.Equal(0f, Terrain.vertices.Max(v => v.y), 3);

        // The block goes at x 20, under the brush, so the sculpt attempt below is refused and the
        // mesh stays flat.
        Move(20, 0);
        Place(0);
        Mode(LevelEditorTool.EditMode.HeightMap);
        Hold("UIEnter", 3);
        Assert.Equal("CANNOT MODIFY TERRAIN TOUCHING EXISTING OBJECTS", Error);
        Assert.Equal(0f, Terrain.vertices.Max(v => v.y), 3);

        Mode(LevelEditorTool.EditMode.Colour);
        var colour = Find("EditorUI/Modes/Colour");
        // A saturation slider value of 50 is labelled 100%, and with hue 0 and brightness 50 the
        // preview is pure red (1, 0, 0).
        colour.transform.Find("Hue").GetComponent<Slider>().value = 0;
        colour.transform.Find("Saturation").GetComponent<Slider>().value = 50;
        colour.transform.Find("Brightness").GetComponent<Slider>().value = 50;
        Frames(1);
        Assert.Equal("Saturation: 100%", colour.transform.Find("Saturation").GetComponent<TMP_Text>().text);
        Color preview = colour.transform.Find("PaintPreview").GetComponent<Image>().color;
        Assert.True(preview.r == 1f && preview.g == 0f && preview.b == 0f, preview.ToString());
        Hold("UIEnter", 10);
        // The cursor is still at x 20, so the vertex nearest (20, 0, 0) lies in the brush, while
        // (-40, 0, 0) lies 60 units away and keeps its colour.
        Color painted = TerrainColourAt(new Vector3(20, 0, 0)), untouched = TerrainColourAt(new Vector3(-40, 0, 0));
        Assert.True(painted.r > 0.9f && painted.g < 0.1f, painted.ToString());
        Assert.NotEqual(painted, untouched);
    }

    [Fact]
    public void PlacesObjectsWithRotationAndRefusesOverlapStackingUnevenGroundAndVehiclesOffRoad() {
        Load("LevelEditor");
        Place(0);
        Assert.Single(Parent("Block").Cast<Transform>());
        // The cursor has not moved, so a second block would sit on the first.
        Tap("UIEnter");
        Assert.Equal("CANNOT OVERLAP WITH BASE", Error);
        Assert.Single(Parent("Block").Cast<Transform>());

        Move(-12, 0);
        Category(6);
        // The first tap places a prop. The second tries to put a prop on that prop and is refused.
        Tap("UIEnter");
        Tap("UIEnter");
        Assert.Equal("CANNOT STACK ON THIS OBJECT", Error);
        Assert.Single(Parent("Prop").Cast<Transform>());

        Move(-12, 0);
        Category(4);
        Tap("UIEnter");
        Assert.Equal("VEHICLE MUST BE PLACED ON A ROAD.", Error);
        Assert.Empty(Parent("Vehicle").Cast<Transform>());

        Category(7);
        // One tap of the rear right shoulder turns the next placement by 90 degrees.
        Tap("UI_RightShoulderRear");
        Tap("UIEnter");
        var station = Parent("Power").GetChild(0);
        Assert.Equal(90f, station.eulerAngles.y, 3);

        // Raises 0.2 at (-24, 24), then moves 4 units, so the block's footprint covers both raised
        // and flat ground.
        Move(0, 24);
        Mode(LevelEditorTool.EditMode.HeightMap);
        Hold("UIEnter", 2);
        Move(4, 0);
        Place(0);
        Assert.Equal("CANNOT BUILD ON UNEVEN TERRAIN", Error);
        Assert.Single(Parent("Block").Cast<Transform>());
    }

    [Fact]
    public void RoadsTileGetTrafficNodesCarriesCarsAndPowerLinks() {
        Load("LevelEditor");
        // Roads at (0,0), (4,0), (4,4) and (0,4) close a square. Each road becomes a hard corner
        // with two traffic nodes.
        Place(1);
        Move(4, 0); Tap("UIEnter");
        Move(0, 4); Tap("UIEnter");
        // Placing the corner regenerates the first road: it keeps one node for its one exit.
        Assert.Equal(new[] { "TrafficNodeRight" }, Parent("Road").GetChild(0).GetComponentsInChildren<TrafficNode>().Select(n => n.name));
        Move(-4, 0); Tap("UIEnter");
        var roads = Parent("Road").Cast<Transform>().ToArray();
        Assert.Equal(4, roads.Length);
        Assert.All(roads, r => Assert.Equal("CornerHard", r.GetComponent<MeshFilter>().sharedMesh.name));
        // Roads are configured before their nodes. ConfigureRoadNodes returns true for this closed
        // loop.
        LevelEditor.ConfigureRoads();
        Assert.True(LevelEditor.ConfigureRoadNodes());
        Assert.All(roads, r => Assert.Equal(2, r.GetComponentsInChildren<TrafficNode>().Length));
        // With children in placement order, roads[3] is the road at (0,4). The up node of the road
        // at the origin links to that road's right node.
        var up = roads[0].Find("TrafficNodeUp").GetComponent<TrafficNode>();
        Assert.Contains(roads[3].Find("TrafficNodeRight").GetComponent<TrafficNode>(), up.connectedNodes);

        Category(4);
        Tap("UIEnter");
        var car = Parent("Vehicle").GetChild(0);
        // The car is placed on the road at (0,4) and rests 0.3 above the ground.
        Assert.Equal(0.3f, car.position.y, 3);

        Move(-16, 0);
        Category(7);
        Tap("UIEnter");
        var station = Parent("Power").GetChild(0).gameObject;
        Mode(LevelEditorTool.EditMode.CityEdit);
        // In CityEdit, UIExtra2 starts an extension from the selected station. Moving 8 units and
        // confirming places a pole there, wired back to the station.
        Tap("UIExtra2");
        Move(8, 0);
        Tap("UIEnter");
        var pole = Parent("Power").GetChild(1).GetComponentInChildren<PowerLine>();
        Assert.Same(station, pole.connectedPower);
        // The third child of the pole's first line parent sits exactly on the station's Supply
        // point.
        Assert.Equal(station.transform.Find("Supply").position, pole.lineParents[0].GetChild(2).position);
        // ConfigurePower fills the station's connectedLines with the pole and nothing else.
        LevelEditor.ConfigurePower();
        Assert.Equal(new[] { pole.gameObject }, station.GetComponent<PowerStation>().connectedLines);
    }

    [Fact]
    public void SelectsResizesExtendsDeletesAndUndoes() {
        Load("LevelEditor");
        Place(5);
        Mode(LevelEditorTool.EditMode.CityEdit);
        Tap("UIEnter");
        var fence = Parent("Barrier").GetChild(0);
        var width = Find("EditorUI/ObjectMenu/Width");
        // A new barrier has length 3, one child per unit. Setting the slider to 6 rebuilds it with
        // 6 children.
        Assert.Equal("LENGTH:3", width.GetComponent<TMP_Text>().text);
        width.GetComponent<Slider>().value = 6;
        Frames(1);
        Assert.Equal(6, fence.childCount);
        // Cancelling drops the unconfirmed resize back to 3 and closes the object menu.
        Tap("UICancel");
        Assert.Equal(3, fence.childCount);
        Assert.False(Find("EditorUI/ObjectMenu").activeSelf);

        Tap("UIExtra2");
        Move(0, 4);
        // An extension that is cancelled before it is confirmed leaves no second barrier.
        Tap("UICancel");
        Assert.Single(Object.FindObjectsOfType<Barrier>());

        Move(0, -4);
        Tap("UIExtra2");
        Move(0, 4);
        Tap("UIEnter");
        Assert.Equal(2, Parent("Barrier").childCount);
        Assert.Equal(new Vector3(0, 0, 4), Parent("Barrier").GetChild(1).position);

        // With the cursor on the new barrier at (0, 0, 4), UIExtra1 removes it. The count is
        // checked one frame later.
        Tap("UIExtra1");
        Frames(1);
        Assert.Single(Object.FindObjectsOfType<Barrier>());
    }

    [Fact]
    public void SavesLoadsStartsNewAndQuitsWithTheUnsavedWarning() {
        Load("LevelEditor");
        Mode(LevelEditorTool.EditMode.HeightMap);
        // Four frames raise the terrain to 0.4, and loading the file must restore that height.
        Hold("UIEnter", 4);
        Move(12, 0);
        Place(0);
        SaveAs("harbour");
        Assert.True(File.Exists(LevelFile("harbour")));
        Assert.Equal("LEVEL SAVED", Error);
        Assert.Equal("harbour", Find("EditorUI/LevelName/Text").GetComponent<TMP_Text>().text);
        // Saving again under an existing name is refused instead of overwriting the file.
        SaveAs("harbour");
        Assert.Equal("FILE NAME ALREADY EXISTS", Error);

        Move(0, 20);
        Place(0);
        Mode(LevelEditorTool.EditMode.MainMenu);
        Click("EditorUI/Modes/MainMenu/Menu/NewCity");
        // The unsaved second block makes NewCity ask first. IgnoreChanges empties the level and
        // flattens the terrain.
        Assert.True(Tool.saveWarning.gameObject.activeSelf);
        Click("EditorUI/Modes/MainMenu/SaveWarning/IgnoreChanges");
        Frames(1);
        Assert.Empty(Parent("Block").Cast<Transform>());
        Assert.Equal(0f, Terrain.vertices.Max(v => v.y), 3);

        Click("EditorUI/Modes/MainMenu/Menu/Load");
        var slot = Find("EditorUI/Modes/MainMenu/LoadSlots/Slots").transform.GetChild(0);
        Assert.Equal("harbour", slot.GetComponentInChildren<TMP_Text>().text);
        slot.GetComponent<Button>().onClick.Invoke();
        // Loading takes a few frames. It restores the saved block only, not the discarded second
        // one, and records the file name with its extension.
        Frames(3);
        Assert.Equal(new Vector3(12, 0, 0), Parent("Block").GetChild(0).position);
        Assert.Equal(0.4f, Terrain.vertices.Max(v => v.y), 3);
        Assert.Equal("harbour.lvl", LevelEditorTool.currentlyLoadedFile);

        Move(0, -20);
        Place(0);
        Mode(LevelEditorTool.EditMode.MainMenu);
        Click("EditorUI/Modes/MainMenu/Menu/Quit");
        // SaveChanges writes the pending block into harbour.lvl before leaving for the title
        // screen.
        Click("EditorUI/Modes/MainMenu/SaveWarning/SaveChanges");
        Frames(1);
        Assert.Equal("TitleScreen", Host.ActiveScene);
        // Setting the loaded file before the scene loads makes the editor open it, and two blocks
        // show that the save on quit was written.
        LevelEditorTool.currentlyLoadedFile = "harbour.lvl";
        Load("LevelEditor");
        Frames(3);
        Assert.Equal(2, Parent("Block").childCount);
    }

    [Fact]
    public void TestPlaySpawnsADrivableTitanPausesAndTakesPhotos() {
        Load("LevelEditor");
        Move(8, 8);
        Place(8);
        Mode(LevelEditorTool.EditMode.MainMenu);
        Click("EditorUI/Modes/MainMenu/Menu/PlayNow");
        // The new spawn point is unsaved, so PlayNow shows the warning, and IgnoreChanges goes on
        // into test play.
        Click("EditorUI/Modes/MainMenu/SaveWarning/IgnoreChanges");
        Frames(20);
        Assert.Equal(1f, Time.timeScale);
        var titan = Object.FindObjectOfType<PlayerController>();
        Assert.Same(Find("CityParent/MiscParent").transform.GetChild(0).GetComponent<MonsterSpawnPoint>(), titan.spawnPoint);
        Assert.Same(P, titan.GetPlayer());
        Assert.Equal(new Vector2(8, 8), new Vector2(titan.transform.position.x, titan.transform.position.z));
        Vector3 foot = titan.leftFeet[0].transform.position;
        Hold("Game_LeftFoot", 10);
        // Ten frames of the left-foot button carry the foot forward by more than half a unit.
        Assert.True(titan.leftFeet[0].transform.position.z > foot.z + 0.5f);

        // Start toggles the test pause panel and stops time, and pressing it again resumes.
        Tap("start");
        Assert.True(Find("EditorUI/TestPause").activeSelf);
        Assert.Equal(0f, Time.timeScale);
        Tap("start");
        Assert.Equal(1f, Time.timeScale);

        Tap("Game_PhotoMode");
        var photo = PhotoCamera.Instance;
        var cam = photo.GetComponent<Camera>();
        Assert.True(photo.photoModeActive && cam.enabled);
        Assert.Equal(0f, Time.timeScale);
        Vector3 at = photo.transform.position;
        // Photo mode moves and zooms while timeScale is 0. In Unity, Time.deltaTime is 0 then, so
        // these steps cannot be scaled by it.
        P.SetAxis("UI_LeftStickVertical", 1f); Frames(25); P.SetAxis("UI_LeftStickVertical", 0f);
        Assert.True(photo.transform.position.y > at.y + 2f);
        float fov = cam.fieldOfView;
        Hold("UI_Up", 25);
        Assert.True(cam.fieldOfView < fov - 4f);
        Tap("UI_Right");
        Assert.Equal("Filters/Noir", photo.postEffects.postMaterial.shader.name);
        Tap("UIExtra2");
        // UIExtra2 restricts the camera to the Monster layer. Leaving photo mode restores -1,
        // which is every layer.
        Assert.Equal(LayerMask.GetMask("Monster"), cam.cullingMask);
        float hour = EnvironmentManager.Instance.hour;
        // Holding UIExtra1 turns UI_Right into an hour step, wrapping at 24, so 23 becomes 0.
        P.SetButton("UIExtra1", true); Tap("UI_Right"); P.SetButton("UIExtra1", false);
        Assert.Equal((hour + 1) % 24, EnvironmentManager.Instance.hour);
        Tap("UICancel");
        Assert.False(photo.photoModeActive || cam.enabled);
        Assert.Equal(-1, cam.cullingMask);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void CreativeMissionMapListsSavedCitiesAndPlaysOne() {
        Load("LevelEditor");
        Move(8, 8);
        Place(8);
        SaveAs("harbour");
        LevelEditorTool.currentlyLoadedFile = string.Empty;
        SaveManager.creativeMode = true;
        Load("Lab");
        // Polls for up to 2000 frames until the Lab is initialized, rather than waiting a fixed
        // time.
        for (int i = 0; i < 2000 && !LabSpawner.Instance.initialized; i++) Frames(1);
        var button = Find("MissionMap/CustomLevels").GetComponentInChildren<MissionButton>();
        Assert.Equal("harbour", button.GetComponentInChildren<TextMeshPro>().text);
        Assert.Equal(LevelFile("harbour"), button.customPath);
        var events = UnityEngine.EventSystems.EventSystem.current;
        // With no titan in the tube the level won't start, and a notification explains why.
        events.Submit(button.gameObject);
        Frames(2);
        Assert.Equal("PUT A TITAN IN THE TUBE FIRST", Find("NotificationManager/Notification/Message").GetComponent<TMP_Text>().text);
        Click("Canvas/MainLab/Create");
        var preview = LabSpawner.Instance.previewButtons[0];
        // Waits, again capped at 2000 frames, until the third preview's standby cover is gone
        // before picking the first preview.
        for (int i = 0; i < 2000 && LabSpawner.Instance.previewButtons[2].standbyCover.activeSelf; i++) Frames(1);
        events.Submit(preview.gameObject);
        Frames(2);
        // With a titan chosen, the custom level opens in the editor scene in test play, using the
        // saved spawn point at (8, 0, 8).
        events.Submit(button.gameObject);
        Frames(10);
        Assert.Equal("LevelEditor", Host.ActiveScene);
        Assert.Equal("harbour.lvl", LevelEditorTool.currentlyLoadedFile);
        Assert.Equal(1f, Time.timeScale);
        var titan = Object.FindObjectOfType<PlayerController>();
        Assert.Equal(new Vector3(8, 0, 8), titan.spawnPoint.transform.position);
    }

    [Fact]
    public void PlayNowNeedsASpawnPointAndClosedRoads() {
        Load("LevelEditor");
        // An empty level fails the spawn-point check before anything else.
        Tool.PlayNow();
        Assert.Equal("PLEASE ADD A MONSTER SPAWN POINT TO THE LEVEL", Error);
        Place(1);
        Move(4, 0);
        Tap("UIEnter");
        // The roads at (0,0) and (4,0) leave open ends. The spawn point goes at (12, 8), so the
        // road check is the one that fails, and no titan is created.
        Move(8, 8);
        Category(8);
        Tap("UIEnter");
        Tool.PlayNow();
        Assert.Equal("ALL ROADWAYS MUST BE CLOSED", Error);
        Assert.Null(Object.FindObjectOfType<PlayerController>());
    }

    [Fact]
    public void ADeletionCountsAsAChange() {
        Load("LevelEditor");
        Place(0);
        SaveAs("harbour");
        Mode(LevelEditorTool.EditMode.CityEdit);
        // In CityEdit, UIExtra1 deletes the block under the cursor. That leaves unsaved changes,
        // so NewCity must warn and stay in the editor.
        Tap("UIExtra1");
        Frames(1);
        Assert.Empty(Parent("Block").Cast<Transform>());
        Mode(LevelEditorTool.EditMode.MainMenu);
        Click("EditorUI/Modes/MainMenu/Menu/NewCity");
        Assert.True(Tool.saveWarning.gameObject.activeSelf);
        Assert.Equal("LevelEditor", Host.ActiveScene);
    }

    [Fact]
    public void AWarningsActionRunsOnlyOnce() {
        Load("LevelEditor");
        Place(0);
        SaveAs("first");
        Move(0, 20);
        Tap("UIEnter");
        Mode(LevelEditorTool.EditMode.MainMenu);
        Click("EditorUI/Modes/MainMenu/Menu/Load");
        Find("EditorUI/Modes/MainMenu/LoadSlots/Slots").transform.GetChild(0).GetComponent<Button>().onClick.Invoke();
        // The warning's load action runs here and loads first.lvl with its one block.
        Click("EditorUI/Modes/MainMenu/SaveWarning/IgnoreChanges");
        Frames(2);
        Assert.Single(Parent("Block").Cast<Transform>());
        Place(6);
        SaveAs("second");
        Move(0, -20);
        Place(6);
        Mode(LevelEditorTool.EditMode.MainMenu);
        // Save must write second.lvl and keep both props. Clicking it must not rerun the earlier
        // warning's load of first.lvl.
        Click("EditorUI/Modes/MainMenu/Menu/Save");
        Frames(2);
        Assert.Equal("second.lvl", LevelEditorTool.currentlyLoadedFile);
        Assert.Equal(2, Parent("Prop").childCount);
    }

    [Fact]
    public void AnObjectNeverDependsOnItself() {
        Load("LevelEditor");
        Place(1);
        var road = Parent("Road").GetChild(0).GetComponent<LevelObject>();
        Assert.DoesNotContain(road, road.structuralDependents);
        // The release must complete without throwing, since a thrown exception fails the test.
        road.ReleaseStructuralDependents();
    }

    [Fact]
    public void AnObjectPlacedAgainOrMovedIsADependentOnlyOfWhatItRestsOn() {
        Load("LevelEditor");
        Place(0);
        var block = Parent("Block").GetChild(0).GetComponent<LevelObject>();
        Category(6);
        Tap("UIEnter");
        var tree = Parent("Prop").GetChild(0).GetComponent<LevelObject>();
        Mode(LevelEditorTool.EditMode.CityEdit);
        Move(0, 1);
        // Selecting the tree and dropping it on the same spot must list it once among the block's
        // dependents, not twice.
        Tap("UIEnter");
        Tap("UIEnter");
        Assert.Equal(new[] { tree }, block.structuralDependents);
        Move(0, 1);
        Tap("UIEnter");
        Move(8, 0);
        // Moving the tree off the block to (8, 0, 0) removes it from the block's dependents.
        Tap("UIEnter");
        Assert.Equal(new Vector3(8, 0, 0), tree.transform.position);
        Assert.Empty(block.structuralDependents);
    }

    [Fact]
    public void FailedPlacementChecksLeaveObjectsWhereTheyWere() {
        Load("LevelEditor");
        Place(6);
        // The object still following the cursor has no parent, unlike placed objects. A refused
        // stack must leave its height unchanged.
        var selection = Object.FindObjectsOfType<LevelObject>().Single(o => o.transform.parent == null);
        float y = selection.transform.position.y;
        P.SetButton("UIEnter", true);
        Frames(1);
        Assert.Equal("CANNOT STACK ON THIS OBJECT", Error);
        Assert.Equal(y, selection.transform.position.y);
        P.SetButton("UIEnter", false);

        Move(8, 0);
        Place(2);
        var building = Parent("Building").GetChild(0).GetComponent<ProceduralStructure>();
        building.transform.position += Vector3.up * 5f;
        // The check runs on a building lifted by 5 and leaves it at that height.
        building.PlacementCheckForParent();
        Assert.Equal(5f, building.transform.position.y, 3);
    }

    [Fact]
    public void StairsStandOutsideTheirOwnDoor() {
        Load("LevelEditor");
        Place(2);
        var building = Parent("Building").GetChild(0).GetComponent<ProceduralStructure>();
        var lo = building.GetComponent<LevelObject>();
        // A 3×3×3 building with its entrance on floor 1 and three doors gets three sets of stairs.
        lo.width.value = 3; lo.depth.value = 3; lo.height.value = 3;
        building.entranceFloor = 1;
        building.doorCount = 3;
        building.EditorGenerate();
        var facing = building.GetComponentsInChildren<Transform>().Where(t => t.name == "Stairs")
            .Select(t => new Vector3(Mathf.Round(t.forward.x), 0f, Mathf.Round(t.forward.z))).OrderBy(v => v.x * 3 + v.z);
        Assert.Equal(new[] { Vector3.left, Vector3.back, Vector3.forward }, facing);
    }

    [Fact]
    public void ABankWithNoPrefabInACategoryGivesItAnEmptyList() {
        Load("LevelEditor");
        // Every prefab except those of the Development type goes into a fresh bank.
        var prefabs = LevelObjectBank.Instance.prefabs.Where(p => p.GetComponent<LevelObject>().sType != LevelObject.SerializableType.Development).ToArray();
        var bank = Object.Instantiate(Host.NewPrefab("Bank", go => go.AddComponent<LevelObjectBank>().prefabs = prefabs)).GetComponent<LevelObjectBank>();
        // The last list in objectBanks must still be there, empty, once its prefabs are left out.
        Assert.Empty(bank.objectBanks.Last());
    }

    [Fact]
    public void LoadingRefusesAMissingFileAndForeignTypes() {
        Load("LevelEditor");
        // A file that doesn't exist makes LoadLevel return false.
        Assert.False(LevelLoader.LoadLevel(LevelFile("nowhere"), Find("Terrain"), out _));
        string path = LevelFile("evil");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var f = File.Create(path))
            new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(f, new System.Collections.ArrayList { 1 });
        Assert.Throws<System.Runtime.Serialization.SerializationException>(() => LevelLoader.LoadLevel(path, Find("Terrain"), out _));
    }
}
