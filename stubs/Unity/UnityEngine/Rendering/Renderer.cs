// Stand-in for Unity's Sprite and renderers (Renderer, SpriteRenderer, MeshRenderer), written from the scripts' calls and Unity's public docs: what they would show, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0 }

    public class Sprite : Object
    {
        private Vector2 normalizedPivot;
        internal float pixelsPerUnit;
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot => new(normalizedPivot.x * rect.width, normalizedPivot.y * rect.height);

        /// <summary>
        /// There is no check that rect lies inside the texture, whereas Unity gives null with an
        /// error for such a rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect, normalizedPivot = pivot, pixelsPerUnit = pixelsPerUnit };
        /// <summary>
        /// extrude and meshType are ignored, since no sprite mesh is built here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit);
    }

    public class Renderer : Component
    {
        private readonly Dictionary<int, object> block = new();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public virtual Bounds bounds => new(transform.position, Vector3.zero);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.Clear();
            if (properties != null) foreach (var p in properties.Values) block[p.Key] = p.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Values.Clear();
            foreach (var p in block) dest.Values[p.Key] = p.Value;
        }

        internal Bounds World(Vector3 min, Vector3 max)
        {
            Vector3 lo = new(float.MaxValue, float.MaxValue, float.MaxValue), hi = new(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = transform.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
                lo = new(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
                hi = new(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
            }
            return new((lo + hi) * .5f, hi - lo);
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (!sprite) return base.bounds;
                float ppu = sprite.pixelsPerUnit, x0 = -sprite.pivot.x / ppu, y0 = -sprite.pivot.y / ppu, x1 = x0 + sprite.rect.width / ppu, y1 = y0 + sprite.rect.height / ppu;
                if (flipX) (x0, x1) = (-x1, -x0);
                if (flipY) (y0, y1) = (-y1, -y0);
                return World(new Vector3(x0, y0, 0f), new Vector3(x1, y1, 0f));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds => GetComponent<MeshFilter>() is { } filter && filter && filter.sharedMesh
            ? World(filter.sharedMesh.bounds.min, filter.sharedMesh.bounds.max) : base.bounds;
    }
}
