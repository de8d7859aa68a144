/*
 * Takes one text command at a time and turns it into an action on the running scene: player
 * buttons and axes through Rewired players, keys through Input, UI presses through the
 * EventSystem, and reflective method calls on components. Run splits the line into words and
 * dispatches on the first. Most actions then call Host.Step, while show and inspect only write the
 * hierarchy or component fields to the output. Objects are addressed by slash paths that Find
 * resolves from the scene roots, and Shown adds the checks that a user could reach them. A failing
 * command is written as a line starting with "!" and does not end the loop.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The devices' part: one typed command a line drives the input stand-ins and the player loop, and `show`
/// prints what the screen shows.
/// </summary>
public class Commands {
    readonly TextWriter output;
    public Commands(TextWriter output) { this.output = output; }

    const string Usage = "commands: frames N | press ACTION [PLAYER] | release ACTION [PLAYER] | axis ACTION VALUE [PLAYER] | "
        + "key KEYCODE | hold KEYCODE | unhold KEYCODE | connect PLAYER NAME | click PATH | submit PATH | select PATH | set PATH VALUE | "
        + "call PATH METHOD [ARGS] | scene NAME | show [PATH] | inspect PATH | quit";

    /// <summary>
    /// Returns false only for quit; blank lines and lines starting with # do nothing and return
    /// true.
    /// </summary>
    public bool Run(string line) {
        // A word is either a double-quoted run, kept without its quotes and with its spaces, or a
        // run of non-space characters: set Name "Big Titan" gives set, Name and Big Titan.
        var w = System.Text.RegularExpressions.Regex.Matches(line.Trim(), "\"([^\"]*)\"|(\\S+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        if (w.Length == 0 || w[0].StartsWith("#")) return true;
        // rest rejoins every argument with single spaces, so a path with spaces can be given
        // unquoted: click Canvas/Play Button gives Canvas/Play Button.
        string rest = string.Join(" ", w.Skip(1));
        // A missing argument shows up as an index error and a bad number as a format error; both
        // are caught below and printed.
        try {
            switch (w[0]) {
                case "quit": return false;
                case "frames": Host.Step(int.Parse(w[1])); break;
                case "press": Player(w, 2).SetButton(w[1], true); Host.Step(); break;
                case "release": Player(w, 2).SetButton(w[1], false); Host.Step(); break;
                case "axis": Player(w, 3).SetAxis(w[1], F(w[2])); Host.Step(); break;
                case "key": Input.TapKey(Key(w[1])); Host.Step(); break;
                case "hold": Input.SetKey(Key(w[1]), true); Host.Step(); break;
                case "unhold": Input.SetKey(Key(w[1]), false); Host.Step(); break;
                case "connect": ReInput.ConnectJoystick(int.Parse(w[1]), string.Join(" ", w.Skip(2))); Host.Step(); break;
                case "click": Need<Button>(Shown(rest)).onClick.Invoke(); Host.Step(); break;
                case "submit": EventSystem.current.Submit(Shown(rest)); Host.Step(); break;
                case "select": EventSystem.current.SetSelectedGameObject(Find(rest)); Host.Step(); break;
                case "set": Set(Shown(w[1]), string.Join(" ", w.Skip(2))); Host.Step(); break;
                case "call": Call(Find(w[1]), w[2], w.Skip(3).ToArray()); Host.Step(); break;
                case "scene": Host.LoadSceneNow(w[1]); Host.Step(); output.WriteLine("scene " + w[1]); break;
                // With no path, show lists only the scene roots and their direct children.
                case "show": Show(w.Length > 1 ? Find(rest).transform : null); break;
                case "inspect": Inspect(Find(rest)); break;
                default: output.WriteLine(Usage); break;
            }
        } catch (Exception e) when (!(e is OutOfMemoryException)) {
            // OutOfMemoryException is let through. For other exceptions the inner one is printed
            // when present, because a method invoked through reflection by call has its own
            // exception wrapped.
            output.WriteLine("! " + (e.InnerException ?? e).Message);
        }
        return true;
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);
    /// <summary>
    /// The optional player number sits at the given index and defaults to 0: press Jump 1 drives
    /// player 1, while press Jump drives player 0.
    /// </summary>
    static Player Player(string[] w, int index) => ReInput.players.GetPlayer(w.Length > index ? int.Parse(w[index]) : 0);

    /// <summary>Finds an object by path from a root, active or not; "Name#2" is the second of that name there.</summary>
    public static GameObject Find(string path) {
        // The path is split on '/' with one part per hierarchy level. The search goes depth first
        // and backtracks: if the first match of a name lacks the rest of the path, later siblings
        // of that name are tried, unless a #number has narrowed the choice to one.
        var t = Find(Host.SceneRoots().Select(r => r.transform), path.Split('/'), 0);
        if (t == null) throw new ArgumentException("no object at " + path);
        return t.gameObject;
    }
    static Transform Find(System.Collections.Generic.IEnumerable<Transform> level, string[] parts, int i) {
        var p = parts[i].Split('#');
        var named = level.Where(c => c.name == p[0]);
        // The number counts from 1: #2 skips one match and takes the next. A non-numeric suffix
        // throws a FormatException.
        if (p.Length > 1) named = named.Skip(int.Parse(p[1]) - 1).Take(1);
        foreach (var c in named.ToArray()) {
            // Enumerating a Transform yields its direct children, inactive ones included.
            var t = i + 1 == parts.Length ? c : Find(c.Cast<Transform>(), parts, i + 1);
            if (t != null) return t;
        }
        return null;
    }
    static T Need<T>(GameObject go) {
        var c = go.GetComponent<T>();
        if (c == null) throw new ArgumentException("no " + typeof(T).Name + " on " + go.name);
        return c;
    }
    /// <summary>What a user can press: an object the screen shows and, for a Selectable, one that is interactable.</summary>
    static GameObject Shown(string path) {
        var go = Find(path);
        // activeInHierarchy is false when the object or any of its ancestors is inactive.
        if (!go.activeInHierarchy) throw new ArgumentException(path + " is not shown");
        var s = go.GetComponent<Selectable>();
        if (s != null && !s.interactable) throw new ArgumentException(path + " is not interactable");
        return go;
    }

    /// <summary>
    /// A Slider takes the value as an invariant-culture float. A TMP_InputField takes the text and
    /// then has onEndEdit raised with it, as when a user finishes typing. Any other object is an
    /// error.
    /// </summary>
    static void Set(GameObject go, string value) {
        var slider = go.GetComponent<Slider>();
        if (slider != null) { slider.value = F(value); return; }
        var input = go.GetComponent<TMP_InputField>();
        if (input != null) { input.text = value; input.onEndEdit?.Invoke(value); return; }
        throw new ArgumentException("nothing to set on " + go.name);
    }

    void Call(GameObject go, string method, string[] args) {
        // Components are tried in their order on the object. The first type with a public or
        // non-public instance method of that name and argument count is used, and overloads with
        // the same count are not told apart.
        foreach (var c in go.GetComponents<Component>()) {
            var m = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
            if (m == null) continue;
            var ps = m.GetParameters();
            var values = new object[args.Length];
            for (int i = 0; i < args.Length; i++) values[i] = Convert(args[i], ps[i].ParameterType);
            var result = m.Invoke(c, values);
            // An IEnumerator returned by a MonoBehaviour's method is started as a coroutine on
            // that component rather than printed. Other non-void results are printed, as method ->
            // value.
            if (result is System.Collections.IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
            else if (m.ReturnType != typeof(void)) output.WriteLine(method + " -> " + Describe(result));
            return;
        }
        throw new ArgumentException("no method " + method + " with " + args.Length + " arguments on " + go.name);
    }
    /// <summary>
    /// Enums parse case-insensitively, and a Vector3 is written x,y,z with no spaces so that it
    /// stays one word. A Unity object parameter takes a path and gets the GameObject itself or the
    /// component of that type on it. Anything else goes through ChangeType with the invariant
    /// culture, so 2.5 becomes a float.
    /// </summary>
    static object Convert(string s, Type t) {
        if (t.IsEnum) return Enum.Parse(t, s, true);
        if (t == typeof(Vector3)) { var p = s.Split(','); return new Vector3(F(p[0]), F(p[1]), F(p[2])); }
        if (t == typeof(string)) return s;
        if (typeof(UnityEngine.Object).IsAssignableFrom(t)) { var go = Find(s); return t == typeof(GameObject) ? go : (object)go.GetComponent(t); }
        return System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
    }
    static string Describe(object o) {
        switch (o) {
            case null: return "null";
            // A destroyed Unity object is not C# null but tests false, so it also prints null.
            case UnityEngine.Object u when !u: return "null";
            case Component c: return c.GetType().Name + " on " + c.gameObject.name;
            case Material m: return m.name + " (shader " + (m.shader != null ? m.shader.name : "none") + ")";
            // Floats show up to three decimals: 0.5 prints 0.5 and 1/3 prints 0.333.
            case float f: return f.ToString("0.###", CultureInfo.InvariantCulture);
            // Each item is described recursively, and a list of more than 12 items prints the
            // first 12 followed by an ellipsis.
            case System.Collections.IList l when !(o is string): return "[" + string.Join(", ", l.Cast<object>().Take(12).Select(Describe)) + (l.Count > 12 ? ", …" : "") + "]";
            default: return o.ToString();
        }
    }

    void Show(Transform start) {
        output.WriteLine("-- frame " + Time.frameCount + ", time " + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " --");
        if (start != null) ShowTree(start, 0, int.MaxValue);
        else foreach (var r in Host.SceneRoots()) ShowTree(r.transform, 0, 1);
    }
    /// <summary>
    /// Each level indents by two spaces. An object whose own active flag is off prints (inactive)
    /// and none of its children. At maxDepth, children are only counted, so with maxDepth 1 a root
    /// lists its children and each child shows its own children as a count.
    /// </summary>
    void ShowTree(Transform t, int depth, int maxDepth) {
        if (!t.gameObject.activeSelf) { output.WriteLine(new string(' ', depth * 2) + t.name + " (inactive)"); return; }
        output.WriteLine(new string(' ', depth * 2) + t.name + " " + Details(t));
        if (depth < maxDepth) foreach (Transform c in t) ShowTree(c, depth + 1, maxDepth);
        else if (t.childCount > 0) output.WriteLine(new string(' ', depth * 2 + 2) + "… " + t.childCount + " children");
    }
    /// <summary>
    /// Each component adds at most one clause, taken from the first case that matches it, so an
    /// interactable Button adds nothing and an Image shows only fill, sprite and colour that differ
    /// from the plain defaults.
    /// </summary>
    static string Details(Transform t) {
        var sb = new StringBuilder();
        Vector3 p = t.position;
        sb.Append(string.Format(CultureInfo.InvariantCulture, "@({0:0.##}, {1:0.##}, {2:0.##})", p.x, p.y, p.z));
        foreach (var c in t.GetComponents<Component>()) {
            switch (c) {
                case TMP_InputField i: sb.Append(" input=\"" + i.text + "\""); break;
                case TMP_Text x: sb.Append(" text=\"" + x.text + "\""); if (x.spriteAsset != null) sb.Append(" sprites=" + x.spriteAsset.name); break;
                case Slider s: sb.Append(" slider=" + Describe(s.value) + " [" + Describe(s.minValue) + ".." + Describe(s.maxValue) + "]"); break;
                case Scrollbar bar: sb.Append(" scroll=" + Describe(bar.value)); break;
                case Button b when !b.interactable: sb.Append(" (disabled)"); break;
                case Image i: if (i.fillAmount < 1f) sb.Append(" fill=" + Describe(i.fillAmount)); if (i.sprite != null) sb.Append(" sprite=" + i.sprite.name); if (i.color != Color.white) sb.Append(" color=" + i.color); break;
                case AudioSource a when a.isPlaying: sb.Append(" playing " + (a.clip != null ? a.clip.name : "") + " vol=" + Describe(a.volume) + " pitch=" + Describe(a.pitch)); break;
                case ParticleSystem ps when ps.isPlaying: sb.Append(" particles playing"); break;
                case MeshFilter mf when mf.sharedMesh != null: sb.Append(" mesh=" + mf.sharedMesh.name); break;
                // A culling mask of -1 covers every layer, so a mask is printed only when some
                // layer is left out.
                case Camera cam: sb.Append(" camera" + (cam.enabled ? "" : " (off)") + " fov=" + Describe(cam.fieldOfView) + (cam.cullingMask != -1 ? " mask=" + cam.cullingMask : "")); break;
                case Renderer r: {
                    var block = new MaterialPropertyBlock();
                    r.GetPropertyBlock(block);
                    // The hue is read only when a property block has been set on the renderer.
                    if (!block.isEmpty) sb.Append(" hue=" + Describe(block.GetFloat("_HueOffset")));
                    if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color")) sb.Append(" color=" + r.sharedMaterial.GetColor("_Color"));
                    break;
                }
            }
        }
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == t.gameObject) sb.Append(" [selected]");
        return sb.ToString();
    }

    /// <summary>
    /// Lists every MonoBehaviour on the object with its public instance fields; non-public fields
    /// and properties are not shown.
    /// </summary>
    void Inspect(GameObject go) {
        foreach (var c in go.GetComponents<MonoBehaviour>()) {
            output.WriteLine(c.GetType().Name + (c.enabled ? "" : " (disabled)"));
            foreach (var f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                output.WriteLine("  " + f.Name + " = " + Describe(f.GetValue(c)));
        }
    }
}
