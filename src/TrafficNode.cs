using UnityEngine;

/// <summary>
/// A waypoint at a road tile's exit, flowing one way and linked to the nodes of the next tile.
/// </summary>
public class TrafficNode : MonoBehaviour
{
    public Vector3 flowDirection;
    public TrafficNode[] connectedNodes = new TrafficNode[0];

    /// <summary>
    /// Takes the flow from the node's facing, flattened and snapped to the nearest axis, so it
    /// stays right after the road tile is turned.
    /// </summary>
    public void ContextualizeFlowDirection()
    {
        Vector3 forward = transform.forward;
        if (Mathf.Abs(forward.x) > Mathf.Abs(forward.z))
        {
            flowDirection = new Vector3(Mathf.Sign(forward.x), 0f, 0f);
        }
        else
        {
            flowDirection = new Vector3(0f, 0f, Mathf.Sign(forward.z));
        }
    }

    /// <summary>
    /// The linked node lying most in the given direction. A dead end (a tunnel mouth) sends the
    /// vehicle on through a tunnel and gives null.
    /// </summary>
    public TrafficNode GetBestTarget(Vector3 direction, GameObject vehicle)
    {
        if (connectedNodes.Length == 0)
        {
            RoadSection road = GetComponentInParent<RoadSection>();
            if (road != null)
            {
                road.DeferToTunnel(vehicle);
            }
            return null;
        }

        TrafficNode best = null;
        float bestAlignment = Mathf.NegativeInfinity;
        for (int i = 0; i < connectedNodes.Length; i++)
        {
            if (connectedNodes[i] == null)
            {
                continue;
            }
            Vector3 toNode = connectedNodes[i].transform.position - transform.position;
            toNode.y = 0f;
            float alignment = Vector3.Dot(toNode.normalized, direction);
            if (alignment > bestAlignment)
            {
                bestAlignment = alignment;
                best = connectedNodes[i];
            }
        }
        return best;
    }
}
