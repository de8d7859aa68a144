/*
 * Static setup passes that rebuild level wiring across every matching object in the scene. They
 * relink power lines to their sources, regenerate roads and buildings, and connect traffic nodes.
 * Each pass clears derived state before rebuilding it, so it can be run again.
 */
using UnityEngine;

public class LevelEditor : MonoBehaviour
{
    public static void ConfigurePower()
    {
        PowerStation[] allStations = FindObjectsOfType<PowerStation>();
        foreach (PowerStation station in allStations)
        {
            station.connectedLines.Clear();
        }

        PowerLine[] allLines = FindObjectsOfType<PowerLine>();

        // All lines are reset in their own loop before any are linked, because a later line may
        // add itself to an earlier line's childPower.
        foreach (PowerLine line in allLines)
        {
            line.ResetLines();
            line.childPower.Clear();
        }

        foreach (PowerLine line in allLines)
        {
            if (line.connectedPower == null)
            {
                Debug.LogError("No connected power source was found for this powerline...", line);
                continue;
            }

            line.SetupConnection();
            // If the connected source has a PowerLine in its hierarchy, this line chains off that
            // line; otherwise the source is treated as a PowerStation.
            PowerLine parent = line.connectedPower.GetComponentInChildren<PowerLine>();

            if (parent != null)
            {
                parent.childPower.Add(line.gameObject);
            }
            else
            {
                line.connectedPower.GetComponent<PowerStation>().connectedLines.Add(line.gameObject);
            }
        }
    }

    public static void ConfigureRoads()
    {
        RoadSection[] allRoads = FindObjectsOfType<RoadSection>();
        foreach (RoadSection road in allRoads)
        {
            LevelObject obj = road.GetComponentInParent<LevelObject>();
            obj.CleanupChildren();
            obj.UpdateForSelection();
            road.EditorGenerate();
        }
    }

    public static bool ConfigureRoadNodes()
    {
        RoadSection[] allRoads = FindObjectsOfType<RoadSection>();
        foreach (RoadSection road in allRoads)
        {
            road.ContextualizeTrafficNodes();
        }

        // Nodes are contextualized on every road before any road connects. The first road that
        // fails stops the pass and returns false, which leaves the remaining roads unconnected.
        foreach (RoadSection road in allRoads)
        {
            if (!road.ConnectTrafficNodes())
            {
                return false;
            }
        }

        return true;
    }

    public static void ConfigureBuildings()
    {
        ProceduralStructure[] allStructures = FindObjectsOfType<ProceduralStructure>();
        foreach (ProceduralStructure structure in allStructures)
        {
            structure.GetComponent<LevelObject>().CleanupChildren();
            structure.EditorGenerate();
            structure.GetComponent<LevelObject>().UpdateForSelection();
        }
    }
}
