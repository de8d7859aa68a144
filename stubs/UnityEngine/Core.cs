// Stand-in for the Unity engine (UnityEngine): objects, components, game objects and the life cycle of
// MonoBehaviours. Plain C#; the host (Host.cs) runs the player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {

    public class Object {
        static int nextId = 1;
        [NonSerialized] internal int id = nextId++;
        [NonSerialized] internal bool destroyed;
        string objName = "";
        public string name { get => objName; set => objName = value; }
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => ReferenceEquals(this, other);

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) {
            if (IsNull(obj)) return;
            Host.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) {
            if (IsNull(obj)) return;
            // allowDestroyingAssets is ignored, so an asset or prefab is destroyed at once either
            // way; Unity refuses to destroy an asset unless it is true.
            Host.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target) {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // The stub marks the root of the object's hierarchy; Unity only honours
            // DontDestroyOnLoad on a root GameObject and warns for a child.
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        internal virtual Object CloneAsset() {
            Object c = (Object)MemberwiseClone();
            c.id = nextId++;
            c.destroyed = false;
            c.name = name + "(Clone)";
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Host.SceneObjects(type, false).ToArray();
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Component : Object {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public new string name { get => go.name; set => go.name = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public void SendMessage(string methodName, SendMessageOptions options) => go.SendMessage(methodName, null, options);
        /// <summary>Called once when the component is added to a game object or cloned.</summary>
        internal virtual void OnAdded() { }
    }

    public class Behaviour : Component {
        bool isEnabled = true;
        public bool enabled {
            get => isEnabled;
            set {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour mb) Life.EnabledChanged(mb);
            }
        }
        public bool isActiveAndEnabled => isEnabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour {
        [NonSerialized] internal bool awoken, started, enabledCalled;
        [NonSerialized] internal List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// The routine starts and runs to its first yield even when the GameObject is inactive;
        /// Unity refuses and logs an error for an inactive object.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) {
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            Host.StartRoutine(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopAllCoroutines() { foreach (var c in coroutines.ToArray()) c.Stop(); }
    }

    public sealed class GameObject : Object {
        [NonSerialized] internal List<Component> components = new List<Component>();
        [NonSerialized] internal bool keepOnLoad, isPrefab;
        bool activeSelfFlag = true;
        public int layer;
        string tagName = "Untagged";
        public string tag { get => tagName; set => tagName = value; }
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components) {
            this.name = name;
            isPrefab = Host.buildingPrefab;
            Type tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Attach((Transform)Activator.CreateInstance(tt, true), false);
            Host.Register(this);
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, Transform t) {
            this.name = name;
            transform = (Transform)Attach(t, false);
            Host.Register(this);
        }

        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parent == null || transform.parent.go.activeInHierarchy);
        internal bool IsPrefabMember => transform.root.go.isPrefab;

        internal void SetActiveSilently(bool value) => activeSelfFlag = value;
        public void SetActive(bool value) {
            if (activeSelfFlag == value) return;
            bool wasActive = activeInHierarchy;
            activeSelfFlag = value;
            if (wasActive != activeInHierarchy) Life.ActiveChanged(this, !wasActive);
        }

        internal Component Attach(Component c, bool runLife) {
            c.go = this;
            c.name = name;
            components.Add(c);
            c.OnAdded();
            if (runLife && c is MonoBehaviour mb) Life.Added(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            if (type.IsInstanceOfType(transform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            return Attach(c, true);
        }

        static bool Live(Component c) => !c.destroyed;
        public T GetComponent<T>() {
            foreach (var c in components) if (c is T t && Live(c)) return t;
            return default;
        }
        public Component GetComponent(Type type) {
            foreach (var c in components) if (type.IsInstanceOfType(c) && Live(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => components.Where(Live).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            var list = new List<T>();
            if (!includeInactive && !activeInHierarchy) return list.ToArray();
            foreach (Transform t in transform.SelfAndDescendants(includeInactive)) list.AddRange(t.go.GetComponents<T>());
            return list.ToArray();
        }
        public T GetComponentInParent<T>() {
            // Every ancestor is checked whether it is active or not; Unity's GetComponentInParent
            // without includeInactive skips components on inactive GameObjects.
            for (Transform t = transform; t != null; t = t.parent) { var c = t.go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options) {
            bool found = false;
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb && Live(c)) found |= Life.Call(mb, methodName, value);
            if (!found && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public static GameObject Find(string name) {
            foreach (var go in Host.RootObjects()) {
                if (!go.activeInHierarchy) continue;
                if (name.Contains('/')) {
                    var parts = name.TrimStart('/').Split('/', 2);
                    if (go.name == parts[0]) { var t = go.transform.Find(parts[1]); if (t && t.go.activeInHierarchy) return t.go; }
                } else {
                    foreach (Transform t in go.transform.SelfAndDescendants()) if (t.go.name == name) return t.go;
                }
            }
            return null;
        }
    }

    /// <summary>Calls the life-cycle and message methods of MonoBehaviours, found by reflection.</summary>
    internal static class Life {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name) {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition)
                    .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                if (m != null) break;
            }
            cache[(type, name)] = m;
            return m;
        }

        internal static bool Call(MonoBehaviour mb, string name, object arg) {
            var m = Find(mb.GetType(), name);
            if (m == null) return false;
            object result;
            try {
                result = m.Invoke(mb, m.GetParameters().Length == 1 ? new[] { arg } : null);
            } catch (TargetInvocationException e) {
                Debug.LogException(e.InnerException);
                return true;
            }
            if (result is IEnumerator routine && mb) mb.StartCoroutine(routine);
            return true;
        }

        internal static bool Has(MonoBehaviour mb, string name) => Find(mb.GetType(), name) != null;

        internal static void Added(MonoBehaviour mb) {
            if (mb.go.IsPrefabMember) return;
            if (Host.loading) { Host.pendingAwake.Add(mb); return; }
            if (mb.go.activeInHierarchy) Wake(mb);
        }

        internal static void Wake(MonoBehaviour mb) {
            if (mb.destroyed || mb.go.IsPrefabMember || !mb.go.activeInHierarchy) return;
            if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake", null); }
            if (mb.enabled && !mb.enabledCalled && mb.go.activeInHierarchy && !mb.destroyed) { mb.enabledCalled = true; Call(mb, "OnEnable", null); }
            Host.Track(mb);
        }

        internal static void EnabledChanged(MonoBehaviour mb) {
            if (mb.go == null || mb.go.IsPrefabMember || !mb.go.activeInHierarchy || !mb.awoken) return;
            if (mb.enabled && !mb.enabledCalled) { mb.enabledCalled = true; Call(mb, "OnEnable", null); }
            else if (!mb.enabled && mb.enabledCalled) { mb.enabledCalled = false; Call(mb, "OnDisable", null); }
        }

        internal static void ActiveChanged(GameObject go, bool nowActive) {
            if (go.IsPrefabMember) return;
            foreach (Transform t in go.transform.SelfAndDescendants(true)) {
                if (t != go.transform && !t.go.activeSelf) continue;
                if (!IsUnderActiveChain(t, go.transform)) continue;
                foreach (var c in t.go.components.ToArray()) {
                    if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                    if (nowActive) {
                        if (Host.loading) { if (!Host.pendingAwake.Contains(mb)) Host.pendingAwake.Add(mb); }
                        else Wake(mb);
                    } else {
                        mb.StopAllCoroutines();
                        if (mb.enabledCalled) { mb.enabledCalled = false; Call(mb, "OnDisable", null); }
                    }
                }
            }
        }

        static bool IsUnderActiveChain(Transform t, Transform top) {
            for (Transform p = t; p != top; p = p.parent) if (!p.go.activeSelf) return false;
            return true;
        }
    }

    /// <summary>Instantiate: clones hierarchies and copies serialized fields, pointing references into the clone.</summary>
    internal static class Cloner {
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot) {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            // An object that is neither a GameObject nor a Component is copied member by member,
            // so its reference fields such as lists are shared with the original; Unity's
            // Instantiate of an asset such as a ScriptableObject copies its serialized data
            // instead.
            if (srcGo == null) return original.CloneAsset();
            var map = new Dictionary<Object, Object>();
            bool prevPrefab = Host.buildingPrefab;
            Host.buildingPrefab = false;
            GameObject copy = CloneTree(srcGo.transform, map);
            Host.buildingPrefab = prevPrefab;
            copy.name = srcGo.name + "(Clone)";
            Transform ct = copy.transform, st = srcGo.transform;
            if (parent != null) {
                ct.SetParent(parent, false);
                if (pos.HasValue) { ct.position = pos.Value; ct.rotation = rot.Value; }
                else if (worldSpace) { ct.position = st.position; ct.rotation = st.rotation; }
            } else {
                ct.localPosition = pos ?? st.position;
                ct.localRotation = rot ?? st.rotation;
            }
            foreach (var pair in map.ToArray())
                if (pair.Key is Component sc) CopyFields(sc, (Component)pair.Value, map);
            foreach (var pair in map)
                if (pair.Value is Component c) c.OnAdded();
            var newBehaviours = map.Values.OfType<MonoBehaviour>().ToList();
            foreach (var mb in newBehaviours) if (Host.loading) Host.pendingAwake.Add(mb);
            if (!Host.loading && copy.activeInHierarchy && !copy.IsPrefabMember)
                foreach (var mb in newBehaviours) Life.Wake(mb);
            return original is Component oc ? map[oc] : copy;
        }

        static GameObject CloneTree(Transform src, Dictionary<Object, Object> map) {
            var t = (Transform)Activator.CreateInstance(src.GetType(), true);
            var go = new GameObject(src.go.name, t);
            go.layer = src.go.layer;
            go.tag = src.go.tag;
            go.SetActiveSilently(src.go.activeSelf);
            map[src.go] = go;
            map[src] = t;
            t.localPosition = src.localPosition; t.localRotation = src.localRotation; t.localScale = src.localScale;
            foreach (var c in src.go.components) {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.go = go;
                go.components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in src.Children()) {
                var cgo = CloneTree(child, map);
                cgo.transform.SetParentRaw(t);
            }
            return go;
        }

        static bool IsStub(Type t) => t.Assembly == typeof(Object).Assembly;

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map) {
            for (Type type = src.GetType(); type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType) {
                bool stub = IsStub(type);
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    // For the stub's own types every field is copied, private and readonly ones
                    // too, so engine components such as Transform keep their state; for other
                    // types only public or [SerializeField] fields that are not readonly are
                    // copied, as Unity serializes them.
                    if (f.IsNotSerialized || f.IsInitOnly && !stub) continue;
                    if (!stub && !f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    var value = f.GetValue(src);
                    if (!Serializable(value, stub)) continue;
                    f.SetValue(dst, CopyValue(value, map));
                }
            }
        }

        static bool Serializable(object value, bool stub) {
            if (value == null || stub) return true;
            Type t = value.GetType();
            // Any struct passes here; Unity serializes a custom struct only when it is marked
            // [Serializable].
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || value is Object || t.IsValueType) return true;
            if (t.IsArray) return t.GetArrayRank() == 1; // Unity does not serialize multidimensional arrays
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return true;
            return t.IsSerializable || t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object CopyValue(object value, Dictionary<Object, Object> map) {
            switch (value) {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return value;
                case Delegate _: return null;
                case Array a: {
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                    return na;
                }
                case IList l when value.GetType().IsGenericType: {
                    var nl = (IList)Activator.CreateInstance(value.GetType());
                    if (typeof(Delegate).IsAssignableFrom(value.GetType().GetGenericArguments()[0])) return nl;
                    foreach (var e in l) nl.Add(CopyValue(e, map));
                    return nl;
                }
            }
            Type t = value.GetType();
            // A struct is returned as one value, so an Object reference inside it keeps pointing
            // at the original rather than at its clone; Unity remaps such references when the
            // struct is serialized.
            if (t.IsPrimitive || t.IsEnum || t.IsValueType) return value;
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return value;
            var copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            try { copy = Activator.CreateInstance(t, true); } catch (MissingMethodException) { }
            CopyFields(value, copy, map);
            return copy;
        }
    }
}
