// Stand-in for the Unity engine (UnityEngine): plain physics. No gravity, no collision response, joints hold
// no constraint. Bodies move by their velocity each fixed step; overlapping collider bounds send trigger and
// collision messages (unless their layers ignore each other); ray and overlap queries answer from the same bounds (rays hit a non-convex mesh collider's triangles).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags]
    public enum RigidbodyConstraints {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public class Rigidbody : Component {
        /// <summary>
        /// velocity is a plain field, so assigning it does not clear the sleeping flag, and
        /// Integrate still skips the body. In Unity, setting Rigidbody.velocity wakes a sleeping
        /// body.
        /// </summary>
        public Vector3 velocity, angularVelocity;
        public float mass = 1f, drag, angularDrag = 0.05f, maxAngularVelocity = 7f;
        public bool isKinematic, useGravity = true;
        public RigidbodyConstraints constraints;
        public Vector3 centerOfMass;
        [NonSerialized] bool sleeping;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        /// <summary>
        /// The transform is moved at once. In Unity, MovePosition takes effect during the next
        /// physics step and, for a kinematic body, moves it through the space between the two
        /// positions.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void Sleep() { sleeping = true; velocity = angularVelocity = Vector3.zero; }

        static Vector3 Change(Vector3 f, ForceMode mode, float m) {
            switch (mode) {
                case ForceMode.Force: return f / m * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / m;
                default: return f;
            }
        }
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) {
            if (isKinematic) return;
            sleeping = false;
            velocity += Change(force, mode, mass);
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) {
            if (isKinematic) return;
            // Torque is divided by mass, not by the inertia tensor as in Unity. Unlike AddForce
            // and unlike Unity, it also leaves a sleeping body asleep, so Integrate keeps ignoring
            // the new angular velocity.
            angularVelocity += Change(torque, mode, mass);
            if (angularVelocity.magnitude > maxAngularVelocity) angularVelocity = angularVelocity.normalized * maxAngularVelocity;
        }
        public void AddForceAtPosition(Vector3 force, Vector3 pos, ForceMode mode = ForceMode.Force) {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(pos - worldCenterOfMass, force), mode);
        }
        public void AddExplosionForce(float force, Vector3 explosionPosition, float radius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force) {
            Vector3 d = worldCenterOfMass - explosionPosition;
            float dist = d.magnitude;
            if (radius > 0f && dist > radius) return;
            float falloff = radius > 0f ? 1f - dist / radius : 1f;
            Vector3 dir = (dist > 1e-5f ? d / dist : Vector3.up) + Vector3.up * upwardsModifier;
            AddForce(dir.normalized * force * falloff, mode);
        }

        internal void Integrate(float dt) {
            if (isKinematic || sleeping) return;
            velocity *= Mathf.Clamp01(1f - drag * dt);
            angularVelocity *= Mathf.Clamp01(1f - angularDrag * dt);
            Vector3 v = velocity;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if (v != Vector3.zero) transform.position += v * dt;
            Vector3 w = angularVelocity;
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0;
            if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0;
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;
            float angle = w.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 1e-4f) transform.rotation = Quaternion.AngleAxis(angle, w.normalized) * transform.rotation;
        }
    }

    public class Collider : Component {
        public bool isTrigger;
        public bool enabled = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>Local-space box of the collider before the transform.</summary>
        internal virtual Bounds LocalBox() => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds {
            get {
                Bounds lb = LocalBox();
                Vector3 e = lb.extents;
                Bounds b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        internal bool Active => enabled && !destroyed && go != null && go.activeInHierarchy && !go.IsPrefabMember;
    }

    public class BoxCollider : Collider {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBox() => new Bounds(center, size);
    }
    public class SphereCollider : Collider {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * radius * 2f);
    }
    public class CapsuleCollider : Collider {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds LocalBox() {
            Vector3 s = Vector3.one * radius * 2f;
            s[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, s);
        }
    }
    public class MeshCollider : Collider {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds LocalBox() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>A non-convex mesh is hit on its triangles, front faces only (the ray is taken into local space).</summary>
        internal bool RayMesh(Vector3 origin, Vector3 dir, out float dist, out Vector3 normal) {
            dist = float.MaxValue; normal = Vector3.zero;
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformVector(dir);
            Vector3[] v = sharedMesh.vertices; int[] tri = sharedMesh.triangles;
            for (int i = 0; i + 2 < tri.Length; i += 3) {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a, n = Vector3.Cross(e1, e2);
                if (Vector3.Dot(n, d) >= 0f) continue;
                Vector3 p = Vector3.Cross(d, e2), s = o - a, q = Vector3.Cross(s, e1);
                float det = Vector3.Dot(e1, p), u = Vector3.Dot(s, p) / det, w = Vector3.Dot(d, q) / det, t = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || t < 0f || t >= dist) continue;
                dist = t; normal = transform.TransformDirection(n).normalized;
            }
            return dist < float.MaxValue;
        }
    }

    public struct ContactPoint {
        public Vector3 point, normal;
        public Collider thisCollider, otherCollider;
    }

    public class Collision {
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public ContactPoint[] contacts { get; internal set; }
        public GameObject gameObject => collider.gameObject;
    }

    public struct RaycastHit {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public struct SoftJointLimit { public float limit; }

    public class Joint : Component {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public float breakForce = float.PositiveInfinity;
    }
    public class CharacterJoint : Joint {
        public SoftJointLimit lowTwistLimit, highTwistLimit, swing1Limit, swing2Limit;
    }
    public class FixedJoint : Joint { }

    public static class Physics {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers = true;
        static HashSet<(Collider, Collider)> contacts = new HashSet<(Collider, Collider)>();
        static readonly HashSet<(int, int)> ignoredLayers = new HashSet<(int, int)>();

        internal static IEnumerable<Collider> AllColliders() =>
            Object.FindObjectsOfType<Collider>().Where(c => c.Active);

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) {
            if (ignore) { ignoredLayers.Add((layer1, layer2)); ignoredLayers.Add((layer2, layer1)); } else { ignoredLayers.Remove((layer1, layer2)); ignoredLayers.Remove((layer2, layer1)); }
        }

        internal static void Step(float dt) {
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>()) if (rb.go.activeInHierarchy) rb.Integrate(dt);
            var cols = AllColliders().ToArray();
            var boxes = cols.Select(c => c.bounds).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < cols.Length; i++)
                for (int j = i + 1; j < cols.Length; j++) {
                    if (!boxes[i].Intersects(boxes[j])) continue;
                    var a = cols[i]; var b = cols[j];
                    if (ignoredLayers.Contains((a.gameObject.layer, b.gameObject.layer))) continue;
                    var ra = a.attachedRigidbody; var rb = b.attachedRigidbody;
                    if (ra != null && ra == rb) continue;
                    // Trigger pairs pass this test even when neither collider has a Rigidbody, and
                    // two kinematic bodies still get collision messages. Unity sends trigger
                    // messages only when one side has a Rigidbody, and collision messages only
                    // when at least one body is non-kinematic.
                    if (!a.isTrigger && !b.isTrigger && ra == null && rb == null) continue;
                    now.Add(a.id < b.id ? (a, b) : (b, a));
                }
            foreach (var p in now) Send(p, contacts.Contains(p) ? "Stay" : "Enter");
            foreach (var p in contacts) if (!now.Contains(p) && p.Item1 && p.Item2) Send(p, "Exit");
            contacts = now;
        }

        /// <summary>A collider switched off, or an object deactivated or destroyed, earlier in the step gets no more Enter or Stay.</summary>
        static void Send((Collider a, Collider b) p, string phase) {
            if (!p.a || !p.b || phase != "Exit" && !(p.a.Active && p.b.Active)) return;
            if (p.a.isTrigger || p.b.isTrigger) {
                Deliver(p.a, "OnTrigger" + phase, p.b);
                Deliver(p.b, "OnTrigger" + phase, p.a);
            } else {
                Deliver(p.a, "OnCollision" + phase, MakeCollision(p.a, p.b));
                Deliver(p.b, "OnCollision" + phase, MakeCollision(p.b, p.a));
            }
        }

        static Collision MakeCollision(Collider self, Collider other) {
            Rigidbody rs = self.attachedRigidbody, ro = other.attachedRigidbody;
            Vector3 rel = (ro ? ro.velocity : Vector3.zero) - (rs ? rs.velocity : Vector3.zero);
            Bounds a = self.bounds, b = other.bounds;
            Vector3 point = (Vector3.Max(a.min, b.min) + Vector3.Min(a.max, b.max)) / 2f;
            Vector3 normal = (a.center - b.center).normalized;
            // impulse here is the other body's mass times the relative velocity. It is not the
            // solver's summed contact impulse that Unity reports.
            return new Collision {
                collider = other, rigidbody = ro, relativeVelocity = rel,
                impulse = ro ? rel * ro.mass : Vector3.zero,
                contacts = new[] { new ContactPoint { point = point, normal = normal, thisCollider = self, otherCollider = other } }
            };
        }

        static void Deliver(Collider target, string message, object arg) {
            if (!target) return;
            var receivers = new List<GameObject> { target.gameObject };
            var rb = target.attachedRigidbody;
            if (rb && rb.gameObject != target.gameObject) receivers.Add(rb.gameObject);
            foreach (var go in receivers)
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed && Life.Has(mb, message)) Life.Call(mb, message, arg);
        }

        static bool Passes(Collider c, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && (queryTriggerInteraction == QueryTriggerInteraction.Ignore || queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers));

        static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float tmin, out Vector3 normal) {
            tmin = 0f; float tmax = float.MaxValue; normal = Vector3.zero;
            for (int i = 0; i < 3; i++) {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                float sign = -1f;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; sign = 1f; }
                if (t1 > tmin) { tmin = t1; normal = Vector3.zero; normal[i] = sign; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (normal == Vector3.zero) normal = -d;
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in AllColliders()) {
                if (!Passes(c, layerMask, queryTriggerInteraction)) continue;
                if (c is MeshCollider mc && !mc.convex && mc.sharedMesh != null && mc.sharedMesh.triangles.Length > 0) {
                    if (mc.RayMesh(origin, d, out float mt, out Vector3 mn) && mt <= maxDistance)
                        hits.Add(new RaycastHit { collider = c, distance = mt, point = origin + d * mt, normal = mn });
                    continue;
                }
                // As in Unity, a collider that holds the ray's origin is not detected.
                if (c.bounds.Contains(origin)) continue;
                if (RayBox(origin, d, c.bounds, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = t, point = origin + d * t, normal = n });
            }
            // Hits are sorted nearest first. Unity's RaycastAll gives no such order, so code that
            // reads the first element as the nearest works here but not in Unity.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            AllColliders().Where(c => Passes(c, layerMask, queryTriggerInteraction) && (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            Bounds box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            return AllColliders().Where(c => Passes(c, layerMask, queryTriggerInteraction) && c.bounds.Intersects(box)).ToArray();
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);

        internal static void Reset() { contacts.Clear(); ignoredLayers.Clear(); }
    }
}
