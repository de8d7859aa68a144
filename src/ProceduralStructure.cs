/*
 * Builds a stackable, destructible building from prefabs and meshes, sized by the width, depth and
 * height of the LevelObject on the same object. GenerateStructure clears the old pieces and calls
 * BuildFloors, which stacks one story per unit of height: divider floor tiles with hidden props,
 * an optional support, a ring of wall blocks with doors and stairs on the entrance story, and then
 * a roof. A structure placed on top of another becomes a dependent under that structure's
 * "Persistent" child. Generation and baking always start at the ground floor and then recurse into
 * dependents, and occupants are pooled onto the ground floor. BakeShadowMesh merges the child
 * meshes into one mesh on the root, which casts the shadows. BeginDestruction hides that mesh,
 * releases the loose pieces as physics bodies, reveals the props, spawns fleeing occupants and
 * brings down everything stacked above.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Start also runs in the editor because of this attribute, so it checks Application.isPlaying
/// before doing runtime-only work.
/// </summary>
[ExecuteInEditMode]
public class ProceduralStructure : Destructible 
{
    /// <summary>
    /// Each perimeter cell of every story is an instance of this prefab. Its renderer's bounds give
    /// the cell pitch (size.x) and the story height (size.y).
    /// </summary>
    public GameObject blockPrefab;
    public GameObject roofPrefab;
    /// <summary>
    /// Instantiated once per floor tile on every story. Its bounds height is added to verticalSize,
    /// and a roofCap-less structure uses it as its roof.
    /// </summary>
    public GameObject floorDivider;
    public GameObject stairsPrefab;
    public GameObject supportPrefab;

    /// <summary>
    /// Index 0 is the plain variant, used on closed sides and on stories below entranceFloor. The
    /// other entries are picked at random.
    /// </summary>
    public Mesh[] wallSides;
    public Mesh[] wallCorners;
    /// <summary>
    /// Replaces the wall mesh on door cells. wallDoorCorner is used instead for a door on the z ==
    /// 0 side when width is below 3, because that door cell is then also a corner.
    /// </summary>
    public Mesh wallDoor;
    public Mesh wallDoorCorner;
    public GameObject[] interiorProps; // Props to spawn inside the building when the floor is created
    /// <summary>
    /// Must hold at least one mesh per FloorSize value, in the enum's order, because lookups index
    /// it with the enum cast to int.
    /// </summary>
    public Mesh[] floorMeshes; // Floor template, uses dimensions as our enum variant

    private Mesh wallSide;
    private Mesh wallCorner;
    public Material doorMaterial;
    /// <summary>
    /// Copied with new Material when no window material is supplied to BakeShadowMesh. The night
    /// copy is used when EnvironmentManager reports a lit room; otherwise the day copy is tinted
    /// with the skydome's top color.
    /// </summary>
    public Material windowMaterialDay;
    public Material windowMaterialNight;

    /// <summary>
    /// When true, GenerateStructure overwrites occupantCount with volume / 6, clamped to 2..8. For
    /// example, 3x3x4 gives 36 / 6 = 6, 2x2x2 gives 8 / 6 = 1 which is raised to 2, and 4x4x5 gives
    /// 13 which is capped at 8.
    /// </summary>
    public bool randomizeOccupantCount = true;
    public int occupantCount;
    public bool skipDividers;
    public bool skipRoof;
    /// <summary>
    /// Removes the non-corner perimeter blocks and suppresses doors. Corner blocks are still built.
    /// </summary>
    public bool skipWalls;
    /// <summary>
    /// In tunnel mode, corners get side meshes and the non-corner blocks on the z == 0 and z ==
    /// depth - 1 sides are removed, while the x sides stay.
    /// </summary>
    public bool tunnel; // Make it so there don't exist any outside walls, only allows there to be doors
    /// <summary>
    /// Distance between neighbouring wall cells, read from blockPrefab's bounds on every
    /// generation.
    /// </summary>
    private float spacing;
    /// <summary>
    /// Rerolled on each generation. Rolls below 1.025 are snapped to 1, so roughly a quarter of
    /// builds get no overhang.
    /// </summary>
    public float floorOverhang; // Value from 1(no overhang) to 1.1
    private int wallStyleIndex;

    /// <summary>
    /// Door cells are tested in a fixed order: (1,0) needs more than 0, (0,1) more than 1,
    /// (1,depth-1) more than 2 and (width-1,1) more than 3. Values above 4 therefore add no doors.
    /// </summary>
    public int doorCount = 2; // Runs a check so we don't have more doorpositions than doors
    /// <summary>
    /// Set to false by PlacementCheckForParent when this structure rests on another one. Only a
    /// ground floor bakes on Start, builds doors and keeps occupants.
    /// </summary>
    public bool groundFloor = true; // Is this the first structure in the stack
    /// <summary>
    /// Recomputed from dependentStructures on each generation. When false, the roof is built from
    /// floorDivider tiles that carry colliders.
    /// </summary>
    public bool roofCap = true; // Is this the last structure in the stack
    /// <summary>
    /// Structures stacked on this one. They are regenerated and baked after it, and destroyed
    /// before it. Null entries are pruned on generation.
    /// </summary>
    public List<ProceduralStructure> dependentStructures = new List<ProceduralStructure>();
    private List<GameObject> props = new List<GameObject>(); // Contains references to the props: If structure is destroyed we will set them all to active to reveal them
    /// <summary>
    /// Thresholds per side for random meshes: the z == 0 side randomizes above 0, x == 0 above 1, z
    /// == depth - 1 above 2 and x == width - 1 above 3. Otherwise index 0 is used, so the default 4
    /// randomizes every side.
    /// </summary>
    public int openSides = 4;
    public int width;
    public int depth;
    public int height;
    /// <summary>
    /// Story index that gets doors. Stories below it use the plain index-0 meshes, and stairs are
    /// spawned only when this is above 0.
    /// </summary>
    public int entranceFloor;
    /// <summary>
    /// Running build height. It is reset to 0 per generation, grows by the divider height and block
    /// height of each story, and ends as the roof height.
    /// </summary>
    public float verticalSize;

    /// <summary>
    /// Copied onto every BuildingBlock under this object after generation, including blocks of
    /// dependents parented below it.
    /// </summary>
    public AudioManager.SoundType dissolveSound = AudioManager.SoundType.RubbleDissolve;

    private Material buildingMat;
    private Material windowMat;
    /// <summary>
    /// Set once the collapse has run, so repeated BeginDestruction calls do not collapse the
    /// building or pay out twice.
    /// </summary>
    private bool wrecked;
    private Mesh bakedMesh;

    /// <summary>
    /// Uses the renderer's per-object material so the hue offset set during baking does not change
    /// other buildings. Dependents are baked through the ground floor's recursion rather than here.
    /// </summary>
    private void Start()
    {
        if (Application.isPlaying && groundFloor)
        {
            buildingMat = GetComponent<Renderer>().material;
            BakeShadowMesh(buildingMat, windowMat);
        }
    }

    /// <summary>
    /// Passes false so that calling this on a dependent forwards the rebuild to the ground floor of
    /// its stack.
    /// </summary>
    public void EditorGenerate()
    {
        GenerateStructure(false);
    }

    /// <summary>
    /// With parentCheckComplete false, a non-ground structure hands the call to the structure
    /// beneath it, recursing until the ground floor rebuilds the whole stack. A ground floor passes
    /// true to its dependents so they build themselves instead of calling back down.
    /// </summary>
    public void GenerateStructure(bool parentCheckComplete)
    {
        // Requires a LevelObject on the same object; its size values drive the whole build.
        var building = GetComponent<LevelObject>();
        width = building.width.value;
        depth = building.depth.value;
        height = building.height.value;

        if (!groundFloor && !parentCheckComplete)
        {
            // Dependents hang under the lower structure's "Persistent" child, so the search starts
            // at the parent to skip this object's own component.
            transform.parent.GetComponentInParent<ProceduralStructure>().GenerateStructure(false);
            return;
        }

        // Clears the previous build before anything is instantiated. The "Persistent" child
        // survives, which keeps stacked dependents attached.
        CleanupChildren();

        // Cleanup null references if a child damages itself
        for (int i = dependentStructures.Count - 1; i > -1; i--)
        {
            if (dependentStructures[i] == null)
            {
                dependentStructures.RemoveAt(i);
            }
        }

        // A roof cap is only wanted when nothing is stacked on top.
        if(dependentStructures.Count > 0)
        {
            roofCap = false;
        }
        else
        {
            roofCap = true;
        }

        verticalSize = 0;
        // Cache basic size of the building
        spacing = blockPrefab.GetComponent<MeshRenderer>().bounds.size.x;

        if (wallCorners.Length == wallSides.Length)
            wallCorner = wallCorners[wallStyleIndex];
        else
            wallCorner = wallCorners[UnityEngine.Random.Range(0, wallCorners.Length)];

        // The overhang scales floor tiles in BuildFloors and shifts their parent back to keep them
        // centred.
        floorOverhang = UnityEngine.Random.Range(1.0f, 1.1f);
        if (floorOverhang < 1.025f)
            floorOverhang = 1;

        if (randomizeOccupantCount)
        {
            // Worked examples are on randomizeOccupantCount. The ground floor resets its own count
            // here before its dependents add theirs in the loop below.
            occupantCount = (width * depth * height) / 6;
            occupantCount = Mathf.Clamp(occupantCount, 2, 8);
        }

        // No redistribution needed for ground floor
        if (!groundFloor)
        {
            // Passes this structure's occupants down to the ground floor and zeroes its own count,
            // so only the ground floor spawns evacuees in Evacuate.
            ReallocateOccupants(occupantCount);
            // Redistribute these occupants and remove this OccupantCount
            occupantCount = 0;
        }

        // Equals -width * spacing / 2 on x and -depth * spacing / 2 on z; for example, width 4
        // with spacing 1 gives -2. This centres the grid on the pivot.
        var centerOffset = new Vector3(-(float)width / (2 / spacing), 0,
                                    -(float)depth / (2 / spacing));
        // Half a cell on x and z, so that each block's centre sits in the middle of its cell.
        var spacingOffset = Vector3.right * spacing / 2 +
                             Vector3.forward * spacing / 2;
        // Set forward to flat so shit doesn't get repositioned after rotating, then return back to normal before bakeshadow
        var defaultRotation = transform.rotation;
        // BuildFloors places pieces with world-space offsets from transform.position, which only
        // line up with the building when it is unrotated.
        transform.rotation = Quaternion.identity;
        BuildFloors(width, depth, height, centerOffset, spacingOffset);

        // If the build complete flag isn't set, this collider call is from an original structure and we want to generate dependents
        // (Collider calls still call Start and giving us multiple children that each think they're the structure)
        for (int i = 0; i < dependentStructures.Count; i++)
        {
            if (dependentStructures[i] != null)
            {
                // Dependents are rebuilt only after this structure, because their occupant
                // reallocation adds to the count this structure has just reset.
                dependentStructures[i].CleanupChildren();
                dependentStructures[i].GenerateStructure(true);
            }
        }

        transform.rotation = defaultRotation;
        // BakeShadowMesh recurses into dependents, so baking from the ground floor covers the
        // whole stack.
        if(groundFloor)
            BakeShadowMesh(buildingMat, windowMat);

        var buildingBlocks = GetComponentsInChildren<BuildingBlock>();
        foreach (var block in buildingBlocks) {
            block.dissolveSound = dissolveSound;
        }
    }

    /// <summary>
    /// Walks down the parent chain until it reaches the ground floor, which keeps the sum.
    /// </summary>
    public void ReallocateOccupants(int newOccupants)
    {
        if (groundFloor)
        {
            occupantCount += newOccupants;
        }
        else
        {
            transform.parent.GetComponentInParent<ProceduralStructure>().ReallocateOccupants(newOccupants);
        }
    }

    private void CleanupChildren()
    {
        // Children are copied into an array first, because DestroyImmediate changes childCount and
        // the child indices while the loop runs.
        var objectsToCleanup = new Transform[transform.childCount];
        for (int i = 0; i < objectsToCleanup.Length; i++)
        {
            objectsToCleanup[i] = transform.GetChild(i);
        }

        foreach(var child in objectsToCleanup)
        {
            if (child != transform && child.name != "Persistent")
                DestroyImmediate(child.gameObject);
        }
    }

    /// <summary>
    /// Rebakes with the cached materials. If these are still null, BakeShadowMesh picks fallback
    /// materials.
    /// </summary>
    public void OptimizePrefab()
    {
        BakeShadowMesh(buildingMat, windowMat);
    }

    // Bake children into a single mesh
    public void BakeShadowMesh(Material newBuildingMat, Material newWindowMat)
    {
        var defaultRotation = transform.rotation;
        transform.rotation = Quaternion.identity;
        var defaultPosition = transform.position;
        transform.position = Vector3.zero; // Reset offset from our building map
        // Try to give a material to this building
        buildingMat = newBuildingMat;
        if (buildingMat == null)
        {
            // Renderer.material returns an instance, so the hue change below does not reach the
            // shared asset.
            buildingMat = GetComponent<MeshRenderer>().material;
        }

        windowMat = newWindowMat;
        if (windowMat == null)
        {
            if (EnvironmentManager.Instance && EnvironmentManager.Instance.IsRoomLit())
            {
                windowMat = new Material(windowMaterialNight);
            }
            else if (EnvironmentManager.Instance)
            {
                windowMat = new Material(windowMaterialDay);
                windowMat.color = EnvironmentManager.Instance.skydomeMat.GetColor("_TopColor");
            }
            windowMat.name = "Window_" + gameObject.name;
        }

        // A new random hue on every bake. Dependents receive this same Material object and set it
        // again in their own bake.
        var hueOffset = Random.value;
        buildingMat.SetFloat("_HueOffset", hueOffset);
        // The old baked filter and its mesh are destroyed before child filters are collected.
        // Otherwise GetComponentsInChildren, which includes this object, would fold the old
        // combined mesh into the new one.
        MeshFilter bakedMeshFilter = GetComponent<MeshFilter>();
        if (bakedMeshFilter != null)
        {
            DestroyImmediate(bakedMeshFilter.mesh);
            DestroyImmediate(bakedMeshFilter);
        }

        var childFilters = GetComponentsInChildren<MeshFilter>();
        CombineInstance[] combine = new CombineInstance[childFilters.Length];
        for (int i = 0; i < childFilters.Length; i++)
        {
            // Set doors to use door material, windows to use window material, others to frame material
            if (childFilters[i].name != "Roof" && childFilters[i].name != "Floor" && !childFilters[i].name.Contains("Prop"))
            {
                var renderer = childFilters[i].gameObject.GetComponent<MeshRenderer>();
                // Only multi-submesh pieces get a second material. Pieces named "WallDoorway"
                // contain "Door" and get doorMaterial; the others, such as windowed walls, get the
                // window material.
                if (renderer.sharedMaterials.Length > 1 && !renderer.gameObject.name.Contains("Door"))
                {
                    renderer.sharedMaterials = new Material[] { buildingMat, windowMat };
                }
                else if (renderer.sharedMaterials.Length > 1)
                {
                    renderer.sharedMaterials = new Material[] { buildingMat, doorMaterial };
                }
                else
                {
                    renderer.sharedMaterials = new Material[] { buildingMat };
                }

            }
            // GetComponentsInChildren skips inactive objects by default, so the hidden props are
            // not baked. Pieces of dependents under "Persistent" are included.
            combine[i].mesh = childFilters[i].sharedMesh;
            combine[i].transform = childFilters[i].transform.localToWorldMatrix;
            var rb = childFilters[i].GetComponent<Rigidbody>();
            // Loose pieces stay frozen and cast no shadows while the combined mesh stands in for
            // them. BeginDestruction reverses both settings.
            if (rb) rb.isKinematic = true;
            childFilters[i].GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // A destroyed component compares equal to null in Unity, so a fresh filter is added after
        // the destroy above.
        if (bakedMeshFilter == null)
        {
            bakedMeshFilter = gameObject.AddComponent<MeshFilter>();
        }

        bakedMeshFilter.mesh = new Mesh();
        // Called with defaults, which merge every piece into a single submesh drawn with the root
        // renderer's material.
        bakedMeshFilter.mesh.CombineMeshes(combine);

        // Set us back to position, rotation
        transform.position = defaultPosition;
        transform.rotation = defaultRotation;
        transform.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
        bakedMesh = bakedMeshFilter.mesh;

        // Ask our structural dependents to bake their own meshes to have correct shadows
        for (int i = 0; i < dependentStructures.Count; i++)
        {
            if (dependentStructures[i] != null)
            {
                dependentStructures[i].BakeShadowMesh(buildingMat, windowMat);
            }
        }
    }

    /// <summary>
    /// Floor tile sizes as smaller dimension by larger, in half-unit steps from 2 to 4. The order
    /// must match floorMeshes.
    /// </summary>
    private enum FloorSize
    {
        twoXtwo,
        twoXtwohalf,
        twoXthree,
        twoXthreehalf,
        twoXfour,
        twohalfXtwohalf,
        twohalfXthree,
        twohalfXthreehalf,
        twohalfXfour,
        threeXthree,
        threeXthreehalf,
        threeXfour,
        threehalfXthreehalf,
        threehalfXfour,
        fourXfour,
    }

    /// <summary>
    /// For each of `height` stories, builds the divider tiles, an optional support and the
    /// perimeter walls, with doors and stairs on the entrance story. verticalSize rises after each
    /// part. The roof is placed on top at the end.
    /// </summary>
    private void BuildFloors(int width, int depth, int height, Vector3 centerOffset, Vector3 spacingOffset, int startingHeight = 0)
    {
        // Splits each side into tiles no wider than 4. Width 6 gives 1 + 1 = 2 tiles of 3, width 8
        // gives 2 tiles of 4, width 3 gives 1 tile of 3 and width 5 gives 2 tiles of 2.5.
        int numHorizontalFloors = width / 4;
        int numVerticalFloors = depth / 4;
        if (numHorizontalFloors == 0 || (width % 4) > 0)
            numHorizontalFloors++;
        if (numVerticalFloors == 0 || (depth % 4) > 0)
            numVerticalFloors++;

        float floorWidth = width / (float)numHorizontalFloors;
        float floorDepth = depth / (float)numVerticalFloors;

        // The mesh lookup expects the smaller size first. When width is the larger size, the tile
        // is rotated 90 degrees further down.
        float smallerDimension = floorWidth < floorDepth ? floorWidth : floorDepth;
        float largerDimension = floorDepth > floorWidth ? floorDepth : floorWidth;
        bool widthLargerThanDepth = floorWidth > floorDepth;

        // select correct floor mesh base on dimensions
        Mesh currentFloorMesh = GetFloorMeshFromDimensions(smallerDimension, largerDimension);

        for (int i = 0; i < height; i++)
        {
            // Build floors
            if (!skipDividers)
            {
                var floorParent = new GameObject("FloorParent");
                for (int horizontal = 0; horizontal < numHorizontalFloors; horizontal++)
                {
                    for (int vertical = 0; vertical < numVerticalFloors; vertical++)
                    {
                        var floor = Instantiate(floorDivider);
                        floor.name = "Floor";

                        #region Dimensioning
                        // Only the overhang is applied to the scale. The tile's size comes from
                        // the chosen mesh variant, not from the scale.
                        var floorDimension = floor.transform.localScale;
                        floorDimension.x *= floorOverhang;
                        floorDimension.z *= floorOverhang;

                        float floorWidthOverhang = floorWidth * floorOverhang;
                        float floorDepthOverhang = floorDepth * floorOverhang;

                        floor.transform.localScale = floorDimension;

                        floor.transform.parent = floorParent.transform;

                        // Set our shifting floor variant's mesh, align
                        floor.GetComponent<MeshFilter>().sharedMesh = currentFloorMesh;

                        // Get base position of our floor to place our props on 
                        var bounds = floor.GetComponent<MeshRenderer>().bounds;
                        // Starts from the tile's minimum corner, moves in by a quarter unit and
                        // rises to its top surface, which becomes the prop grid's origin.
                        var basePosition = bounds.min;
                        basePosition += new Vector3(0.25f * floorOverhang, bounds.size.y, 0.25f * floorOverhang);
                        #endregion

                        if (interiorProps.Length > 0)
                        {
                            // Spawn Interior Props onto floor
                            for (int x = 0; x < (int)smallerDimension; x++)
                            {
                                for (int z = 0; z < (int)largerDimension; z++)
                                {
                                    if ((x == 0 && z == 0) || (x == 0 && z == (int)largerDimension - 1) ||
                                       (x == (int)smallerDimension - 1 && z == 0) || (x == (int)smallerDimension - 1 && z == (int)largerDimension - 1))
                                       continue;

                                    float propChance = 0.3f;
                                    if (Random.value < propChance)
                                    {
                                        // Random selection of a prop
                                        int randomIndex = Random.Range(0, interiorProps.Length);
                                        var propInterior = Instantiate(interiorProps[randomIndex]);
                                        // Props are parented to the tile before it is rotated and
                                        // moved, so they follow it.
                                        propInterior.transform.parent = floor.transform;
                                        propInterior.transform.position = basePosition + (Vector3.right * (x * 0.5f)) + (Vector3.forward * (z * 0.5f));
                                        // Rotate prop to face a random direction
                                        var rotation = Random.Range(0, 4);
                                        propInterior.transform.Rotate(0, rotation * 90, 0);
                                        props.Add(propInterior);
                                        // Props stay hidden, and out of the bake, until
                                        // BeginDestruction reactivates them.
                                        propInterior.SetActive(false);
                                    }
                                }
                            }
                        }

                        if (widthLargerThanDepth)
                        {
                            floor.transform.Rotate(0, 90, 0);
                        }

                        // Each tile is placed a quarter of its overhung size in, plus half that
                        // size per index. With floorWidth 3 and no overhang, tiles sit at x = 0.75
                        // and x = 2.25.
                        var floorPositionX = Vector3.right * floorWidthOverhang / 4 + Vector3.right * floorWidthOverhang / 2 * horizontal;
                        var floorPositionZ = Vector3.forward * floorDepthOverhang / 4 + Vector3.forward * floorDepthOverhang / 2 * vertical;

                        floor.transform.position += floorPositionX + floorPositionZ;
                        // BakeShadowMesh makes these bodies kinematic until the building is
                        // destroyed.
                        floor.AddComponent<Rigidbody>();
                        floor.AddComponent<BoxCollider>();
                    }
                }
                floorParent.transform.parent = transform;
                floorParent.transform.position = transform.position;
                floorParent.transform.position += Vector3.up * verticalSize;

                // correct for floor overlap
                float extraLength = floorOverhang - 1; //if 1, then no extra length. If 1.1, then 10 percent of the dimension is extra
                // Pulls the grown tiles back so they stay centred. With overhang 1.08 and width 6,
                // the shift is 0.08 * 6 / 4 = 0.12 on x.
                Vector3 centerOffsetCorrection = (Vector3.right * extraLength * width / 4) + (Vector3.forward * extraLength * depth / 4);
                floorParent.transform.position += centerOffset - centerOffsetCorrection;
                // The walls of this story start on top of the divider.
                verticalSize += floorDivider.GetComponent<MeshRenderer>().bounds.size.y;
            }

            // Build support structures for this floor only if we have more than one floor average dimensional area
            if (!skipRoof || !skipDividers)
            {
                // Placed at the current height, after the divider, only when a story has more than
                // one tile.
                if (numHorizontalFloors > 1 || numVerticalFloors > 1)
                {
                    var support = Instantiate(supportPrefab);
                    var supportHeightOffset = transform.position;
                    supportHeightOffset.y = transform.position.y + verticalSize;
                    support.transform.position = supportHeightOffset;
                    support.transform.parent = transform;
                }
            }

            for (int x = 0; x < width; x++)
            {
                for (int z = 0; z < depth; z++)
                {
                    // Create our walls and floor dependent upon size of the structure
                    // Logic ordering: If some logic cancels destruction (i.e Doors), the destruction numbers need to match up
                    // The last numbers for the first 4 cases are the wall's outer-most corner structures, along with clean up situations
                    // We then handle empty space situations for the whole wall
                    if (x == 0 || x == width - 1 || z == 0 || z == depth - 1)
                    {
                        var wall = Instantiate(blockPrefab);
                        wall.name = "WallStraight";
                        var position = transform.position;
                        position += Vector3.right * x * spacing + Vector3.forward * z * spacing + Vector3.up * verticalSize;
                        position += centerOffset;
                        position += spacingOffset;
                        wall.transform.position = position;
                        wall.transform.parent = transform;

                        var wallFilter = wall.GetComponent<MeshFilter>();
                        // Each corner or side is rotated to face outward. In tunnel mode, two
                        // corners get an extra -90 degree turn so the side mesh lines up.
                        if (x == 0 && z == 0)
                        {
                            wall.transform.Rotate(0, 90, 0);
                            if (tunnel)
                            {
                                wallFilter.sharedMesh = wallSides[Random.Range(0, wallSides.Length)];
                            }
                            else if (openSides > 0)
                            {
                                wallFilter.sharedMesh = wallCorners[Random.Range(0, wallCorners.Length)];
                            }
                            else
                            {
                                wallFilter.sharedMesh = wallCorners[0];
                            }
                            wallFilter.gameObject.name = "WallCorner";
                        }
                        else if (x == width - 1 && z == 0)
                        {
                            if (tunnel)
                            {
                                wallFilter.sharedMesh = wallSides[Random.Range(0, wallSides.Length)];
                                wall.transform.Rotate(0, -90, 0);
                            }
                            else if (openSides > 0)
                            {
                                wallFilter.sharedMesh = wallCorners[Random.Range(0, wallCorners.Length)];
                            }
                            else
                            {
                                wallFilter.sharedMesh = wallCorners[0];
                            }
                            wallFilter.gameObject.name = "WallCorner";
                        }
                        else if (x == width - 1 && z == depth - 1)
                        {
                            wall.transform.Rotate(0, -90, 0);
                            if (tunnel)
                            {
                                wallFilter.sharedMesh = wallSides[Random.Range(0, wallSides.Length)];
                            }
                            else if (openSides > 2)
                            {
                                wallFilter.sharedMesh = wallCorners[Random.Range(0, wallCorners.Length)];
                            }
                            else
                            {
                                wallFilter.sharedMesh = wallCorners[0];
                            }
                            wallFilter.gameObject.name = "WallCorner";
                        }
                        else if (x == 0 && z == depth - 1)
                        {
                            wall.transform.Rotate(0, 180, 0);
                            if (tunnel)
                            {
                                wallFilter.sharedMesh = wallSides[Random.Range(0, wallSides.Length)];
                                wall.transform.Rotate(0, -90, 0);
                            }
                            else if (openSides > 1)
                            {
                                wallFilter.sharedMesh = wallCorners[Random.Range(0, wallCorners.Length)];
                            }
                            else
                            {
                                wallFilter.sharedMesh = wallCorners[0];
                            }
                            wallFilter.gameObject.name = "WallCorner";
                        }
                        else if (!skipWalls)
                        {
                            if (x == 0)
                            {
                                wall.transform.Rotate(0, 90, 0);
                                if (openSides > 1)
                                {
                                    wallFilter.sharedMesh = wallSides[Random.Range(0, wallSides.Length)];
                                }
                                else
                                {
                                    wallFilter.sharedMesh = wallSides[0];
                                }
                            }
                            else if (x == width - 1)
                            {
                                wall.transform.Rotate(0, -90, 0);
                                if (openSides > 3)
                                {
                                    wallFilter.sharedMesh = wallSides[Random.Range(0, wallSides.Length)];
                                }
                                else
                                {
                                    wallFilter.sharedMesh = wallSides[0];
                                }
                            }
                            else if (z == 0)
                            {
                                if (tunnel)
                                {
                                    // Tunnel mode opens the z == 0 and z == depth - 1 sides.
                                    // Setting wall to null makes the door and material steps below
                                    // skip this cell.
                                    DestroyImmediate(wall.gameObject);
                                    wall = null;
                                }
                                else if (openSides > 0)
                                {
                                    wallFilter.sharedMesh = wallSides[Random.Range(0, wallSides.Length)];
                                }
                                else
                                {
                                    wallFilter.sharedMesh = wallSides[0];
                                }

                            }
                            else if (z == depth - 1)
                            {
                                wall.transform.Rotate(0, 180, 0);
                                if (tunnel)
                                {
                                    DestroyImmediate(wall.gameObject);
                                    wall = null;
                                }
                                else if (openSides > 2)
                                {
                                    wallFilter.sharedMesh = wallSides[Random.Range(0, wallSides.Length)];
                                }
                                else
                                {
                                    wallFilter.sharedMesh = wallSides[0];
                                }
                            }
                        }
                        else // Destroy the wall completely
                        {
                            // Reached only when skipWalls is set and the cell is not a corner.
                            DestroyImmediate(wall.gameObject);
                            wall = null;
                        }

                        if (i == entranceFloor && groundFloor && !skipWalls)
                        {
                            // Door cells are the second cell along each side. The doorCount
                            // thresholds are on the field.
                            if ((z == 0 && x == 1 && doorCount > 0) || (x == 0 && z == 1 && doorCount > 1) || (x == 1 && z == depth - 1 && doorCount > 2) || (z == 1 && x == width - 1 && doorCount > 3))
                            {
                                // Take walls and generate doors
                                if (wall != null)
                                {
                                    wallFilter.sharedMesh = wallDoor;

                                    if (z == 0 && width < 3)
                                    {
                                        wallFilter.sharedMesh = wallDoorCorner;
                                    }

                                    // The name "WallDoorway" contains "Door", so BakeShadowMesh
                                    // keeps doorMaterial on the second submesh.
                                    wallFilter.GetComponent<MeshRenderer>().sharedMaterials = new Material[] { GetComponent<MeshRenderer>().sharedMaterial, doorMaterial };
                                    wallFilter.gameObject.name = "WallDoorway";
                                }

                                // Stairs, spawn the stairway if we are on the entrance floor and aren't on it already
                                if (i > 0)
                                {
                                    var stairs = Instantiate(stairsPrefab);
                                    stairs.name = "Stairs";
                                    stairs.transform.position = transform.position;

                                    var right = Vector3.zero;
                                    var up = Vector3.zero;
                                    // right points outward from the door's side, at spacing *
                                    // (half the side length + 0.5), and sets the stairs' facing.
                                    // The variable up holds a sideways shift along the wall. For z
                                    // == 0 with depth 4 and spacing 1, right is 2.5 units back.
                                    if (z == 0)
                                    {
                                        right = Vector3.back * spacing * ((depth / 2f) + .5f);
                                        up = Vector3.left * ((spacing * width / 2) - 0.5f);
                                        up += (Vector3.right * spacing / 2);
                                    }
                                    else if (x == width - 1)
                                    {
                                        right = Vector3.right * spacing * ((width / 2f) + .5f);
                                        up = Vector3.back * ((spacing * depth / 2) - 0.5f);
                                        up += (Vector3.forward * spacing / 2);
                                    }
                                    else if (x == 0)
                                    {
                                        right = Vector3.left * spacing * ((width / 2f) + .5f);
                                        up = Vector3.back * ((spacing * depth / 2) - 0.5f);
                                        up += (Vector3.forward * spacing / 2);
                                    }
                                    else if (z == depth - 1)
                                    {
                                        right = Vector3.forward * spacing * ((depth / 2f) + .5f);
                                        up = Vector3.left * ((spacing * width / 2) - 0.5f);
                                        up += (Vector3.right * spacing / 2);
                                    }

                                    stairs.transform.forward = right;
                                    stairs.transform.position += right;
                                    stairs.transform.position += up;
                                    stairs.transform.parent = transform;
                                }
                            }
                        }

                        if (wall != null)
                        {
                            // For loop construction
                            if (i < entranceFloor)
                            {
                                // Set us to a door-less version
                                if (wallFilter.gameObject.name == "WallCorner")
                                {
                                    wallFilter.sharedMesh = wallCorners[0];
                                }
                                else
                                {
                                    wallFilter.sharedMesh = wallSides[0];
                                }
                            }

                            // Multi-submesh walls keep their materials here; BakeShadowMesh
                            // assigns window or door materials to them later.
                            if (wallFilter.sharedMesh.subMeshCount == 1) // Since doors have two meshes, don't do this if the mesh has 2
                                wallFilter.GetComponent<MeshRenderer>().sharedMaterials = new Material[] { GetComponent<Renderer>().sharedMaterial };
                            wall.AddComponent<BoxCollider>();
                        }
                    }
                }
            }
            // Walls of the next story start one block height higher.
            verticalSize += blockPrefab.GetComponent<MeshRenderer>().bounds.size.y;
        }
        if (!skipRoof)
        {
            // A divider roof gets colliders below, which gives the downward ray in
            // PlacementCheckForParent something to hit when a structure stands on top.
            GameObject toRoofWith;
            if (roofCap)
            {
                toRoofWith = roofPrefab;
            }
            else
            {
                toRoofWith = floorDivider;
            }
            var roofParent = new GameObject("RoofParent");
            for (int horizontal = 0; horizontal < numHorizontalFloors; horizontal++)
            {
                for (int vertical = 0; vertical < numVerticalFloors; vertical++)
                {
                    var roof = Instantiate(toRoofWith);
                    roof.name = "Roof";
                    var roofDimension = roof.transform.localScale;
                    // Unlike divider tiles, roof tiles are sized by scaling with the tile
                    // dimensions, and no overhang correction is applied.
                    roofDimension.x = roofDimension.x * floorWidth;
                    roofDimension.z = roofDimension.z * floorDepth;
                    roof.transform.localScale = roofDimension;

                    roof.transform.parent = roofParent.transform;

                    Vector3 roofPositionX = Vector3.right * roofDimension.x / 4 + Vector3.right * roofDimension.x / 2 * horizontal;
                    Vector3 roofPositionZ = Vector3.forward * roofDimension.z / 4 + Vector3.forward * roofDimension.z / 2 * vertical;
                    roof.transform.position += roofPositionX + roofPositionZ;

                    roof.AddComponent<Rigidbody>();
                    if (!roofCap)
                    {
                        roof.AddComponent<BoxCollider>();
                    }
                }
            }
            roofParent.transform.parent = transform;
            roofParent.transform.position = transform.position;
            roofParent.transform.position += Vector3.up * verticalSize;
            roofParent.transform.position += centerOffset;
        }
    }

    /// <summary>
    /// The hit must be strictly greater than DestructionForce to trigger destruction.
    /// </summary>
    public override void ProcessHit(float power)
    {
        if (power > DestructionForce)
        {
            BeginDestruction();
        }
    }

    /// <summary>
    /// Casts a ray from 1 unit above the pivot, 2 units down, so that it reaches 1 unit below. The
    /// position is restored in both branches. Landing on another structure makes this one its
    /// dependent; otherwise a former dependent is split off into a standalone building.
    /// </summary>
    public void PlacementCheckForParent()
    {
        transform.position += Vector3.up;
        RaycastHit destinationOfRay;
        if (Physics.Raycast(transform.position, Vector3.down, out destinationOfRay, 2))
        {
            transform.position -= Vector3.up;
            var structure = destinationOfRay.collider.gameObject.GetComponentInParent<ProceduralStructure>();
            if (structure != null && structure != this)
            {
                // Set us up as a dependent
                groundFloor = false;
                // Attaching under "Persistent" keeps this structure alive through the lower
                // structure's CleanupChildren.
                transform.parent = structure.transform.Find("Persistent");
                if (!structure.dependentStructures.Contains(this))
                {
                    structure.dependentStructures.Add(this);
                }

                // If the lower structure is itself a dependent, this call forwards down to the
                // ground floor of the stack.
                structure.GenerateStructure(false);
                return;
            }
        }
        else
        {
            transform.position -= Vector3.up;
        }

        if (!groundFloor)
        {
            Debug.Log("Returning this building to being a single structure");
            // The old base is found through the parent chain before the parent link is cleared
            // below.
            var structure = transform.parent.GetComponentInParent<ProceduralStructure>();
            // The old base then regenerates and rebakes without this structure.
            structure.RemoveDependentStructure(this);
            transform.parent = null;

            groundFloor = true;
            GenerateStructure(false);
            BakeShadowMesh(buildingMat, windowMat);
        }
        else
        {
            BakeShadowMesh(buildingMat, windowMat);
        }
    }

    /// <summary>
    /// toRemove must be in the list. Otherwise IndexOf returns -1 and RemoveAt throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public void RemoveDependentStructure(ProceduralStructure toRemove)
    {
        var index = dependentStructures.IndexOf(toRemove);
        dependentStructures.RemoveAt(index);

        if (dependentStructures.Count == 0)
        {
            roofCap = true;
        }
        GenerateStructure(false);
        BakeShadowMesh(buildingMat, windowMat);
    }

    public override void BeginDestruction()
    {
        base.BeginDestruction();
        // The base destruction runs on every call. The collapse and its reward are guarded so they
        // happen only once, also when ReleaseStructuralDependents calls back in.
        if (!wrecked)
        {
            CashOutOnHit();
            // Cause dependents to destruct, then do our own destruction
            foreach (var structure in dependentStructures)
            {
                if (structure != null)
                    structure.BeginDestruction();
            }

            ParticleManager.Instance.PlayParticles(ParticleManager.ParticleType.BuildingDust, transform.position);
            // Hiding the combined mesh reveals the separate pieces that are about to fall.
            GetComponent<MeshRenderer>().enabled = false;
            windowMat.SetFloat("_EmissionAmount", 0);
            windowMat.color = EnvironmentManager.Instance.skydomeMat.GetColor("_TopColor");

            // Explode our pieces
            foreach (Transform child in transform)
            {
                var childrenRb = child.GetComponentsInChildren<Rigidbody>();
                foreach (Rigidbody rb in childrenRb)
                {
                    rb.isKinematic = false;
                    rb.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                }
            }

            for (int i = 0; i < props.Count; i++)
            {
                if (props[i])
                    props[i].SetActive(true);
            }

            // LightsOut is also sent to an enclosing MultiblockStructure, if there is one.
            var multiblock = GetComponentInParent<MultiblockStructure>();
            if (multiblock)
                multiblock.LightsOut();

            StartCoroutine(Evacuate());
            // Set before ReleaseStructuralDependents, so a call back into this method skips the
            // collapse.
            wrecked = true;

            if (StatsManager.Instance)
            {
                StatsManager.Instance.UpdateStat(StatsManager.Stat.BuildingsDestabilized, 1);
            }
            GetComponent<LevelObject>().ReleaseStructuralDependents();
        }
    }

    public void OnCollisionEnter(Collision collision)
    {
        // Squared relative speed is compared with DestructionForce directly, so a force of 25
        // matches a speed of 5. Only the first contact is checked, and colliders whose names
        // contain "Base" never trigger destruction.
        if (collision.relativeVelocity.sqrMagnitude > DestructionForce && !collision.contacts[0].thisCollider.name.Contains("Base"))
        {
            BeginDestruction();
        }
    }

    /// <summary>
    /// Plays screams once, then spawns one human every 0.1 seconds until the count reaches 0; 8
    /// occupants take 0.8 seconds. Dependents spawn nobody because their counts were moved to the
    /// ground floor.
    /// </summary>
    IEnumerator Evacuate()
    {
        if (occupantCount > 0)
            AudioManager.Instance.PlaySound(AudioManager.SoundType.Screams, transform.position);

        while (occupantCount > 0)
        {
            var human = Instantiate(CityResourceManager.Instance.humanPrefab);
            // Spawns 2 units from the centre along the camera's forward direction, flattened. When
            // the camera looks straight down, Normalize yields zero and humans appear at the
            // centre.
            var spawnOffset = MainCamera.Instance.transform.forward;
            spawnOffset.y = 0;
            spawnOffset.Normalize();
            human.transform.position = transform.position + spawnOffset * 2;
            occupantCount--;
            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// Only direct children named "Light" are switched off.
    /// </summary>
    public void LightsOut()
    {
        // Turn off lights inside the whole building
        foreach(Transform child in transform)
        {
            if(child.name == "Light")
            {
                child.gameObject.SetActive(false);
            }
        }
    }

    public IEnumerator PlaceFromLoad()
    {
        // Waits one frame per whole unit of height plus one, so a structure at y = 3.7 waits 4
        // frames. Higher structures therefore check for a parent after the ones below them have
        // been placed.
        int waitTime = (int)transform.position.y + 1;
        for (int i = 0; i < waitTime; i++)
            yield return new WaitForEndOfFrame();

        PlacementCheckForParent();
    }

    /// <summary>
    /// Compares exact float values, which works for the halves produced by int / int tile sizes.
    /// Any other size, such as 3.25 from width 13 or 1 from width 1, logs an error and returns
    /// null, which leaves the tile without a mesh.
    /// </summary>
    private Mesh GetFloorMeshFromDimensions(float width, float depth) {
        if (width == 2f && depth == 2f) return floorMeshes[(int)FloorSize.twoXtwo];
        if (width == 2f && depth == 2.5f) return floorMeshes[(int)FloorSize.twoXtwohalf];
        if (width == 2f && depth == 3f) return floorMeshes[(int)FloorSize.twoXthree];
        if (width == 2f && depth == 3.5f) return floorMeshes[(int)FloorSize.twoXthreehalf];
        if (width == 2f && depth == 4f) return floorMeshes[(int)FloorSize.twoXfour];
        if (width == 2.5f && depth == 2.5f) return floorMeshes[(int)FloorSize.twohalfXtwohalf];
        if (width == 2.5f && depth == 3f) return floorMeshes[(int)FloorSize.twohalfXthree];
        if (width == 2.5f && depth == 3.5f) return floorMeshes[(int)FloorSize.twohalfXthreehalf];
        if (width == 2.5f && depth == 4f) return floorMeshes[(int)FloorSize.twohalfXfour];
        if (width == 3f && depth == 3f) return floorMeshes[(int)FloorSize.threeXthree];
        if (width == 3f && depth == 3.5f) return floorMeshes[(int)FloorSize.threeXthreehalf];
        if (width == 3f && depth == 4f) return floorMeshes[(int)FloorSize.threeXfour];
        if (width == 3.5f && depth == 3.5f) return floorMeshes[(int)FloorSize.threehalfXthreehalf];
        if (width == 3.5f && depth == 4f) return floorMeshes[(int)FloorSize.threehalfXfour];
        if (width == 4f && depth == 4f) return floorMeshes[(int)FloorSize.fourXfour];

        Debug.LogError("No mesh available for these floor dimensions...");
        return null;
    }
}
