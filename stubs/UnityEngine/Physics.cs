// Stand-in for the Unity engine: physics as plain geometry (a collider is its world-space bounding box, unless its kind has
// a shape of its own, as the game's terrain has; queries test the enabled colliders in the scene; each fixed step moves
// non-kinematic Rigidbodies by their velocity and sends OnTriggerEnter/OnCollisionEnter when two shapes first meet; no other
// simulation), LayerMask (the engine's layer names and the game's that the files ask for), Ray, RaycastHit, Collision.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public struct Ray
    {
        private Vector3 m_origin, m_direction;
        public Ray(Vector3 origin, Vector3 direction) { m_origin = origin; m_direction = direction.normalized; }
        public Vector3 origin { get => m_origin; set => m_origin = value; }
        public Vector3 direction { get => m_direction; set => m_direction = value.normalized; }
        public Vector3 GetPoint(float distance) => m_origin + m_direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public class Collision
    {
        internal readonly List<ContactPoint> m_contacts = new List<ContactPoint>();

        public ContactPoint GetContact(int index) => m_contacts[index];
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        // every collider made and not destroyed, in the order made: what the physics queries look through
        internal static readonly List<Collider> s_made = new List<Collider>();

        public Collider() { s_made.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        // The box around the local shape's eight corners carried through the transform: its centre carried, each half-size the
        // sum of the local half-sizes along the turned and scaled axes.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 e = local.extents, size = Vector3.zero;
                for (int i = 0; i < 3; i++)
                    size[i] = 2f * (Mathf.Abs(m[i, 0]) * e.x + Mathf.Abs(m[i, 1]) * e.y + Mathf.Abs(m[i, 2]) * e.z);
                return new Bounds(m.MultiplyPoint3x4(local.center), size);
            }
        }

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        // The shape as the queries see it: by default its box. A ray swept by a radius enters it at a distance; a point's nearest
        // point of it; whether it meets a box.
        internal virtual bool Enter(Vector3 origin, Vector3 dir, float radius, float maxDistance, out float distance, out Vector3 normal)
        {
            Bounds b = bounds;
            // Growing the box by the radius on every side makes a sphere cast hit near a box's
            // edges and corners earlier than Unity's swept sphere would, and catch some grazing
            // casts that Unity would report as misses.
            b.Expand(Vector3.one * radius * 2f);
            return Physics.Enter(b, origin, dir, maxDistance, out distance, out normal);
        }

        internal virtual Vector3 Nearest(Vector3 point)
        {
            Bounds b = bounds;
            return Vector3.Max(b.min, Vector3.Min(point, b.max));
        }

        internal virtual bool Meets(Bounds box) => bounds.Intersects(box);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f;
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float linearDamping { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void WakeUp() { }
        /// <summary>
        /// The transform is set at once, so a query made right after this call already sees the new
        /// position; Unity applies the move during the next physics step, following interpolation.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
    }

    public static class Physics
    {
        public static bool queriesHitBackfaces { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();
        private static HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();

        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore) { s_ignored.Add((collider1, collider2)); s_ignored.Add((collider2, collider1)); }
            else { s_ignored.Remove((collider1, collider2)); s_ignored.Remove((collider2, collider1)); }
        }

        // The enabled colliders of active objects that the mask and the trigger choice let through.
        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            var list = new List<Collider>();
            Collider.s_made.RemoveAll(c => c.m_destroyed);
            foreach (Collider c in Collider.s_made)
                if (c.gameObject != null && c.gameObject.activeInHierarchy && c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && (withTriggers || !c.isTrigger)) list.Add(c);
            return list;
        }

        // Where a ray enters a box (slab test); a ray that starts inside the box does not hit it.
        internal static bool Enter(Bounds b, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = dir[axis], lo = b.min[axis], hi = b.max[axis];
                if (Mathf.Abs(d) < 1e-8f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                if (t1 > near) { near = t1; normal = Vector3.zero; normal[axis] = d > 0f ? -1f : 1f; }
                if (t2 < far) far = t2;
            }
            if (near > far || near < 0f || near > maxDistance) return false;
            distance = near;
            return true;
        }

        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, triggers))
            {
                if (c.Enter(origin, dir, radius, maxDistance, out float distance, out Vector3 normal))
                    hits.Add(new RaycastHit { collider = c, distance = distance, normal = normal, point = origin + dir * distance - normal * radius });
            }
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            foreach (RaycastHit h in hits)
                if (hitInfo.collider == null || h.distance < hitInfo.distance) hitInfo = h;
            return hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        // The engine gives the hits of the All and NonAlloc queries in no set order: here they come in the scene's order.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Mathf.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out RaycastHit _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> list = Candidates(layerMask, queryTriggerInteraction);
            list.RemoveAll(c => (c.Nearest(position) - position).sqrMagnitude > radius * radius);
            return list.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // the box turned by its orientation, taken as the box around it
            Quaternion q = orientation == default ? Quaternion.identity : orientation;
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + q * new Vector3((i & 1) != 0 ? halfExtents.x : -halfExtents.x,
                    (i & 2) != 0 ? halfExtents.y : -halfExtents.y, (i & 4) != 0 ? halfExtents.z : -halfExtents.z));
            List<Collider> list = Candidates(layerMask, queryTriggerInteraction);
            list.RemoveAll(c => !c.Meets(box));
            return list.ToArray();
        }

        // One fixed step: bodies move by their velocity (gravity added), then each pair of colliders whose shapes have just come to
        // meet, one of them on a Rigidbody, is told once: OnTriggerEnter if either is a trigger, else OnCollisionEnter.
        internal static void Step(float dt)
        {
            // Mass, damping, angularVelocity and the freeze flags in constraints have no effect on
            // this move, unlike Unity, and the collision detection and interpolation modes change
            // nothing either.
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (body.isKinematic) continue;
                if (body.useGravity) body.linearVelocity += gravity * dt;
                body.transform.position += body.linearVelocity * dt;
            }
            List<Collider> all = Candidates(-1, QueryTriggerInteraction.Collide);
            var touching = new HashSet<(Collider, Collider)>();
            foreach (Collider a in all)
            {
                Rigidbody body = a.attachedRigidbody;
                // Only this collider's own body is checked. A body with detectCollisions off still
                // gets messages through a pair started from the other collider's body, and a
                // kinematic body gets OnCollisionEnter against a collider with no body. In Unity,
                // turning detectCollisions off stops all of that body's contacts, and collision
                // messages need a non-kinematic body.
                if (body == null || !body.detectCollisions) continue;
                Bounds ab = a.bounds;
                foreach (Collider b in all)
                {
                    if (b == a || b.attachedRigidbody == body || touching.Contains((b, a)) || s_ignored.Contains((a, b)) || !b.Meets(ab)) continue;
                    touching.Add((a, b));
                    // Only the step in which a pair first meets sends anything. Unlike Unity, the
                    // stay and exit messages (OnCollisionStay, OnCollisionExit, OnTriggerStay,
                    // OnTriggerExit) are never sent.
                    if (s_touching.Contains((a, b)) || s_touching.Contains((b, a))) continue;
                    if (a.isTrigger || b.isTrigger) { Tell(a, "OnTriggerEnter", b); Tell(b, "OnTriggerEnter", a); continue; }
                    Vector3 point = b.Nearest(ab.center);
                    Tell(a, "OnCollisionEnter", Contact(b, point));
                    Tell(b, "OnCollisionEnter", Contact(a, point));
                }
            }
            s_touching = touching;
        }

        private static Collision Contact(Collider other, Vector3 point)
        {
            var collision = new Collision { collider = other };
            collision.m_contacts.Add(new ContactPoint { point = point, normal = (point - other.bounds.center).normalized });
            return collision;
        }

        // The message goes to the collider's object and to its Rigidbody's, as the engine sends it.
        private static void Tell(Collider to, string message, object value)
        {
            // Only active and enabled scripts are told here, whereas Unity also sends collision
            // and trigger messages to disabled scripts.
            foreach (MonoBehaviour mb in to.GetComponents<MonoBehaviour>())
                if (mb.isActiveAndEnabled) EngineLoop.TrySendMessage(mb, message, value);
            Rigidbody body = to.attachedRigidbody;
            if (body != null && body.gameObject != to.gameObject)
                foreach (MonoBehaviour mb in body.GetComponents<MonoBehaviour>())
                    if (mb.isActiveAndEnabled) EngineLoop.TrySendMessage(mb, message, value);
        }
    }

    public struct LayerMask
    {
        // The engine's built-in layers, then the game's named layers the files ask for (in free slots).
        private static readonly List<string> s_names = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "static_solid", "terrain", "piece", "piece_nonsolid", "Default_small", "character_trigger", "vegetation"
        };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : s_names.IndexOf(layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Count ? s_names[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
