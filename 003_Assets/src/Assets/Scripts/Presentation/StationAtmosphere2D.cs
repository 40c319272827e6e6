/*
 * Draws a static backdrop and ten service lamps as quads, and drives global shader values for an
 * active flag, an emergency level and an animation clock. Each Update checks whether presentation
 * is permitted through one of two sources. An observer uses a broadcast frame that must match the
 * session's expected scope and view epoch; a player uses the local player's own match object. The
 * resulting scope feeds StationAtmosphereRules, which eases the emergency level and snaps it when
 * the scope changes. Headless runs, missing materials or unsupported shaders disable the
 * component.
 */
using QuabeTra.ActorProtocol.V1;
using Actor.Networking;
using Actor.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace Actor.Presentation
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(40)]
    public sealed class StationAtmosphere2D : MonoBehaviour
    {
        static readonly int Active = Shader.PropertyToID("_ActorStationActive");
        static readonly int Emergency = Shader.PropertyToID("_ActorStationEmergency");
        static readonly int Clock = Shader.PropertyToID("_ActorStationTime");

        Mesh quad;
        readonly MeshRenderer[] lamps = new MeshRenderer[10];
        /// <summary>
        /// Eased emergency level in the range 0 to 1, written to the shader every frame.
        /// </summary>
        float emergency;
        /// <summary>
        /// Accumulated shader clock; it stops advancing while reduced motion is on.
        /// </summary>
        double animationTime;
        /// <summary>
        /// Set only after Awake has built everything; it gates Update and OnEnable.
        /// </summary>
        bool available;
        /// <summary>
        /// Last visibility written to the lamps, so they are toggled only when permission changes.
        /// </summary>
        bool shownLamps;
        /// <summary>
        /// Scope from the last permitted frame, or default after a denied frame.
        /// </summary>
        StationAtmosphereScope lastScope;

        void Awake()
        {
            if (Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { enabled = false; return; }
            var backdropMaterial = Resources.Load<Material>("Art/StationBackdrop");
            var lampMaterial = Resources.Load<Material>("Art/StationGlow");
            if (backdropMaterial == null || lampMaterial == null || !backdropMaterial.shader.isSupported || !lampMaterial.shader.isSupported) { enabled = false; return; }
            // Unit quad centred on the origin, shared by every renderer and destroyed in
            // OnDestroy.
            quad = new Mesh { name = "Static Station Atmosphere Quad" };
            quad.vertices = new[] { new Vector3(-.5f, -.5f), new Vector3(.5f, -.5f), new Vector3(.5f, .5f), new Vector3(-.5f, .5f) };
            quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            quad.RecalculateBounds();
            // A 128 by 128 backdrop at order -200 sits behind the lamps at -60.
            Create("Quiet Orbital Backdrop", new Vector2(2.55f, -2.925f),
                new Vector2(128f, 128f), backdropMaterial, -200);
            var lampPositions = new[]
            {
                new Vector2(-2.35f, -.45f), new Vector2(2.22f, .25f), new Vector2(-1.2f, -6.9f), new Vector2(.9f, -8.75f),
                new Vector2(5.65f, 4.25f), new Vector2(7.3f, 3f), new Vector2(4.5f, -6.6f), new Vector2(6.15f, -7.65f),
                new Vector2(6.44f, .8f), new Vector2(3.8f, -4.33f)
            };
            for (var index = 0; index < lamps.Length; index++)
            {
                lamps[index] = Create("Static Service Lamp " + (index + 1), lampPositions[index], new Vector2(1.5f, 1.25f), lampMaterial, -60);
                // Lamps start hidden until the first permitted frame.
                lamps[index].enabled = false;
            }
            available = true;
            // OnDisable clears this flag and OnEnable restores it once the build has succeeded.
            Shader.SetGlobalFloat(Active, 1);
        }
        void OnEnable()
        {
            if (available) Shader.SetGlobalFloat(Active, 1);
        }
        /// <summary>
        /// Creates a child at a world position with the shared quad, and turns shadows and probes
        /// off.
        /// </summary>
        MeshRenderer Create(string label, Vector2 position, Vector2 scale, Material material, int order)
        {
            var go = new GameObject(label); go.transform.SetParent(transform, false); go.transform.position = new Vector3(position.x, position.y, 0); go.transform.localScale = new Vector3(scale.x, scale.y, 1);
            go.AddComponent<MeshFilter>().sharedMesh = quad; var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.sortingOrder = order; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.lightProbeUsage = LightProbeUsage.Off; renderer.reflectionProbeUsage = ReflectionProbeUsage.Off; return renderer;
        }

        void Update()
        {
            if (!available) return;
            var permitted = PresentationSight.TryGet(out _, out _, out var viewEpoch, strict: true);
            var showEmergency = false;
            var scope = default(StationAtmosphereScope);
            // Observer path: the applied broadcast frame must exist, the session must be fresh,
            // the epoch must match and the scope identity must match the expected one.
            if (permitted && PresentationSight.Observer)
            {
                var frame = BroadcastViewPresenter.Current?.Applied;
                var session = NetworkManager.Singleton?.GetComponent<BroadcastSession>();
                permitted = frame?.Scope is not null && session != null && session.Fresh
                    && frame.Scope.ViewEpoch == viewEpoch
                    && BroadcastPresentationRules.SameIdentity(frame.Scope, session.ExpectedScope);
                if (permitted)
                {
                    scope = new StationAtmosphereScope(frame.Scope.MatchId, frame.Scope.ConnectionGeneration, viewEpoch, true, frame.Scope.BroadcastSessionId, frame.Scope.ObserverId);
                    // Emergency visuals are suppressed once the match reaches GameOver.
                    showEmergency = frame.EmergencyActive && frame.Phase != SocialPhase.GameOver;
                }
            }
            else if (permitted)
            {
                // Player path: the local player object must own its state, and the emergency data
                // must carry the same non-empty match id.
                var match = NetworkManager.Singleton?.SpawnManager?.GetLocalPlayerObject()?.GetComponent<NetworkSocialMatch>();
                permitted = match != null && match.HasOwnState && match.IsOwner && match.IsClient
                    && StationAtmosphereRules.SamePublicMatch(match.State.MatchId, match.Emergency.MatchId);
                if (permitted)
                {
                    scope = new StationAtmosphereScope(match.State.MatchId, match.Own.ConnectionGeneration, viewEpoch, false, "", "");
                    showEmergency = match.Emergency.Active && match.State.Phase != SocialPhase.GameOver;
                }
            }
            // An invalid scope denies presentation even when the source checks passed.
            permitted &= scope.Valid;
            // After a denied frame lastScope is default, so a newly permitted scope counts as
            // changed and the level snaps rather than eases.
            var scopeChanged = !scope.Matches(lastScope);
            lastScope = permitted ? scope : default;
            emergency = StationAtmosphereRules.EmergencyEnvelope(
                emergency, permitted, showEmergency, Time.unscaledDeltaTime, scopeChanged);
            Shader.SetGlobalFloat(Emergency, emergency);
            // Each step is capped at 0.1 s, so a long hitch advances the clock by at most that
            // much.
            if (!ArenaUI.ReducedMotion) animationTime += Mathf.Clamp(Time.unscaledDeltaTime, 0, .1f);
            Shader.SetGlobalFloat(Clock, (float) animationTime);
            // The loop writes the new state into shownLamps as it enables or disables each lamp.
            if (shownLamps != permitted)
                for (var index = 0; index < lamps.Length; index++)
                    lamps[index].enabled = shownLamps = permitted;
        }

        /// <summary>
        /// Zeroes the globals and resets local state, so a later enable starts with the level at
        /// zero.
        /// </summary>
        void OnDisable()
        {
            Shader.SetGlobalFloat(Active, 0);
            Shader.SetGlobalFloat(Emergency, 0);
            Shader.SetGlobalFloat(Clock, 0);
            shownLamps = false; emergency = 0; lastScope = default;
            for (var index = 0; index < lamps.Length; index++)
                if (lamps[index] != null) lamps[index].enabled = false;
        }
        void OnDestroy() { if (quad != null) Destroy(quad); }
    }

    /// <summary>
    /// Pure, headless state rules for the station atmosphere.
    /// </summary>
    internal static class StationAtmosphereRules
    {
        internal const float FeatherPixels = 52f;
        /// <summary>
        /// FeatherWorldWidth clamps any requested pixel width into 1 to 72.
        /// </summary>
        internal const int MaximumFeatherPixels = 72;
        /// <summary>
        /// Equals the number of lamps StationAtmosphere2D creates.
        /// </summary>
        internal const int LampCount = 10;

        /// <summary>
        /// True only for a non-empty id equal by ordinal comparison.
        /// </summary>
        internal static bool SamePublicMatch(string current, string source)
        {
            return !string.IsNullOrEmpty(current)
                && string.Equals(current, source, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Converts pixels to world units as 2 × orthographic size ÷ pixel height per pixel. Size
        /// 5, height 1080 and 52 pixels give about 0.481. Invalid input returns 0.
        /// </summary>
        internal static float FeatherWorldWidth(
            float pixels,
            float orthographicSize,
            int pixelHeight)
        {
            if (!float.IsFinite(pixels) || !float.IsFinite(orthographicSize)
                || orthographicSize <= 0 || pixelHeight <= 0) return 0;
            var clampedPixels = System.Math.Clamp(pixels, 1, MaximumFeatherPixels);
            var width = 2 * orthographicSize / pixelHeight * clampedPixels;
            return float.IsFinite(width) ? width : 0;
        }

        /// <summary>
        /// The inset is the smaller of the width and a quarter of the distance, so the result stays
        /// between 0.75 and 1. Width 0.5 at distance 4 gives 1 − 0.5/4 = 0.875. Invalid distance
        /// returns 0, and invalid width returns 1.
        /// </summary>
        internal static float InwardFeatherInsetFraction(float width, float distance)
        {
            if (!float.IsFinite(distance) || distance <= 0) return 0;
            if (!float.IsFinite(width) || width <= 0) return 1;
            var inset = System.Math.Min(width, distance * .25f);
            return System.Math.Clamp(1 - inset / distance, .75f, 1f);
        }

        /// <summary>
        /// Denial forces 0; a reset, non-finite input or a step outside 0 to 0.5 s jumps straight
        /// to the target. Otherwise it decays toward the target with a 0.3 s time constant and
        /// snaps within 0.001. From 0 with an active emergency, a 0.3 s step gives 1 − e⁻¹ ≈ 0.632.
        /// </summary>
        internal static float EmergencyEnvelope(
            float previous,
            bool permitted,
            bool active,
            float seconds,
            bool reset = false)
        {
            if (!permitted) return 0;
            var target = active ? 1f : 0f;
            if (reset) return target;
            if (!float.IsFinite(previous) || !float.IsFinite(seconds) || seconds < 0
                || seconds > .5f) return target;
            previous = System.Math.Clamp(previous, 0, 1);
            var next = target + (previous - target) * (float) System.Math.Exp(-seconds / .30);
            return System.Math.Abs(next - target) < .001f
                ? target : System.Math.Clamp(next, 0, 1);
        }
    }
}
