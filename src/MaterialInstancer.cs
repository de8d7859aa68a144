using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

public class MaterialInstancer : MonoBehaviour
{
    public GameObject[] includedObjects;
    public float hueRange = 1f;

    void Start()
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        float hueOffset = Random.value * hueRange;
        block.SetFloat("_HueOffset", hueOffset);
        GetComponent<MeshRenderer>().SetPropertyBlock(block);
        for (int i = 0; i < includedObjects.Length; i++)
        {
            MeshRenderer[] renders = includedObjects[i].GetComponentsInChildren<MeshRenderer>();

            for (int j = 0; j < renders.Length; j++)
            {
                renders[j].SetPropertyBlock(block);
            }
        }
    }
}
