/*
 * Component on every placeable level object. It snaps the object to surfaces and grid cells,
 * checks whether a placement is allowed, converts itself to and from SerializedLevelObject for
 * saving, and rebuilds generated content through the generator picked by setupType. Loading goes
 * DeserializeFromSave, then DelayedPlacement a number of frames later, then PlaceSuccessful.
 * PlaceSuccessful records which object this one rests on, building a support graph that
 * ReleaseStructuralDependents walks when something collapses.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class LevelObject : MonoBehaviour
{
    /// <summary>
    /// Picks the per-type parent in LevelLoader (as an int index), the editor category in
    /// LevelObjectBank and the frame delay in DelayedPlacement.
    /// </summary>
    public SerializableType sType;
    /// <summary>
    /// Selects which companion component each switch below uses; objects set to NoSetup get no
    /// generator calls.
    /// </summary>
    public SetupType setupType;
    public RotationSnapMode rotationSnapMode;
    public StackingMode stackingMode;
    /// <summary>
    /// Index into LevelObjectBank.prefabs; this is what the save stores to recreate the object.
    /// </summary>
    public int prefabIndex;
    public string objectName;
    /// <summary>
    /// Prefab whose own prefabIndex chooses what ExtendObject instantiates; when null the object
    /// clones itself instead.
    /// </summary>
    public GameObject extensionObject;
    public int sortOrder;
    /// <summary>
    /// Skips the uneven-terrain corner test in CheckPlacement.
    /// </summary>
    public bool ignoreOverlaps;
    /// <summary>
    /// When set, SnapToTerrain raises the object so the bottom of its renderers, not its pivot,
    /// sits on the hit point.
    /// </summary>
    public bool offsetByBounds;
    public GroundSnapMode snapModeGround = GroundSnapMode.Terrain;
    public TileSnapMode snapModeTile = TileSnapMode.EighthBlock;
    public bool includeInEditor = true;
    public ObjProp width;
    public ObjProp depth;
    public ObjProp height;

    private Vector3 prevPos;
    /// <summary>
    /// Stays at its last value while offsetByBounds is false; the terrain, ground and anything
    /// modes add it to the hit point.
    /// </summary>
    public Vector3 boundsOffset = Vector3.zero;
    /// <summary>
    /// Objects that rest on this one, added by their PlaceSuccessful.
    /// </summary>
    public List<LevelObject> structuralDependents = new List<LevelObject>();
    /// <summary>
    /// The object this one was last found resting on, kept so the entry can be removed from that
    /// object's list when it moves.
    /// </summary>
    private LevelObject support;

    void CheckSelection()
    {
        UpdateForSelection();
    }

    /// <summary>
    /// Ground snapping runs before grid snapping, so the height comes from the surface under the
    /// position before x and z are rounded.
    /// </summary>
    public void UpdateForSelection()
    {
        if (snapModeGround != GroundSnapMode.None)
        {
            SnapToTerrain();
        }

        if (snapModeTile != TileSnapMode.None)
        {
            SnapToGrid();
        }
    }

    /// <summary>
    /// Rounds x and z to multiples of the cell size and leaves y alone; e.g. EighthBlock with x =
    /// 3.3 gives 3.3 / 0.5 = 6.6, rounded to 7, so x = 3.5.
    /// </summary>
    void SnapToGrid()
    {
        float snap = 0;

        switch (snapModeTile)
        {
            case TileSnapMode.CityBlock:
                snap = 4;
                break;
            case TileSnapMode.HalfBlock:
                snap = 2;
                break;
            case TileSnapMode.QuarterBlock:
                snap = 1;
                break;
            case TileSnapMode.EighthBlock:
                snap = 0.5f;
                break;
            default:
                snap = 0;
                break;
        }

        Vector3 newPosition = transform.position;
        newPosition.x = Mathf.Round(newPosition.x / snap) * snap;
        newPosition.z = Mathf.Round(newPosition.z / snap) * snap;
        transform.position = newPosition;
    }

    void SnapToTerrain()
    {
        if (offsetByBounds)
        {
            // The box starts as a zero-sized point at the pivot, so the pivot is always inside the
            // combined bounds.
            Bounds bounds = new Bounds(transform.position, Vector3.zero);
            Renderer[] renderers = GetComponentsInChildren<Renderer>();

            foreach (Renderer rend in renderers)
            {
                bounds.Encapsulate(rend.bounds);
            }
            // Equals pivot height minus the lowest renderer point; e.g. pivot at 0 with bounds
            // center 0.5 and extents 1 gives 1 - 0.5 = 1.5, raising the pivot so the bottom at -1
            // meets the surface.
            float yOffset = bounds.extents.y - (bounds.center.y - transform.position.y);
            boundsOffset = new Vector3(0, yOffset, 0);
        }

        if (snapModeGround == GroundSnapMode.Terrain)
        {
            LayerMask terrainMask = 1 << LayerMask.NameToLayer("Terrain");

            // The ray starts 50 above and reaches 200, so surfaces from 50 above to 150 below the
            // object can be found; with no hit the object stays where it is.
            if (Physics.Raycast(transform.position + (Vector3.up * 50), Vector3.down, out RaycastHit hit, 200, terrainMask))
            {
                transform.position = hit.point + boundsOffset;
            }
        }
        else if (snapModeGround == GroundSnapMode.Ground)
        {
            LayerMask terrainMask = 1 << LayerMask.NameToLayer("Terrain");
            LayerMask groundMask = 1 << LayerMask.NameToLayer("Ground");

            // Either layer counts as a surface in this mode.
            LayerMask maskToUse = terrainMask | groundMask;

            if (Physics.Raycast(transform.position + (Vector3.up * 50), Vector3.down, out RaycastHit hit, 200, maskToUse))
            {
                transform.position = hit.point + boundsOffset;
            }
        }
        else if(snapModeGround == GroundSnapMode.Anything)
        {
            Vector3 initialPos = transform.position;
            transform.position += Vector3.up * 50;
            // With no layer mask any collider can be hit; on a miss the object is put back to
            // where it started.
            if (Physics.Raycast(initialPos + (Vector3.up * 50), Vector3.down, out RaycastHit hit, 200))
            {
                transform.position = hit.point + boundsOffset;
            }
            else
            {
                transform.position = initialPos;
            }
        }
        else if (snapModeGround == GroundSnapMode.SeaLevel)
        {
            Vector3 seaLevelPosition = transform.position;
            // Sea level is y = 0; boundsOffset is not applied here.
            seaLevelPosition.y = 0;
            transform.position = seaLevelPosition;
        }
        else if (snapModeGround == GroundSnapMode.TrafficNode)
        {
            // Search radius is half the editor tool's x scale; the object copies the position and
            // rotation of the first traffic collider returned.
            Collider[] hitColliders = Physics.OverlapSphere(transform.position, LevelEditorTool.Instance.transform.localScale.x / 2, LevelEditorTool.Instance.trafficLayer);

            if (hitColliders.Length > 0)
            {
                transform.position = hitColliders[0].transform.position;
                transform.rotation = hitColliders[0].transform.rotation;
            }
        }
    }

    /// <summary>
    /// Children are copied out first because destroying while indexing would shift the child list.
    /// Immediate destruction removes them before the generator that usually follows rebuilds them.
    /// A child named "Persistent" is kept.
    /// </summary>
    public void CleanupChildren()
    {
        Transform[] children = new Transform[transform.childCount];

        for (int i = 0; i < children.Length; i++)
        {
            children[i] = transform.GetChild(i);
        }

        foreach (Transform child in children)
        {
            if (child != transform && child.name != "Persistent")
            {
                DestroyImmediate(child.gameObject);
            }
        }
    }

    /// <summary>
    /// connectedObjPos is zero unless the object is a power supply, which stores its connection
    /// coordinates instead.
    /// </summary>
    public SerializedLevelObject SerializeForSave()
    {
        SerializedLevelObject savedObject = new SerializedLevelObject();

        savedObject.prefabIndex = prefabIndex;
        savedObject.position = Utilities.SavedVector3FromVector3(transform.position);
        savedObject.rotation = Utilities.SavedVector3FromVector3(transform.eulerAngles);
        savedObject.connectedObjPos = Utilities.SavedVector3FromVector3(Vector3.zero);
        savedObject.width = width.value;
        savedObject.depth = depth.value;
        savedObject.height = height.value;

        switch (setupType)
        {
            case SetupType.PowerSupply:
                PowerSupply powerSupply = GetComponentInChildren<PowerSupply>();
                savedObject.connectedObjPos = Utilities.SavedVector3FromVector3(powerSupply.GetConnectedCoordinates());
                break;
        }

        return savedObject;
    }

    /// <summary>
    /// The object is parked at (0, 50, 0) while its content is generated and only reaches its saved
    /// position in DelayedPlacement. Power supplies are the exception: they are moved there at
    /// once, before their connection coroutine starts. Sizes are assigned before any generator in
    /// the switch runs.
    /// </summary>
    public void DeserializeFromSave(SerializedLevelObject data)
    {
        Vector3 correctPosition = Utilities.Vector3FromSavedVector3(data.position);
        transform.position = Vector3.up * 50;
        transform.eulerAngles = Utilities.Vector3FromSavedVector3(data.rotation);
        Vector3 connectedObjPos = Utilities.Vector3FromSavedVector3(data.connectedObjPos);
        width.value = data.width;
        depth.value = data.depth;
        height.value = data.height;

        switch (setupType)
        {
            case SetupType.ProceduralStructure:
                ProceduralStructure proceduralStructure = GetComponent<ProceduralStructure>();
                proceduralStructure.EditorGenerate();
                break;
            case SetupType.Barrier:
                Barrier barrier = GetComponent<Barrier>();
                CleanupChildren();
                barrier.EditorGenerate();
                break;
            case SetupType.PowerSupply:
                transform.position = correctPosition;
                PowerSupply powerSupply = GetComponentInChildren<PowerSupply>();
                StartCoroutine(powerSupply.TryToConnectFromCoordinates(connectedObjPos));
                break;
            case SetupType.ProceduralTower:
                ProceduralTower proceduralTower = GetComponent<ProceduralTower>();

                if (!proceduralTower.staticPrefab)
                {
                    CleanupChildren();
                    proceduralTower.EditorGenerate();
                }
                break;
        }

        StartCoroutine(DelayedPlacement(correctPosition));
    }

    /// <summary>
    /// The slider value is truncated toward zero, so 3.9 becomes 3; the min and max of the ObjProp
    /// are not applied here.
    /// </summary>
    public void AdjustLevelObjectSetting(float value, LevelObjectSettingSlider.LevelObjectSetting setting)
    {
        switch (setting)
        {
            case LevelObjectSettingSlider.LevelObjectSetting.Width:
                width.value = (int)value;
                break;
            case LevelObjectSettingSlider.LevelObjectSetting.Depth:
                depth.value = (int)value;
                break;
            case LevelObjectSettingSlider.LevelObjectSetting.Height:
                height.value = (int)value;
                break;
            default:
                break;
        }

        RegenerateForChange();
    }

    /// <summary>
    /// NoSetup, PowerSupply, Vehicle and Road objects have nothing to rebuild.
    /// </summary>
    void RegenerateForChange()
    {
        if (setupType == SetupType.ProceduralStructure)
        {
            ProceduralStructure proceduralStructure = GetComponent<ProceduralStructure>();
            proceduralStructure.GenerateStructure(true);
        }
        else if(setupType == SetupType.Barrier)
        {
            Barrier barrier = GetComponent<Barrier>();
            CleanupChildren();
            barrier.EditorGenerate();
        }
        else if (setupType == SetupType.ProceduralTower)
        {
            ProceduralTower proceduralTower = GetComponent<ProceduralTower>();

            if (!proceduralTower.staticPrefab)
            {
                CleanupChildren();
                proceduralTower.EditorGenerate();
            }
        }
        else if (setupType == SetupType.TerrainAugmentation)
        {
            TerrainAugmentation terrainAugmentation = GetComponent<TerrainAugmentation>();
            terrainAugmentation.AdjustScale();
        }
    }

    /// <summary>
    /// The new object comes from the bank entry at the extension's prefabIndex, not from the
    /// extensionObject reference itself. Only a Power extension is linked back to toExtend. Without
    /// an extension this object is cloned together with its current children, and the sound plays
    /// in both cases.
    /// </summary>
    public GameObject ExtendObject(LevelObject toExtend)
    {
        GameObject returnObject;

        if (extensionObject != null)
        {
            GameObject toMake = LevelObjectBank.Instance.prefabs[extensionObject.GetComponent<LevelObject>().prefabIndex];
            returnObject = Instantiate(toMake);

            LevelObject prefabLevelObject = returnObject.GetComponent<LevelObject>();

            switch (prefabLevelObject.sType)
            {
                case SerializableType.Power:
                    returnObject.GetComponentInChildren<PowerSupply>().LinkExtendedPower(toExtend);
                    break;
            }
        }
        else
        {
            Debug.Log("Duplicate Object");
            returnObject = Instantiate(gameObject);
        }

        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Submit);

        return returnObject;
    }

    public float GetLevelObjectSetting(LevelObjectSettingSlider.LevelObjectSetting setting)
    {
        switch (setting)
        {
            case LevelObjectSettingSlider.LevelObjectSetting.Width:
                return width.value;
            case LevelObjectSettingSlider.LevelObjectSetting.Depth:
                return depth.value;
            case LevelObjectSettingSlider.LevelObjectSetting.Height:
                return height.value;
            default:
                break;
        }

        // Unknown settings read as 0.
        return 0;
    }

    /// <summary>
    /// Rebuilds the content, then redoes the support lookup and the type-specific placement steps.
    /// </summary>
    public void UndoEdit()
    {
        RegenerateForChange();
        PlaceSuccessful();
    }

    /// <summary>
    /// The ray starts 0.25 up so the surface right under the object is hit. The object registers as
    /// a dependent of what it rests on, so it gets released when that object collapses; it leaves
    /// the list of what it rested on before, so placing it again never lists it twice.
    /// </summary>
    public void PlaceSuccessful()
    {
        if (support != null)
        {
            support.structuralDependents.Remove(this);
        }
        support = null;
        transform.position += Vector3.up * 0.25f;
        if(Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, 5))
        {
            LevelObject parentObject = hit.collider.gameObject.GetComponentInParent<LevelObject>();

            if(parentObject != null && parentObject != this)
            {
                parentObject.structuralDependents.Add(this);
                support = parentObject;
            }
        }
        transform.position -= Vector3.up * 0.25f;

        switch (setupType)
        {
            case SetupType.ProceduralStructure:
                ProceduralStructure p = GetComponent<ProceduralStructure>();
                p.PlacementCheckForParent();
                break;
            case SetupType.PowerSupply:
                PowerSupply powerSupply = GetComponentInChildren<PowerSupply>();
                powerSupply.ConfigureLines();
                break;
            case SetupType.TerrainAugmentation:
                TerrainAugmentation terrainAugmentation = GetComponent<TerrainAugmentation>();
                terrainAugmentation.UpdateFromTerrain();
                break;
        }
    }

    /// <summary>
    /// Releases depth first: every dependent, and theirs, is released before this object starts its
    /// own collapse. Null entries, which include destroyed objects, are skipped, and the list is
    /// not cleared. Types without a procedural generator simply have their first child Rigidbody
    /// made non-kinematic so physics takes over.
    /// </summary>
    public void ReleaseStructuralDependents()
    {
        foreach (LevelObject structuralDependent in structuralDependents)
        {
            if(structuralDependent != null)
            {
                structuralDependent.ReleaseStructuralDependents();
            }
        }

        switch (setupType)
        {
            case SetupType.ProceduralStructure:
                ProceduralStructure procStructure = GetComponent<ProceduralStructure>();
                procStructure.BeginDestruction();
                break;
            case SetupType.ProceduralTower:
                ProceduralTower procTower = GetComponent<ProceduralTower>();
                procTower.BeginDestruction();
                break;
            default:
                Rigidbody structureRB = GetComponentInChildren<Rigidbody>();
                if (structureRB)
                {
                    structureRB.isKinematic = false;
                }
                break;
        }
    }

    /// <summary>
    /// The object is raised by 0.25 for the checks and lowered again whether they pass or fail.
    /// </summary>
    public bool CheckPlacement()
    {
        transform.position += Vector3.up * 0.25f;
        if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, 5))
        {
            LevelObject parentObject = hit.collider.gameObject.GetComponentInParent<LevelObject>();

            // A mover set to OverrideAlwaysStack ignores the rule below. Otherwise only objects
            // whose stackingMode is StackBase or StackAny accept something on top.
            if (parentObject != null && parentObject != this && stackingMode != StackingMode.OverrideAlwaysStack)
            {
                if (parentObject.stackingMode == StackingMode.None || parentObject.stackingMode == StackingMode.StackTop)
                {
                    LevelEditorTool.Instance.ShowEditorWarning("Cannot stack on this object");
                    transform.position -= Vector3.up * 0.25f;
                    return false;
                }
            }
        }

        if (snapModeGround == GroundSnapMode.Terrain && !ignoreOverlaps)
        {
            // Only the first child renderer's bounds are used; corners are moved 0.2 inward so the
            // rays land inside the footprint.
            Bounds bounds = GetComponentInChildren<Renderer>().bounds;
            float initialHeight = transform.position.y;

            Vector3[] cornerPoints = new Vector3[] { new Vector3(bounds.max.x - 0.2f, initialHeight, bounds.max.z - 0.2f),
            new Vector3(bounds.max.x - 0.2f, initialHeight, bounds.min.z + 0.2f),
            new Vector3(bounds.min.x + 0.2f, initialHeight, bounds.max.z - 0.2f),
            new Vector3(bounds.min.x + 0.2f, initialHeight, bounds.min.z + 0.2f)};

            // 100 means no corner has hit yet, and corners that miss are skipped. Heights must
            // match exactly: e.g. corners at 2.0 and 2.0001 are refused.
            float cornerHeight = 100;
            for (int i = 0; i < cornerPoints.Length; i++)
            {
                if (Physics.Raycast(cornerPoints[i], Vector3.down, out hit, 5))
                {
                    if (cornerHeight != 100)
                    {
                        if (hit.point.y != cornerHeight)
                        {
                            LevelEditorTool.Instance.ShowEditorWarning("Cannot build on uneven terrain");
                            transform.position -= Vector3.up * 0.25f;
                            return false;
                        }
                    }

                    cornerHeight = hit.point.y;
                }
            }
        }
        // Lowered before the vehicle test so the sphere is checked at the real position.
        transform.position -= Vector3.up * 0.25f;

        switch (setupType)
        {
            case SetupType.Vehicle:
                // A vehicle needs a traffic-layer collider within 0.5 of its pivot.
                Collider[] hitColliders = Physics.OverlapSphere(transform.position, 0.5f, LevelEditorTool.Instance.trafficLayer);

                if (hitColliders.Length > 0)
                {
                    return true;
                }
                else
                {
                    Debug.Log("This vehicle must be placed on a traffic node...");
                    LevelEditorTool.Instance.ShowEditorWarning("Vehicle must be placed on a road.");
                    return false;
                }
            default:
                break;
        }

        return true;
    }

    public void OnEditorEditSelect()
    {
        switch (setupType)
        {
            case SetupType.Road:
                CleanupChildren();
                break;
        }

        AudioManager.Instance.PlayUISound(AudioManager.UISoundType.Submit);
    }

    /// <summary>
    /// Misc, Power and Vehicle objects are placed during the StartCoroutine call itself. Others
    /// wait (int)y + 1 frames, one fewer for Road and Block and one more for Prop; e.g. a Building
    /// at y = 3.7 waits 4 frames, a Road at 0.5 waits none. Lower objects therefore land first, so
    /// a higher object's downward ray in PlaceSuccessful can find them.
    /// </summary>
    public IEnumerator DelayedPlacement(Vector3 position)
    {
        if (sType != SerializableType.Misc && sType != SerializableType.Power && sType != SerializableType.Vehicle)
        {
            int waitFrames = (int)position.y + 1;

            if (sType == SerializableType.Road || sType == SerializableType.Block)
            {
                waitFrames -= 1;
            }

            if (sType == SerializableType.Prop)
            {
                waitFrames += 1;
            }

            for (int i = 0; i < waitFrames; i++)
            {
                yield return new WaitForEndOfFrame();
            }
        }

        transform.position = position;

        PlaceSuccessful();
    }

    /// <summary>
    /// LevelLoader casts 0..count-1 to this type and uses the values as array indices, so members
    /// must keep their default consecutive numbering.
    /// </summary>
    public enum SerializableType
    {
        Building,
        Road,
        Vehicle,
        Barrier,
        Prop,
        Power,
        Block,
        Misc,
        Structures,
        Development
    }

    public enum SetupType
    {
        NoSetup,
        ProceduralStructure,
        Barrier,
        ProceduralTower,
        PowerSupply,
        Vehicle,
        Road,
        TerrainAugmentation
    }

    public enum GroundSnapMode
    {
        None,
        Terrain,
        Ground,
        Anything,
        SeaLevel,
        TrafficNode
    }

    public enum RotationSnapMode
    {
        Degrees90,
        Degrees45,
        FreeRotation
    }

    public enum TileSnapMode
    {
        None,
        /// <summary>
        /// SnapToGrid maps these to cell sizes 4, 2, 1 and 0.5.
        /// </summary>
        CityBlock,
        HalfBlock,
        QuarterBlock,
        EighthBlock
    }

    /// <summary>
    /// CheckPlacement reads the base object's mode: None and StackTop refuse anything on top, while
    /// OverrideAlwaysStack on the moving object skips the test.
    /// </summary>
    public enum StackingMode
    {
        None,
        StackBase,
        StackTop,
        StackAny,
        OverrideAlwaysStack
    }

    [System.Serializable]
    public class SerializedLevelObject
    {
        public int prefabIndex;
        public MonsterData.SavedVector3 position;
        public MonsterData.SavedVector3 rotation;
        public int width;
        public int depth;
        public int height;
        public MonsterData.SavedVector3 connectedObjPos;
    }

    [System.Serializable]
    public class ObjProp
    {
        public string propertyName;
        public int minValue;
        public int maxValue;

        public int value;
    }
}
