// Stand-in for Unity's 3D physics queries (Collider, BoxCollider, MeshCollider, Physics), written from the scripts' calls and Unity's public docs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new();
        protected Collider() => All.Add(this);
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 min = bounds.min, max = bounds.max;
            return new(Math.Clamp(position.x, min.x, max.x), Math.Clamp(position.y, min.y, max.y), Math.Clamp(position.z, min.z, max.z));
        }
        internal virtual float Distance(Vector3 point) => Vector3.Distance(point, ClosestPoint(point));
        internal static IEnumerable<Collider> Active()
        {
            All.RemoveAll(c => c == null);
            foreach (Collider c in All.ToArray()) if (c != null && c.enabled && c.gameObject.activeInHierarchy) yield return c;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        private Vector3 Half { get { Vector3 s = transform.lossyScale; return new(Math.Abs(s.x * size.x) * .5f, Math.Abs(s.y * size.y) * .5f, Math.Abs(s.z * size.z) * .5f); } }
        private Vector3 Local(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private Vector3 World(Vector3 local) => transform.position + transform.rotation * local;
        public override Bounds bounds
        {
            get
            {
                Quaternion r = transform.rotation; Vector3 h = Half;
                Vector3 x = r * new Vector3(h.x, 0, 0), y = r * new Vector3(0, h.y, 0), z = r * new Vector3(0, 0, h.z);
                return new(transform.position, new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z)) * 2f);
            }
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 p = Local(position), h = Half;
            return World(new(Math.Clamp(p.x, -h.x, h.x), Math.Clamp(p.y, -h.y, h.y), Math.Clamp(p.z, -h.z, h.z)));
        }
    }

    public class MeshCollider : Collider
    {
        /// <summary>
        /// Bounds come from a MeshRenderer on the same object, or else a zero-size box at the
        /// position, while Unity takes a MeshCollider's bounds from its sharedMesh.
        /// </summary>
        public override Bounds bounds => GetComponent<MeshRenderer>() is { } view && view ? view.bounds : base.bounds;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>
        /// Empty in this stub: the queries read each Transform directly, so there is nothing to
        /// push, while Unity copies pending Transform changes into the physics engine.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>
        /// The queryTriggerInteraction argument is ignored and triggers are not told apart here,
        /// while Unity uses it to keep or skip trigger colliders.
        /// </summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Collider.Active())
            {
                if (count == results.Length) break;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                b.Expand(radius * 2f + .001f);
                if (!SegmentNearBox(point0, point1, b.min, b.max)) continue;
                if (SegmentDistance(point0, point1, c) <= radius) results[count++] = c;
            }
            return count;
        }

        private static bool SegmentNearBox(Vector3 a, Vector3 b, Vector3 min, Vector3 max) =>
            Math.Max(a.x, b.x) >= min.x && Math.Min(a.x, b.x) <= max.x && Math.Max(a.y, b.y) >= min.y && Math.Min(a.y, b.y) <= max.y &&
            Math.Max(a.z, b.z) >= min.z && Math.Min(a.z, b.z) <= max.z;

        // The distance from a segment's points to a convex shape is convex along the segment: a ternary search finds its minimum.
        private static float SegmentDistance(Vector3 a, Vector3 b, Collider c)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (c.Distance(Vector3.Lerp(a, b, m1)) <= c.Distance(Vector3.Lerp(a, b, m2))) hi = m2; else lo = m1;
            }
            return c.Distance(Vector3.Lerp(a, b, (lo + hi) * .5f));
        }
    }
}
