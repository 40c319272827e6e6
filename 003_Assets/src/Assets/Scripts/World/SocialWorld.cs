/*
 * Draws a screen-space fog ring around the presented sight, and holds plain authored data for
 * Social terminals and the world's node graph. SocialFogRenderer builds a fixed mesh once in
 * Awake. Each LateUpdate it reads the current sight from PresentationSight and asks
 * FogRefreshRules whether to redraw. When it redraws, it casts one ray per spoke, eases each ray's
 * reveal distance over time, and uploads the vertices. Optional performance counters are enabled
 * only from environment variables read in Awake, and are written to a JSON file in OnDestroy. The
 * two smaller components only validate and store values they are given.
 */
using System;
using System.Collections.Generic;
using Actor.Networking;
using Actor.Presentation;
using UnityEngine;
using UnityEngine.Rendering;

namespace Actor.World
{
    /// <summary>
    /// The mesh has Rays+1 spokes of three vertices each: slot 0 is the feathered inner point, slot
    /// 1 is the reveal boundary, and slot 2 is a far point 64 units out. The extra spoke repeats
    /// angle 0 so the ring closes.
    /// </summary>
    public sealed class SocialFogRenderer : MonoBehaviour
    {
        const int Rays = 192;
        [SerializeField] float radius = 3.5f;
        [SerializeField, Range(1, 72)] float featherPixels = 52f;
        readonly Vector3[] vertices = new Vector3[(Rays + 1) * 3];
        readonly Color[] colors = new Color[(Rays + 1) * 3];
        readonly Vector2[] directions = new Vector2[Rays + 1];
        readonly float[] displayedDistances = new float[Rays + 1];
        Mesh mesh;
        Material material;
        MeshRenderer view;
        Camera viewCamera;
        double nextRefresh;
        double previousRefresh;
        bool initialized;
        Vector2 previousEye;
        ulong previousEpoch;
        float previousRadius;
        bool opening;
        FogPerformanceCounters performance;
        string performancePath;
        bool legacyTiming;

        [System.Runtime.InteropServices.DllImport("libc",
            EntryPoint = "fchmod", SetLastError = true)]
        static extern int PrivateFileMode(int descriptor, uint mode);

        /// <summary>
        /// Returns false while the renderer is absent or hidden. Otherwise it compares the eye and
        /// epoch of the last drawn frame against the caller's values, using the shared presentation
        /// rule.
        /// </summary>
        public bool MatchesPresentedSight(Vector2 eye, ulong epoch)
        {
            return view != null && view.enabled &&
                BroadcastPresentationRules.FogMatches(previousEpoch, previousEye.x,
                    previousEye.y, epoch, eye.x, eye.y, initialized);
        }

        /// <summary>
        /// Non-finite input falls back to 3.5, and other values are clamped to 1–20; for example,
        /// 25 becomes 20.
        /// </summary>
        public void Configure(float value) =>
            radius = float.IsFinite(value) ? Mathf.Clamp(value, 1f, 20f) : 3.5f;

