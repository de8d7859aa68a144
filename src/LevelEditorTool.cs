/*
 * Runs an in-game level editor in which this object's transform is a cursor and brush that moves
 * over a terrain mesh. The editor raises, lowers, flattens and paints the terrain's vertices, and
 * it places, selects, resizes, rotates, extends and deletes level objects. Update reads gamepad
 * input each frame and sends it to the handler for the current edit mode, and ChangeEditMode swaps
 * the mode UI and cleans up any pending selection. Levels are written to and read from .lvl files
 * in a versioned save folder. An unsavedChanges flag, together with a stored callback, lets New,
 * Load, Play and Quit stop for a save prompt and then carry on once the user saves or discards.
 * While editing, time scale is 0, so all editing motion uses unscaled delta time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Rewired;

/// <summary>
/// The cursor's uniform localScale.x sets the brush diameter (the radius is half of it), the
/// movement speed and the camera distance together.
/// </summary>
public class LevelEditorTool : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. If several editors exist, the last one to wake is the one used.
    /// </summary>
    public static LevelEditorTool Instance;
    /// <summary>
    /// Static, so it survives scene reloads. OnEnable reads it: an empty value starts a fresh city,
    /// and any other value loads that file. NewCity and QuitGame clear it before they change scene.
    /// </summary>
    public static string currentlyLoadedFile = string.Empty;

    #region Member Variables

    /// <summary>
    /// The order matters: ChangeEditMode steps through these by integer value, and modeUIParent
    /// child i is the panel shown for mode i. MainMenu (4) is what ChangeEditMode(0) selects.
    /// </summary>
    public enum EditMode { HeightMap, Colour, CityBuilding, CityEdit, MainMenu};
    public EditMode currentEditMode;

    /// <summary>
    /// Marked [Serializable] because SaveCity writes it with BinaryFormatter. terrainVertices and
    /// terrainColours are per-vertex arrays in mesh order, with matching indices.
    /// </summary>
    [System.Serializable]
    public class SerializedLevel
    {
        public List<LevelObject.SerializedLevelObject> levelObjects;

        public MonsterData.SavedVector3[] terrainVertices;
        public MonsterData.SavedColour[] terrainColours;
    }

    /// <summary>
    /// The colour brush used by ColourTerrain and the preview image. It is rebuilt from
    /// paintColourHSV whenever a hue, saturation or brightness slider changes.
    /// </summary>
    Color paintColour;

    /// <summary>
    /// Used by the placement overlap test, by the CityEdit camera ray that picks objects, and by
    /// the check that blocks terrain edits under objects.
    /// </summary>
    public LayerMask placementCheckLayers;
    /// <summary>
    /// Used only by the downward ray that snaps the cursor onto the terrain surface.
    /// </summary>
    public LayerMask terrainLayer;
    public LayerMask trafficLayer;

    /// <summary>
    /// Copied in OnEnable, so the edits change the copy and not this asset.
    /// </summary>
    public Mesh terrainSource;
    public GameObject gridProjection;
    public Transform terrainObject;
    /// <summary>
    /// The mesh being edited. The same instance is shared by the terrain's MeshFilter and its
    /// MeshCollider, so rays and overlaps see the edited shape.
    /// </summary>
    Mesh terrainMesh;

    public GameObject editorUIParent;
    public Color selectionColour;
    public Color highlightColour;
    public Transform modeUIParent;
    public Transform levelObjectContextMenuParent;

    public GameObject testPauseMenu;
    public Image paintPreview;

    /// <summary>
    /// Indices into LevelObjectBank.Instance.objectBanks: first the bank, then the object within
    /// that bank.
    /// </summary>
    int currentCityBankIndex;
    int currentCityObjectIndex;
    GameObject currentCityObjectPrefab;

    /// <summary>
    /// The object carried by the cursor, either a new instance being placed or an existing object
    /// being adjusted. While it is non-null, CityEdit moves it instead of picking.
    /// </summary>
    GameObject currentSelection;
    /// <summary>
    /// The object under the camera's centre ray in CityEdit when nothing is selected. The bounds
    /// box outlines it in highlightColour.
    /// </summary>
    GameObject currentHighlight;
    /// <summary>
    /// The last rotation applied. New instances reuse it, and it resets to zero when the bank or
    /// object index changes.
    /// </summary>
    public Vector3 cachedRot;

    /// <summary>
    /// The first child, detached once in OnEnable so that it no longer follows the cursor's
    /// position and scale. UpdateObjectBounds resizes it into a box around the target.
    /// </summary>
    GameObject objectHighlight;

    /// <summary>
    /// When set, Update handles only test-play input (pause and photo mode) and skips all editing.
    /// </summary>
    GameObject activeTestMonster;

    public GameObject errorDisplay;
    public UIControlHandler saveWarning;
    public UIControlHandler saveSlotScreen;
    public Transform saveSlotParent;
    public UIControlHandler loadSlotScreen;
    public Transform loadSlotParent;
    public UIControlHandler editorMainMenu;
    public GameObject levelNameDisplay;
    /// <summary>
    /// Set by every terrain, object or rotation edit and cleared by a save, a load or
    /// IgnoreChanges. NewCity, LoadCity, PlayNow and QuitGame check it before they proceed.
    /// </summary>
    bool unsavedChanges;

    public static bool levelEditorActive;
    public GameObject saveSlotPrefab;

    #endregion

    #region Setup

    void Awake()
    {
        Instance = this;
        levelEditorActive = true;
    }

    /// <summary>
    /// If a SceneLoader exists, it is disabled, and player 0 is activated so that PlayerOne input
    /// is available to Update.
    /// </summary>
    void Start()
    {
        MusicManager.Instance.NewMusicLayers(false);

        if(SceneLoader.Instance != null)
        {
            SceneLoader.Instance.Disable();
        }
        PlayerManager.Instance.ActivatePlayer(0);
    }

    /// <summary>
    /// The highlight is detached only the first time this runs. Each enable then freezes time,
    /// enters MainMenu, makes a fresh copy of the terrain, gives it vertex colours if it has none,
    /// seeds the HSV sliders, builds the slot lists and then either loads currentlyLoadedFile or
    /// creates empty parents.
    /// </summary>
    void OnEnable()
    {
        levelEditorActive = true;
        if(objectHighlight == null)
        {
            objectHighlight = transform.GetChild(0).gameObject;
            objectHighlight.transform.parent = null;
        }
        // With time frozen, Update and the brush routines use Time.unscaledDeltaTime so that
        // editing still moves.
        Time.timeScale = 0;
        editorUIParent.SetActive(true);
        // A direction of 0 selects MainMenu directly instead of stepping from the current mode.
        ChangeEditMode(0);

        // Instantiating a Mesh makes a separate copy, so vertex and colour edits never touch
        // terrainSource.
        terrainMesh = Object.Instantiate(terrainSource);
        terrainMesh.name = "Terrain Instance";
        terrainObject.GetComponent<MeshFilter>().sharedMesh = terrainMesh;
        terrainObject.GetComponent<MeshCollider>().sharedMesh = terrainMesh;
        
        List<Vector3> vertices = new List<Vector3>();
        terrainMesh.GetVertices(vertices);
        List<Color32> colours = new List<Color32>();
        terrainMesh.GetColors(colours);

        paintColour = Color.HSVToRGB(0.2f, 0.4f, 0.6f);

        // SetColors needs one colour per vertex. A mesh without colours gets paintColour on every
        // vertex, and a mesh that has colours keeps them.
        if (colours.Count == 0)
        {
            for (int i = 0; i < vertices.Count; i++)
            {
                colours.Add(paintColour);
            }
        }
        terrainMesh.SetColors(colours);

        // Keeps the HSV array in step with paintColour so that GetSetting reports matching slider
        // positions. For example, hue 0.2 shows as 10 on the 0–50 slider.
        Color.RGBToHSV(paintColour, out paintColourHSV[0], out paintColourHSV[1], out paintColourHSV[2]);

        ConfigureSlotScreens();

        if (string.IsNullOrEmpty(currentlyLoadedFile))
        {
            GenerateNewCityParents();
        }
        else
        {
            LoadFromFile(currentlyLoadedFile);
        }
    }

    /// <summary>
    /// Lists the versioned level save folder and adds a save slot and a load slot for each .lvl
    /// file. Directory.GetFiles throws if the folder does not exist.
    /// </summary>
    void ConfigureSlotScreens()
    {
        string filePath = Utilities.GetLevelEditorSavePath(SaveManager.saveVersion) + "/";
        string[] files = System.IO.Directory.GetFiles(filePath);

        for (int i = 0; i < files.Length; i++)
        {
            // This is an exact, case-sensitive comparison, so ".LVL" files are not listed.
            if (System.IO.Path.GetExtension(files[i]) == ".lvl")
            {
                string file = System.IO.Path.GetFileName(files[i]);
                AddNewCitySlot(file);
            }
        }
    }

    /// <summary>
    /// Makes one button for the save screen and one for the load screen, both bound to fileName.
    /// Each new button is linked for vertical gamepad navigation with the button above it.
    /// </summary>
    void AddNewCitySlot(string fileName)
    {
        GameObject slot = Instantiate(saveSlotPrefab);
        // The local transform is reset after parenting so that the slot sits at the layout's
        // origin at unit scale, whatever the prefab's own transform was.
        slot.transform.parent = saveSlotParent;
        slot.transform.localScale = Vector3.one;
        slot.transform.localPosition = Vector3.zero;
        slot.transform.localRotation = Quaternion.identity;
        slot.GetComponent<CitySaveSlot>().AssignFile(fileName, CitySaveSlot.FileAction.Save);
        // Right after parenting, the slot is the last sibling. When it is not the first, up and
        // down links are made between it and the previous slot. Navigation is a struct, so it is
        // copied, changed and then assigned back.
        int currentIndex = slot.transform.GetSiblingIndex();
        if (currentIndex > 0)
        {
            Navigation nav = slot.GetComponent<Button>().navigation;
            nav.selectOnUp = saveSlotParent.GetChild(currentIndex - 1).GetComponent<Button>();
            slot.GetComponent<Button>().navigation = nav;

            nav = saveSlotParent.GetChild(currentIndex - 1).GetComponent<Button>().navigation;
            nav.selectOnDown = slot.GetComponent<Button>();
            saveSlotParent.GetChild(currentIndex - 1).GetComponent<Button>().navigation = nav;
        }


        GameObject loadSlot = Instantiate(saveSlotPrefab);
        loadSlot.transform.parent = loadSlotParent;
        loadSlot.transform.localScale = Vector3.one;
        loadSlot.transform.localPosition = Vector3.zero;
        loadSlot.transform.localRotation = Quaternion.identity;
        loadSlot.GetComponent<CitySaveSlot>().AssignFile(fileName, CitySaveSlot.FileAction.Load);
        currentIndex = loadSlot.transform.GetSiblingIndex();
        if (currentIndex > 0)
        {
            Navigation nav = loadSlot.GetComponent<Button>().navigation;
            nav.selectOnUp = loadSlotParent.GetChild(currentIndex - 1).GetComponent<Button>();
            loadSlot.GetComponent<Button>().navigation = nav;

            nav = loadSlotParent.GetChild(currentIndex - 1).GetComponent<Button>().navigation;
            nav.selectOnDown = loadSlot.GetComponent<Button>();
            loadSlotParent.GetChild(currentIndex - 1).GetComponent<Button>().navigation = nav;
        }
    }

    /// <summary>
    /// Restores normal time and marks the editor as inactive.
    /// </summary>
    void OnDisable()
    {
        Time.timeScale = 1;
        levelEditorActive = false;
    }

    /// <summary>
    /// Closes the slot screen, returns to the editor menu, writes every active LevelObject plus the
    /// terrain vertices and colours to fileName, then records that file as loaded and clears the
    /// unsaved flag.
    /// </summary>
    void SaveCity(string fileName)
    {
        saveSlotScreen.gameObject.SetActive(false);
        editorMainMenu.Enable();
        if (currentSelection != null)
        {
            // The carried selection is deactivated first. FindObjectsOfType skips inactive
            // objects, so a selection that was never placed is left out of the file.
            currentSelection.SetActive(false);
        }

        SerializedLevel level = new SerializedLevel();
        level.levelObjects = new List<LevelObject.SerializedLevelObject>();
        LevelObject[] levelObjects = FindObjectsOfType<LevelObject>();
        for (int i = 0; i < levelObjects.Length; i++)
        {
            level.levelObjects.Add(levelObjects[i].SerializeForSave());
        }
               
        // Vertex positions are stored in the mesh's local space, exactly as the mesh holds them.
        Vector3[] terrainVerts = terrainMesh.vertices;
        level.terrainVertices = new MonsterData.SavedVector3[terrainVerts.Length];
        for (int i = 0; i < level.terrainVertices.Length; i++)
        {
            level.terrainVertices[i] = Utilities.SavedVector3FromVector3(terrainVerts[i]);
        }
        Color[] terrainColours = terrainMesh.colors;
        level.terrainColours = new MonsterData.SavedColour[terrainColours.Length];
        for (int i = 0; i < level.terrainColours.Length; i++)
        {
            // Only red, green and blue are kept. Alpha is always written as 1.
            level.terrainColours[i] = new MonsterData.SavedColour(terrainColours[i].r, terrainColours[i].g, terrainColours[i].b, 1f);
        }

        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
        // File.Create replaces any existing file with the same name.
        System.IO.FileStream file = System.IO.File.Create(Utilities.GetLevelEditorSavePath(SaveManager.saveVersion) + "/" + fileName);
        bf.Serialize(file, level);
        file.Close();
        ShowEditorWarning("LEVEL SAVED");
        SetLoadedFileName(fileName);
        unsavedChanges = false;
    }
    
    /// <summary>
    /// Loads the file stored in fileToLoad. When there are unsaved changes it opens the save prompt
    /// and registers itself as the callback, so saving or discarding runs it again with the same
    /// fileToLoad.
    /// </summary>
    void LoadCity()
    {
        loadSlotScreen.gameObject.SetActive(false);
        editorMainMenu.Enable();
        string fileName = fileToLoad;
        if (unsavedChanges)
        {
            saveWarning.Enable();
            ignoreSaveCallback = LoadCity;
            return;
        }

        if (cityParent != null)
        {
            // The current city is destroyed before the load is attempted, so it is gone even when
            // loading fails.
            Destroy(cityParent.gameObject);
        }

        string path = Utilities.GetLevelEditorSavePath(SaveManager.saveVersion) + "/" + fileName;

        // LevelLoader builds the objects and terrain from the file, returns the per-type parents
        // through out, and exposes the new root through its static cityParent.
        bool loaded = LevelLoader.LoadLevel(path, terrainObject.gameObject, out cityParents);
        cityParent = LevelLoader.cityParent;

        if (!loaded)
        {
            ShowEditorWarning("No saved data found.");
            return;
        }
        SetLoadedFileName(fileName);
        unsavedChanges = false;
    }

    /// <summary>
    /// The root of all placed objects. It is destroyed as a whole when a new city is generated or a
    /// level is loaded.
    /// </summary>
    Transform cityParent;
    /// <summary>
    /// One parent per LevelObject.SerializableType, indexed by the enum's integer value.
    /// TryPlaceObject uses it to file placed objects.
    /// </summary>
    Transform[] cityParents;

    /// <summary>
    /// Replaces the city root with a new empty one holding one child per SerializableType, named
    /// after the value plus "Parent". Index i is cast back to the enum, so child i matches value i
    /// only while the values run 0, 1, 2 and so on.
    /// </summary>
    void GenerateNewCityParents()
    {
        if (cityParent != null)
        {
            Destroy(cityParent.gameObject);
        }
        cityParent = new GameObject("CityParent").transform;
        int structCount = System.Enum.GetValues(typeof(LevelObject.SerializableType)).Length;

        cityParents = new Transform[structCount];
        for (int i = 0; i < structCount; i++)
        {
            cityParents[i] = new GameObject(((LevelObject.SerializableType)i).ToString() + "Parent").transform;
            cityParents[i].parent = cityParent;
        }
    }

    /// <summary>
    /// Saved when leaving CityBuilding and restored when returning to it, so the previous object
    /// choice comes back.
    /// </summary>
    int previousCityBankIndex = 0;
    int previousCityObjectIndex = 0;

    void ChangeCityBank(int value, int objectIndex = 0)
    {
        if(currentCityBankIndex != value)
        {
            cachedRot = Vector3.zero;
        }
        currentCityBankIndex = value;
        ChangeCityObject(objectIndex);
    }

    /// <summary>
    /// Builds a new carried instance of the chosen prefab at the cursor, using cachedRot, in place
    /// of any earlier selection. A prefab marked includeInEditor false is refused, and the
    /// selection falls back to index 0 of the same bank.
    /// </summary>
    void ChangeCityObject(int value)
    {
        if (currentCityObjectIndex != value)
        {
            cachedRot = Vector3.zero;
        }

        currentCityObjectIndex = value;
        currentCityObjectPrefab = LevelObjectBank.Instance.objectBanks[currentCityBankIndex][currentCityObjectIndex];
        //Check for the include option
        if(currentCityObjectPrefab.GetComponent<LevelObject>().includeInEditor == false)
        {
            Debug.Log("This object is only available as an extension - resetting selection...");
            ChangeCityObject(0);
            return;
        }

        if (currentSelection != null)
        {
            Destroy(currentSelection);
        }
        currentSelection = Instantiate(currentCityObjectPrefab);
        currentSelection.transform.position = transform.position;
        currentSelection.transform.eulerAngles = cachedRot;
        objectHighlight.SetActive(false);

        DisplayEditOptions(currentSelection.GetComponent<LevelObject>());
    }

    #endregion

    #region City Testing

    /// <summary>
    /// Toggles the test pause menu, freezing time while it is open and restoring time when it
    /// closes.
    /// </summary>
    public void PauseTesting()
    {
        if (testPauseMenu.activeSelf)
        {
            //Resume
            testPauseMenu.SetActive(false);
            Time.timeScale = 1;
        }
        else
        {
            //Pause test mode
            testPauseMenu.SetActive(true);
            Time.timeScale = 0;
        }
    }

    #endregion

    #region UpdateLoop

    void Update()
    {
        // During a test play, Start pauses unless photo mode is active, photo mode opens only
        // while the game is not paused, and UICancel leaves photo mode. The early return keeps the
        // editing controls inactive.
        if (activeTestMonster)
        {
            Player player = PlayerManager.Instance.PlayerOne();
            if (player.GetButtonDown("start") && !PhotoCamera.Instance.photoModeActive)
            {
                PauseTesting();
            }
            else if (player.GetButtonDown("Game_PhotoMode") && !testPauseMenu.activeSelf)
            {
                Time.timeScale = 0f;
                PhotoCamera.Instance.EnterPhotoMode();
            }
            else if (player.GetButtonDown("UICancel") && PhotoCamera.Instance.photoModeActive)
            {
                Time.timeScale = 1f;
                PhotoCamera.Instance.ExitPhotoMode();
            }
            return;
        }

        float dt = Time.unscaledDeltaTime;

        RaycastHit hit;
        // The ray starts 50 units above the cursor and reaches 500 units down, so the cursor lands
        // on the terrain surface even after it has been raised or lowered.
        if (Physics.Raycast(transform.position + Vector3.up * 50, Vector3.down, out hit, 500, terrainLayer))
        {
            transform.position = hit.point;

            // Used only when no terrain mesh is set: the mesh under the cursor is adopted as the
            // edit target.
            if (terrainMesh == null)
            {
                Debug.Log("Assigned a mesh to the terrain editor");
                terrainMesh = hit.collider.GetComponent<MeshFilter>().mesh;
                terrainObject = hit.collider.transform;
                terrainObject.GetComponent<MeshCollider>().sharedMesh = terrainMesh;
            }
        }

        //UI
        if (PlayerManager.Instance)
        {
            Player player = PlayerManager.Instance.PlayerOne();

            float LeftX = player.GetAxis("UI_LeftStickHorizontal");
            float LeftY = player.GetAxis("UI_LeftStickVertical");

            float RightX = player.GetAxis("UI_RightStickHorizontal");
            float RightY = player.GetAxis("UI_RightStickVertical");

            //Left stick Movement
            Vector3 camFwd = Camera.main.transform.forward;
            Vector3 camRight = Camera.main.transform.right;
            camFwd.y = 0;
            camFwd.Normalize();

            // Movement speed grows with brush size. At scale 10 the cursor moves 50 units per
            // second at full stick, and at scale 60 it moves 300.
            float moveAmount = 50 * (transform.localScale.x / 10);

            // The camera's forward vector is flattened, so pushing up moves the cursor across the
            // ground in the direction the camera faces.
            transform.position += (camFwd * LeftY * dt * moveAmount) + (camRight * LeftX * dt * moveAmount);
            // The cursor stays within ±128 on X and Z. Y is left to the terrain snap.
            float clampX = Mathf.Clamp(transform.position.x, -128, 128);
            float clampZ = Mathf.Clamp(transform.position.z, -128, 128);
            transform.position = new Vector3(clampX, transform.position.y, clampZ);

            Camera.main.transform.parent.position = transform.position;

            // There is a 0.3 dead zone. Each frame the scale is multiplied by (1 − dt·RightY), so
            // a full push up at dt 0.016 gives ×0.984. The scale is then clamped to 1–60 and made
            // uniform.
            if (Mathf.Abs(RightY) > 0.3f)
            {
                transform.localScale *= 1f + (dt * (-RightY));
                float scale = transform.localScale.x;
                scale = Mathf.Clamp(scale, 1f, 60f);
                transform.localScale = Vector3.one * scale;
            }

            // There is a 0.4 dead zone. The camera rig turns at up to 90 degrees per second around
            // Y.
            if (Mathf.Abs(RightX) > 0.4f)
            {
                Camera.main.transform.parent.Rotate(0, 90f * dt * (-RightX), 0);
            }

            if (player.GetButtonDown("UI_RightShoulder"))
            {
                ChangeEditMode(1);
            }
            else if (player.GetButtonDown("UI_LeftShoulder"))
            {
                ChangeEditMode(-1);
            }

            // The camera offset scales with the brush: scale 10 gives (0, 40, −60), and scale 30
            // gives (0, 120, −180).
            Camera.main.transform.localPosition = new Vector3(0, 40, -60) * (transform.localScale.x / 10);

            if (terrainMesh)
            {
                if (currentEditMode == EditMode.HeightMap)
                {
                    // The three buttons are exclusive, in priority order: raise, lower, then
                    // flatten to world height 0.
                    if (player.GetButton("UIEnter"))
                    {
                        AdjustTerrain(transform.position, transform.localScale.x / 2, Vector3.up);
                    }
                    else if (player.GetButton("UIExtra1"))
                    {
                        AdjustTerrain(transform.position, transform.localScale.x / 2, Vector3.down);
                    }
                    else if (player.GetButton("UIExtra2"))
                    {
                        SmoothTerrain(transform.position, transform.localScale.x / 2, 0);
                    }
                }
                else if (currentEditMode == EditMode.Colour)
                {
                    if (player.GetButton("UIEnter"))
                    {
                        ColourTerrain(transform.position, transform.localScale.x / 2);
                    }
                    paintPreview.color = paintColour;
                }
                else if (currentEditMode == EditMode.CityBuilding)
                {
                    // After a placement the selection is cleared, so a fresh instance of the
                    // current prefab is made here on the next frame.
                    if (currentSelection == null)
                    {
                        currentSelection = Instantiate(currentCityObjectPrefab);
                        currentSelection.transform.eulerAngles = cachedRot;
                    }
                    currentSelection.transform.position = transform.position;
                    currentSelection.GetComponent<LevelObject>().UpdateForSelection();

                    if (player.GetButtonDown("UIEnter"))
                    {
                        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Submit);
                        TryPlaceObject();
                    }
                }
                else if (currentEditMode == EditMode.CityEdit)
                {
                    if(currentSelection == null)
                    {
                        //highlight
                        RaycastHit objectHit;
                        // Picking uses the camera's centre ray, not the cursor.
                        // GetComponentInParent finds the LevelObject that owns the collider that
                        // was hit.
                        if(Physics.Raycast(Camera.main.transform.position, Camera.main.transform.forward, out objectHit, 500, placementCheckLayers))
                        {
                            LevelObject lo = objectHit.collider.gameObject.GetComponentInParent<LevelObject>();
                            if (lo != null)
                            {
                                currentHighlight = lo.gameObject;

                                // Selecting moves the cursor onto the object, so the object does
                                // not jump on the next frame. DisplayEditOptions also caches its
                                // size and position for undo.
                                if (player.GetButtonDown("UIEnter"))
                                {
                                    //Select this object for adjustment
                                    lo.OnEditorEditSelect();
                                    currentSelection = lo.gameObject;
                                    transform.position = currentSelection.transform.position;
                                    ClearCityEditContext();
                                    DisplayEditOptions(lo);
                                }
                                else if(player.GetButtonDown("UIExtra1"))
                                {
                                    AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Cancel);
                                    Destroy(currentHighlight);
                                    currentHighlight = null;
                                    unsavedChanges = true;
                                    ClearCityEditContext();
                                }
                                else if(player.GetButtonDown("UIExtra2"))
                                {
                                    //extend
                                    currentSelection = lo.ExtendObject(lo);
                                    currentSelection.transform.eulerAngles = cachedRot;
                                    DisplayEditOptions(currentSelection.GetComponent<LevelObject>());
                                    useUndo = false;
                                }
                            }
                            else
                            {
                                currentHighlight = null;
                            }
                        }
                        else
                        {
                            currentHighlight = null;
                        }
                    }
                    else
                    {
                        //Adjust selection
                        currentSelection.transform.position = transform.position;
                        currentSelection.GetComponent<LevelObject>().UpdateForSelection();

                        if (player.GetButtonDown("UIEnter"))
                        {
                            AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Submit);
                            TryPlaceObject();
                        }
                        else if(player.GetButtonDown("UIExtra1"))
                        {
                            AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Cancel);
                            Destroy(currentSelection);
                            currentSelection = null;
                            unsavedChanges = true;
                        }
                        else if(player.GetButtonDown("UICancel"))
                        {
                            UndoEdit(currentSelection.GetComponent<LevelObject>());
                            currentSelection = null;
                            ClearCityEditContext();
                        }
                    }

                    UpdateObjectBounds();
                }
            }
            
            
            //city building
            if (currentEditMode == EditMode.CityBuilding || currentEditMode == EditMode.CityEdit)
            {                
                if (currentSelection != null)
                {
                    LevelObject.RotationSnapMode snapMode = currentSelection.GetComponent<LevelObject>().rotationSnapMode;
                    if (snapMode == LevelObject.RotationSnapMode.FreeRotation)
                    {
                        if (player.GetButton("UI_RightShoulderRear"))
                        {
                            RotateObject(dt * 90f);
                        }
                        else if (player.GetButton("UI_LeftShoulderRear"))
                        {
                            RotateObject(-dt * 90f);
                        }
                    }
                    else
                    {
                        float rotationAmount = 90;
                        if (snapMode == LevelObject.RotationSnapMode.Degrees45)
                            rotationAmount = 45;

                        if (player.GetButtonDown("UI_RightShoulderRear"))
                        {
                            RotateObject(rotationAmount);
                        }
                        else if (player.GetButtonDown("UI_LeftShoulderRear"))
                        {
                            RotateObject(-rotationAmount);
                        }
                    }                    
                }                
            }
        }
    }
    /// <summary>
    /// Decides what UndoEdit does: true restores the cached values, and false destroys the object.
    /// </summary>
    bool useUndo;

    /// <summary>
    /// In CityBuilding the box is refreshed here, after Update has moved the selection and
    /// LevelObject.UpdateForSelection has run. CityEdit refreshes it inside Update.
    /// </summary>
    void LateUpdate()
    {
        if (currentEditMode == EditMode.CityBuilding && currentSelection != null)
        {
            UpdateObjectBounds();
        }
    }

    /// <summary>
    /// An action held back by the save prompt. SaveChanges or IgnoreChanges takes it and runs it
    /// once.
    /// </summary>
    System.Action ignoreSaveCallback;

    /// <summary>
    /// Restores the cached width, depth, height and position, then lets the object revert the rest
    /// of its state. An extension made without undo data is destroyed instead. Either way the level
    /// is marked changed.
    /// </summary>
    void UndoEdit(LevelObject lo)
    {
        if (useUndo)
        {
            lo.width.value = cachedEditWidth;
            lo.depth.value = cachedEditDepth;
            lo.height.value = cachedEditHeight;
            lo.transform.position = cachedPosition;

            lo.UndoEdit();
        }
        else
        {
            Destroy(lo.gameObject);
        }
        unsavedChanges = true;
        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Cancel);
    }

    /// <summary>
    /// Context menu child 0 shows the object name, and children 1–3 are the width, depth and height
    /// sliders. A setting with an empty property name hides its slider. In CityEdit the first
    /// visible slider takes focus.
    /// </summary>
    void DisplayEditOptions(LevelObject lo)
    {
        levelObjectContextMenuParent.gameObject.SetActive(true);
        levelObjectContextMenuParent.GetChild(0).GetComponentInChildren<TMP_Text>().text = lo.objectName;
        
        if (string.IsNullOrEmpty(lo.width.propertyName))
        {
            levelObjectContextMenuParent.GetChild(1).gameObject.SetActive(false);            
        }
        else
        {
            levelObjectContextMenuParent.GetChild(1).gameObject.SetActive(true);
            LevelObjectSettingSlider los = levelObjectContextMenuParent.GetChild(1).GetComponent<LevelObjectSettingSlider>();
            los.ChangeLabelTitle(lo.width.propertyName);
            Slider slider = levelObjectContextMenuParent.GetChild(1).GetComponent<Slider>();
            los.configured = false;
            // The minimum and maximum are set before the value because a Unity Slider clamps its
            // value to the range in force when the value is written.
            slider.minValue = lo.width.minValue;
            slider.maxValue = lo.width.maxValue;
            slider.value = lo.width.value;
            los.configured = true;
            if(currentEditMode == EditMode.CityEdit)
            {
                los.SetAsFocus();
            }
        }

        if (string.IsNullOrEmpty(lo.depth.propertyName))
        {
            levelObjectContextMenuParent.GetChild(2).gameObject.SetActive(false);
        }
        else
        {
            levelObjectContextMenuParent.GetChild(2).gameObject.SetActive(true);
            LevelObjectSettingSlider los = levelObjectContextMenuParent.GetChild(2).GetComponent<LevelObjectSettingSlider>();
            los.ChangeLabelTitle(lo.depth.propertyName);
            Slider slider = levelObjectContextMenuParent.GetChild(2).GetComponent<Slider>();
            los.configured = false;
            slider.minValue = lo.depth.minValue;
            slider.maxValue = lo.depth.maxValue;
            slider.value = lo.depth.value;
            los.configured = true;

            if (!levelObjectContextMenuParent.GetChild(1).gameObject.activeSelf && currentEditMode == EditMode.CityEdit)
            {
                los.SetAsFocus();
            }
        }

        if (string.IsNullOrEmpty(lo.height.propertyName))
        {
            levelObjectContextMenuParent.GetChild(3).gameObject.SetActive(false);
        }
        else
        {
            levelObjectContextMenuParent.GetChild(3).gameObject.SetActive(true);
            LevelObjectSettingSlider los = levelObjectContextMenuParent.GetChild(3).GetComponent<LevelObjectSettingSlider>();
            los.ChangeLabelTitle(lo.height.propertyName);
            Slider slider = levelObjectContextMenuParent.GetChild(3).GetComponent<Slider>();
            los.configured = false;
            slider.minValue = lo.height.minValue;
            slider.maxValue = lo.height.maxValue;
            slider.value = lo.height.value;
            los.configured = true;

            if (!levelObjectContextMenuParent.GetChild(2).gameObject.activeSelf && !levelObjectContextMenuParent.GetChild(1).gameObject.activeSelf && currentEditMode == EditMode.CityEdit)
            {
                los.SetAsFocus();
            }
        }

        //Cache values for undoing later
        cachedEditHeight = lo.height.value;
        cachedEditWidth = lo.width.value;
        cachedEditDepth = lo.depth.value;
        cachedPosition = lo.transform.position;
        useUndo = true;
    }
    int cachedEditWidth;
    int cachedEditDepth;
    int cachedEditHeight;
    Vector3 cachedPosition;

    /// <summary>
    /// This is also used by TryPlaceObject after placement to find neighbours around the object
    /// that was just placed.
    /// </summary>
    Bounds highlightBounds;
    Vector3 boundsOffset;

    /// <summary>
    /// Turns the selection around world Y and stores the resulting angles, so the next instance
    /// starts with the same facing.
    /// </summary>
    void RotateObject(float amount)
    {
        currentSelection.transform.Rotate(0f, amount, 0f);
        cachedRot = currentSelection.transform.eulerAngles;
        unsavedChanges = true;
        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Select);
    }

    /// <summary>
    /// Any object selected in CityEdit is reverted, the object choice is remembered when leaving
    /// CityBuilding, and the context menu is closed. Then the mode changes by direction, which is 0
    /// for MainMenu or ±1 passed through Utilities.ModInt with the five-value count. Finally the
    /// matching panel, cursor mesh and grid are shown.
    /// </summary>
    void ChangeEditMode(int direction)
    {
        if (currentEditMode == EditMode.CityEdit && currentSelection != null)
        {
            UndoEdit(currentSelection.GetComponent<LevelObject>());
            currentSelection = null;
        }

        if(currentEditMode == EditMode.CityBuilding)
        {
            previousCityBankIndex = currentCityBankIndex;
            previousCityObjectIndex = currentCityObjectIndex;
        }
        ClearCityEditContext();

        if(direction == 0)
        {
            currentEditMode = EditMode.MainMenu;
        }
        else
        {
            int newEditMode = (int)currentEditMode + direction;
            newEditMode = Utilities.ModInt(newEditMode, System.Enum.GetValues(typeof(EditMode)).Length);
            currentEditMode = (EditMode)newEditMode;
        }

        if(currentEditMode == EditMode.CityBuilding)
        {
            // Returning to CityBuilding rebuilds the carried instance from the remembered bank and
            // object.
            ChangeCityBank(previousCityBankIndex, previousCityObjectIndex);
            GetComponent<MeshRenderer>().enabled = false;
        }
        else if(currentEditMode == EditMode.CityEdit)
        {
            if (currentSelection != null)
            {
                Destroy(currentSelection);
            }
            GetComponent<MeshRenderer>().enabled = false;
        }
        else
        {
            if (currentSelection != null)
            {
                Destroy(currentSelection);
            }
            objectHighlight.SetActive(false);
            // The cursor mesh is visible only in the terrain modes, HeightMap and Colour.
            if(currentEditMode != EditMode.MainMenu)
                GetComponent<MeshRenderer>().enabled = true;
            else
                GetComponent<MeshRenderer>().enabled = false;
        }
        //mode UI
        for (int i = 0; i < modeUIParent.childCount; i++)
        {
            if (i == ((int)currentEditMode))
            {
                modeUIParent.GetChild(i).gameObject.SetActive(true);
            }
            else
            {
                modeUIParent.GetChild(i).gameObject.SetActive(false);
            }
        }

        gridProjection.SetActive(currentEditMode == EditMode.HeightMap);

        saveSlotScreen.gameObject.SetActive(false);
        loadSlotScreen.gameObject.SetActive(false);

        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Select);
    }

    /// <summary>
    /// A selection takes priority over a highlight. The bounds start as a zero-size box at the
    /// target's pivot and then take in every child MeshRenderer, so the pivot is always inside
    /// them. For example, with the pivot at (0,0,0) and the bounds centre at (0,2,0), boundsOffset
    /// is (0,−2,0) and the box, at 1.1× size, is placed at (0,2,0).
    /// </summary>
    void UpdateObjectBounds()
    {
        GameObject target = null;

        if(currentSelection != null)
        {
            objectHighlight.GetComponent<MeshRenderer>().material.color = selectionColour;
            target = currentSelection;
        }
        else if(currentHighlight != null)
        {
            objectHighlight.GetComponent<MeshRenderer>().material.color = highlightColour;
            target = currentHighlight;
        }

        if(target != null)
        {
            highlightBounds = new Bounds(target.transform.position, Vector3.zero);

            MeshRenderer[] renderers = target.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer rend in renderers)
            {
                highlightBounds.Encapsulate(rend.bounds);
            }
            objectHighlight.transform.localScale = highlightBounds.size * 1.1f;
            boundsOffset = (target.transform.position - highlightBounds.center);
            objectHighlight.SetActive(true);
            objectHighlight.transform.position = target.transform.position - boundsOffset;
        }
        else
        {
            objectHighlight.SetActive(false);
        }
    }

    /// <summary>
    /// Each solid collider of the selection is tested with an axis-aligned box shrunk by 0.1 on
    /// every half-extent, so touching neighbours do not count as overlaps. Hits on the selection's
    /// own children, on the cursor, and on anything whose name contains "Collider" are ignored.
    /// </summary>
    void TryPlaceObject()
    {
        bool ignoreOverlaps = currentSelection.GetComponent<LevelObject>().ignoreOverlaps;
        if (!ignoreOverlaps)
        {
            Collider[] overlaps = currentSelection.GetComponentsInChildren<Collider>();
            for (int i = 0; i < overlaps.Length; i++)
            {
                if (!overlaps[i].isTrigger)
                {
                    Bounds b = overlaps[i].bounds;
                    Vector3 ext = b.extents;
                    ext.x -= 0.1f;
                    ext.y -= 0.1f;
                    ext.z -= 0.1f;

                    Collider[] hits = Physics.OverlapBox(b.center, ext, Quaternion.identity, placementCheckLayers);
                    foreach (var c in hits)
                    {
                        if (!c.transform.IsChildOf(currentSelection.transform) && c.transform != transform && !c.name.Contains("Collider"))
                        {
                            Debug.Log("Can't place here... we are intersecting with " + c.name);
                            ShowEditorWarning("Cannot overlap with " + c.GetComponentInParent<LevelObject>().objectName);
                            return;
                        }
                    }
                }
            }
        }
        
        LevelObject levelObject = currentSelection.GetComponent<LevelObject>();
        // The object's own placement check comes next. If it refuses, the selection stays on the
        // cursor.
        bool placed = levelObject.CheckPlacement();
        if (!placed) return;
        levelObject.PlaceSuccessful();

        // Only objects that have no parent are moved under the parent for their type, so existing
        // objects keep their place in the hierarchy.
        if (currentSelection.transform.parent == null)
        {
            currentSelection.transform.parent = cityParents[(int)levelObject.sType];
        }
        // Bounds are computed while the selection is still set, so highlightBounds describes the
        // placed object for the neighbour search.
        UpdateObjectBounds();
        currentSelection = null;

        // The search uses all layers and a box 5% larger than the placed object. Each LevelObject
        // found receives EditorGenerate, if it has that method.
        Collider[] nearby = Physics.OverlapBox(highlightBounds.center, highlightBounds.extents * 1.05f);
        foreach (var item in nearby)
        {
            LevelObject lo = item.GetComponent<LevelObject>();
            if (lo)
            {
                lo.SendMessage("EditorGenerate", SendMessageOptions.DontRequireReceiver);
            }
        }
        objectHighlight.SetActive(false);

        //tidy up
        ClearCityEditContext();
        unsavedChanges = true;
    }

    #endregion

    #region Ground Painting

    /// <summary>
    /// Refuses to edit when any placement-layer collider lies within the brush sphere. Otherwise,
    /// each vertex inside the radius moves with a linear falloff. At radius 5 and distance 2.5,
    /// percent is 0.5, so at dt 0.016 the vertex moves 0.04 units that frame.
    /// </summary>
    void AdjustTerrain(Vector3 position, float radius, Vector3 direction)
    {
        Collider[] collisions = Physics.OverlapSphere(position, radius, placementCheckLayers);
        if(collisions.Length > 0)
        {
            Debug.Log("Overlapping with " + collisions[0].gameObject.name);
            ShowEditorWarning("Cannot modify terrain touching existing objects");
            return;
        }
        List<Vector3> vertices = new List<Vector3>();
        terrainMesh.GetVertices(vertices);
        
        for (int i = 0; i < vertices.Count; i++)
        {
            // Distances are measured in world space, and the result is converted back to mesh
            // space, so the terrain's transform is respected.
            Vector3 vert = terrainObject.TransformPoint(vertices[i]);
            float distance = Vector3.Distance(vert, position);
            if (distance < radius)
            {
                float percent = 1 - (distance/radius);
                vert += direction * percent * Time.unscaledDeltaTime * 5f;
                vertices[i] = terrainObject.InverseTransformPoint(vert);
            }
        }

        terrainMesh.SetVertices(vertices);
        terrainMesh.RecalculateNormals();

        // The mesh is assigned to the collider again so that it rebuilds from the changed
        // vertices.
        terrainObject.GetComponent<MeshCollider>().sharedMesh = terrainMesh;
        unsavedChanges = true;
        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Select);
    }

    /// <summary>
    /// Flattens without falloff: every vertex within the radius is set to world height. There is no
    /// check for objects in the area.
    /// </summary>
    void SmoothTerrain(Vector3 position, float radius, float height)
    {
        List<Vector3> vertices = new List<Vector3>();
        terrainMesh.GetVertices(vertices);

        for (int i = 0; i < vertices.Count; i++)
        {
            Vector3 vert = terrainObject.TransformPoint(vertices[i]);
            float distance = Vector3.Distance(vert, position);
            if (distance < radius)
            {
                vert.y = height;
                vertices[i] = terrainObject.InverseTransformPoint(vert);
            }
        }

        terrainMesh.SetVertices(vertices);
        terrainMesh.RecalculateNormals();
        terrainObject.GetComponent<MeshCollider>().sharedMesh = terrainMesh;
        unsavedChanges = true;
        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Select);
    }

    /// <summary>
    /// Blends each vertex colour towards paintColour by the same linear falloff: full colour at the
    /// centre, no change at the edge. Colour32 and Colour convert implicitly.
    /// </summary>
    void ColourTerrain(Vector3 position, float radius)
    {
        List<Vector3> vertices = new List<Vector3>();
        terrainMesh.GetVertices(vertices);
        List<Color32> colours = new List<Color32>();
        terrainMesh.GetColors(colours);

        for (int i = 0; i < colours.Count; i++)
        {
            Vector3 vert = terrainObject.TransformPoint(vertices[i]);
            float distance = Vector3.Distance(vert, position);
            if (distance < radius)
            {
                float percent = 1 - (distance / radius);
                colours[i] = Color.Lerp(colours[i], paintColour, percent);
            }
        }

        terrainMesh.SetColors(colours);
        unsavedChanges = true;
        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Select);
    }

    #endregion

    #region Sliders

    /// <summary>
    /// Passes a context slider change to the selected object. It does nothing when nothing is
    /// selected.
    /// </summary>
    public void AdjustLevelObjectSetting(float value, LevelObjectSettingSlider.LevelObjectSetting setting)
    {
        if (currentSelection != null)
        {
            currentSelection.GetComponent<LevelObject>().AdjustLevelObjectSetting(value, setting);
            AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Select);
        }
    }

    /// <summary>
    /// Hue, saturation and value, each from 0 to 1. The sliders show them on a 0–50 scale.
    /// </summary>
    float[] paintColourHSV = new float[3];

    public void AdjustSetting(float value, LevelEditorSlider.LevelEditorSetting setting)
    {
        switch (setting)
        {
            case LevelEditorSlider.LevelEditorSetting.Hue:
                // Slider values are divided by 50, so a slider at 25 gives 0.5.
                paintColourHSV[0] = value / 50;
                paintColour = Color.HSVToRGB(paintColourHSV[0], paintColourHSV[1], paintColourHSV[2]);
                break;
            case LevelEditorSlider.LevelEditorSetting.Saturation:
                paintColourHSV[1] = value / 50;
                paintColour = Color.HSVToRGB(paintColourHSV[0], paintColourHSV[1], paintColourHSV[2]);
                break;
            case LevelEditorSlider.LevelEditorSetting.Brightness:
                paintColourHSV[2] = value / 50;
                paintColour = Color.HSVToRGB(paintColourHSV[0], paintColourHSV[1], paintColourHSV[2]);
                break;
            case LevelEditorSlider.LevelEditorSetting.ObjectCategory:
                // Changing the category resets the object index to 0 through ChangeCityBank's
                // default argument.
                ChangeCityBank((int)value);
                break;
            case LevelEditorSlider.LevelEditorSetting.ObjectIndex:
                ChangeCityObject((int)value);
                break;
            default:
                break;
        }
        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Select);
    }

    /// <summary>
    /// The inverse of AdjustSetting: HSV components multiplied by 50, and indices returned as they
    /// are.
    /// </summary>
    public float GetSetting(LevelEditorSlider.LevelEditorSetting setting)
    {
        switch (setting)
        {
            case LevelEditorSlider.LevelEditorSetting.Hue:
                return paintColourHSV[0] * 50;
            case LevelEditorSlider.LevelEditorSetting.Saturation:
                return paintColourHSV[1] * 50;
            case LevelEditorSlider.LevelEditorSetting.Brightness:
                return paintColourHSV[2] * 50;
            case LevelEditorSlider.LevelEditorSetting.ObjectIndex:
                return currentCityObjectIndex;
            case LevelEditorSlider.LevelEditorSetting.ObjectCategory:
                return currentCityBankIndex;
            default:
                return 0;
        }
    }

    public float GetLevelObjectSetting(LevelObjectSettingSlider.LevelObjectSetting setting)
    {
        if (currentSelection != null)
        {
            return currentSelection.GetComponent<LevelObject>().GetLevelObjectSetting(setting);
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns the component on the prefab, not on the carried instance.
    /// </summary>
    public LevelObject GetCurrentLevelObject()
    {
        if(currentCityObjectPrefab != null)
        {
            return currentCityObjectPrefab.GetComponent<LevelObject>();
        }
        else
        {
            return null;
        }
    }

    public int GetCurrentLevelObjectIndex()
    {
        return currentCityObjectIndex;
    }

    public int GetCurrentCityBankSize()
    {
        return LevelObjectBank.Instance.objectBanks[currentCityBankIndex].Count;
    }

    #endregion
    
    #region UI Functions
    
    /// <summary>
    /// Hides the object context menu. In CityBuilding, focus goes back to the building panel's
    /// controls.
    /// </summary>
    void ClearCityEditContext()
    {
        levelObjectContextMenuParent.gameObject.SetActive(false);

        if(currentEditMode == EditMode.CityBuilding)
        {
            modeUIParent.GetChild((int)EditMode.CityBuilding).GetComponentInChildren<UIAutofocus>().AutoSelect();
        }
    }

    /// <summary>
    /// Reloads the editor scene with an empty file name, so OnEnable generates fresh parents. When
    /// there are unsaved changes, it goes through the save prompt first.
    /// </summary>
    public void NewCity()
    {
        if (unsavedChanges)
        {
            saveWarning.Enable();
            ignoreSaveCallback = NewCity;
        }
        else
        {
            SetLoadedFileName(string.Empty);
            SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.LevelEditor);
        }
    }

    public void SaveToFile(string fileName)
    {
        SaveCity(fileName);
    }

    /// <summary>
    /// Kept in a field so that LoadCity can run again from the save prompt callback and load the
    /// same file.
    /// </summary>
    string fileToLoad = string.Empty;
    public void LoadFromFile(string fileName)
    {
        fileToLoad = fileName;
        LoadCity();
    }

    /// <summary>
    /// The checks run in order: a spawn point exists, the roads are set up, all roadways are
    /// closed, and there are no unsaved changes. Power is configured after that. The
    /// unsaved-changes prompt appears only for a level that passes the road checks, and the
    /// callback reruns them all.
    /// </summary>
    public void PlayNow()
    {
        //TEST CITY
        MonsterSpawnPoint[] spawnPoints = FindObjectsOfType<MonsterSpawnPoint>();

        if(spawnPoints.Length == 0)
        {
            ShowEditorWarning("Please add a monster spawn point to the level");
            return;
        }

        LevelEditor.ConfigureRoads();

        if(!LevelEditor.ConfigureRoadNodes())
        {
            ShowEditorWarning("All roadways must be closed");
            return;
        }

        if (unsavedChanges)
        {
            saveWarning.Enable();
            ignoreSaveCallback = PlayNow;
            return;
        }

        LevelEditor.ConfigurePower();

        Time.timeScale = 1f;
        GetComponent<Renderer>().enabled = false;
        modeUIParent.gameObject.SetActive(false);

        // Only spawn points with playerIndex 0 spawn a monster. If there are several, the last one
        // spawned becomes activeTestMonster.
        for (int i = 0; i < spawnPoints.Length; i++)
        {
            if (spawnPoints[i].playerIndex == 0)
            {
                activeTestMonster = spawnPoints[i].SpawnMonster();
            }
        }

        GameplayCamera.Instance.SnapToTarget();
    }

    /// <summary>
    /// Replays the "Enable" animation from its start on every call, so a repeated warning shows
    /// again. The text is shown in upper case.
    /// </summary>
    public void ShowEditorWarning(string warning)
    {
        Debug.Log(warning);
        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Error);
        errorDisplay.GetComponent<Animator>().Play("Enable", -1, 0);
        errorDisplay.GetComponentInChildren<TMP_Text>().text = warning.ToUpper();
    }
    
    /// <summary>
    /// With a loaded file, saves over it and then runs any pending action. The callback field is
    /// cleared before the call, so an action that sets it again is not wiped. With no file, only
    /// the slot screen opens, and the pending action stays stored.
    /// </summary>
    public void SaveChanges()
    {
        if(!string.IsNullOrEmpty(currentlyLoadedFile))
        {
            SaveCity(currentlyLoadedFile);
            if(ignoreSaveCallback != null)
            {
                System.Action callback = ignoreSaveCallback;
                ignoreSaveCallback = null;
                callback();
            }
        }
        else
        {
            saveSlotScreen.Enable();
        }
    }

    public void IgnoreChanges()
    {
        // The flag is cleared first, so the action run next passes its unsaved-changes check
        // instead of opening the prompt again.
        unsavedChanges = false;
        if(ignoreSaveCallback != null)
        {
            System.Action callback = ignoreSaveCallback;
            ignoreSaveCallback = null;
            callback();
        }
    }

    /// <summary>
    /// Returns to the title screen with no file loaded. When there are unsaved changes, it goes
    /// through the save prompt first.
    /// </summary>
    public void QuitGame()
    {
        if(unsavedChanges)
        {
            saveWarning.Enable();
            ignoreSaveCallback = QuitGame;
        }
        else
        {
            SetLoadedFileName(string.Empty);
            SceneLoadManager.Instance.LoadScene(SceneLoadManager.SceneType.TitleScreen);
        }
    }

    public void CreateNewFile(string fileName)
    {
        // The extension is added here, so callers pass the bare name. An existing file of that
        // name is refused. A new one is saved and then gets a slot on both screens.
        fileName += ".lvl";

        if (System.IO.File.Exists(Utilities.GetLevelEditorSavePath(SaveManager.saveVersion) + "/" + fileName))
        {
            saveSlotScreen.gameObject.SetActive(false);
            editorMainMenu.Enable();
            Debug.Log("This file already exists dummy!");
            ShowEditorWarning("FILE NAME ALREADY EXISTS");
            return;
        }
        SaveCity(fileName);        
        AddNewCitySlot(fileName);
    }

    /// <summary>
    /// Stores the file name and shows it without its extension. Split('.')[0] keeps only the text
    /// before the first dot, so "harbour.lvl" shows as "harbour". An empty name hides the display.
    /// </summary>
    void SetLoadedFileName(string fileName)
    {
        currentlyLoadedFile = fileName;
        levelNameDisplay.SetActive(!string.IsNullOrEmpty(fileName));
        if(levelNameDisplay.activeSelf)
        {
            levelNameDisplay.GetComponentInChildren<TMP_Text>().text = fileName.Split('.')[0];
        }
    }

    #endregion
}
