// Stand-in for the Unity engine (UnityEngine): Color, Color32, Bounds, Rect, Random, AnimationCurve, Gradient and the script attributes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Color has only the float multiply operator here. Unity's Color also defines +, -, Color
    /// times Color and division by a float, and none of these exist in this stub.
    /// </summary>
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color red { get { return new Color(1, 0, 0, 1); } }
        public static Color green { get { return new Color(0, 1, 0, 1); } }
        public static Color blue { get { return new Color(0, 0, 1, 1); } }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static Color yellow { get { return new Color(1f, 0.921568632f, 0.0156862754f, 1f); } }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f, 1); } }
        public static Color grey { get { return new Color(0.5f, 0.5f, 0.5f, 1); } }
        public static Color Lerp(Color a, Color b, float t) { return LerpUnclamped(a, b, Mathf.Clamp01(t)); }
        public static Color LerpUnclamped(Color a, Color b, float t) { return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }
        public static Color HSVToRGB(float H, float S, float V) { return HSVToRGB(H, S, V, true); }
        public static Color HSVToRGB(float H, float S, float V, bool hdr)
        {
            Color c = white;
            if (S == 0f) { c.r = c.g = c.b = V; return c; }
            if (V == 0f) { c.r = c.g = c.b = 0f; return c; }
            float h6 = H * 6f; int i = (int)Math.Floor(h6); float t = h6 - i;
            float p = V * (1f - S), q = V * (1f - S * t), u = V * (1f - S * (1f - t));
            switch (i)
            {
                case 0: case 6: c.r = V; c.g = u; c.b = p; break;
                case 1: c.r = q; c.g = V; c.b = p; break;
                case 2: c.r = p; c.g = V; c.b = u; break;
                case 3: c.r = p; c.g = q; c.b = V; break;
                case 4: c.r = u; c.g = p; c.b = V; break;
                case 5: case -1: c.r = V; c.g = p; c.b = q; break;
            }
            if (!hdr) { c.r = Mathf.Clamp01(c.r); c.g = Mathf.Clamp01(c.g); c.b = Mathf.Clamp01(c.b); }
            return c;
        }
        public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
        {
            if (rgb.b > rgb.g && rgb.b > rgb.r) HSVHelper(4f, rgb.b, rgb.r, rgb.g, out H, out S, out V);
            else if (rgb.g > rgb.r) HSVHelper(2f, rgb.g, rgb.b, rgb.r, out H, out S, out V);
            else HSVHelper(0f, rgb.r, rgb.g, rgb.b, out H, out S, out V);
        }
        static void HSVHelper(float offset, float dominant, float c1, float c2, out float H, out float S, out float V)
        {
            V = dominant;
            if (V == 0f) { S = 0f; H = 0f; return; }
            float diff = V - Mathf.Min(c1, c2);
            if (diff != 0f) { S = diff / V; H = offset + (c1 - c2) / diff; } else { S = 0f; H = offset + (c1 - c2); }
            H /= 6f; if (H < 0f) H += 1f;
        }
        public static Color operator *(Color a, float d) { return new Color(a.r * d, a.g * d, a.b * d, a.a * d); }
        public static bool operator ==(Color a, Color b) { return (Vector4)a == (Vector4)b; }
        public static bool operator !=(Color a, Color b) { return !(a == b); }
        public static implicit operator Vector4(Color c) { return new Vector4(c.r, c.g, c.b, c.a); }
        public bool Equals(Color o) { return r.Equals(o.r) && g.Equals(o.g) && b.Equals(o.b) && a.Equals(o.a); }
        public override bool Equals(object o) { return o is Color c && Equals(c); }
        public override int GetHashCode() { return HashCode.Combine(r, g, b, a); }
        public override string ToString() { return "RGBA(" + MathFmt.F(r, "F3") + ", " + MathFmt.F(g, "F3") + ", " + MathFmt.F(b, "F3") + ", " + MathFmt.F(a, "F3") + ")"; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) { return (byte)Math.Round(Mathf.Clamp01(f) * 255f); }
        public static implicit operator Color32(Color c) { return new Color32(B(c.r), B(c.g), B(c.b), B(c.a)); }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
        public override string ToString() { return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")"; }
    }

    /// <summary>
    /// Bounds here lacks SqrDistance, IntersectRay and Expand, which Unity's Bounds offers.
    /// </summary>
    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 m_Center, m_Extents;
        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }
        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 extents { get { return m_Extents; } set { m_Extents = value; } }
        public Vector3 size { get { return m_Extents * 2f; } set { m_Extents = value * 0.5f; } }
        public Vector3 min { get { return m_Center - m_Extents; } set { SetMinMax(value, max); } }
        public Vector3 max { get { return m_Center + m_Extents; } set { SetMinMax(min, value); } }
        public void SetMinMax(Vector3 min, Vector3 max) { m_Extents = (max - min) * 0.5f; m_Center = min + m_Extents; }
        public void Encapsulate(Vector3 point) { SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point)); }
        public void Encapsulate(Bounds b) { Encapsulate(b.center - b.extents); Encapsulate(b.center + b.extents); }
        public bool Contains(Vector3 p) { Vector3 a = min, b = max; return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y && p.z >= a.z && p.z <= b.z; }
        public bool Intersects(Bounds o) { Vector3 a = min, b = max, c = o.min, d = o.max; return a.x <= d.x && b.x >= c.x && a.y <= d.y && b.y >= c.y && a.z <= d.z && b.z >= c.z; }
        public Vector3 ClosestPoint(Vector3 p) { return Vector3.Min(Vector3.Max(p, min), max); }
        public bool Equals(Bounds o) { return m_Center.Equals(o.m_Center) && m_Extents.Equals(o.m_Extents); }
        public override bool Equals(object o) { return o is Bounds b && Equals(b); }
        public override int GetHashCode() { return HashCode.Combine(m_Center, m_Extents); }
        public override string ToString() { return "Center: " + m_Center + ", Extents: " + m_Extents; }
    }

    /// <summary>
    /// Only the four fields, equality and text are given. Unity's Rect also has min, max, center,
    /// xMin, Contains, Overlaps and more, none of which exist in this stub.
    /// </summary>
    public struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Equals(Rect o) { return x.Equals(o.x) && y.Equals(o.y) && width.Equals(o.width) && height.Equals(o.height); }
        public override bool Equals(object o) { return o is Rect r && Equals(r); }
        public override int GetHashCode() { return HashCode.Combine(x, y, width, height); }
        public override string ToString() { return "(x:" + MathFmt.F(x) + ", y:" + MathFmt.F(y) + ", width:" + MathFmt.F(width) + ", height:" + MathFmt.F(height) + ")"; }
    }

    public static class Random
    {
        /// <summary>
        /// Draws come from an unseeded System.Random, and there is no InitState or state property.
        /// As a result, a sequence cannot be replayed from a seed as it can in Unity.
        /// </summary>
        static System.Random rng = new System.Random();
        /// <summary>0..1, both ends included.</summary>
        public static float value { get { return (float)(rng.Next(0x1000001) / (double)0x1000000); } }
        public static float Range(float minInclusive, float maxInclusive) { return minInclusive + (maxInclusive - minInclusive) * value; }
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive) return rng.Next(minInclusive, maxExclusive);
            if (minInclusive == maxExclusive) return minInclusive;
            return maxExclusive + 1 + rng.Next(minInclusive - maxExclusive);
        }
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector2 insideUnitCircle { get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector3 onUnitSphere { get { Vector3 v; do v = insideUnitSphere; while (v.sqrMagnitude < 1E-04f); return v.normalized; } }
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * 2f * Mathf.PI, u3 = value * 2f * Mathf.PI;
                float s1 = Mathf.Sqrt(1f - u1), s2 = Mathf.Sqrt(u1);
                return new Quaternion(s1 * Mathf.Sin(u2), s1 * Mathf.Cos(u2), s2 * Mathf.Sin(u3), s2 * Mathf.Cos(u3));
            }
        }
        public static Color ColorHSV() { return ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f); }
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            Color c = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, value), Mathf.Lerp(saturationMin, saturationMax, value), Mathf.Lerp(valueMin, valueMax, value), true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    /// <summary>
    /// There is no preWrapMode, postWrapMode, MoveKey, RemoveKey or length. Evaluate always holds
    /// the end values outside the keys, which matches only Unity's default clamping.
    /// </summary>
    [Serializable]
    public class AnimationCurve
    {
        List<Keyframe> k = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get { return k.ToArray(); } set { k = new List<Keyframe>(value ?? new Keyframe[0]); k.Sort((p, q) => p.time.CompareTo(q.time)); } }
        public int AddKey(Keyframe key)
        {
            if (k.Exists(e => e.time == key.time)) return -1;
            int i = 0; while (i < k.Count && k[i].time < key.time) i++;
            k.Insert(i, key);
            return i;
        }
        /// <summary>Adds a key with a smooth tangent (the slope between its neighbours, flat at the ends).</summary>
        public int AddKey(float time, float value)
        {
            int i = AddKey(new Keyframe(time, value));
            if (i > 0 && i < k.Count - 1) { float s = (k[i + 1].value - k[i - 1].value) / (k[i + 1].time - k[i - 1].time); k[i] = new Keyframe(time, value, s, s); }
            return i;
        }
        /// <summary>Hermite interpolation between the keys by their tangents; clamped outside the first and last key.</summary>
        public float Evaluate(float time)
        {
            if (k.Count == 0) return 0f;
            if (time <= k[0].time) return k[0].value;
            if (time >= k[k.Count - 1].time) return k[k.Count - 1].value;
            int i = 1; while (k[i].time < time) i++;
            Keyframe a = k[i - 1], b = k[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float t = timeStart == timeEnd ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, t), new Keyframe(timeEnd, valueEnd, t, 0f));
        }
    }

    public enum GradientMode { Blend = 0, Fixed = 1 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] ck = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] ak = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode = GradientMode.Blend;
        public GradientColorKey[] colorKeys { get { return (GradientColorKey[])ck.Clone(); } set { ck = (GradientColorKey[])value.Clone(); Array.Sort(ck, (p, q) => p.time.CompareTo(q.time)); } }
        public GradientAlphaKey[] alphaKeys { get { return (GradientAlphaKey[])ak.Clone(); } set { ak = (GradientAlphaKey[])value.Clone(); Array.Sort(ak, (p, q) => p.time.CompareTo(q.time)); } }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        /// <summary>The colour and alpha keys interpolated at time (Blend), or the next key's value (Fixed).</summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (ck.Length > 0)
            {
                Vector4 v = Pick(ck.Length, time, i => ck[i].time, i => ck[i].color);
                c.r = v.x; c.g = v.y; c.b = v.z;
            }
            if (ak.Length > 0) c.a = Pick(ak.Length, time, i => ak[i].time, i => new Vector4(ak[i].alpha, 0, 0, 0)).x;
            return c;
        }
        Vector4 Pick(int n, float t, Func<int, float> timeAt, Func<int, Vector4> valueAt)
        {
            if (t <= timeAt(0)) return valueAt(0);
            if (t >= timeAt(n - 1)) return valueAt(n - 1);
            int i = 1; while (timeAt(i) < t) i++;
            if (mode == GradientMode.Fixed) return valueAt(i);
            float d = timeAt(i) - timeAt(i - 1);
            return Vector4.Lerp(valueAt(i - 1), valueAt(i), d > 0f ? (t - timeAt(i - 1)) / d : 1f);
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)] public abstract class PropertyAttribute : Attribute { }
    public sealed class RangeAttribute : PropertyAttribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    public class TooltipAttribute : PropertyAttribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        /// <summary>
        /// Only the one-type constructor is given, so m_Type1 and m_Type2 always stay null here.
        /// Unity also has constructors taking two or three component types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)] public sealed class ContextMenu : Attribute { public readonly string menuItem; public ContextMenu(string itemName) { menuItem = itemName; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
}
