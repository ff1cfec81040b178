// Stand-in for UnityEngine's physics: colliders as oriented boxes, raycasts and trigger messages;
// written for this mod's stand-in host, not Unity's code.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { Interpolate = 1 }
    public enum CollisionDetectionMode { Continuous = 1 }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        public float mass = 1f;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
    }

    // Every collider is an oriented box in its transform's space: localCenter and localSize.
    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        internal Vector3 localCenter, localSize = Vector3.one;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal bool Active => enabled && !destroyed && gameObject.activeInHierarchy;

        public Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(localCenter), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    b.Encapsulate(transform.TransformPoint(localCenter + Vector3.Scale(corner, localSize)));
                }
                return b;
            }
        }

        // The ray's entry into the box; a ray that starts inside does not hit it.
        internal bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 origin = transform.InverseTransformPoint(ray.origin) - localCenter;
            Vector3 direction = transform.InverseTransformPoint(ray.origin + ray.direction) - localCenter - origin;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float half = Mathf.Max(localSize[i] * 0.5f, 1e-4f);
                if (Mathf.Abs(direction[i]) < 1e-9f)
                {
                    if (Mathf.Abs(origin[i]) > half) return false;
                    continue;
                }
                float t1 = (-half - origin[i]) / direction[i], t2 = (half - origin[i]) / direction[i];
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > enter) { enter = near; axis = i; sign = t1 < t2 ? -1f : 1f; }
                exit = Mathf.Min(exit, far);
            }
            if (axis < 0 || enter < 0f || enter > exit || enter > maxDistance) return false;
            var normal = Vector3.zero;
            normal[axis] = sign;
            hit = new RaycastHit
            {
                point = ray.origin + ray.direction * enter,
                normal = transform.TransformDirection(normal).normalized,
                distance = enter,
                collider = this
            };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { set => localCenter = value; }
        public Vector3 size { set => localSize = value; }
    }

    /// <summary>
    /// Cast and bounds treat this as a unit box here, where Unity tests a true sphere.
    /// </summary>
    public class SphereCollider : Collider { }

    public class CapsuleCollider : Collider
    {
        /// <summary>
        /// The capsule is tested as a 1 by 2 by 1 box here, not as Unity's rounded shape.
        /// </summary>
        public CapsuleCollider() { localSize = new Vector3(1f, 2f, 1f); }
    }

    /// <summary>
    /// This is tested as a unit box that ignores any mesh, unlike Unity's MeshCollider.
    /// </summary>
    public class MeshCollider : Collider { }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            var hits = new List<RaycastHit>();
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || collider.isTrigger && !triggers || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.Cast(ray, maxDistance, out var hit)) hits.Add(hit);
            }
            return hits.ToArray();
        }

        static readonly HashSet<(Collider trigger, Collider other)> Touching = new HashSet<(Collider, Collider)>();

        // Each frame: a trigger collider on an object with a Rigidbody against every other collider whose
        // bounds overlap it, both sides told, as Unity does.
        internal static void RunTriggers()
        {
            var colliders = Object.FindObjectsOfType<Collider>().Where(c => c.Active).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var trigger in colliders)
            {
                // Only a trigger with a Rigidbody in its own parents starts a pair here, whereas
                // Unity also reports the contact when only the other collider has the Rigidbody.
                if (!trigger.isTrigger || trigger.attachedRigidbody == null) continue;
                var area = trigger.bounds;
                foreach (var other in colliders)
                    if (other != trigger && other.gameObject != trigger.gameObject && area.Intersects(other.bounds)) now.Add((trigger, other));
            }
            foreach (var pair in now) Tell(pair, Touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in Touching.Where(p => !now.Contains(p)).ToList())
                if (pair.trigger && pair.other) Tell(pair, "OnTriggerExit");
            Touching.Clear();
            Touching.UnionWith(now);
        }

        static void Tell((Collider trigger, Collider other) pair, string message)
        {
            if (!pair.trigger.Active || !pair.other.Active) return;
            foreach (var b in pair.trigger.gameObject.GetComponents<Behaviour>()) if (b.isActiveAndEnabled) Engine.Send(b, message, pair.other);
            foreach (var b in pair.other.gameObject.GetComponents<Behaviour>()) if (b.isActiveAndEnabled) Engine.Send(b, message, pair.trigger);
        }
    }
}
