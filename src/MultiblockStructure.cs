using UnityEngine;

/// <summary>
/// A building made of several structures: when one collapses the lights go out in all of them.
/// </summary>
public class MultiblockStructure : MonoBehaviour
{
    public void LightsOut()
    {
        foreach (ProceduralStructure structure in GetComponentsInChildren<ProceduralStructure>())
        {
            structure.LightsOut();
        }
    }
}
