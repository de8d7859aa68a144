/*
 * Builds the mission scene in code. MissionScene runs in a fixed order: persistent setup, then
 * mission choice (which may schedule a default titan for the first frame), then the
 * GameplayManager, the gameplay rig, the city and the HUD, and last the spawn point. The rig comes
 * before the city because Environment sets EnvironmentManager.Instance, and each building is
 * generated on the spot by EditorGenerate. City returns the power station, which becomes the
 * mission's only target. Prefabs that several places share are built once and cached in static
 * fields.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityStandardAssets.ImageEffects;

/// <summary>
/// The mission: a small city the titan grows in and wrecks, the mission's HUD and game-over screen, and the
/// gameplay rig (cameras, photo camera, particles, environment, footprints) that level-editor test play reuses.
/// </summary>
public static partial class Scenes {
    /// <summary>
    /// The titan's spawn point is the world origin, and the city is laid out around it. The hydrant
    /// at (0.3, 0.3, 0) and the dish at (-0.6, 4, 2.5) are placed against this origin.
    /// </summary>
    static readonly Vector3 SpawnPosition = Vector3.zero;

    /// <summary>
    /// The order of calls carries the dependencies. The rig must exist before City builds its
    /// buildings, and City's result is needed for missionTargets. MissionUI needs the manager that
    /// is created here.
    /// </summary>
    static void MissionScene() {
        Persistent();
        ChooseMissionAsTheLabWould();
        var gm = new GameObject("GameplayManager").AddComponent<GameplayManager>(); // starts before the enemies look for the titan
        GameplayRig();
        // The array holds one entry, the PowerStation that City returns, so it is the single
        // mission target.
        gm.missionTargets = new Destructible[] { City() };
        MissionUI(gm);
        new GameObject("SpawnPoint").AddComponent<MonsterSpawnPoint>().transform.position = SpawnPosition;
    }

    /// <summary>
    /// Returns the given instance if Unity still counts it as alive, since Unity's overloaded !=
    /// treats destroyed objects as null. Otherwise it searches the scene for the first active
    /// object of type T, which helps when a static Instance is not set yet because its Awake has
    /// not run. It can still return null when no such object exists.
    /// </summary>
    static T Live<T>(T instance) where T : UnityEngine.Object => instance != null ? instance : UnityEngine.Object.FindObjectOfType<T>();

    /// <summary>Opened by name, not from the lab: the first target mission is chosen, and before the first frame
    /// (the managers awake) the lab's part of SelectAndGoToMission is done: a default titan configured with a newborn's
    /// base stats (in place of one that already played a mission, which the lab would repack) waits inactive under
    /// MonsterManager.</summary>
    static void ChooseMissionAsTheLabWould() {
        // When no mission was chosen, the first mission of type Target is taken, or else the first
        // mission in the list.
        var missions = Live(MissionManager.Instance);
        if (missions.currentMission == null)
            missions.currentMission = Array.Find(missions.missions, m => m.missionType == Mission.MissionType.Target) ?? missions.missions[0];
        var mm = Live(MonsterManager.Instance);
        // The HUD is read only when an active monster exists, so hud stays null when there is no
        // titan.
        var hud = mm.activeMonster != null ? mm.activeMonster.GetComponent<PlayerController>().hud : null;
        // The second test is true only when hud is a real reference to a Unity object that has
        // since been destroyed: ReferenceEquals sees a non-null reference, but Unity's == reports
        // it as null. So a new titan is scheduled when there is none, or when the current one's
        // HUD is gone. The work is put off to the next frame start, after the managers have
        // awoken.
        if (mm.activeMonster == null || !ReferenceEquals(hud, null) && hud == null) Host.FrameStarted += DefaultTitanFromLab;
    }

    static void DefaultTitanFromLab() {
        // Unsubscribing first makes the handler run once even though it is hooked to a per-frame
        // event.
        Host.FrameStarted -= DefaultTitanFromLab;
        var mm = MonsterManager.Instance;
        // Destroy takes effect at the end of the frame, but activeMonster is replaced at once a
        // few lines below.
        if (mm.activeMonster != null) UnityEngine.Object.Destroy(mm.activeMonster);
        // The titan is made a child of MonsterManager's transform.
        var titan = UnityEngine.Object.Instantiate(mm.defaultMonster, mm.transform);
        var md = titan.GetComponent<MonsterData>();
        mm.activeMonster = titan;
        md.monsterName = mm.GetNewMonsterName();
        // Each array is sized to its enum, so every enum value has one slot. For example, a
        // StatType with five values gives stats = [1, 1, 1, 1, 1].
        md.stats = new float[Enum.GetValues(typeof(MonsterData.StatType)).Length];
        for (int i = 0; i < md.stats.Length; i++) md.stats[i] = 1f;
        // Hazard resistances, gameplay stats and rank perks keep the zeros a new array starts
        // with.
        md.hazardResistances = new float[Enum.GetValues(typeof(MonsterData.HazardType)).Length];
        md.monsterGameplayStats = new float[Enum.GetValues(typeof(MonsterData.GameplayStat)).Length];
        md.rankPerkAssignments = new int[Enum.GetValues(typeof(MonsterData.RankPerk)).Length];
        // Configure is called only after the name and all four arrays are set.
        titan.GetComponent<Mutator>().Configure();
        // Left inactive, so the titan waits under MonsterManager as the summary describes.
        titan.SetActive(false);
    }

    // ---- the gameplay rig ----

    /// <summary>Particles (with the eye laser and acid pools), day and weather, the follow, cinema and photo
    /// cameras with their filters, footprints and the city's shared prefabs.</summary>
    public static void GameplayRig() {
        // The particle manager comes first so that its containers can be filled just below.
        var pm = AddParticleManager();
        // The lasers use Unity's built-in "Ignore Raycast" layer, so raycasts with the default
        // layer mask skip them.
        int eyeLaserLayer = LayerMask.NameToLayer("Ignore Raycast");
        Physics.IgnoreLayerCollision(eyeLaserLayer, LayerMask.NameToLayer("Monster")); // the project's collision matrix: the eyes'
        Physics.IgnoreLayerCollision(eyeLaserLayer, eyeLaserLayer);                    // lasers leave the head side by side
        // The container is picked by casting the particle enum to an index. Host.NewPrefab builds
        // the prefab through the setup callback.
        pm.particleContainers[(int)ParticleManager.ParticleType.EyeLaser].particleObject = Host.NewPrefab("EyeLaser", go => {
            go.layer = eyeLaserLayer;
            go.AddComponent<ParticleSystem>();
            go.AddComponent<TrailRenderer>();
            // The collider is added but switched off.
            go.AddComponent<SphereCollider>().enabled = false;
            // The laser is kinematic, so it moves only where code places it and never under
            // physics forces.
            go.AddComponent<Rigidbody>().isKinematic = true;
            go.AddComponent<LaserBeam>().heatDeathMat = Art.Material("HeatDeath");
        });
        pm.particleContainers[(int)ParticleManager.ParticleType.AcidTrail].particleObject = Host.NewPrefab("AcidTrail", go => {
            go.AddComponent<ParticleSystem>();
            go.AddComponent<SphereCollider>().enabled = false;
            // This Rigidbody is not kinematic, so acid trail objects are moved by physics, unlike
            // the laser.
            go.AddComponent<Rigidbody>();
        });
        // GameplayCameras returns the camera object. The "Rain" child it creates is found by that
        // exact name here, so renaming it there breaks this lookup.
        var cam = GameplayCameras();
        PhotoCameraRig();
        Environment(cam.transform.Find("Rain").GetComponent<ParticleSystem>());
        var fp = new GameObject("FootPrinter");
        // The footprint camera is orthographic and disabled, so it does not render on its own each
        // frame and renders only when called explicitly.
        fp.AddComponent<Camera>().orthographic = true;
        fp.GetComponent<Camera>().enabled = false;
        var printer = fp.AddComponent<FootPrinter>();
        // A 256×256 render target with a 16-bit depth buffer.
        printer.footprintTexture = new RenderTexture(256, 256, 16);
        printer.footprintMat = Art.Material("Footprint");
        // GetMask joins the two layers into one bitmask, so footprints look for either ground or
        // terrain.
        printer.groundLayer = LayerMask.GetMask("Ground", "Terrain");
        // The decal's projector uses the same material instance as the printer, not a copy.
        printer.decalPrefab = Host.NewPrefab("Footprint", go => Art.Child("Projector", go.transform).AddComponent<Projector>().material = printer.footprintMat);
        new GameObject("CityResources").AddComponent<CityResourceManager>().humanPrefab = HumanPrefab();
    }

    /// <summary>
    /// Builds a day cycle in which noon is at the middle of the range and night covers the first
    /// and last quarters. For example, at 0.375 the colour is halfway between night and noon. Alpha
    /// stays fully opaque.
    /// </summary>
    static Gradient Day(Color night, Color noon) {
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(night, 0f), new GradientColorKey(night, 0.25f), new GradientColorKey(noon, 0.5f),
            new GradientColorKey(night, 0.75f), new GradientColorKey(night, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
        return g;
    }

    static void Environment(ParticleSystem rain) {
        // EnvironmentManager takes the sun light, the star object, the sky, water and cloud
        // materials, the colour gradients, the chosen hours and the rain. The sun sits under a
        // SunPivot child.
        var env = new GameObject("Environment").AddComponent<EnvironmentManager>();
        var pivot = Art.Child("SunPivot", env.transform);
        env.sun = Art.Child("Sun", pivot.transform).AddComponent<Light>();
        env.stars = Art.Child("Stars", env.transform);
        env.skydomeMat = Art.Material("Skydome");
        env.waterMat = Art.Material("Water");
        env.cloudMat = Art.Material("Clouds");
        // Each visual block is given the same material the manager holds, so changes made through
        // the manager's material show on the block.
        Art.Block("Skydome", env.transform, Vector3.up * 50f, false).GetComponent<MeshRenderer>().sharedMaterial = env.skydomeMat;
        Art.Block("Water", env.transform, new Vector3(0f, -1f, 60f), false).GetComponent<MeshRenderer>().sharedMaterial = env.waterMat;
        Art.Block("Clouds", env.transform, Vector3.up * 40f, false).GetComponent<MeshRenderer>().sharedMaterial = env.cloudMat;
        // Each pair is (night colour, noon colour) fed to Day.
        env.domeColourUpper = Day(new Color(0.02f, 0.03f, 0.1f), new Color(0.3f, 0.55f, 0.95f));
        env.domeColourLower = Day(new Color(0.05f, 0.05f, 0.12f), new Color(0.8f, 0.85f, 0.95f));
        env.lightColour = Day(new Color(0.3f, 0.35f, 0.6f), new Color(1f, 0.96f, 0.9f));
        env.waterColour = Day(new Color(0.02f, 0.05f, 0.1f), new Color(0.1f, 0.4f, 0.6f));
        env.desiredHours = new[] { 8, 12, 16, 21 };
        env.thunderClip = Art.Clip("Thunder", 3f);
        // The rain is the particle system that follows the gameplay camera, passed in from
        // GameplayRig.
        env.rain = rain;
        EnvironmentManager.Instance = env; // [ExecuteInEditMode]: awake while the editor generates the buildings
    }

    /// <summary>The follow camera (GameplayCamera and MainCamera on a child of its orbit pivot, with a
    /// "Rain" child) and the cinema camera.</summary>
    public static GameObject GameplayCameras() {
        // The camera sits under a pivot, so orbiting turns the pivot while the camera keeps its
        // local offset.
        var pivot = new GameObject("CameraPivot");
        var cam = Art.Child("GameplayCamera", pivot.transform);
        // The MainCamera tag is what Camera.main looks up.
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        cam.AddComponent<MainCamera>();
        var follow = cam.AddComponent<GameplayCamera>();
        // As a child of the camera, the rain stays 5 units above and 5 units in front of the view
        // wherever it moves.
        var rain = Art.Child("Rain", cam.transform).AddComponent<ParticleSystem>();
        rain.transform.localPosition = new Vector3(0f, 5f, 5f);
        var cinema = new GameObject("CinemaCamera");
        // The cinema camera and its MainCamera component both start disabled.
        follow.cinemaCamera = cinema.AddComponent<Camera>();
        follow.cinemaCamera.enabled = false;
        cinema.AddComponent<MainCamera>().enabled = false;
        return cam;
    }

    /// <summary>The photo camera (off until photo mode) with its post effect, and VisualManager's filters.</summary>
    public static GameObject PhotoCameraRig() {
        var photo = new GameObject("PhotoCamera");
        photo.AddComponent<Camera>().enabled = false;
        var fx = photo.AddComponent<CustomPostEffects>();
        // The post-effect material is built from the shader found by name, and the film grain
        // texture is passed as the extra texture.
        fx.postShader = Shader.Find("Hidden/PhotoFilter");
        fx.postMaterial = new Material(fx.postShader) { name = "PhotoFilter" };
        fx.extraTexture = Art.Texture("FilmGrain");
        var pc = photo.AddComponent<PhotoCamera>();
        // ~0 sets every bit, so the default photo sees all layers. The isolation mask keeps only
        // the Monster layer.
        pc.defaultLayerMask = ~0;
        pc.titanIsolationMask = LayerMask.GetMask("Monster");
        var vm = new GameObject("VisualManager").AddComponent<VisualManager>();
        // One PostFilter is made per shader name, in array order, so filter index 0 is None, 1
        // Noir, 2 Retro and 3 Dream.
        vm.postFilters = Array.ConvertAll(new[] { "Filters/None", "Filters/Noir", "Filters/Retro", "Filters/Dream" },
            s => new PhotoCamera.PostFilter { shader = Shader.Find(s) });
        return photo;
    }

    // ---- prefabs ----

    static GameObject human, building, lance, powerLine;

    /// <summary>
    /// A lazily cached prefab: built on the first call and reused afterwards. Unity's bool
    /// conversion also rebuilds it if the cached object was destroyed. The building, power line and
    /// lance prefabs follow the same pattern.
    /// </summary>
    public static GameObject HumanPrefab() => human ? human : human = Host.NewPrefab("Human", go => {
        go.layer = LayerMask.NameToLayer("Human");
        go.transform.localScale = new Vector3(0.2f, 0.4f, 0.2f);
        go.AddComponent<MeshFilter>().sharedMesh = Art.Cube("Human");
        go.AddComponent<MeshRenderer>().sharedMaterial = Art.Material("Human");
        go.AddComponent<BoxCollider>();
        go.AddComponent<Rigidbody>().isKinematic = true;
        // Each human is worth 5 points.
        go.AddComponent<Human>().rewardPoints = 5;
    });

    /// <summary>
    /// The mesh and material are looked up by the piece's own name. Height scales only Y. When body
    /// is true, a non-kinematic Rigidbody is added so the piece is moved by physics.
    /// </summary>
    static GameObject Piece(string name, bool body, float height = 1f) => Host.NewPrefab(name, go => {
        go.AddComponent<MeshFilter>().sharedMesh = Art.Cube(name);
        go.AddComponent<MeshRenderer>().sharedMaterial = Art.Material(name);
        go.transform.localScale = new Vector3(1f, height, 1f);
        if (body) go.AddComponent<Rigidbody>();
    });

    static GameObject BuildingPrefab() => building ? building : building = Host.NewPrefab("Building", go => {
        var lo = go.AddComponent<LevelObject>();
        lo.setupType = LevelObject.SetupType.ProceduralStructure;
        // These ranges are for the level object's properties. The values set here are defaults
        // that Building overwrites before generating.
        lo.width = new LevelObject.ObjProp { propertyName = "Width", minValue = 2, maxValue = 4, value = 2 };
        lo.depth = new LevelObject.ObjProp { propertyName = "Depth", minValue = 2, maxValue = 4, value = 2 };
        lo.height = new LevelObject.ObjProp { propertyName = "Height", minValue = 1, maxValue = 8, value = 2 };
        BuildingParts(go);
    });

    /// <summary>Makes a LevelObject a procedural building: ProceduralStructure (which the game's own
    /// GenerateStructure builds) with its wall, floor, roof, stairs, support and prop pieces.</summary>
    public static void BuildingParts(GameObject go) {
        go.layer = LayerMask.NameToLayer("Structure");
        (go.GetComponent<MeshRenderer>() ?? go.AddComponent<MeshRenderer>()).sharedMaterial = Art.Material("Concrete");
        // Reward points: 300 for the whole structure, and the block prefab below adds 10 per wall
        // block.
        var ps = go.AddComponent<ProceduralStructure>();
        ps.rewardPoints = 300;
        // Only wall blocks and interior props get Rigidbodies. Floors, roof, stairs and supports
        // are static pieces.
        ps.blockPrefab = Piece("Wall", true);
        ps.blockPrefab.AddComponent<BuildingBlock>().rewardPoints = 10;
        ps.floorDivider = Piece("Floor", false, 0.1f);
        ps.roofPrefab = Piece("Roof", false, 0.2f);
        ps.stairsPrefab = Piece("Stairs", false);
        ps.supportPrefab = Piece("Support", false);
        ps.wallSides = new[] { Art.Cube("WallWindows"), Art.Cube("WallPlain") };
        ps.wallCorners = new[] { Art.Cube("CornerWindows"), Art.Cube("CornerPlain") };
        ps.wallDoor = Art.Cube("WallDoor");
        ps.wallDoorCorner = Art.Cube("WallDoorCorner");
        // Fifteen floor plan meshes, FloorPlan0 to FloorPlan14, stored so that index i holds
        // FloorPlan{i}.
        ps.floorMeshes = new Mesh[15];
        for (int i = 0; i < 15; i++) ps.floorMeshes[i] = Art.Cube("FloorPlan" + i);
        ps.interiorProps = new[] { Piece("PropDesk", true, 0.3f), Piece("PropShelf", true, 0.6f) };
        ps.doorMaterial = Art.Material("Door");
        ps.windowMaterialDay = Art.Material("WindowDay");
        ps.windowMaterialNight = Art.Material("WindowNight");
        Art.Child("Persistent", go.transform);
    }

    /// <summary>A building generated in place, with the hull collider a hit lands on and its lights.</summary>
    public static ProceduralStructure Building(Transform parent, Vector3 position, int width, int depth, int height) {
        // The instance is made from the cached prefab under the given parent. The position is then
        // set in world space.
        var go = UnityEngine.Object.Instantiate(BuildingPrefab(), parent);
        go.name = "Building";
        go.transform.position = position;
        var lo = go.GetComponent<LevelObject>();
        // The sizes must be written before EditorGenerate, which builds the structure from them.
        lo.width.value = width; lo.depth.value = depth; lo.height.value = height;
        var ps = go.GetComponent<ProceduralStructure>();
        ps.EditorGenerate();
        // The hull spans the footprint and the generated height, and its centre is raised by half
        // that height so the box sits on the base. For example, a verticalSize of 6 gives a centre
        // at y 3 and a box from 0 to 6.
        var hull = go.AddComponent<BoxCollider>();
        hull.size = new Vector3(width, ps.verticalSize, depth);
        hull.center = Vector3.up * ps.verticalSize / 2f;
        // A light one unit above the building's origin.
        Art.Child("Light", go.transform).AddComponent<Light>().transform.localPosition = Vector3.up;
        return ps;
    }

    public static GameObject PowerLinePrefab() => powerLine ? powerLine : powerLine = Host.NewPrefab("PowerPole", go => {
        go.layer = LayerMask.NameToLayer("Power");
        // The pole is 3 tall with its centre 1.5 up, so it rises from the prefab's origin.
        Art.Block("Pole", go.transform, Vector3.up * 1.5f).transform.localScale = new Vector3(0.2f, 3f, 0.2f);
        var line = go.AddComponent<PowerLine>();
        var supply = go.AddComponent<PowerSupply>();
        line.lineParents = new Transform[2];
        line.finalSegments = new Rigidbody[2];
        supply.cableMounts = new Transform[2];
        // There are two cables, at x -0.5 and x 0.5, both 3 units high. The same transform serves
        // as the PowerLine's line parent and the PowerSupply's cable mount.
        for (int c = 0; c < 2; c++) {
            var cable = Art.Child("Cable" + c, go.transform);
            cable.transform.localPosition = new Vector3(c - 0.5f, 3f, 0f);
            line.lineParents[c] = supply.cableMounts[c] = cable.transform;
            // Three kinematic segments are placed at local z 1, 2 and 3 along each cable.
            for (int s = 0; s < 3; s++) {
                var seg = Art.Block("Segment" + s, cable.transform, Vector3.forward * (s + 1), false);
                seg.transform.localScale = new Vector3(0.05f, 0.05f, 1f);
                seg.layer = go.layer;
                seg.AddComponent<Rigidbody>().isKinematic = true;
                seg.AddComponent<CharacterJoint>();
                // This is overwritten on each pass, so after the loop finalSegments[c] is the last
                // segment, s = 2 at z 3.
                line.finalSegments[c] = seg.GetComponent<Rigidbody>();
            }
        }
    });

    public static GameObject LancePrefab() => lance ? lance : lance = Host.NewPrefab("Lance", go => {
        go.AddComponent<MeshFilter>().sharedMesh = Art.Cube("Lance");
        go.AddComponent<MeshRenderer>().sharedMaterial = Art.Material("Steel");
        go.AddComponent<SphereCollider>().radius = 0.15f;
        go.AddComponent<Rigidbody>();
        go.AddComponent<TrailRenderer>();
        // The lance carries a chain segment prefab made in place, a physics body with a joint,
        // using the same steel material.
        go.AddComponent<Lance>().chainSegment = Host.NewPrefab("Chain", c => {
            c.AddComponent<Rigidbody>();
            c.AddComponent<CharacterJoint>();
            c.AddComponent<MeshFilter>().sharedMesh = Art.Cube("Chain");
            c.AddComponent<MeshRenderer>().sharedMaterial = Art.Material("Steel");
        });
    });

    // ---- the city ----

    static ExplosionSettings Blast(float radius, float force, float destruction) {
        var s = Art.Asset<ExplosionSettings>("Blast");
        // Fills the fields of the asset returned for "Blast" with the given radius, force and
        // destruction values.
        s.explosionRadius = radius; s.explosionForce = force; s.destructionForce = destruction;
        return s;
    }

    static CityBlock Block(Transform city, int x, int y, CityManager.CityObjectType type) {
        var b = Art.Child("Block" + x + "," + y, city).AddComponent<CityBlock>();
        // City blocks lie on a 4-unit grid: Block(2, 1) is named "Block2,1" and sits at (8, 0, 4).
        b.transform.position = new Vector3(x * 4f, 0f, y * 4f);
        b.objectType = type;
        return b;
    }

    /// <summary>Terrain, buildings, a power grid, a gas tank, a hydrant, a hazard zone, a road with its
    /// traffic nodes and an enemy vehicle on it.</summary>
    public static PowerStation City() {
        var terrain = Art.Block("Terrain", null, Vector3.down * 0.5f);
        terrain.transform.localScale = new Vector3(80f, 1f, 80f);
        terrain.layer = LayerMask.NameToLayer("Terrain");
        terrain.tag = "Ground";

        var city = new GameObject("City").AddComponent<CityManager>();
        // Each building's position matches its block's grid spot, (2, 1) → (8, 0, 4), and the
        // building is made a child of that block.
        var office = Building(Block(city.transform, 2, 1, CityManager.CityObjectType.Structure).transform, new Vector3(8f, 0f, 4f), 2, 2, 3);
        // Grid cell (3, 1) is marked Empty and holds nothing.
        Block(city.transform, 3, 1, CityManager.CityObjectType.Empty);
        var shop = Building(Block(city.transform, 4, 1, CityManager.CityObjectType.Structure).transform, new Vector3(16f, 0f, 4f), 2, 2, 1);
        var stationBlock = Block(city.transform, 5, 1, CityManager.CityObjectType.PowerStation);
        var station = Art.Block("PowerStation", stationBlock.transform, Vector3.up).AddComponent<PowerStation>();
        station.transform.localScale = new Vector3(3f, 2f, 3f);
        station.gameObject.layer = LayerMask.NameToLayer("Power");
        station.rewardPoints = 500;
        station.powerLinePrefab = PowerLinePrefab();
        // Connected lines start out empty.
        station.connectedLines = new System.Collections.Generic.List<GameObject>();
        // Only the office and the shop depend on the station. The third building at block (-2, 2)
        // is not in this list.
        station.reliantStructures = new System.Collections.Generic.List<ProceduralStructure> { office, shop };
        // Block (-2, 2) → world (-8, 0, 8).
        Building(Block(city.transform, -2, 2, CityManager.CityObjectType.Structure).transform, new Vector3(-8f, 0f, 8f), 2, 2, 2);

        var tank = Art.Block("GasTank", city.transform, new Vector3(2.5f, 0.5f, -1f)).AddComponent<Explodable>();
        tank.rewardPoints = 100;
        // The gas tank is Weak, explodes with the same blast values the enemy vehicle uses, and
        // carries a lamp.
        tank.durability = Destructible.Durability.Weak;
        tank.destructionSound = AudioManager.SoundType.Explosion;
        tank.explosionSettings = Blast(3f, 30f, 60f);
        Art.Child("Lamp", tank.transform).AddComponent<Light>();

        var hydrant = new GameObject("Hydrant").AddComponent<FireHydrant>();
        hydrant.transform.SetParent(city.transform);
        hydrant.transform.position = new Vector3(0.3f, 0.3f, 0f); // under the titan's right foot
        // The collider has the same size as the visual body block below.
        hydrant.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.6f, 0.4f);
        hydrant.rewardPoints = 50;
        Art.Block("Body", hydrant.transform, Vector3.zero, false).transform.localScale = new Vector3(0.4f, 0.6f, 0.4f);
        Art.Child("Water", hydrant.transform).AddComponent<ParticleSystem>();

        var dish = Art.Block("Dish", city.transform, new Vector3(-0.6f, 4f, 2.5f));
        dish.transform.localScale = new Vector3(1f, 1f, 0.2f);
        dish.layer = LayerMask.NameToLayer("Debris");
        // The dish is on the Debris layer and has a non-kinematic body, so it starts 4 units up
        // and falls under gravity, slowed by drag.
        dish.AddComponent<Rigidbody>().drag = 1f;

        var hazard = Art.Block("HazardZone", city.transform, new Vector3(-6f, 6f, 0f), false);
        hazard.transform.localScale = new Vector3(3f, 12f, 3f);
        // The hazard is a trigger only, so the titan passes through it. DamageTrigger deals 10
        // electricity damage.
        hazard.AddComponent<BoxCollider>().isTrigger = true;
        var trigger = hazard.AddComponent<DamageTrigger>();
        trigger.hazardType = MonsterData.HazardType.Electricity;
        trigger.damageAmount = 10f;

        Road(city.transform);
        return station;
    }

    /// <summary>A straight two-lane road along x at z = -4 whose end nodes turn round into the other lane,
    /// and an armed enemy vehicle on its far end.</summary>
    static void Road(Transform city) {
        const int tiles = 8;
        var left = new TrafficNode[tiles];
        var right = new TrafficNode[tiles];
        // Node makes one traffic node on a tile, raised 0.3, facing and flowing along flow, half
        // scale, with a trigger collider on the Traffic layer.
        TrafficNode Node(Transform tile, string name, Vector3 flow, Vector3 offset) {
            var n = Art.Child(name, tile).AddComponent<TrafficNode>();
            n.transform.position = tile.position + offset + Vector3.up * 0.3f;
            n.transform.forward = flow;
            n.transform.localScale = Vector3.one / 2f;
            n.flowDirection = flow;
            n.gameObject.layer = LayerMask.NameToLayer("Traffic");
            n.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            return n;
        }
        for (int i = 0; i < tiles; i++) {
            var tile = new GameObject("Road" + i);
            tile.transform.SetParent(city);
            // Tiles run from x = 24 (i = 0) down to x = -4 (i = 7), 4 units apart, all at z = -4.
            tile.transform.position = new Vector3(24f - 4f * i, 0f, -4f);
            tile.layer = LayerMask.NameToLayer("Ground");
            tile.tag = "Road";
            tile.AddComponent<MeshFilter>().sharedMesh = Art.Cube("straightRoad");
            tile.AddComponent<MeshRenderer>().sharedMaterial = Art.Material("Asphalt");
            var box = tile.AddComponent<BoxCollider>();
            box.size = new Vector3(4f, 0.1f, 4f);
            box.center = Vector3.down * 0.05f;
            tile.AddComponent<RoadSection>();
            Art.Child("Persistent", tile.transform);
            // Left-lane nodes sit at the tile's -x edge, at z + 0.75, and flow toward -x.
            // Right-lane nodes sit at the +x edge, at z - 0.75, and flow toward +x.
            left[i] = Node(tile.transform, "TrafficNodeLeft", Vector3.left, new Vector3(-2.5f, 0f, 0.75f));
            right[i] = Node(tile.transform, "TrafficNodeRight", Vector3.right, new Vector3(2.5f, 0f, -0.75f));
        }
        // Each node links to exactly one next node, so the lanes form a single loop: left[0] → … →
        // left[7] → right[7] → … → right[0] → left[0]. The end tiles are where a lane turns round
        // into the other.
        for (int i = 0; i < tiles; i++) {
            left[i].connectedNodes = new[] { i + 1 < tiles ? left[i + 1] : right[i] };
            right[i].connectedNodes = new[] { i > 0 ? right[i - 1] : left[i] };
        }

        var car = new GameObject("EnemyVehicle");
        car.transform.SetParent(city);
        // The car starts at x 26, the +x end of tile 0, in the left lane (z = -4 + 0.75), facing
        // -x. Its first target is left[0] at x 21.5 on the same lane.
        car.transform.position = new Vector3(26f, 0.35f, -3.25f);
        car.transform.forward = Vector3.left;
        car.layer = LayerMask.NameToLayer("Vehicle");
        car.AddComponent<MeshFilter>().sharedMesh = Art.Cube("Truck");
        car.AddComponent<MeshRenderer>().sharedMaterial = Art.Material("ArmyGreen");
        car.AddComponent<BoxCollider>().size = new Vector3(1f, 0.6f, 2f);
        var body = car.AddComponent<Rigidbody>();
        body.mass = 10f;
        body.drag = 1f;
        // Freezing Y position and X/Z rotation keeps the truck at its height and lets it turn only
        // about the vertical axis.
        body.constraints = RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        var horn = car.AddComponent<AudioSource>();
        horn.clip = Art.Clip("Siren", 2f);
        horn.loop = true;
        car.AddComponent<StationaryPost>();
        var v = car.AddComponent<EnemyVehicle>();
        v.rewardPoints = 250;
        v.target = left[0].transform;
        v.explosionSettings = Blast(3f, 30f, 60f);
        // The occupant is the shared human prefab.
        v.occupants = new[] { HumanPrefab() };
        v.headlights = Art.Child("Headlights", car.transform);
        v.headlights.AddComponent<Light>();
        Art.Child("Smoke", car.transform).AddComponent<ParticleSystem>();
        var turret = Art.Block("Turret", car.transform, Vector3.up * 0.6f, false).AddComponent<Turret>();
        turret.transform.localScale = Vector3.one * 0.4f;
        turret.projectilePrefab = LancePrefab();
        turret.muzzle = Art.Child("Muzzle", car.transform).transform;
        // The muzzle is made under the car and then moved under the turret with worldPositionStays
        // false, so the local position below is in turret space. With the turret scaled to 0.4,
        // forward 4 puts it 1.6 world units ahead of the turret.
        turret.muzzle.SetParent(turret.transform, false);
        turret.muzzle.localPosition = Vector3.forward * 4f;
    }

    // ---- the mission's screen ----

    static Image Img(string name, Transform parent, float fill = 1f) {
        // A fill of 1 shows the whole image. Callers pass 0 for a bar that starts empty.
        var i = Art.Child(name, parent).AddComponent<Image>();
        i.fillAmount = fill;
        return i;
    }
    /// <summary>
    /// Loss is created before Fill, so Fill is drawn on top as a later UI sibling. Both images are
    /// children of the bar object named by name.
    /// </summary>
    static Image Bar(string name, Transform parent, out Image loss) {
        var bar = Art.Child(name, parent).transform;
        loss = Img("Loss", bar);
        return Img("Fill", bar);
    }

    static PlayerHUD PlayerHud(Transform parent, string name) {
        var hud = Art.Child(name, parent).AddComponent<PlayerHUD>();
        hud.energyFill = Bar("Energy", hud.transform, out hud.energyLoss);
        hud.staminaFill = Bar("Stamina", hud.transform, out hud.staminaLoss);
        // The Animator goes on the stamina bar's parent object, not on the fill image.
        hud.staminaUnavailable = hud.staminaFill.transform.parent.gameObject.AddComponent<Animator>();
        // The power bar's loss image is discarded, and the whole bar is hidden at first.
        hud.specialFill = Bar("Power", hud.transform, out _);
        hud.specialFill.transform.parent.gameObject.SetActive(false);
        hud.expFill = Img("Experience", hud.transform, 0f);
        hud.expLabel = Text("ExperienceLabel", hud.transform, "");
        hud.powerIcon = Img("PowerIcon", hud.transform);
        hud.abilityIcon = Img("AbilityIcon", hud.transform);
        hud.powerIcon.gameObject.SetActive(false);
        hud.abilityIcon.gameObject.SetActive(false);
        hud.openHand = Art.Sprite("OpenHand");
        hud.closedHand = Art.Sprite("ClosedHand");
        hud.leftHandIndicator = Img("LeftHand", hud.transform);
        hud.rightHandIndicator = Img("RightHand", hud.transform);
        // Both hand indicators start with the closed-hand sprite.
        hud.leftHandIndicator.sprite = hud.rightHandIndicator.sprite = hud.closedHand;
        hud.bleedIndicator = Img("Bleeding", hud.transform);
        hud.bleedIndicator.gameObject.SetActive(false);
        hud.arenaScoreDisplay = Text("ArenaScore", hud.transform, "0");
        hud.arenaScoreDisplay.gameObject.SetActive(false);
        // The prompt uses a TextMeshPro sprite tag. Only its GameObject is kept.
        hud.joinPrompt = Text("JoinPrompt", hud.transform, "PRESS <sprite name=\"A\"> TO JOIN").gameObject;
        return hud;
    }

    static Button MenuButton(string name, Transform parent, string label) {
        var b = Art.Child(name, parent).AddComponent<Button>();
        Text("Label", b.transform, label);
        // Every menu button made here loads the Lab scene when clicked, whatever its label.
        b.onClick.AddListener(() => SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.Lab));
        return b;
    }

    /// <summary>GameplayManager with the HUD (score, timer, big text, damage flash, compass, player bars),
    /// the game-over screen and an event system.</summary>
    static void MissionUI(GameplayManager gm) {
        // An event system is added only if no live one exists, so a persistent one is not doubled.
        if (Live(EventSystem.current) == null)
            AddEventSystem();
        var canvas = new GameObject("Canvas").transform;
        // ResourceManager goes on the GameplayManager's own object.
        gm.gameObject.AddComponent<ResourceManager>();
        var hud = Art.Child("HUD", canvas).transform;
        gm.hudParent = hud.gameObject;
        gm.scoreDisplay = Text("Score", hud, "$0");
        gm.timerDisplay = Text("Timer", hud, "");
        gm.bigText = Text("BigText", hud, "");
        gm.bigText.gameObject.SetActive(false);
        gm.damageDisplay = Art.Child("DamageFlash", hud).AddComponent<Animator>();
        gm.compassParent = Art.Child("Compass", hud).transform;
        gm.compassMarkerPrefab = Host.NewPrefab("TargetMarker", go => go.AddComponent<Image>().sprite = Art.Sprite("Arrow"));
        // The HUD array holds one player.
        gm.playerHUDs = new[] { PlayerHud(hud, "Player1") };

        var over = Art.Child("GameOver", canvas);
        var gos = over.AddComponent<GameOverScreen>();
        gm.gameOverScreen = gos;
        // The result object carries the title text as a child.
        gos.resultText = Art.Child("Result", over.transform);
        Text("Title", gos.resultText.transform, "");
        gos.totalRewardText = Text("Reward", over.transform, "$0");
        gos.targetScoreText = Text("Target", over.transform, "");
        gos.timeText = Text("Time", over.transform, "0:00");
        gos.tokenRewardText = Text("Tokens", over.transform, "1");
        gos.totalFundingText = Text("Funding", over.transform, "0");
        gos.gameplayCommentText = Text("Verdict", over.transform, "");
        gos.gameplayCommentText.gameObject.SetActive(false);
        gos.skipPrompt = Text("Skip", over.transform, "<sprite name=\"A\"> SKIP").gameObject;
        gos.continueOptions = Art.Child("Options", over.transform);
        gos.continueButton = MenuButton("Continue", gos.continueOptions.transform, "CONTINUE");
        // Continue starts hidden. Return is shown with the options.
        gos.continueButton.gameObject.SetActive(false);
        gos.returnButton = MenuButton("Return", gos.continueOptions.transform, "RETURN TO LAB");
        // An empty array rather than null, so the screen starts with no action shots.
        gos.actionShots = new RectTransform[0];
        // The whole game-over screen starts hidden.
        over.SetActive(false);
    }
}
