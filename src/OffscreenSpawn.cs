/*
 * Raises the object by spawnHeight once, when it starts.
 */
using UnityEngine;

public class OffscreenSpawn : MonoBehaviour {

    public float spawnHeight;

    void Start() {
        transform.position += Vector3.up * spawnHeight;
    }
}
