/*
 * Captures an image of the player's left foot and toes from below and uses it as the picture for
 * ground footprint decals. MakeFootprintTexture poses the foot, hides the other renderers and
 * frames an orthographic camera on the combined bounds. It renders into a render texture, copies
 * that into a readable 256×256 texture and re-enables every renderer. It also sets footScale,
 * which MakeFootprint uses for sizing, so it must run first. MakeFootprint keeps at most 25 decals
 * and recycles the oldest.
 */
using UnityEngine;
using System.Collections.Generic;

public class FootPrinter : MonoBehaviour {

    /// <summary>
    /// Assigned in Awake; Foot checks it before dropping footprints.
    /// </summary>
    public static FootPrinter Instance;
    public RenderTexture footprintTexture;
    public Texture2D fpTex;
    public Material footprintMat;
    public GameObject decalPrefab;
    public LayerMask groundLayer;

    float footScale;

    List<GameObject> footprints = new List<GameObject>();


    private void Awake()
    {
        Instance = this;

        fpTex = new Texture2D(256, 256, TextureFormat.ARGB32, false);
        fpTex.wrapMode = TextureWrapMode.Clamp;
    }

    private void OnDestroy()
    {
        Destroy(fpTex);
    }

    public void MakeFootprintTexture()
    {
        footprintTexture.DiscardContents();

        Camera c = GetComponent<Camera>();
        c.targetTexture = footprintTexture;

        footprintMat.mainTexture = footprintTexture;

        PlayerController pc = FindObjectOfType<PlayerController>();

        Transform leftFoot = pc.transform.Find("FootLeft");

        // Pointing the foot straight up and forward aligns its bounds with the world axes, which
        // the z-range and camera pose below rely on.
        leftFoot.transform.up = Vector3.up;
        leftFoot.transform.forward = Vector3.forward;

        leftFoot.GetComponentInChildren<MeshFilter>().sharedMesh.RecalculateBounds();

        Bounds totalBounds = leftFoot.GetComponentInChildren<MeshRenderer>().bounds;

        float minz = totalBounds.min.z;
        float maxz = totalBounds.max.z;
        
        MeshRenderer[] allParts = pc.GetComponentsInChildren<MeshRenderer>();

        for (int i = 0; i < allParts.Length; i++)
        {
            // Left toe renderers, except claws, are snapped to the same-named slot under the left
            // foot and widen the z-range. Every renderer not named FootLeft is hidden for the
            // capture.
            if(allParts[i].transform.parent.name.Contains("Left") && allParts[i].transform.parent.name.Contains("Toe") && allParts[i].name!="Claw")
            {
                allParts[i].transform.parent.position = leftFoot.Find(allParts[i].transform.parent.name).position;
                allParts[i].transform.parent.rotation = leftFoot.Find(allParts[i].transform.parent.name).rotation;

                allParts[i].GetComponent<MeshFilter>().sharedMesh.RecalculateBounds();
                Bounds partBounds = allParts[i].bounds;

                if(partBounds.min.z < minz)
                {
                    minz = partBounds.min.z;
                }
                if(partBounds.max.z > maxz)
                {
                    maxz = partBounds.max.z;
                }
            }
            else if(allParts[i].name != "FootLeft")
            {
                allParts[i].enabled = false;
            }
        }

        // The camera sits 0.1 below the foot's lower face, centred midway along the toe-inclusive
        // z-range, and looks up.
        Vector3 targetPosition = totalBounds.center - leftFoot.up * (totalBounds.extents.y + 0.1f);
        targetPosition.z = Mathf.Lerp(maxz, minz, 0.5f);

        transform.position = targetPosition;
        transform.LookAt(transform.position + leftFoot.up, leftFoot.forward);

        // footScale is the larger of the length and the width. An orthographic size of footScale /
        // 1.75 is a half-height, so the view spans about 1.14 × footScale, e.g. 2 units for a
        // footScale of 1.75.
        footScale = maxz - minz;
        footScale = Mathf.Max(footScale, totalBounds.size.x);
        

        c.orthographicSize = footScale/1.75f;
        c.farClipPlane = totalBounds.size.y;

        // The first render clears to the camera's background colour; the second clears only depth
        // and draws again over it.
        c.clearFlags = CameraClearFlags.SolidColor;
        c.Render();

        c.clearFlags = CameraClearFlags.Depth;
        c.Render();

        // ReadPixels reads from the active render texture, and Apply uploads the copied pixels so
        // the material can use fpTex.
        RenderTexture.active = c.targetTexture;
        fpTex.ReadPixels(new Rect(0, 0, c.targetTexture.width, c.targetTexture.height), 0, 0);
        fpTex.Apply();

        footprintMat.mainTexture = fpTex;

        for(int i=0; i<allParts.Length; i++)
        {
            allParts[i].enabled = true;
        }
    }

    public void MakeFootprint(Vector3 position, Vector3 direction)
    {
        GameObject decal = null;
        // Once 25 decals exist, the oldest is moved to the new spot instead of spawning another.
        if (footprints.Count >= 25)
        {
            decal = footprints[0];
            footprints.RemoveAt(0);
        }
        else
        {
            decal = Instantiate(decalPrefab);
        }

        footprints.Add(decal);

        // footScale stays 0 until MakeFootprintTexture has run, so decals made earlier are
        // zero-sized.
        decal.GetComponentInChildren<Projector>().orthographicSize = footScale / 2f;
        decal.transform.position = position;
        direction.y = 0;
        decal.transform.forward = direction;
        decal.transform.localScale = Vector3.one * footScale;
    }

}
