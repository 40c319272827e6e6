// Stand-in for Unity's Camera, Light, RenderPipelineManager and the URP camera data, written from the scripts' calls and Unity's public docs: real projection math, the render phase only raises the camera events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { SolidColor = 2 }
    public enum LightType { Directional = 1 }
    public enum LightShadows { Soft = 2 }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> all = new();
        private float? fixedAspect;
        public Camera() => all.Add(this);

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new(0f, 0f, 1f, 1f);
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; } = new(.19f, .3f, .47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        private float TargetWidth => targetTexture ? targetTexture.width : Screen.width;
        private float TargetHeight => targetTexture ? targetTexture.height : Screen.height;
        private float PixelWidth => TargetWidth * Math.Clamp(rect.width, 0f, 1f);
        public int pixelHeight => (int)Math.Round(TargetHeight * Math.Clamp(rect.height, 0f, 1f));
        public float aspect { get => fixedAspect ?? (pixelHeight > 0 ? PixelWidth / pixelHeight : 1f); set => fixedAspect = value; }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                var m = new Matrix4x4();
                float n = nearClipPlane, f = farClipPlane;
                if (orthographic)
                {
                    m[0] = 1f / (orthographicSize * aspect); m[5] = 1f / orthographicSize;
                    m[10] = -2f / (f - n); m[14] = -(f + n) / (f - n); m[15] = 1f;
                }
                else
                {
                    float focal = 1f / MathF.Tan(fieldOfView * MathF.PI / 360f);
                    m[0] = focal / aspect; m[5] = focal;
                    m[10] = -(f + n) / (f - n); m[14] = -2f * f * n / (f - n); m[11] = -1f;
                }
                return m;
            }
        }

        /// <summary>
        /// Empty in this stub: projectionMatrix has no setter and is always rebuilt from the
        /// camera's fields, so there is nothing to reset, while Unity drops a custom matrix set
        /// earlier.
        /// </summary>
        public void ResetProjectionMatrix() { }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float x, y;
            if (orthographic) { x = v.x / (orthographicSize * aspect); y = v.y / orthographicSize; }
            else
            {
                float focal = 1f / MathF.Tan(fieldOfView * MathF.PI / 360f);
                x = v.x * focal / aspect / v.z; y = v.y * focal / v.z;
            }
            return new Vector3(rect.x * TargetWidth + (x + 1f) * .5f * PixelWidth, rect.y * TargetHeight + (y + 1f) * .5f * pixelHeight, v.z);
        }

        public static Camera main
        {
            get
            {
                all.RemoveAll(c => c == null);
                foreach (Camera c in all) if (c.isActiveAndEnabled && c.tag == "MainCamera") return c;
                return null;
            }
        }

        internal static void RenderAll()
        {
            all.RemoveAll(c => c == null);
            foreach (Camera c in all.Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToList())
                if (c) RenderPipelineManager.RaiseEndCameraRendering(c);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }

    public struct ScriptableRenderContext { }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        private static RenderPipelineAsset pipeline;
        /// <summary>
        /// The first read creates a URP asset, and that asset is returned every time in this stub,
        /// while Unity gives null when no render pipeline asset is set.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => pipeline ??= new Universal.UniversalRenderPipelineAsset();
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        internal static void RaiseEndCameraRendering(Camera camera) => endCameraRendering?.Invoke(default, camera);
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset { }
    public abstract class ScriptableRenderer { }
    public sealed class UniversalRenderer : ScriptableRenderer { }

    public class UniversalAdditionalCameraData : Component
    {
        public ScriptableRenderer scriptableRenderer { get; } = new UniversalRenderer();
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() is { } data && data ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
