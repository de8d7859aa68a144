/*
 * Aims the camera at the active monster every frame, places it in front of the active tube when
 * asked, and switches between full-lab and monster-only culling masks. Update and UpdateView read
 * their targets from LabSpawner's active monster and tube, and UpdateView also reads
 * UpgradeManager's tube upgrade progress.
 */
using UnityEngine;

public class LabCamera : MonoBehaviour
{
    public static LabCamera Instance;
    Vector3 defaultPos, targetPos;
    Mutator focus;
    Transform currentTube;
    Transform lookTarget;
    public float lookOffset;
    Vector3 refVel = Vector3.zero;
    float smoothTime = 0.5f;
    public LayerMask normalLayerMask, monsterOnlyMask;
    bool monsterOnly;

    void Awake() {
        Instance = this;
        Time.timeScale = 1;

        defaultPos = transform.position;
        targetPos = defaultPos;

        // The first child becomes a free aim point, and unparenting it keeps the camera's own
        // rotation from moving it.
        lookTarget = transform.GetChild(0);
        lookTarget.transform.parent = null;
    }
    void Update() {
        MonsterData focus = LabSpawner.Instance.GetActiveMonster();
        if (focus != null) {
            lookTarget.transform.position = focus.transform.Find("Torso").transform.position;

            float halfHeight = focus.GetComponent<Mutator>().GetBounds().extents.y;
            // Clamping to the monster's half-height keeps the aim point inside its vertical
            // extent: with half-height 1.5, lookOffset stays within -1.5 to 1.5.
            lookOffset = Mathf.Clamp(lookOffset, -halfHeight, halfHeight);
            lookTarget.transform.position += Vector3.down * lookOffset;

            transform.LookAt(lookTarget);
        }
    }
    public void UpdateView() {
        Bounds bounds = LabSpawner.Instance.GetActiveTube().tubeBounds;
        // Distance grows with tube height, so a tube 4 units tall puts the camera at z = -9.
        transform.position = new Vector3(0, bounds.center.y, -bounds.size.y * 2.25f);
        // Lerp clamps the progress, so the near plane runs from 0.1 at no progress to 10 at full
        // progress.
        GetComponent<Camera>().nearClipPlane = Mathf.Lerp(0.1f, 10, UpgradeManager.Instance.GetUpgradeProgress(UpgradeManager.UpgradeType.TestTube));
        transform.rotation = Quaternion.identity;
    }
    public void ToggleLabVisibility() {
        monsterOnly = !monsterOnly;
        GetComponent<Camera>().cullingMask = monsterOnly ? monsterOnlyMask : normalLayerMask;
    }
    public void SetLabVisibility(bool visible) {
        // The flag is stored inverted, so GetLabVisibility returns the value passed here.
        monsterOnly = !visible;
        GetComponent<Camera>().cullingMask = monsterOnly ? monsterOnlyMask : normalLayerMask;
    }
    public bool GetLabVisibility() { return !monsterOnly; }
}