        void Awake()
        {
            // With no graphics device the component turns itself off before creating a mesh, so
            // LateUpdate and OnDestroy find null fields.
            if (Application.isBatchMode ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                enabled = false;
                return;
            }

            // Spoke i sits at i·2π/192, so the last spoke (i = 192) lands on 2π and lines up with
            // spoke 0.
            for (int i = 0; i <= Rays; i++)
            {
                float angle = i * Mathf.PI * 2f / Rays;
                directions[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }

            string requestedReport = Environment.GetEnvironmentVariable("ACTOR_FOG_PERF_REPORT");
            string variant = Environment.GetEnvironmentVariable("ACTOR_FOG_PERF_VARIANT");
            // Child processes must not inherit or observe diagnostic authority.
            Environment.SetEnvironmentVariable("ACTOR_FOG_PERF_REPORT", null);
            Environment.SetEnvironmentVariable("ACTOR_FOG_PERF_VARIANT", null);
            // Counters are created only for an acceptable path and a variant that is empty or
            // exactly "legacy30"; any other variant leaves diagnostics off.
            if (SafePerformancePath(requestedReport) &&
                (string.IsNullOrEmpty(variant) || variant == "legacy30"))
            {
                performancePath = requestedReport;
                performance = new FogPerformanceCounters();
                legacyTiming = variant == "legacy30";
            }

            mesh = new Mesh { name = "Social Visibility Fog" };
            mesh.MarkDynamic();
            var stationFog = Resources.Load<Material>("Art/StationFog");
            // The asset is cloned, or a fallback shader is used, so that the Destroy in OnDestroy
            // only releases a runtime material.
            material = stationFog != null && stationFog.shader.isSupported
                ? new Material(stationFog)
                : new Material(Shader.Find("Sprites/Default"));
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            view = gameObject.AddComponent<MeshRenderer>();
            view.sharedMaterial = material;
            view.sortingOrder = 2000;
            // Colors are set once and never change; each frame only moves vertices, so the
            // gradient follows the vertex slots.
            SetColors(colors);
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.triangles = CreateTriangles();
        }

        static void SetColors(Color[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                // Slot 0 (inner feather point) is transparent and slots 1 and 2 are black. The
                // band between slots 0 and 1 therefore fades from clear to opaque, and the area
                // inside slot 0 stays uncovered.
                values[i] = i % 3 == 0 ? Color.clear : Color.black;
            }
        }

        /// <summary>
        /// Four triangles per spoke pair, giving Rays·12 indices. The first two fill the opaque
        /// band between boundary and far point (slots 1, 2 of spokes i and i+1). The last two fill
        /// the feather band (slots 0, 1).
        /// </summary>
        static int[] CreateTriangles()
        {
            var result = new int[Rays * 12];
            for (int i = 0; i < Rays; i++)
            {
                int write = i * 12;
                int center = i * 3;
                result[write + 0] = center + 1; result[write + 1] = center + 2; result[write + 2] = center + 4;
                result[write + 3] = center + 2; result[write + 4] = center + 5; result[write + 5] = center + 4;
                result[write + 6] = center + 0; result[write + 7] = center + 1; result[write + 8] = center + 3;
                result[write + 9] = center + 1; result[write + 10] = center + 4; result[write + 11] = center + 3;
            }
            return result;
        }

        static float FeatherWorldWidth(float pixels, float orthographicSize, int pixelHeight) =>
            StationAtmosphereRules.FeatherWorldWidth(
                pixels, orthographicSize, pixelHeight);

        /// <summary>
        /// Returns a point on the segment from center toward endpoint, pulled in by the feather
        /// width. Degenerate input skips the inset: a bad width or infinite distance keeps the
        /// endpoint, and a near-zero distance collapses to the center.
        /// </summary>
        static Vector2 Inset(Vector2 center, Vector2 endpoint, float width)
        {
            if (!float.IsFinite(width) || width <= 0f) return endpoint;
            Vector2 delta = endpoint - center;
            float distance = delta.magnitude;
            if (distance <= 0.000001f) return center;
            if (!float.IsFinite(distance)) return endpoint;
            return center + delta * StationAtmosphereRules.InwardFeatherInsetFraction(width, distance);
        }

        void LateUpdate()
        {
            if (view == null) return;
            long callbackTicks = performance != null ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            double writeMilliseconds = 0, uploadMilliseconds = 0;
            int written = 0;
            bool rewrote = false, meshChanged = false;
            bool presented = PresentationSight.TryGet(
                out Vector2 eye, out float sightRadius, out ulong sightEpoch, false);
            bool viewerPresentsSight = PresentationSight.Observer;
            // Fog shows whenever sight is presented or the viewer is an observer; hiding it also
            // clears initialized, so the next shown frame starts fresh.
            view.enabled = presented || viewerPresentsSight;
            if (!view.enabled) { initialized = false; return; }

            try
            {
                // Nobody's field may ever inherit another body's eye,
                // cached points, timestamps, or feather decision.
                if (initialized &&
                    (!presented || sightEpoch != previousEpoch))
                {
                    for (int i = 0; i <= Rays; i++)
                    {
                        Vector2 distant = eye + directions[i] * 64f;
                        vertices[i * 3] = vertices[i * 3 + 1] =
                            new Vector3(eye.x, eye.y, -1f);
                        vertices[i * 3 + 2] = new Vector3(distant.x, distant.y, -1f);
                    }
                    initialized = false;
                    mesh.vertices = vertices;
                    mesh.RecalculateBounds();
                }

                double now = Time.realtimeSinceStartupAsDouble;
                if (presented) Configure(sightRadius);
                meshChanged = eye.x != previousEye.x || eye.y != previousEye.y ||
                    sightEpoch != previousEpoch || radius != previousRadius;
                // Returning here still runs the finally block, so skipped frames are recorded too.
                if (!FogRefreshRules.Refresh(
                        viewerPresentsSight, legacyTiming, initialized, meshChanged,
                        opening, now, nextRefresh))
                    return;
                // Observers and legacy timing redraw at a fixed 30 Hz (now + 0.0333 s); otherwise
                // the idle deadline comes from the shared rule.
                nextRefresh = viewerPresentsSight || legacyTiming
                    ? now + 1.0 / 30.0
                    : FogRefreshRules.NextIdleDeadline(now, nextRefresh);

                float elapsed = (float)(now - previousRefresh);
                previousRefresh = now;
                // Easing continues only for the same presented epoch and an eye move of at most
                // 0.5 units (squared 0.25). Any larger jump resets every ray's displayed distance.
                bool continuous = initialized && sightEpoch == previousEpoch &&
                    (eye - previousEye).sqrMagnitude <= 0.25f && presented;
                bool reset = !continuous;
                if (viewCamera == null || !viewCamera.isActiveAndEnabled) viewCamera = Camera.main;
                // The feather width is derived from pixels, so it needs an orthographic camera;
                // with any other camera the width is 0 and Inset returns the boundary unchanged.
                float feather = viewCamera != null && viewCamera.orthographic
                    ? FeatherWorldWidth(
                        featherPixels, viewCamera.orthographicSize,
                        viewCamera.pixelHeight)
                    : 0f;
                // Vertices are written in world coordinates, so the object must sit at the origin
                // for them to land where computed.
                transform.position = Vector3.zero;
                long geometryTicks = performance != null ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
                // opening records whether any ray is still short of its target distance. It feeds
                // the next Refresh decision so the animation keeps drawing until it finishes.
                opening = false;
                for (int i = 0; i <= Rays; i++)
                {
                    Vector2 direction = directions[i], boundary = presented
                        ? SocialVisibilitySystem.SightEndpoint(eye, eye + direction * radius) : eye;
                    float distance = Vector2.Distance(eye, boundary);
                    float displayed = TemporalFogRules.Step(distance, displayedDistances[i], elapsed, reset);
                    if (!viewerPresentsSight && !legacyTiming)
                    {
                        displayed = FogRefreshRules.FinishOpening(
                            distance, displayed);
                    }
                    opening |= displayed < distance;
                    displayedDistances[i] = displayed;
                    Vector2 reveal = eye + direction * displayed;
                    Vector2 soft = Inset(eye, reveal, feather);
                    vertices[i * 3] = new Vector3(soft.x, soft.y, -1f);
                    vertices[i * 3 + 1] = new Vector3(reveal.x, reveal.y, -1f);
                    Vector2 edge = eye + direction * 64f;
                    vertices[i * 3 + 2] = new Vector3(edge.x, edge.y, -1f);
                }
                if (performance != null) writeMilliseconds = Milliseconds(geometryTicks);
                written = presented ? Rays + 1 : 0;
                rewrote = true;
                // Only a presented sight counts as initialized, so a frame drawn for an observer
                // with no sight is treated as discontinuous next time.
                initialized = presented;
                previousEye = eye;
                previousEpoch = sightEpoch;
                previousRadius = radius;
                long uploadTicks = performance != null ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
                mesh.vertices = vertices;
                mesh.RecalculateBounds();
                if (performance != null) uploadMilliseconds = Milliseconds(uploadTicks);
            }
            finally
            {
                if (performance != null && presented && !viewerPresentsSight)
                {
                    if (viewCamera == null)
                    {
                        viewCamera = Camera.main;
                    }
                    // World-to-pixel scale for an orthographic camera; for example, 1080 pixels
                    // over a size of 5 gives 1080 / 10 = 108 pixels per unit. Without such a
                    // camera the motion figure is 0.
                    double pixelsPerWorldUnit = viewCamera != null &&
                        viewCamera.orthographic && viewCamera.orthographicSize > 0f
                        ? viewCamera.pixelHeight
                            / (2.0 * viewCamera.orthographicSize)
                        : 0.0;
                    performance.Record(
                        Time.realtimeSinceStartupAsDouble,
                        Milliseconds(callbackTicks),
                        writeMilliseconds,
                        uploadMilliseconds,
                        written,
                        rewrote,
                        meshChanged,
                        Vector2.Distance(eye, previousEye) * pixelsPerWorldUnit);
                }
            }
        }

        /// <summary>
        /// Converts elapsed Stopwatch ticks to milliseconds using the timer's own frequency.
        /// </summary>
        static double Milliseconds(long started) =>
            (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 /
            System.Diagnostics.Stopwatch.Frequency;

        static bool SafePerformancePath(string path)
        {
            try
            {
                // The path must be at most 1024 characters, absolute, already in full normalized
                // form, end in .json, and name nothing that exists yet. Any exception while
                // checking also yields false.
                if (string.IsNullOrEmpty(path) || path.Length > 1024 ||
                    !System.IO.Path.IsPathRooted(path) ||
                    System.IO.Path.GetFullPath(path) != path ||
                    System.IO.Path.GetExtension(path) != ".json" ||
                    System.IO.File.Exists(path) ||
                    System.IO.Directory.Exists(path))
                {
                    return false;
                }
                var parent = new System.IO.DirectoryInfo(
                    System.IO.Path.GetDirectoryName(path));
                if (!parent.Exists) return false;
                // Walks from the parent up to the root and rejects the path if any ancestor is a
                // reparse point, such as a symbolic link or junction.
                for (var current = parent; current != null;
                    current = current.Parent)
                {
                    if ((current.Attributes &
                         System.IO.FileAttributes.ReparsePoint) != 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        void OnDestroy()
        {
            if (performance != null && performancePath != null)
            {
                try
                {
                    // The path is checked again at write time. CreateNew then throws if the file
                    // has appeared meanwhile, and the empty catch drops the report.
                    if (SafePerformancePath(performancePath))
                    {
                        using (var file = new System.IO.FileStream(
                            performancePath, System.IO.FileMode.CreateNew,
                            System.IO.FileAccess.Write, System.IO.FileShare.None))
                        {
                            // On macOS and Linux players the file is set to mode 0600 (octal, 384
                            // decimal) before any bytes are written. If that call fails, the file
                            // is left empty. Other platforms write without it.
                            if ((Application.platform != RuntimePlatform.OSXPlayer &&
                                 Application.platform != RuntimePlatform.LinuxPlayer) ||
                                PrivateFileMode(
                                    file.SafeFileHandle.DangerousGetHandle().ToInt32(),
                                    (uint)Convert.ToInt32("0600", 8)) == 0)
                            {
                                byte[] encoded = System.Text.Encoding.UTF8.GetBytes(
                                    JsonUtility.ToJson(performance.Snapshot(legacyTiming), true));
                                file.Write(encoded, 0, encoded.Length);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            // The mesh and the material clone were made at runtime, so they are released here
            // explicitly.
            if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
        }
    }

    public sealed class SocialTerminal2D : MonoBehaviour
    {
        [SerializeField] string entityId;
        [SerializeField] string roomId;
        [SerializeField] string kind;
        [SerializeField] string taskId;
        [SerializeField] Vector2 approachPoint;

        public string EntityId => entityId;
        public string RoomId => roomId;
        public string Kind => kind;
        /// <summary>
        /// A null task id reads as an empty string.
        /// </summary>
        public string TaskId => taskId ?? "";
        public Vector2 InteractionPoint => transform.position;
        public Vector2 ApproachPoint => approachPoint;
        public float Radius => 1.25f;

        public void Configure(string id, string room, string terminalKind, string task, Vector2 rootApproach)
        {
            // Ids and rooms must be non-blank, the kind must be one of three literals, and only
            // "task" terminals require a task id. Invalid input throws and leaves every field
            // unchanged.
            bool invalid = string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(room) ||
                (terminalKind != "task" && terminalKind != "meeting" && terminalKind != "life-support") ||
                (terminalKind == "task" && string.IsNullOrWhiteSpace(task));
            if (invalid) throw new ArgumentException("Invalid authored Social terminal.");
            // Non-task kinds always store an empty task id, whatever was passed.
            entityId = id; roomId = room; kind = terminalKind; taskId = terminalKind == "task" ? task : ""; approachPoint = rootApproach;
        }
    }

    public sealed class SocialWorldDefinition : MonoBehaviour
    {
        [Serializable] public struct Node { public string id; public string roomId; public Vector2 rootPosition; }
        [Serializable] public struct Edge { public string from; public string to; }
        [SerializeField] Node[] nodes = Array.Empty<Node>();
        [SerializeField] Edge[] edges = Array.Empty<Edge>();
        [SerializeField] Vector2 capsuleOffset;
        public IReadOnlyList<Node> Nodes => nodes; public IReadOnlyList<Edge> Edges => edges; public Vector2 CapsuleOffset => capsuleOffset;
        /// <summary>
        /// Keeps the caller's arrays as given, with no copy or validation, so later edits to those
        /// arrays show through Nodes and Edges.
        /// </summary>
        public void Configure(Node[] authoredNodes, Edge[] authoredEdges, Vector2 offset) { nodes = authoredNodes; edges = authoredEdges; capsuleOffset = offset; }
    }
}
