using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Shared helper functions.
/// </summary>
public static class Utilities {

    /// <summary>Wraps value into [0, mod), so -1 becomes mod - 1.</summary>
    public static float ModFloat(float value, float mod) {
        return ((value % mod) + mod) % mod;
    }

    /// <summary>Wraps value into [0, mod), so -1 becomes mod - 1.</summary>
    public static int ModInt(int value, int mod) {
        return ((value % mod) + mod) % mod;
    }

    public static float Round(float value, int digits) {
        return (float)Math.Round(value, digits);
    }

    /// <summary>Seconds as "m:ss".</summary>
    public static string GetTimeFromFloat(float seconds) {
        int total = Mathf.FloorToInt(seconds);
        return (total / 60) + ":" + (total % 60).ToString("00");
    }

    /// <summary>The save folder for a save version (created if missing), without a trailing slash.</summary>
    public static string GetSavePath(int ver) {
        return Folder("Saves/v" + ver);
    }

    /// <summary>The folder of the level editor's city files for a save version (created if missing).</summary>
    public static string GetLevelEditorSavePath(int ver) {
        return Folder("Levels/v" + ver);
    }

    public static string GetScreenshotSavePath() {
        return Folder("Screenshots");
    }

    static string Folder(string name) {
        string path = Application.persistentDataPath + "/" + name;
        Directory.CreateDirectory(path);
        return path;
    }

    public static MonsterData.SavedVector3 SavedVector3FromVector3(Vector3 v) {
        return new MonsterData.SavedVector3(v.x, v.y, v.z);
    }

    public static Vector3 Vector3FromSavedVector3(MonsterData.SavedVector3 v) {
        return new Vector3(v.x, v.y, v.z);
    }

    public static MonsterData.SavedVector3 SavedVector3Lerp(MonsterData.SavedVector3 a, MonsterData.SavedVector3 b, float t) {
        return new MonsterData.SavedVector3(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t), Mathf.Lerp(a.z, b.z, t));
    }

    public static MonsterData.SavedColour SavedColourLerp(MonsterData.SavedColour a, MonsterData.SavedColour b, float t) {
        return new MonsterData.SavedColour(Mathf.Lerp(a.r, b.r, t), Mathf.Lerp(a.g, b.g, t), Mathf.Lerp(a.b, b.b, t), Mathf.Lerp(a.a, b.a, t));
    }

    /// <summary>
    /// Moves and turns a whole organism so that its body (the "Hips" part, else the root) lands on
    /// point with rotation; the other parts keep their places around it.
    /// </summary>
    public static void MoveOrganismToPoint(Transform root, Vector3 point, Quaternion rotation) {
        Transform hips = root.Find("Hips");
        if (hips != null) {
            Repivot(root, hips.position, hips.rotation);
        }
        root.position = point;
        root.rotation = rotation;
    }

    /// <summary>Moves the organism's root to center while its parts keep their world positions.</summary>
    public static void RecenterOrganism(Transform root, Vector3 center) {
        Repivot(root, center, root.rotation);
    }

    static void Repivot(Transform root, Vector3 position, Quaternion rotation) {
        Transform[] children = new Transform[root.childCount];
        Vector3[] positions = new Vector3[children.Length];
        Quaternion[] rotations = new Quaternion[children.Length];
        for (int i = 0; i < children.Length; i++) {
            children[i] = root.GetChild(i);
            positions[i] = children[i].position;
            rotations[i] = children[i].rotation;
        }
        root.position = position;
        root.rotation = rotation;
        for (int i = 0; i < children.Length; i++) {
            children[i].position = positions[i];
            children[i].rotation = rotations[i];
        }
    }
}
