// Stand-in for Unity physics: the world is one flat ground plane at y = 0 on the "World" layer and the axis-aligned
// blocks (BoxColliders) on that layer; casts hit them, nothing else is solid.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public partial struct LayerMask
    {
        // Names get the user layers (8 and up) in the order they are first asked for.
        static readonly string[] names = new string[32];

        int mask;
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };

        public static int NameToLayer(string layerName)
        {
            lock (names)
            {
                int i = Array.IndexOf(names, layerName);
                if (i >= 0) return i;
                for (i = 8; i < 32; i++) if (names[i] == null) { names[i] = layerName; return i; }
                return -1;
            }
        }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public static partial class Physics
    {
        public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);

        static int WorldLayer => LayerMask.NameToLayer("World");

        static bool Hits(int layerMask) => (layerMask & (1 << WorldLayer)) != 0;

        // A sphere of radius r whose centre moves from `from` along dir; touches the ground when its centre is r above it.
        static bool Ground(Vector3 from, float r, Vector3 d, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (from.y < 0f) return false;
            if (from.y < r)
            {
                // Starts already touching: a hit at distance zero.
                hit = new RaycastHit { point = new Vector3(from.x, 0f, from.z), normal = Vector3.up, distance = 0f };
                return true;
            }
            if (d.y >= 0f) return false;
            float t = (from.y - r) / -d.y;
            if (t > maxDistance) return false;
            var c = from + d * t;
            hit = new RaycastHit { point = new Vector3(c.x, 0f, c.z), normal = Vector3.up, distance = t };
            return true;
        }

        // A box moving from `from` along d meets a block grown by its half size `pad`: the entered face gives the
        // normal, the point lies on that face. One that starts inside is hit at distance zero, facing back along d.
        static bool Block(Bounds block, Vector3 from, Vector3 pad, Vector3 d, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Vector3 lo = block.min - pad, hi = block.max + pad;
            float enter = 0f, exit = maxDistance;
            int face = -1;
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(d[a]) < 1e-9f)
                {
                    if (from[a] < lo[a] || from[a] > hi[a]) return false;
                    continue;
                }
                float t1 = (lo[a] - from[a]) / d[a], t2 = (hi[a] - from[a]) / d[a];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; face = a; }
                exit = Math.Min(exit, t2);
                if (enter > exit) return false;
            }
            var normal = face < 0 ? -d
                : (face == 0 ? Vector3.right : face == 1 ? Vector3.up : Vector3.forward) * (d[face] > 0f ? -1f : 1f);
            var point = Vector3.Min(Vector3.Max(from + d * enter, block.min), block.max);
            hit = new RaycastHit { point = point, normal = normal, distance = enter };
            return true;
        }

        // The nearest hit among the ground (met by the low sphere of radius r) and the blocks (met by a box of half
        // size pad around `from`).
        static bool Sweep(Vector3 from, Vector3 low, float r, Vector3 pad, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            var d = direction.normalized;
            if (!Hits(layerMask) || d.sqrMagnitude < 1e-12f) return false;
            bool found = Ground(low, r, d, out hit, maxDistance);
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
                if (box.gameObject.layer == WorldLayer && Block(box.bounds, from, pad, d, out var b, maxDistance)
                    && (!found || b.distance < hit.distance))
                {
                    hit = b;
                    found = true;
                }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Sweep(origin, origin, 0f, Vector3.zero, direction, out hitInfo, maxDistance, layerMask);

        // Triggers are never solid here, so the trigger option changes nothing.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Sweep(origin, origin, radius, Vector3.one * radius, direction, out hitInfo, maxDistance, layerMask);

        // The capsule's lower end sphere is the one that meets the ground first (its middle when level); against a
        // block the capsule counts as the box around it.
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var mid = (point1 + point2) * 0.5f;
            var low = Math.Abs(point1.y - point2.y) < 1e-6f ? mid : point1.y < point2.y ? point1 : point2;
            var half = point1 - mid;
            var pad = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)) + Vector3.one * radius;
            return Sweep(mid, low, radius, pad, direction, out hitInfo, maxDistance, layerMask);
        }
    }

    public partial class Collider : Component
    {
        // World-space axis-aligned box around the shape.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>A solid block: an axis-aligned box of the size around its object's position.</summary>
    public sealed partial class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position, size);
    }

    public sealed partial class SphereCollider : Collider
    {
        public Vector3 center { get; }
        public float radius { get; } = 0.5f;
        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
            }
        }
    }

    public sealed partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 1 is y: capsules here stand along their y axis.
        public int direction { get; } = 1;
        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
                float half = Mathf.Max(height * Mathf.Abs(s.y) * 0.5f - r, 0f);
                var axis = transform.up;
                var ext = new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)) * half + Vector3.one * r;
                return new Bounds(transform.TransformPoint(center), ext * 2f);
            }
        }
    }

    public sealed partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        // The position is the object's own.
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }
}
