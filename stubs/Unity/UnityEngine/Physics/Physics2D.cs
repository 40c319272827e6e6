// Stand-in for Unity's 2D physics queries (Collider2D, CapsuleCollider2D, CircleCollider2D, Rigidbody2D, Physics2D), written from the scripts' calls and Unity's public docs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CapsuleDirection2D { Vertical = 0, Horizontal = 1 }
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }

    public abstract class Collider2D : Behaviour
    {
        internal static readonly List<Collider2D> All = new();
        protected Collider2D() => All.Add(this);
        public Vector2 offset { get; set; }
        public bool isTrigger { get; set; }

        // Every shape used is a capsule in world space: the segment a..b inflated by radius (a circle when a == b).
        internal abstract void Shape(out Vector2 a, out Vector2 b, out float radius);
        internal Vector2 Center => transform.TransformPoint(offset);
        internal Vector2 Axis(bool up) => transform.rotation * (up ? Vector3.up : Vector3.right);

        public Bounds bounds
        {
            get
            {
                Shape(out Vector2 a, out Vector2 b, out float r);
                Vector2 min = new(Math.Min(a.x, b.x) - r, Math.Min(a.y, b.y) - r), max = new(Math.Max(a.x, b.x) + r, Math.Max(a.y, b.y) + r);
                return new(new Vector3((min.x + max.x) * .5f, (min.y + max.y) * .5f, transform.position.z), new Vector3(max.x - min.x, max.y - min.y, 0f));
            }
        }

        public Vector2 ClosestPoint(Vector2 position)
        {
            Shape(out Vector2 a, out Vector2 b, out float r);
            Vector2 on = Physics2D.OnSegment(position, a, b), away = position - on;
            return away.sqrMagnitude <= r * r ? position : on + away.normalized * r;
        }

        internal static IEnumerable<Collider2D> Active()
        {
            All.RemoveAll(c => c == null);
            foreach (Collider2D c in All.ToArray()) if (c != null && c.isActiveAndEnabled) yield return c;
        }
    }

    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new(.5f, 1f);
        public CapsuleDirection2D direction { get; set; }
        internal override void Shape(out Vector2 a, out Vector2 b, out float radius)
        {
            Vector3 s = transform.lossyScale;
            Physics2D.Capsule(Center, new Vector2(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y)), direction, Axis(direction == CapsuleDirection2D.Vertical), out a, out b, out radius);
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = .5f;
        internal override void Shape(out Vector2 a, out Vector2 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            a = b = Center;
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y));
        }
    }

    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public Vector2 linearVelocity { get; set; }
        // The physics step: a moving body goes its velocity's way (nothing stops it: the stand-in has no collision response).
        internal static void Step()
        {
            // Only velocity moves a body in this stub, while Unity also applies gravity, scaled by
            // gravityScale, to dynamic bodies.
            foreach (Rigidbody2D body in Object.Search<Rigidbody2D>(false))
                if (body.bodyType != RigidbodyType2D.Static && body.linearVelocity != Vector2.zero) body.position += body.linearVelocity * Time.fixedDeltaTime;
        }
        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }
    }

    /// <summary>
    /// Hits carry only collider, distance and normal in this stub, while Unity's RaycastHit2D also
    /// reports point, centroid and fraction.
    /// </summary>
    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public float distance { get; set; }
        public Vector2 normal { get; set; }
        public Rigidbody2D rigidbody => collider != null ? collider.GetComponentInParent<Rigidbody2D>() : null;
    }

    public struct ContactFilter2D
    {
        public bool useTriggers;
        internal bool useLayerMask;
        internal LayerMask layerMask;
        public void SetLayerMask(LayerMask layerMask) { this.layerMask = layerMask; useLayerMask = true; }
        internal bool Accepts(Collider2D c) => (useTriggers || !c.isTrigger) && (!useLayerMask || (layerMask.value & (1 << c.gameObject.layer)) != 0);
    }

    public static class Physics2D
    {
        /// <summary>
        /// Every layer is reported as colliding with every layer here, while Unity returns the row
        /// of the layer collision matrix set in the project's Physics 2D settings.
        /// </summary>
        public static int GetLayerCollisionMask(int layer) => ~0;

        public static int Linecast(Vector2 start, Vector2 end, ContactFilter2D contactFilter, RaycastHit2D[] results)
        {
            Vector2 line = end - start;
            float length = line.magnitude;
            return Cast(start, start, 0f, length > 0f ? line / length : Vector2.zero, length, contactFilter, results);
        }

        public static int CapsuleCast(Vector2 origin, Vector2 size, CapsuleDirection2D capsuleDirection, float angle, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance)
        {
            float turn = angle * MathF.PI / 180f;
            Vector2 up = capsuleDirection == CapsuleDirection2D.Vertical ? new(-MathF.Sin(turn), MathF.Cos(turn)) : new(MathF.Cos(turn), MathF.Sin(turn));
            Capsule(origin, new Vector2(Math.Abs(size.x), Math.Abs(size.y)), capsuleDirection, up, out Vector2 a, out Vector2 b, out float radius);
            return Cast(a, b, radius, direction.normalized, distance, contactFilter, results);
        }

        internal static void Capsule(Vector2 center, Vector2 size, CapsuleDirection2D direction, Vector2 axis, out Vector2 a, out Vector2 b, out float radius)
        {
            bool vertical = direction == CapsuleDirection2D.Vertical;
            radius = (vertical ? size.x : size.y) * .5f;
            Vector2 half = axis * Math.Max(0f, (vertical ? size.y : size.x) * .5f - radius);
            a = center - half; b = center + half;
        }

        internal static Vector2 OnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float l = ab.sqrMagnitude;
            return l <= 0f ? a : a + ab * Math.Clamp(Vector2.Dot(p - a, ab) / l, 0f, 1f);
        }

        // Sweeps the capsule a..b (radius r) along dir for up to distance against every live collider; hits sorted by distance.
        // A shape already touched at the start is hit at distance 0 with the normal against dir, as Unity's docs say.
        private static int Cast(Vector2 a, Vector2 b, float r, Vector2 dir, float distance, ContactFilter2D filter, RaycastHit2D[] results)
        {
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D c in Collider2D.Active())
            {
                if (!filter.Accepts(c)) continue;
                c.Shape(out Vector2 c0, out Vector2 c1, out float cr);
                if (Sweep(a, b, r, dir, distance, c0, c1, cr, out float t, out Vector2 normal))
                    hits.Add(new RaycastHit2D { collider = c, distance = t, normal = normal });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        // The moving capsule touches the shape where its centre meets the Minkowski difference: the parallelogram
        // {c - u} of the shape's segment c and the mover's half-segment u, inflated by both radii.
        private static bool Sweep(Vector2 a, Vector2 b, float r, Vector2 dir, float distance, Vector2 c0, Vector2 c1, float cr, out float t, out Vector2 normal)
        {
            Vector2 mid = (a + b) * .5f, u = (b - a) * .5f;
            float reach = r + cr;
            Vector2[] q = { c0 + u, c1 + u, c1 - u, c0 - u };
            t = float.MaxValue;
            if (Inside(mid, q) || Near(mid, q, reach)) t = 0f;
            else
                for (int i = 0; i < 4; i++)
                    if (RayCapsule(mid, dir, q[i], q[(i + 1) % 4], reach, out float hit) && hit < t) t = hit;
            normal = -dir;
            if (t > distance) return false;
            if (t > 0f) { SegmentPair(a + dir * t, b + dir * t, c0, c1, out Vector2 p, out Vector2 s); if ((p - s).sqrMagnitude > 1e-12f) normal = (p - s).normalized; }
            return true;
        }

        private static bool Near(Vector2 p, Vector2[] q, float reach)
        {
            for (int i = 0; i < 4; i++) if ((p - OnSegment(p, q[i], q[(i + 1) % 4])).sqrMagnitude <= reach * reach) return true;
            return false;
        }

        private static bool Inside(Vector2 p, Vector2[] q)
        {
            int sign = 0;
            for (int i = 0; i < 4; i++)
            {
                Vector2 e = q[(i + 1) % 4] - q[i], d = p - q[i];
                float cross = e.x * d.y - e.y * d.x;
                if (Math.Abs(cross) < 1e-9f) continue;
                int s = Math.Sign(cross);
                if (sign != 0 && s != sign) return false;
                sign = s;
            }
            return sign != 0;
        }

        // First t >= 0 at which p + dir*t enters the capsule e0..e1 of radius r (p starts outside it).
        private static bool RayCapsule(Vector2 p, Vector2 dir, Vector2 e0, Vector2 e1, float r, out float t)
        {
            t = float.MaxValue;
            foreach (Vector2 c in new[] { e0, e1 })
            {
                Vector2 m = p - c;
                float bq = Vector2.Dot(m, dir), cq = m.sqrMagnitude - r * r, disc = bq * bq - cq;
                if (disc >= 0f) { float hit = -bq - MathF.Sqrt(disc); if (hit >= 0f && hit < t) t = hit; }
            }
            Vector2 e = e1 - e0;
            float len = e.magnitude;
            if (len > 1e-9f)
            {
                Vector2 along = e / len, side = new(-along.y, along.x);
                foreach (float k in new[] { r, -r })
                {
                    float rate = Vector2.Dot(dir, side), gap = Vector2.Dot(p - e0, side) - k;
                    if (Math.Abs(rate) < 1e-12f) continue;
                    float hit = -gap / rate;
                    if (hit < 0f || hit >= t) continue;
                    float at = Vector2.Dot(p + dir * hit - e0, along);
                    if (at >= 0f && at <= len) t = hit;
                }
            }
            return t < float.MaxValue;
        }

        private static void SegmentPair(Vector2 a0, Vector2 a1, Vector2 b0, Vector2 b1, out Vector2 p, out Vector2 q)
        {
            p = a0; q = OnSegment(a0, b0, b1);
            float best = (p - q).sqrMagnitude;
            foreach (var (x, y) in new[] { (a1, OnSegment(a1, b0, b1)), (OnSegment(b0, a0, a1), b0), (OnSegment(b1, a0, a1), b1) })
                if ((x - y).sqrMagnitude < best) { best = (x - y).sqrMagnitude; p = x; q = y; }
            Vector2 da = a1 - a0, db = b1 - b0;
            float denom = da.x * db.y - da.y * db.x;
            if (Math.Abs(denom) < 1e-12f) return;
            Vector2 w = b0 - a0;
            float s = (w.x * db.y - w.y * db.x) / denom, u = (w.x * da.y - w.y * da.x) / denom;
            if (s >= 0f && s <= 1f && u >= 0f && u <= 1f) p = q = a0 + da * s;
        }
    }
}
