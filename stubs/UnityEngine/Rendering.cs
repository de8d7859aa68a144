// Stand-in for the Unity engine (UnityEngine): rendering classes. Nothing is drawn: materials and shaders hold their
// values, textures hold a size and blank pixels, meshes hold their geometry, cameras do real projection maths.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Rendering state is kept in memory and nothing is drawn. Renderer.material and
    /// MeshFilter.mesh copy the shared asset on first access and return that same copy afterwards.
    /// Renderer.bounds takes its local box from the mesh on a sibling MeshFilter.
    /// Camera.WorldToViewportPoint projects using the camera's own transform and its aspect, which
    /// comes from the target texture or else the Screen size. CaptureScreenshot writes a blank PNG
    /// sized from Screen.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, float> s_Globals = new Dictionary<string, float>();

        public static Shader Find(string name)
        {
            // An unknown name gives a new shader with that name here, and every later call with
            // that name returns the same one, unlike Unity, which returns null for a shader it
            // cannot find.
            if (!s_Found.TryGetValue(name, out Shader s) || s == null) s_Found[name] = s = new Shader { name = name };
            return s;
        }

        public static void SetGlobalFloat(string name, float value) => s_Globals[name] = value;
    }

    public class Material : Object
    {
        Dictionary<string, object> m_Props = new Dictionary<string, object>();
        Dictionary<string, Vector2> m_Scales = new Dictionary<string, Vector2>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader;
            m_Props = new Dictionary<string, object>(source.m_Props);
            m_Scales = new Dictionary<string, Vector2>(source.m_Scales);
        }
        internal override Object CloneAsset() => new Material(this) { name = name + "(Clone)" };

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        T Get<T>(string name) => m_Props.TryGetValue(name, out object v) && v is T t ? t : default(T);
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        /// <summary>
        /// This stub returns true only once a value has been set under that name, whereas Unity
        /// checks whether the material's shader declares the property.
        /// </summary>
        public bool HasProperty(string name) => m_Props.ContainsKey(name);
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetTextureScale(string name, Vector2 value) => m_Scales[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        public bool isEmpty => values.Count == 0;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
    }

    public class Texture : Object
    {
        int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
        }

        // The active render texture (or screen) is always blank and so is this texture: nothing to copy.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }

        // Its pixels are always blank, so there is nothing to discard or free.
        public void DiscardContents() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        Sprite() { }
        /// <summary>
        /// The pivot and pixelsPerUnit arguments are ignored in this stub, while Unity keeps them
        /// on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect };
    }

    public static class Graphics
    {
        // Nothing is drawn: every texture stays blank.
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank PNG of the screen size times superSize.</summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int s = Math.Max(1, superSize);
            File.WriteAllBytes(filename, Png.Encode(Screen.width * s, Screen.height * s, null));
        }
    }

    /// <summary>A minimal RGBA8 PNG writer.</summary>
    internal static class Png
    {
        static uint[] s_Crc;

        internal static byte[] Encode(int w, int h, Color[] pixels)
        {
            MemoryStream data = new MemoryStream();
            using (ZLibStream z = new ZLibStream(data, CompressionLevel.Fastest, true))
            {
                byte[] row = new byte[w * 4 + 1];
                for (int y = h - 1; y >= 0; y--)
                {
                    if (pixels != null)
                        for (int x = 0; x < w; x++)
                        {
                            Color c = pixels[y * w + x];
                            row[1 + x * 4] = B(c.r); row[2 + x * 4] = B(c.g); row[3 + x * 4] = B(c.b); row[4 + x * 4] = B(c.a);
                        }
                    z.Write(row, 0, row.Length);
                }
            }
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            byte[] header = new byte[13];
            BigEndian(header, 0, w); BigEndian(header, 4, h); header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header); Chunk(png, "IDAT", data.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte B(float v) => (byte)(Mathf.Clamp01(v) * 255f + 0.5f);

        static void BigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        static void Chunk(Stream o, string type, byte[] data)
        {
            byte[] b = new byte[data.Length + 12];
            BigEndian(b, 0, data.Length);
            for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            data.CopyTo(b, 8);
            if (s_Crc == null)
            {
                s_Crc = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    s_Crc[n] = c;
                }
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < b.Length - 4; i++) crc = s_Crc[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            BigEndian(b, b.Length - 4, (int)~crc);
            o.Write(b);
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        // Stored arrays are never changed in place (getters and setters copy), so copies may share them.
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Color[] m_Colors = new Color[0];
        Vector2[][] m_UVs = new Vector2[8][];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Mesh() { }
        internal Mesh(Mesh source)
        {
            name = source.name; bounds = source.bounds;
            m_Vertices = source.m_Vertices; m_Normals = source.m_Normals; m_Colors = source.m_Colors;
            m_UVs = (Vector2[][])source.m_UVs.Clone();
            m_SubMeshes = new List<int[]>(source.m_SubMeshes);
        }
        internal override Object CloneAsset() => new Mesh(this) { name = name + "(Clone)" };

        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;

        Vector2[] UV(int channel) => m_UVs[channel] ?? new Vector2[0];

        static T[] Fit<T>(T[] a, int n)
        {
            if (a != null && a.Length > 0 && a.Length != n) Array.Resize(ref a, n);
            return a;
        }

        /// <summary>Setting the vertices resizes the other vertex attributes to match and recomputes the bounds.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = (Vector3[])value.Clone();
                int n = m_Vertices.Length;
                m_Normals = Fit(m_Normals, n); m_Colors = Fit(m_Colors, n);
                for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = Fit(m_UVs[i], n);
                RecalculateBounds();
            }
        }

        /// <summary>
        /// These setters take arrays of any length in this stub, while Unity rejects an array whose
        /// length differs from the vertex count and logs an error.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])value.Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])UV(0).Clone(); set => m_UVs[0] = (Vector2[])value.Clone(); }

        public int[] triangles
        {
            get { List<int> all = new List<int>(); foreach (int[] t in m_SubMeshes) all.AddRange(t); return all.ToArray(); }
            set { m_SubMeshes = new List<int[]> { (int[])value.Clone() }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(UV(channel)); }
        public void SetUVs(int channel, List<Vector2> uvs) => m_UVs[channel] = uvs.ToArray();
        public void GetColors(List<Color> colors) { colors.Clear(); colors.AddRange(m_Colors); }
        public void GetColors(List<Color32> colors) { colors.Clear(); foreach (Color c in m_Colors) colors.Add(c); }
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetColors(List<Color32> inColors)
        {
            m_Colors = new Color[inColors.Count];
            for (int i = 0; i < m_Colors.Length; i++) m_Colors[i] = inColors[i];
        }

        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Colors = new Color[0];
            m_UVs = new Vector2[8][]; m_SubMeshes = new List<int[]> { new int[0] }; bounds = default(Bounds);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default(Bounds); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Each vertex normal is the normalised sum of the (area-weighted) normals of the triangles using it.</summary>
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_Vertices.Length];
            foreach (int[] t in m_SubMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(m_Vertices[t[i + 1]] - m_Vertices[t[i]], m_Vertices[t[i + 2]] - m_Vertices[t[i]]);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>Joins the meshes (all their vertices, the triangles of each instance's subMeshIndex), moved by each instance's matrix.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
            List<Color> cols = new List<Color>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> merged = new List<int>();
            List<int[]> subs = new List<int[]>();
            bool hasN = false, hasC = false, hasUV = false;
            foreach (CombineInstance ci in combine)
                if (ci.mesh != null) { hasN |= ci.mesh.m_Normals.Length > 0; hasC |= ci.mesh.m_Colors.Length > 0; hasUV |= ci.mesh.UV(0).Length > 0; }
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int offset = verts.Count;
                Vector2[] mUV = m.UV(0);
                for (int i = 0; i < m.m_Vertices.Length; i++)
                {
                    verts.Add(useMatrices ? ci.transform.MultiplyPoint3x4(m.m_Vertices[i]) : m.m_Vertices[i]);
                    if (hasN)
                    {
                        Vector3 nv = i < m.m_Normals.Length ? m.m_Normals[i] : Vector3.zero;
                        norms.Add(useMatrices ? ci.transform.MultiplyVector(nv).normalized : nv);
                    }
                    if (hasC) cols.Add(i < m.m_Colors.Length ? m.m_Colors[i] : Color.white);
                    if (hasUV) uvs.Add(i < mUV.Length ? mUV[i] : Vector2.zero);
                }
                int[] src = ci.subMeshIndex < m.m_SubMeshes.Count ? m.m_SubMeshes[ci.subMeshIndex] : new int[0];
                int[] tris = new int[src.Length];
                for (int k = 0; k < src.Length; k++) tris[k] = src[k] + offset;
                if (mergeSubMeshes) merged.AddRange(tris); else subs.Add(tris);
            }
            Clear();
            m_Vertices = verts.ToArray(); m_Normals = norms.ToArray(); m_Colors = cols.ToArray(); m_UVs[0] = uvs.ToArray();
            m_SubMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : subs;
            RecalculateBounds();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        [NonSerialized] Mesh m_Own;

        /// <summary>This filter's own copy of the shared mesh, made on first access (a new mesh when there is none).</summary>
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) sharedMesh = new Mesh();
                else if (!ReferenceEquals(sharedMesh, m_Own)) sharedMesh = new Mesh(sharedMesh) { name = sharedMesh.name + " Instance" };
                return m_Own = sharedMesh;
            }
            set => sharedMesh = m_Own = value;
        }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        [NonSerialized] Material[] m_Own = new Material[0];
        [NonSerialized] Dictionary<string, object> m_Block;
        public bool enabled { get; set; } = true;
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; } = UnityEngine.Rendering.ShadowCastingMode.On;

        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new[] { value }; else { m_Materials = sharedMaterials; m_Materials[0] = value; } }
        }

        Material Own(int i)
        {
            if (m_Own == null || m_Own.Length < m_Materials.Length) Array.Resize(ref m_Own, m_Materials.Length);
            Material src = m_Materials[i];
            if (src != null && !ReferenceEquals(src, m_Own[i]))
            {
                m_Materials = sharedMaterials;
                m_Materials[i] = new Material(src) { name = src.name + " (Instance)" };
                m_Own[i] = m_Materials[i];
            }
            return m_Materials[i];
        }

        /// <summary>This renderer's own copy of its first material, made on first access like Unity.</summary>
        public Material material
        {
            get => m_Materials.Length > 0 ? Own(0) : null;
            set { sharedMaterial = value; Array.Resize(ref m_Own, m_Materials.Length); m_Own[0] = value; }
        }

        /// <summary>The world box around the MeshFilter's mesh bounds; a point at the position when there is no mesh.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                Mesh m = f != null ? f.sharedMesh : null;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 c = m.bounds.center, e = m.bounds.extents;
                Bounds w = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    w.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return w;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
            => m_Block = properties == null ? null : new Dictionary<string, object>(properties.values);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
            => dest.values = m_Block == null ? new Dictionary<string, object>() : new Dictionary<string, object>(m_Block);
    }

    public class MeshRenderer : Renderer { }

    public sealed class TrailRenderer : Renderer
    {
        // No trail points are kept, so there is nothing to remove.
        public void Clear() { }
    }

    public sealed class Projector : Behaviour
    {
        public Material material { get; set; }
        public float orthographicSize { get; set; } = 2f;
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float shadowStrength { get; set; } = 1f;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Nothing is drawn: the target texture stays blank.
        public void Render() { }

        float HalfHeight(float distance) => orthographic ? orthographicSize : distance * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>(0,0) bottom left to (1,1) top right; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeight(p.z);
            return new Vector3(0.5f + p.x / (2f * h * aspect), 0.5f + p.y / (2f * h), p.z);
        }
    }
}
