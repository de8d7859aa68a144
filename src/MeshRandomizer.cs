/*
 * Picks one mesh at random when the object starts, using an integer Range whose upper bound is
 * exclusive. Any MeshCollider gets the same index from colliderMeshes, or the chosen visual mesh
 * when that array is empty.
 */
using UnityEngine;

public class MeshRandomizer : MonoBehaviour
{
    public Mesh[] meshes;
    public Mesh[] colliderMeshes;

    private void Start()
    {
        int meshToUse = Random.Range(0, meshes.Length);
        Mesh selectedMesh = meshes[meshToUse];

        GetComponent<MeshFilter>().sharedMesh = selectedMesh;

        MeshCollider c = GetComponent<MeshCollider>();

        if (c)
        {
            if (colliderMeshes.Length > 0)
            {
                selectedMesh = colliderMeshes[meshToUse];
            }

            c.sharedMesh = selectedMesh;
        }
    }
}
