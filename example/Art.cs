/*
 * Builds bare assets in code: a cube mesh from eight corner vertices, small textures and sprites,
 * Standard-shader materials, silent mono clips and named ScriptableObject instances. Block and
 * Child create GameObjects under a parent, and Block gives its object a cube mesh and material
 * that share its name.
 */
using UnityEngine;

/// <summary>
/// Blank placeholder art for the scenes: cube meshes with real vertices, empty textures, plain materials and
/// silent clips of a set length.
/// </summary>
public static class Art {
    public static Mesh Cube(string name = "Cube", float size = 1f) {
        float h = size / 2f;
        var v = new Vector3[8];
        // Each index's bits pick a corner: bit 0 sets x, bit 1 sets y and bit 2 sets z, so i = 5
        // (binary 101) gives (h, -h, h) and i = 0 gives (-h, -h, -h).
        for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -h : h, (i & 2) == 0 ? -h : h, (i & 4) == 0 ? -h : h);
        var mesh = new Mesh { name = name };
        mesh.vertices = v;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        // UVs are all zero, and because the eight corners are shared by three faces each, the
        // recalculated normals average the adjacent faces.
        mesh.uv = new Vector2[8];
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
    public static Material Material(string name) => new Material(Shader.Find("Standard")) { name = name };
    public static Texture2D Texture(string name, int w = 4, int h = 4) => new Texture2D(w, h) { name = name };
    /// <summary>
    /// The 0,0,4,4 rect matches the default 4×4 size from Texture, so the sprite covers the whole
    /// texture with its pivot at the corner.
    /// </summary>
    public static Sprite Sprite(string name) { var s = UnityEngine.Sprite.Create(Texture(name), new Rect(0, 0, 4, 4), Vector2.zero); s.name = name; return s; }
    /// <summary>
    /// The sample count is seconds times 44100 at 44100 Hz mono, truncated: 1.5 seconds gives 66150
    /// samples.
    /// </summary>
    public static AudioClip Clip(string name, float seconds = 1f) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
    public static T Asset<T>(string name) where T : ScriptableObject { var a = ScriptableObject.CreateInstance<T>(); a.name = name; return a; }

    /// <summary>A visible cube: MeshFilter and MeshRenderer, optionally a BoxCollider.</summary>
    public static GameObject Block(string name, Transform parent, Vector3 localPos, bool collider = true) {
        var go = new GameObject(name);
        // Passing false keeps local values, so localPos is relative to the parent; a null parent
        // leaves the object at the scene root.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.AddComponent<MeshFilter>().sharedMesh = Cube(name);
        go.AddComponent<MeshRenderer>().sharedMaterial = Material(name);
        if (collider) go.AddComponent<BoxCollider>();
        return go;
    }
    public static GameObject Child(string name, Transform parent) {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }
}
