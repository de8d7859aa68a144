// Stand-in for the Unity engine (UnityEngine): the player loop, time, coroutines, scenes, destruction,
// Application, Debug, Screen and LayerMask. `Host` is the engine side that the example and the tests drive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {

    public static class Host {
        public const float FrameLength = 0.02f;
        public static event Action FrameStarted;
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static readonly List<GameObject> all = new List<GameObject>();
        static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> tracked = new HashSet<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(Object obj, float time)> toDestroy = new List<(Object, float)>();
        internal static readonly List<MonoBehaviour> pendingAwake = new List<MonoBehaviour>();
        internal static bool loading, buildingPrefab;
        static string sceneToLoad;
        public static string ActiveScene { get; private set; } = "";
        internal static float fixedAccumulator;

        /// <summary>Registers the builder that makes a scene's objects, as a scene file would.</summary>
        public static void RegisterScene(string name, Action builder) => builders[name] = builder;

        /// <summary>Makes a prefab: an object kept out of the scene until instantiated.</summary>
        public static GameObject NewPrefab(string name, Action<GameObject> build = null) {
            bool prev = buildingPrefab;
            buildingPrefab = true;
            var go = new GameObject(name);
            build?.Invoke(go);
            buildingPrefab = prev;
            return go;
        }

        /// <summary>Destroys every object and clears the clock: a fresh engine.</summary>
        public static void Reset() {
            foreach (var go in all.ToArray()) DestroyNow(go);
            all.Clear(); roots.Clear(); behaviours.Clear(); tracked.Clear(); routines.Clear(); toDestroy.Clear(); pendingAwake.Clear();
            FrameStarted = null;
            sceneToLoad = null; ActiveScene = ""; loading = false; buildingPrefab = false;
            Time.Reset();
            Input.Reset();
            Physics.Reset();
            Rewired.ReInput.Reset();
        }

        /// <summary>Loads a scene at once (the host's first scene).</summary>
        public static void LoadSceneNow(string name) {
            if (!builders.TryGetValue(name, out var builder)) throw new ArgumentException("Scene '" + name + "' is not registered");
            foreach (var go in roots.ToArray()) if (!go.keepOnLoad && !go.isPrefab) DestroyNow(go);
            ActiveScene = name;
            Time.timeSinceLevelLoad = 0f;
            loading = true;
            try { builder(); }
            finally { loading = false; }
            var pending = pendingAwake.ToArray();
            pendingAwake.Clear();
            foreach (var mb in pending) Life.Wake(mb);
        }
        internal static void RequestLoad(string name) {
            if (!builders.ContainsKey(name)) { Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings"); return; }
            sceneToLoad = name;
        }

        /// <summary>Runs one frame of the player loop.</summary>
        public static void Step() {
            Time.BeginFrame();
            FrameStarted?.Invoke();
            RunStarts();
            fixedAccumulator += Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f && Time.fixedDeltaTime > 0f) {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedStep = true;
                foreach (var mb in Live()) if (mb.isActiveAndEnabled) Life.Call(mb, "FixedUpdate", null);
                Physics.Step(Time.fixedDeltaTime);
                Time.inFixedStep = false;
                RunRoutines(c => c.wait is WaitForFixedUpdate);
                RunStarts();
            }
            foreach (var mb in Live()) if (mb.isActiveAndEnabled && mb.started) Life.Call(mb, "Update", null);
            RunRoutines(c => !(c.wait is WaitForEndOfFrame) && !(c.wait is WaitForFixedUpdate));
            foreach (var mb in Live()) if (mb.isActiveAndEnabled && mb.started) Life.Call(mb, "LateUpdate", null);
            RunRoutines(c => c.wait is WaitForEndOfFrame);
            RunDestroys();
            if (sceneToLoad != null) { var s = sceneToLoad; sceneToLoad = null; LoadSceneNow(s); }
        }
        public static void Step(int frames) { for (int i = 0; i < frames; i++) Step(); }

        static IEnumerable<MonoBehaviour> Live() {
            foreach (var mb in behaviours.ToArray()) if (!mb.destroyed && !mb.go.destroyed) yield return mb;
        }
        static void RunStarts() {
            for (int guard = 0; guard < 10; guard++) {
                var list = Live().Where(mb => !mb.started && mb.awoken && mb.isActiveAndEnabled).ToList();
                if (list.Count == 0) return;
                foreach (var mb in list) { if (mb.started || !mb.isActiveAndEnabled) continue; mb.started = true; Life.Call(mb, "Start", null); }
            }
        }

        internal static void Track(MonoBehaviour mb) { if (tracked.Add(mb)) behaviours.Add(mb); }
        internal static void Register(GameObject go) { all.Add(go); roots.Add(go); }
        internal static void RootChanged(GameObject go, bool isRoot) {
            roots.Remove(go);
            if (isRoot && !go.destroyed) roots.Add(go);
        }
        internal static int RootIndex(GameObject go) => roots.Where(r => !r.isPrefab).ToList().IndexOf(go);
        internal static IEnumerable<GameObject> RootObjects() => roots.Where(r => !r.isPrefab && !r.destroyed).ToArray();
        /// <summary>The active scene's root objects, for the host's display.</summary>
        public static GameObject[] SceneRoots() => RootObjects().ToArray();

        internal static IEnumerable<Object> SceneObjects(Type type, bool includeInactive) {
            foreach (var r in RootObjects())
                foreach (Transform t in r.transform.SelfAndDescendants(includeInactive)) {
                    if (!includeInactive && !t.go.activeInHierarchy) continue;
                    if (type.IsInstanceOfType(t.go)) yield return t.go;
                    foreach (var c in t.go.components.ToArray())
                        if (type.IsInstanceOfType(c) && !c.destroyed) yield return c;
                }
        }

        // Coroutines
        internal static void StartRoutine(Coroutine c) {
            routines.Add(c);
            c.Advance();
        }
        static void RunRoutines(Func<Coroutine, bool> phase) {
            foreach (var c in routines.ToArray()) {
                if (c.done) { routines.Remove(c); continue; }
                if (c.owner.destroyed || c.owner.go == null || c.owner.go.destroyed) { c.Stop(); routines.Remove(c); continue; }
                if (c.startFrame == Time.frameCount && !(c.wait is WaitForEndOfFrame) && !(c.wait is WaitForFixedUpdate)) continue;
                if (!phase(c) || !c.Ready()) continue;
                c.Advance();
                if (c.done) routines.Remove(c);
            }
        }

        // Destruction
        internal static void ScheduleDestroy(Object obj, float t) => toDestroy.Add((obj, Time.time + t));
        static void RunDestroys() {
            foreach (var d in toDestroy.ToArray()) {
                if (d.time > Time.time + 1e-6f) continue;
                toDestroy.Remove(d);
                DestroyNow(d.obj);
            }
        }
        internal static void DestroyNow(Object obj) {
            if (obj.destroyed) return;
            if (obj is GameObject go) {
                // As Unity does, every behaviour of the hierarchy is disabled before any is destroyed.
                foreach (Transform t in go.transform.SelfAndDescendants(true).ToArray())
                    foreach (var c in t.go.components.ToArray())
                        if (c is MonoBehaviour mb && !mb.destroyed && mb.enabledCalled) { mb.enabledCalled = false; Life.Call(mb, "OnDisable", null); }
                foreach (Transform t in go.transform.SelfAndDescendants(true).Reverse().ToArray()) {
                    foreach (var c in t.go.components.ToArray()) Kill(c);
                    t.go.destroyed = true;
                    all.Remove(t.go);
                    roots.Remove(t.go);
                }
                go.transform.SetParentRaw(null);
                roots.Remove(go);
            } else if (obj is Component c) {
                if (c is Transform) { DestroyNow(c.go); return; }
                Kill(c);
                c.go.components.Remove(c);
            } else obj.destroyed = true;
        }
        static void Kill(Component c) {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb) {
                mb.StopAllCoroutines();
                if (mb.enabledCalled) { mb.enabledCalled = false; Life.Call(mb, "OnDisable", null); }
                if (mb.awoken) Life.Call(mb, "OnDestroy", null);
                behaviours.Remove(mb); tracked.Remove(mb);
            }
            c.destroyed = true;
        }
    }

    public static class Time {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Advances only by FrameLength per Step, as unscaledTime does; Unity's real-time clock
        /// also moves within a frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float fixedTime { get; private set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = Host.FrameLength;
        static float frameDelta;
        internal static bool inFixedStep;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float unscaledDeltaTime { get; private set; }
        internal static void BeginFrame() {
            frameCount++;
            // Every frame lasts exactly FrameLength of unscaled time, so at timeScale 0.5
            // deltaTime is 0.01 and time grows by 0.01 per Step; Unity measures the real elapsed
            // time of each frame instead.
            unscaledDeltaTime = Host.FrameLength;
            frameDelta = Host.FrameLength * timeScale;
            unscaledTime += unscaledDeltaTime;
            time += frameDelta;
            timeSinceLevelLoad += frameDelta;
            // fixedTime is set equal to time at the start of each frame; in Unity it advances by
            // fixedDeltaTime with each fixed step and can lag behind time.
            fixedTime = time;
        }
        internal static void Reset() {
            time = unscaledTime = fixedTime = timeSinceLevelLoad = 0f; frameCount = 0; timeScale = 1f;
            fixedDeltaTime = Host.FrameLength; frameDelta = 0f; unscaledDeltaTime = 0f; Host.fixedAccumulator = 0f;
        }
    }

    public class YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction {
        float until;
        public WaitForSecondsRealtime(float time) { until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < until - 1e-5f;
    }
    public sealed class WaitUntil : CustomYieldInstruction {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class Coroutine : YieldInstruction {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        float resumeAt;
        internal int startFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) {
            this.owner = owner; root = routine; stack.Push(routine); startFrame = Time.frameCount;
        }
        internal void Stop() { done = true; stack.Clear(); owner.coroutines.Remove(this); }

        internal bool Ready() {
            switch (wait) {
                case WaitForSeconds _: return Time.time >= resumeAt - 1e-5f;
                case Coroutine c: return c.done;
                case CustomYieldInstruction y: return !y.keepWaiting;
                default: return true;
            }
        }

        internal void Advance() {
            while (!done) {
                if (stack.Count == 0) { done = true; owner.coroutines.Remove(this); return; }
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (done) return;
                if (!more) { stack.Pop(); wait = null; continue; }
                object y = top.Current;
                startFrame = Time.frameCount;
                if (y is IEnumerator inner && !(y is CustomYieldInstruction)) { stack.Push(inner); continue; }
                wait = y;
                if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                if (y is CustomYieldInstruction cy && !cy.keepWaiting) continue;
                if (y is Coroutine co && co.done) continue;
                return;
            }
        }
    }

    public static class Application {
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "data");
        public static string streamingAssetsPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        /// <summary>
        /// Both are fixed: the stub always reports a running player build, never the editor.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
    }

    public static class Debug {
        public static void Log(object message) => Console.WriteLine(message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }

    public static class Screen {
        /// <summary>
        /// Settable here and 1920 by 1080 until set; in Unity both are read-only and report the
        /// actual window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct LayerMask {
        static readonly string[] names = new string[32];
        static LayerMask() {
            // Layer names, the user layers included, are fixed in code; Unity reads them from the
            // project's tag and layer settings.
            string[] fixedNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
                "Ground", "Terrain", "Traffic", "Monster", "Structure", "Vehicle", "Human", "Debris", "Road", "Power", "Preview", "Hazard" };
            for (int i = 0; i < fixedNames.Length; i++) names[i] = fixedNames[i];
        }
        int mask;
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layerNames) {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }
}

namespace UnityEngine.SceneManagement {
    public static class SceneManager {
        public static void LoadScene(string sceneName) => Host.RequestLoad(sceneName);
    }
}

namespace UnityEngine {
    public class AsyncOperation : CustomYieldInstruction {
        readonly int frame = Time.frameCount;
        public bool isDone => Time.frameCount > frame;
        public override bool keepWaiting => !isDone;
    }
    public static class Resources {
        /// <summary>
        /// Nothing is unloaded; the operation only reports done once a later frame has begun,
        /// whereas Unity's frees unreferenced assets.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }
}
