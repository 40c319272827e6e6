/*
 * Shows a sprite only while the local sight eye can see a configured surface. That surface is
 * either a front segment with an outward normal, or in volume mode the sprite's bounds around a
 * housing collider. Each LateUpdate reads the eye and range and runs the pure tests in
 * StaticSurfaceRules, using Clear as the line-of-sight callback. On success it passes eye, range,
 * mode and segment endpoints to the material through a property block. Clear casts from the stored
 * eye, so the eye must be refreshed before any test runs.
 */
using System;
using Actor.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace Actor.Presentation
{
    [RequireComponent(typeof(SpriteRenderer))]
    [DisallowMultipleComponent]
    public sealed class StaticSurfaceArt : MonoBehaviour
    {
        [SerializeField] Vector2 frontStart;
        [SerializeField] Vector2 frontEnd;
        [SerializeField] Vector2 frontNormal;
        [SerializeField] bool volume;
        /// <summary>
        /// In volume mode Clear ignores hits on this collider, so the housing does not block sight
        /// of itself.
        /// </summary>
        [SerializeField] CircleCollider2D ownHousing;
        SpriteRenderer view; MaterialPropertyBlock block;
        /// <summary>
        /// Fixed hit buffer; a cast that fills all 128 slots is treated as blocked.
        /// </summary>
        readonly RaycastHit2D[] hits = new RaycastHit2D[128];
        /// <summary>
        /// Cached once in Awake so LateUpdate hands the same delegate to the rules every frame.
        /// </summary>
        Func<float, float, bool> clearQuery;
        Vector2 eye;
        /// <summary>
        /// Switches to segment mode.
        /// </summary>
        public void Configure(Vector2 start, Vector2 end, Vector2 normal) { frontStart = start; frontEnd = end; frontNormal = normal; volume = false; }
        /// <summary>
        /// Switches to volume mode; the stored segment endpoints are still sent to the shader.
        /// </summary>
        public void ConfigureHousing(CircleCollider2D housing) { volume = true; ownHousing = housing; }
        void Awake()
        {
            view = GetComponent<SpriteRenderer>();
            clearQuery = Clear;
            // Headless, null-graphics and networked instances hide the sprite and stop updating.
            if (Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || GetComponentInParent<NetworkObject>() != null) { view.enabled = false; enabled = false; return; }
            // Starts hidden until the first visibility test passes.
            block = new MaterialPropertyBlock(); view.enabled = false;
        }
        void LateUpdate()
        {
            if (view == null) return;
            // Fills eye and range; when no sight is available the surface is hidden.
            var available = PresentationSight.TryGet(out eye, out var range, out _, strict: true);
            if (!available) { view.enabled = false; return; }
            var bounds = view.bounds;
            if (!float.IsFinite(eye.x) || !float.IsFinite(eye.y) || !float.IsFinite(range) || range <= 0f) { view.enabled = false; return; }
            if (volume)
            {
                // Volume mode needs an active housing that also carries an occluder component.
                available = ownHousing != null && ownHousing.isActiveAndEnabled && ownHousing.GetComponent<SocialVisibilityOccluder>() != null;
                if (available)
                {
                    // The direction runs from the housing's nearest point out to the eye. If the
                    // eye sits at that point the direction is zero and the 0.5 check fails. The
                    // probe 0.06 units outward from the edge must be clear before the bounds test
                    // runs.
                    var nearest = ownHousing.ClosestPoint(eye); var inward = (eye - nearest).normalized;
                    available = inward.sqrMagnitude > .5f && Clear(nearest.x + inward.x * .06f, nearest.y + inward.y * .06f)
                                && StaticSurfaceRules.Bounds(eye.x, eye.y, range, bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y, clearQuery);
                }
            }
            else available = StaticSurfaceRules.Segment(eye.x, eye.y, range, frontStart.x, frontStart.y, frontEnd.x, frontEnd.y, frontNormal.x, frontNormal.y, clearQuery);
            // Shader values are written only while the surface is shown.
            view.enabled = available; if (!available) return;
            view.sortingOrder = 2001;
            view.GetPropertyBlock(block);
            // The w component tells the shader the mode: 1 for segment, 0 for volume.
            block.SetVector("_SurfaceEye", new Vector4(eye.x, eye.y, range, volume ? 0f : 1f));
            block.SetVector("_SurfaceStart", new Vector4(frontStart.x, frontStart.y, 0f, 0f));
            block.SetVector("_SurfaceEnd", new Vector4(frontEnd.x, frontEnd.y, 0f, 0f));
            view.SetPropertyBlock(block);
        }
        /// <summary>
        /// Line-casts from the eye, ignoring triggers; any hit whose parents include an active
        /// occluder blocks, except the own housing in volume mode.
        /// </summary>
        bool Clear(float x, float y)
        {
            var count = Physics2D.Linecast(eye, new Vector2(x, y), new ContactFilter2D { useTriggers = false }, hits);
            if (count == hits.Length) return false;
            for (var i = 0; i < count; i++)
            {
                var collider = hits[i].collider;
                if (volume && collider == ownHousing) continue;
                if (collider != null && collider.GetComponentInParent<SocialVisibilityOccluder>() is { isActiveAndEnabled: true }) return false;
            }
            return true;
        }
        void OnDisable() { if (view != null) view.enabled = false; }
    }

    /// <summary>
    /// Range, facing and line-of-sight tests for a surface segment or a bounding rectangle.
    /// </summary>
    public static class StaticSurfaceRules
    {
        /// <summary>
        /// Rejects non-finite input and segments shorter than 0.01 units. It also rejects a normal
        /// whose squared length is under 0.5, and an eye on or behind the front at the midpoint.
        /// The eye's distance to the nearest segment point must be within radius, and five samples
        /// at 0, 1/4, 1/2, 3/4 and 1 along the segment must be clear. Eye (0,2), segment
        /// (-1,0)-(1,0), normal (0,1) and radius 3 give facing 2 and distance 2, so only the
        /// samples decide.
        /// </summary>
        public static bool Segment(float x, float y, float radius, float ax, float ay, float bx, float by, float nx, float ny, Func<float, float, bool> clear)
        {
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(radius) || !float.IsFinite(ax) || !float.IsFinite(ay)
                || !float.IsFinite(bx) || !float.IsFinite(by) || !float.IsFinite(nx) || !float.IsFinite(ny) || radius <= 0 || clear == null) return false;
            var dx = bx - ax; var dy = by - ay;
            var lengthSquared = dx * dx + dy * dy;
            if (lengthSquared < .0001f || nx * nx + ny * ny < .5f || (x - (ax + bx) * .5f) * nx + (y - (ay + by) * .5f) * ny <= 0) return false;
            var along = Math.Clamp(((x - ax) * dx + (y - ay) * dy) / lengthSquared, 0f, 1f);
            if (Squared(x - ax - dx * along, y - ay - dy * along) > radius * radius) return false;
            for (var sample = 0; sample < 5; sample++) if (!clear(ax + dx * sample / 4f, ay + dy * sample / 4f)) return false;
            return true;
        }
        /// <summary>
        /// The distance from the eye to the nearest point of the rectangle, zero when inside, must
        /// be within radius. Then all four corners and the centre must be clear.
        /// </summary>
        public static bool Bounds(float x, float y, float radius, float minX, float minY, float maxX, float maxY, Func<float, float, bool> clear)
        {
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(radius) || !float.IsFinite(minX) || !float.IsFinite(minY)
                || !float.IsFinite(maxX) || !float.IsFinite(maxY) || radius <= 0 || minX >= maxX || minY >= maxY || clear == null) return false;
            if (Squared(x - Math.Clamp(x, minX, maxX), y - Math.Clamp(y, minY, maxY)) > radius * radius) return false;
            return clear(minX, minY) && clear(maxX, minY) && clear(minX, maxY) && clear(maxX, maxY) && clear((minX + maxX) * .5f, (minY + maxY) * .5f);
        }
        static float Squared(float x, float y) => x * x + y * y;
    }
}
