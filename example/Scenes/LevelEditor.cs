/*
 * Builds the level editor scene in code, along with the prefabs it can place. LevelEditorScene
 * sets up persistent objects, the gameplay rig tilted down at the cursor, a LevelObjectBank filled
 * by EditorPrefabs, a terrain mesh and a LevelEditorTool wired to mode panels, menu screens, an
 * object context menu and a test play pause menu. When no titan is active, EditorTitan is hooked
 * to Host.FrameStarted and unhooks itself on its first run, so the default titan is made once.
 * EditorObject gives each LevelObject its place in the bank, and slab meshes put their pivot on
 * the bottom face so placed objects sit on their origin. MissionMapBoard builds the mission map.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The level editor: the cursor with its mode panels and menus, the terrain, the bank of placeable
/// objects (one or more per category) and, for test play, the gameplay and photo cameras.</summary>
public static partial class Scenes {
    /// <summary>
    /// The Ground layer is looked up once and shared by the Base, Hill and Road prefabs.
    /// </summary>
    static readonly int editorGroundLayer = LayerMask.NameToLayer("Ground");

    /// <summary>The default titan for test play belongs to the editor: a root of its scene, it goes with the scene, so the
    /// lab never takes it for one back from a mission.</summary>
    static void EditorTitan() {
        // Unhooking first makes this run only once, even though it was registered as a per-frame
        // handler.
        Host.FrameStarted -= EditorTitan;
        DefaultTitanFromLab();
        MonsterManager.Instance.activeMonster.transform.parent = null;
    }

    static void LevelEditorScene() {
        Persistent();
        // A titan is only requested when none is active, so an existing active titan is kept.
        if (Live(MonsterManager.Instance).activeMonster == null) Host.FrameStarted += EditorTitan;
        GameplayRig();
        // The editor looks down at the cursor from the follow camera's rig.
        UnityEngine.Object.FindObjectOfType<GameplayCamera>().transform.localRotation = Quaternion.Euler(33.69f, 0f, 0f);
        AddEventSystem();
        // The bank order fixes every prefab's prefabIndex.
        new GameObject("LevelObjectBank").AddComponent<LevelObjectBank>().prefabs = EditorPrefabs();

        // The terrain block is moved to the Terrain layer, which matches the tool's terrainLayer
        // mask set below.
        var terrain = Art.Block("Terrain", null, Vector3.zero, false);
        terrain.layer = LayerMask.NameToLayer("Terrain");
        terrain.AddComponent<MeshCollider>();
        var source = EditorTerrainSource();
        // The same mesh is shared by the terrain's filter and tool.terrainSource.
        terrain.GetComponent<MeshFilter>().sharedMesh = source;

        var ui = new GameObject("EditorUI");
        var tool = Art.Block("LevelEditorTool", null, Vector3.zero, false).AddComponent<LevelEditorTool>();
        // The cursor tool is scaled up tenfold, and its Highlight child inherits that scale.
        tool.transform.localScale = Vector3.one * 10f;
        Art.Block("Highlight", tool.transform, Vector3.zero, false);
        tool.terrainSource = source;
        tool.terrainObject = terrain.transform;
        // Placement checks test the listed layers, while terrain and traffic each have a separate
        // mask.
        tool.placementCheckLayers = LayerMask.GetMask("Default", "Ground", "Structure", "Vehicle", "Power");
        tool.terrainLayer = LayerMask.GetMask("Terrain");
        tool.trafficLayer = LayerMask.GetMask("Traffic");
        tool.gridProjection = new GameObject("GridProjection");
        tool.selectionColour = Color.green;
        tool.highlightColour = Color.yellow;
        tool.editorUIParent = ui;

        var modes = Art.Child("Modes", ui.transform).transform;
        tool.modeUIParent = modes;
        // Every mode panel starts hidden under modeUIParent.
        EditorPanel("HeightMap", modes);
        var colour = EditorPanel("Colour", modes);
        // The hue, saturation and brightness sliders each snap to whole numbers from 0 to 50.
        foreach (var s in new[] { LevelEditorSlider.LevelEditorSetting.Hue, LevelEditorSlider.LevelEditorSetting.Saturation, LevelEditorSlider.LevelEditorSetting.Brightness })
            EditorSlider(s.ToString(), colour, 50f).AddComponent<LevelEditorSlider>().setting = s;
        tool.paintPreview = Art.Child("PaintPreview", colour).AddComponent<Image>();
        var building = EditorPanel("CityBuilding", modes);
        building.gameObject.AddComponent<UIAutofocus>();
        var category = EditorSlider("Category", building, 8f).AddComponent<LevelEditorSlider>();
        category.setting = LevelEditorSlider.LevelEditorSetting.ObjectCategory;
        category.settingHighlightContainer = Art.Child("Categories", building).transform;
        // Each category name gets one highlight Image under the category slider's container.
        foreach (var c in new[] { "Bases", "Roads", "Buildings", "Structures", "Vehicles", "Barriers", "Props", "Obstacles", "Gameplay", "Development" })
            Art.Child(c, category.settingHighlightContainer).AddComponent<Image>();
        var objectSlider = EditorSlider("Object", building, 1f).AddComponent<LevelEditorSlider>();
        objectSlider.setting = LevelEditorSlider.LevelEditorSetting.ObjectIndex;
        // Changing the category makes the object slider recompute its maximum for the new
        // category.
        category.GetComponent<Slider>().onValueChanged.AddListener(_ => objectSlider.UpdateMax());
        EditorPanel("CityEdit", modes);

        var main = EditorPanel("MainMenu", modes);
        // Only the menu starts visible, and the three slot and warning screens start hidden.
        tool.editorMainMenu = EditorScreen("Menu", main, true);
        tool.saveSlotScreen = EditorScreen("SaveSlots", main, false);
        tool.loadSlotScreen = EditorScreen("LoadSlots", main, false);
        tool.saveWarning = EditorScreen("SaveWarning", main, false);
        var menu = tool.editorMainMenu;
        // EditorButton adds its actions in the order given. SaveAs, for example, first shows the
        // save slots and then hides the menu.
        EditorButton("PlayNow", menu.transform, tool.PlayNow);
        EditorButton("Save", menu.transform, tool.SaveChanges);
        EditorButton("SaveAs", menu.transform, tool.saveSlotScreen.Enable, menu.Disable);
        EditorButton("Load", menu.transform, tool.loadSlotScreen.Enable, menu.Disable);
        EditorButton("NewCity", menu.transform, tool.NewCity);
        EditorButton("Quit", menu.transform, tool.QuitGame);
        tool.saveSlotParent = Art.Child("Slots", tool.saveSlotScreen.transform).transform;
        var input = Text("NewFile", tool.saveSlotScreen.transform, "").gameObject.AddComponent<TMP_InputField>();
        input.textComponent = input.GetComponent<TMP_Text>();
        // Finishing the new-file field passes the typed name to CreateNewFile.
        input.onEndEdit.AddListener(tool.CreateNewFile);
        EditorButton("Back", tool.saveSlotScreen.transform, tool.saveSlotScreen.Disable, menu.Enable);
        tool.loadSlotParent = Art.Child("Slots", tool.loadSlotScreen.transform).transform;
        EditorButton("Back", tool.loadSlotScreen.transform, tool.loadSlotScreen.Disable, menu.Enable);
        Text("Message", tool.saveWarning.transform, "SAVE CHANGES FIRST?");
        // Each choice hides the warning before saving or discarding. Back only hides it.
        EditorButton("SaveChanges", tool.saveWarning.transform, tool.saveWarning.Disable, tool.SaveChanges);
        EditorButton("IgnoreChanges", tool.saveWarning.transform, tool.saveWarning.Disable, tool.IgnoreChanges);
        EditorButton("Back", tool.saveWarning.transform, tool.saveWarning.Disable);

        // The object context menu starts hidden and holds a name label plus width, depth and
        // height sliders from 0 to 10.
        var context = Art.Child("ObjectMenu", ui.transform);
        context.SetActive(false);
        tool.levelObjectContextMenuParent = context.transform;
        Text("Name", context.transform, "");
        foreach (var s in new[] { LevelObjectSettingSlider.LevelObjectSetting.Width, LevelObjectSettingSlider.LevelObjectSetting.Depth, LevelObjectSettingSlider.LevelObjectSetting.Height })
            EditorSlider(s.ToString(), context.transform, 10f).AddComponent<LevelObjectSettingSlider>().setting = s;

        tool.levelNameDisplay = Art.Child("LevelName", ui.transform);
        tool.levelNameDisplay.SetActive(false);
        Text("Text", tool.levelNameDisplay.transform, "");
        tool.errorDisplay = Art.Child("Error", ui.transform);
        // The error display gets an Animator, but no controller is assigned here.
        tool.errorDisplay.AddComponent<Animator>();
        Text("Text", tool.errorDisplay.transform, "");
        tool.testPauseMenu = Art.Child("TestPause", ui.transform);
        tool.testPauseMenu.SetActive(false);
        EditorButton("Resume", tool.testPauseMenu.transform, tool.PauseTesting);
        // Edit reloads the editor scene through SceneLoadManager.
        EditorButton("Edit", tool.testPauseMenu.transform, () => SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.LevelEditor));
        EditorButton("Quit", tool.testPauseMenu.transform, tool.QuitGame);

        // Each save slot template has a button, a CitySaveSlot and an empty text child.
        tool.saveSlotPrefab = Host.NewPrefab("CitySlot", go => {
            go.AddComponent<Button>();
            go.AddComponent<CitySaveSlot>();
            Text("Text", go.transform, "");
        });
    }

    /// <summary>The lab's mission map: a button per mission and, in creative mode, one per saved city.</summary>
    public static MissionMap MissionMapBoard() {
        var map = new GameObject("MissionMap").AddComponent<MissionMap>();
        // Mission i's button is named and labelled with its missionID.
        var missions = Live(MissionManager.Instance).missions;
        for (int i = 0; i < missions.Length; i++) {
            var b = MapButton(Art.Child(missions[i].missionID.ToString(), map.transform), missions[i].missionID.ToString());
            b.mission = missions[i];
            // Buttons are spaced 2 units apart along x: mission 3 sits at x = 6.
            b.transform.localPosition = Vector3.right * 2f * i;
        }
        var custom = Art.Child("CustomLevels", map.transform).AddComponent<CustomLevelDisplay>();
        // Custom levels sit 4 units to the left of the first mission. Their button template is a
        // map button with an empty label.
        custom.transform.localPosition = Vector3.left * 4f;
        custom.customLevelButtonPrefab = Host.NewPrefab("CustomLevel", go => MapButton(go, ""));
        return map;
    }

    static MissionButton MapButton(GameObject go, string label) {
        // The label is a world-space TextMeshPro, not UI text, because the map is a 3D board.
        Art.Child("Label", go.transform).AddComponent<TextMeshPro>().text = label;
        return go.AddComponent<MissionButton>();
    }

    /// <summary>
    /// The panel is returned as a Transform and starts inactive.
    /// </summary>
    static Transform EditorPanel(string name, Transform parent) {
        var go = Art.Child(name, parent);
        go.SetActive(false);
        return go.transform;
    }

    /// <summary>
    /// Unlike EditorPanel, the screen's active state is chosen by the caller and a UIControlHandler
    /// is added.
    /// </summary>
    static UIControlHandler EditorScreen(string name, Transform parent, bool active) {
        var go = Art.Child(name, parent);
        go.SetActive(active);
        return go.AddComponent<UIControlHandler>();
    }

    static void EditorButton(string name, Transform parent, params UnityEngine.Events.UnityAction[] actions) {
        // The object's name doubles as its label text.
        var b = Text(name, parent, name).gameObject.AddComponent<Button>();
        foreach (var a in actions) b.onClick.AddListener(a);
    }

    /// <summary>
    /// The slider sits on the text object, snaps to whole numbers and keeps the default minimum of
    /// 0.
    /// </summary>
    static GameObject EditorSlider(string name, Transform parent, float max) {
        var go = Text(name, parent, "").gameObject;
        var s = go.AddComponent<Slider>();
        s.wholeNumbers = true;
        s.maxValue = max;
        return go;
    }

    /// <summary>A flat grid 256 units wide, 4 units a cell, its triangles facing up, on a slab 2 units deep
    /// (four corners underneath, facing down).</summary>
    static Mesh EditorTerrainSource() {
        // With 65 vertices per side there are 64 cells of 4 units. For x = 64, -128 + 256 gives
        // 128, so the grid spans -128 to 128.
        const int n = 65;
        var v = new Vector3[n * n + 4];
        // Vertex (x, z) is stored at z * n + x.
        for (int z = 0; z < n; z++) for (int x = 0; x < n; x++) v[z * n + x] = new Vector3(-128 + x * 4, 0, -128 + z * 4);
        // The four slab corners sit at y = -2 after the grid vertices. i = 0 is (-128, -128), i =
        // 1 is (128, -128), i = 2 is (-128, 128) and i = 3 is (128, 128).
        for (int i = 0; i < 4; i++) v[n * n + i] = new Vector3(i % 2 == 0 ? -128 : 128, -2, i < 2 ? -128 : 128);
        // These six indices are the two bottom triangles built from the corners.
        var t = new List<int> { n * n, n * n + 1, n * n + 2, n * n + 1, n * n + 3, n * n + 2 };
        for (int z = 0; z < n - 1; z++) for (int x = 0; x < n - 1; x++) {
            // a is the cell's near-left vertex. For z = 0 and x = 0 the triangles are (0, 65, 1)
            // and (1, 65, 66).
            int a = z * n + x;
            t.AddRange(new[] { a, a + n, a + 1, a + 1, a + n, a + n + 1 });
        }
        var mesh = new Mesh { name = "Terrain" };
        mesh.vertices = v;
        // There are 4229 vertices, under the 65535 limit of the default 16-bit index format. The
        // index count is 6 + 64 × 64 × 6 = 24582.
        mesh.triangles = t.ToArray();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>A box mesh from (-x/2, 0, -z/2) to (x/2, y, z/2): its pivot on the bottom face.</summary>
    static Mesh EditorSlab(string name, float x, float y, float z) {
        var mesh = Art.Cube(name);
        var v = mesh.vertices;
        // For a unit cube centered on the origin, the shift moves y from -0.5 to 0, and the scale
        // stretches it to size. With size (4, 0.3, 4), the vertex (0.5, -0.5, 0.5) becomes (2, 0,
        // 2).
        for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i] + Vector3.up * 0.5f, new Vector3(x, y, z));
        mesh.vertices = v;
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>A slab's mesh, renderer and (optionally) box collider on an object.</summary>
    static GameObject EditorSlabOn(GameObject go, Vector3 size, bool collider = true) {
        go.AddComponent<MeshFilter>().sharedMesh = EditorSlab(go.name, size.x, size.y, size.z);
        // The material is looked up by the object's own name.
        go.AddComponent<MeshRenderer>().sharedMaterial = Art.Material(go.name);
        if (collider) {
            var box = go.AddComponent<BoxCollider>();
            // The collider center sits at half height to match the bottom pivot. For a height of 2
            // it spans 0 to 2.
            box.center = Vector3.up * size.y / 2f;
            box.size = size;
        }
        return go;
    }

    static GameObject EditorBlock(string name, Transform parent, Vector3 size, Vector3 localPos, bool collider = true) {
        var go = Art.Child(name, parent);
        // The local position places the slab's bottom face, because of the pivot.
        go.transform.localPosition = localPos;
        return EditorSlabOn(go, size, collider);
    }

    /// <summary>
    /// Packs a named range and starting value into the property record a LevelObject uses for
    /// width, depth or height.
    /// </summary>
    static LevelObject.ObjProp EditorProp(string name, int min, int max, int value) =>
        new LevelObject.ObjProp { propertyName = name, minValue = min, maxValue = max, value = value };

    static GameObject EditorObject(List<GameObject> bank, string name, LevelObject.SerializableType type, LevelObject.SetupType setup, Action<GameObject, LevelObject> build) {
        // Every LevelObject starts with empty width, depth and height properties, 90° rotation
        // snap and StackAny. The build callback then overrides these as needed.
        var prefab = Host.NewPrefab(name, go => {
            var lo = go.AddComponent<LevelObject>();
            // bank.Count is read when the builder runs. If NewPrefab runs it before the Add below,
            // this is the index the prefab receives, for example 0 for Base.
            lo.sType = type; lo.setupType = setup; lo.objectName = name; lo.prefabIndex = bank.Count;
            lo.width = new LevelObject.ObjProp(); lo.depth = new LevelObject.ObjProp(); lo.height = new LevelObject.ObjProp();
            lo.rotationSnapMode = LevelObject.RotationSnapMode.Degrees90;
            lo.stackingMode = LevelObject.StackingMode.StackAny;
            build(go, lo);
        });
        bank.Add(prefab);
        return prefab;
    }

    /// <summary>The bank: each prefab's prefabIndex is its place; at least one prefab in each category.</summary>
    static GameObject[] EditorPrefabs() {
        var bank = new List<GameObject>();
        EditorObject(bank, "Base", LevelObject.SerializableType.Block, LevelObject.SetupType.NoSetup, (go, lo) => {
            EditorSlabOn(go, new Vector3(4f, 0.3f, 4f));
            go.layer = editorGroundLayer; go.tag = "Ground";
            lo.snapModeTile = LevelObject.TileSnapMode.CityBlock;
            lo.stackingMode = LevelObject.StackingMode.StackBase;
        });
        EditorObject(bank, "Hill", LevelObject.SerializableType.Block, LevelObject.SetupType.TerrainAugmentation, (go, lo) => {
            EditorSlabOn(go, Vector3.one);
            go.layer = editorGroundLayer; go.tag = "Ground";
            go.AddComponent<TerrainAugmentation>();
            // The defaults of 6, 6 and 2 match the local scale below, so a fresh hill looks as its
            // properties say.
            lo.width = EditorProp("Width", 2, 16, 6); lo.depth = EditorProp("Depth", 2, 16, 6); lo.height = EditorProp("Height", 1, 8, 2);
            go.transform.localScale = new Vector3(6f, 2f, 6f);
            lo.ignoreOverlaps = true;
            lo.sortOrder = 1;
        });
        // The lamp is built with NewPrefab directly and is not in the bank. Only Road refers to
        // it.
        var lamp = Host.NewPrefab("Lamp", go => EditorBlock("Post", go.transform, new Vector3(0.2f, 2f, 0.2f), Vector3.zero, false));
        // The car is kept because Road uses it both as its regular car and as its only rare
        // vehicle.
        var car = EditorObject(bank, "Car", LevelObject.SerializableType.Vehicle, LevelObject.SetupType.Vehicle, (go, lo) => {
            EditorSlabOn(go, new Vector3(1f, 0.5f, 2f));
            go.layer = LayerMask.NameToLayer("Vehicle");
            go.AddComponent<Rigidbody>();
            go.AddComponent<Car>();
            lo.snapModeGround = LevelObject.GroundSnapMode.TrafficNode;
            lo.snapModeTile = LevelObject.TileSnapMode.None;
            lo.stackingMode = LevelObject.StackingMode.OverrideAlwaysStack;
        });
        EditorObject(bank, "Road", LevelObject.SerializableType.Road, LevelObject.SetupType.Road, (go, lo) => {
            var r = go.AddComponent<RoadSection>();
            // The five road shapes are identical 4 × 0.2 × 4 slabs told apart only by name.
            r.straightRoad = EditorSlab("StraightRoad", 4f, 0.2f, 4f); r.crossRoad = EditorSlab("CrossRoad", 4f, 0.2f, 4f);
            r.threeWayRoad = EditorSlab("ThreeWayRoad", 4f, 0.2f, 4f); r.cornerHard = EditorSlab("CornerHard", 4f, 0.2f, 4f);
            r.cornerSmooth = EditorSlab("CornerSmooth", 4f, 0.2f, 4f);
            go.AddComponent<MeshFilter>().sharedMesh = r.straightRoad;
            go.AddComponent<MeshRenderer>();
            go.AddComponent<MeshCollider>().sharedMesh = r.straightRoad;
            go.layer = editorGroundLayer; go.tag = "Road";
            var persistent = Art.Child("Persistent", go.transform).transform;
            // Each road mesh gets an empty child named after it under Persistent.
            foreach (var m in new[] { r.straightRoad, r.crossRoad, r.threeWayRoad, r.cornerHard, r.cornerSmooth }) Art.Child(m.name, persistent);
            r.groundMask = LayerMask.GetMask("Ground");
            r.lampPrefab = lamp;
            r.carPrefab = car;
            r.rareVehicles = new[] { car };
            lo.snapModeTile = LevelObject.TileSnapMode.CityBlock;
            lo.stackingMode = LevelObject.StackingMode.StackBase;
        });
        EditorObject(bank, "Building", LevelObject.SerializableType.Building, LevelObject.SetupType.ProceduralStructure, (go, lo) => {
            // The collision hull below covers the default 2 × 2 × 3 footprint: its center at 1.5
            // gives a span of 0 to 3.
            lo.width = EditorProp("Width", 2, 4, 2); lo.depth = EditorProp("Depth", 2, 4, 2); lo.height = EditorProp("Height", 1, 8, 3);
            lo.snapModeGround = LevelObject.GroundSnapMode.Ground;
            lo.snapModeTile = LevelObject.TileSnapMode.HalfBlock;
            BuildingParts(go);
            var hull = go.AddComponent<BoxCollider>();
            hull.size = new Vector3(2f, 3f, 2f);
            hull.center = Vector3.up * 1.5f;
        });
        EditorObject(bank, "Tower", LevelObject.SerializableType.Structures, LevelObject.SetupType.ProceduralTower, (go, lo) => {
            var t = go.AddComponent<ProceduralTower>();
            Vector3 foot = new Vector3(2f, 0.5f, 2f), cap = new Vector3(1.5f, 0.5f, 1.5f);
            t.basePrefab = Host.NewPrefab("TowerBase", p => EditorSlabOn(p, foot));
            t.segmentPrefab = Host.NewPrefab("TowerSegment", p => EditorSlabOn(p, Vector3.one));
            t.topPrefab = Host.NewPrefab("TowerTop", p => EditorSlabOn(p, cap));
            lo.height = EditorProp("Height", 1, 10, 3);
            // The preview stack places the base at 0, segments at 0.5, 1.5 and 2.5, and the top at
            // 3.5. Its three segments match the default height of 3.
            float y = 0f;
            foreach (var (name, size) in new[] { ("TowerBase", foot), ("TowerSegment", Vector3.one), ("TowerSegment", Vector3.one), ("TowerSegment", Vector3.one), ("TowerTop", cap) }) {
                var piece = EditorBlock(name, go.transform, size, Vector3.up * y);
                piece.AddComponent<Rigidbody>().isKinematic = true;
                y += size.y;
            }
            lo.snapModeTile = LevelObject.TileSnapMode.HalfBlock;
            lo.stackingMode = LevelObject.StackingMode.StackTop;
        });
        EditorObject(bank, "Fence", LevelObject.SerializableType.Barrier, LevelObject.SetupType.Barrier, (go, lo) => {
            var b = go.AddComponent<Barrier>();
            b.segmentPrefab = Host.NewPrefab("FenceSegment", p => EditorSlabOn(p, new Vector3(1f, 1f, 0.2f)));
            lo.width = EditorProp("Length", 1, 12, 3);
            // The three segments sit at x = -1, 0 and 1, matching the default length of 3.
            for (int i = 0; i < 3; i++) EditorBlock("FenceSegment", go.transform, new Vector3(1f, 1f, 0.2f), Vector3.right * (i - 1));
            lo.stackingMode = LevelObject.StackingMode.StackTop;
        });
        EditorObject(bank, "Tree", LevelObject.SerializableType.Prop, LevelObject.SetupType.NoSetup, (go, lo) => {
            EditorBlock("Trunk", go.transform, new Vector3(0.5f, 2f, 0.5f), Vector3.zero).AddComponent<Rigidbody>().isKinematic = true;
            lo.snapModeGround = LevelObject.GroundSnapMode.Anything;
            lo.rotationSnapMode = LevelObject.RotationSnapMode.FreeRotation;
            lo.stackingMode = LevelObject.StackingMode.StackTop;
        });
        var station = EditorObject(bank, "PowerStation", LevelObject.SerializableType.Power, LevelObject.SetupType.PowerSupply, (go, lo) => {
            EditorSlabOn(go, new Vector3(3f, 2f, 3f));
            go.layer = LayerMask.NameToLayer("Power");
            var ps = go.AddComponent<PowerStation>();
            ps.connectedLines = new List<GameObject>();
            ps.reliantStructures = new List<ProceduralStructure>();
            var supply = Art.Child("Supply", go.transform);
            // The supply point sits 0.5 above the top of the station's 2-unit slab.
            supply.transform.localPosition = Vector3.up * 2.5f;
            supply.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
            supply.AddComponent<PowerSupply>().cableMounts = new[] { supply.transform };
            lo.snapModeTile = LevelObject.TileSnapMode.CityBlock;
            lo.stackingMode = LevelObject.StackingMode.StackTop;
        });
        var pole = EditorObject(bank, "PowerPole", LevelObject.SerializableType.Power, LevelObject.SetupType.PowerSupply, (go, lo) => {
            var top = EditorBlock("Pole", go.transform, new Vector3(0.3f, 4f, 0.3f), Vector3.zero);
            top.layer = LayerMask.NameToLayer("Power");
            var supply = top.AddComponent<PowerSupply>();
            var line = top.AddComponent<PowerLine>();
            var mount = Art.Child("Mount", top.transform);
            // The mount sits 0.2 below the top of the 4-unit pole.
            mount.transform.localPosition = Vector3.up * 3.8f;
            supply.cableMounts = new[] { mount.transform };
            var cable = Art.Child("Cable", mount.transform).transform;
            for (int i = 0; i < 3; i++) Art.Block("Segment" + i, cable, Vector3.zero, false);
            line.lineParents = new[] { cable };
            line.childPower = new List<GameObject>();
            // The pole is kept out of the editor's own list.
            lo.includeInEditor = false;
            lo.rotationSnapMode = LevelObject.RotationSnapMode.FreeRotation;
            lo.stackingMode = LevelObject.StackingMode.StackTop;
        });
        // Both links are set after the pole exists, because the station's builder runs before the
        // pole is created.
        pole.GetComponent<LevelObject>().extensionObject = pole;
        station.GetComponent<LevelObject>().extensionObject = pole;
        EditorObject(bank, "SpawnPoint", LevelObject.SerializableType.Misc, LevelObject.SetupType.NoSetup, (go, lo) => {
            EditorBlock("Marker", go.transform, new Vector3(2f, 0.1f, 2f), Vector3.zero);
            go.AddComponent<MonsterSpawnPoint>();
            lo.stackingMode = LevelObject.StackingMode.StackTop;
        });
        EditorObject(bank, "TestCube", LevelObject.SerializableType.Development, LevelObject.SetupType.NoSetup, (go, lo) =>
            EditorBlock("Cube", go.transform, Vector3.one, Vector3.zero));
        return bank.ToArray();
    }
}
