/*
 * Shows a spectator view built from the latest BroadcastView held by a BroadcastSession. Each
 * Update, when the session is fresh and the frame's sequence or view epoch has changed, it sets
 * the main camera pose and viewport, adds, updates or removes sprite proxies for actors and bodies
 * keyed by id, and rebuilds the HUD text. Every frame it then runs the impulse and fold effects
 * and places the nameplates. In LateUpdate it may start a coroutine that waits for the end of the
 * frame, checks that the camera, projection, fog and labels match the applied frame, and reports
 * the visible evidence through MarkPresented. Optional environment variables turn on a one-time
 * PNG capture and a periodic JSON timing report, each written to a new file with owner read/write
 * mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using QuabeTra.ActorProtocol.V1;
using Actor.Characters;
using Actor.Networking;
using Actor.UI;
using Actor.World;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Actor.Presentation {
    /// <summary>Permitted-only public observer substrate: camera pose, actors, bodies, and public score.</summary>
    [DefaultExecutionOrder(-20)]
    public sealed class BroadcastViewPresenter : MonoBehaviour {
        /// <summary>
        /// Holds one actor's visuals. As the ICharacterMotionState given to CharacterAnimationView,
        /// it takes velocity and facing from the latest BroadcastActor, with zero velocity and Down
        /// facing while Actor is null.
        /// </summary>
        private sealed class Proxy : ICharacterMotionState {
            public GameObject Root;
            public SpriteRenderer Sprite, Mark;
            public Animator Animator;
            public Label Name;
            public BroadcastActor Actor;
            /// <summary>
            /// Starts far in the past so no squash pulse plays until an attack fact sets it;
            /// AnimatePermitted pulses only for 0.18 s after this time.
            /// </summary>
            public double ImpulseAt = -100;
            public Vector2 Velocity => new Vector2(Actor?.VelocityX ?? 0f, Actor?.VelocityY ?? 0f);
            public FacingDirection Facing => Actor == null ? FacingDirection.Down : (FacingDirection)Actor.Facing;
            /// <summary>
            /// 0.0025 is a squared magnitude, so the actor counts as moving only above 0.05 units
            /// per second.
            /// </summary>
            public bool IsMoving => Velocity.sqrMagnitude > 0.0025f;
            public float MaxSpeed => 2.6f;
        }
        /// <summary>
        /// Holds a body's sprite and mark. FoldAt starts far in the past, so the fold animation,
        /// which lasts 0.64 s after FoldAt, does not play until an attack fact sets it.
        /// </summary>
        private sealed class BodyProxy {
            public GameObject Root;
            public SpriteRenderer Sprite, Mark;
            public double FoldAt = -100;
        }
        /// <summary>
        /// Keyed by ActorId. Entries are removed when an applied frame no longer lists the actor,
        /// or by Clear.
        /// </summary>
        private readonly Dictionary<string, Proxy> actors = new Dictionary<string, Proxy>();
        /// <summary>
        /// Keyed by BodyId, and pruned the same way as actors.
        /// </summary>
        private readonly Dictionary<string, BodyProxy> bodies = new Dictionary<string, BodyProxy>();
        /// <summary>
        /// Together with attackOrder, this makes each attack-witnessed EvidenceId trigger the fold
        /// animation only once. The queue keeps insertion order so the oldest ids can be dropped
        /// once more than 256 are held.
        /// </summary>
        private readonly HashSet<string> seenAttacks = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> attackOrder = new Queue<string>();
        /// <summary>
        /// Reused each frame by ArrangeLabels. It holds one entry per actor that has a nameplate,
        /// written at the index that actor takes in labelSources.
        /// </summary>
        private readonly NameplateLayoutRules.Entry[] labels = new NameplateLayoutRules.Entry[NameplateLayoutRules.Capacity];
        private readonly List<Proxy> labelSources = new List<Proxy>();
        /// <summary>
        /// Three HUD slots for facts, created in DrawPublicView. AcknowledgeFrame reports a
        /// displayed fact only when its slot is fully visible.
        /// </summary>
        private readonly Label[] factLabels = new Label[3];
        /// <summary>
        /// Facts picked for the HUD by the most recent DrawPublicView; AcknowledgeFrame reads them
        /// to build its evidence list.
        /// </summary>
        private BroadcastEditorialFact[] displayedFacts = Array.Empty<BroadcastEditorialFact>();
        /// <summary>
        /// Maps EvidenceId to the version the session accepted as presented. DrawPublicView prunes
        /// an entry when the frame no longer carries that fact at that version, or when its
        /// retention has expired, and passes the rest to SelectHudFacts.
        /// </summary>
        private readonly Dictionary<string, ulong> confirmed = new Dictionary<string, ulong>(StringComparer.Ordinal);
        private BroadcastSession session;
        private Camera camera;
        private AtmosphericArtCatalog art;
        private VisualElement hud, notesHud, rosterHud;
        private Label publicState, rosterLabel, watchingLabel;
        /// <summary>
        /// Scope and sequence of the frame whose roster text was last drawn;
        /// CameraTargetsWerePresented compares them against the acknowledged frame.
        /// </summary>
        private BroadcastScope rosterScope;
        private ulong rosterSequence;
        /// <summary>
        /// Projection captured right after ResetProjectionMatrix in Apply. ProjectionMatches
        /// requires the live matrix to equal it, and projectionSet stays false after Clear until
        /// the next Apply.
        /// </summary>
        private Matrix4x4 canonicalProjection;
        private bool projectionSet;
        /// <summary>
        /// Binds the libc fchmod call, which sets permission bits on an open descriptor and returns
        /// nonzero on failure; it is applied to new report and probe files.
        /// </summary>
        [DllImport("libc", EntryPoint = "fchmod", SetLastError = true)] private static extern int PrivateFileMode(int descriptor, uint mode);
        private SocialFogRenderer fog;
        private string probePath;
        /// <summary>
        /// Static, so once any instance has attempted the probe capture, CaptureProbeOnce returns
        /// early for all instances.
        /// </summary>
        private static bool probeConsumed;
        /// <summary>
        /// Sequence and view epoch of the last applied frame; Update applies a new frame when
        /// either differs.
        /// </summary>
        private ulong applied, epoch;
        /// <summary>
        /// Set while an AcknowledgeFrame coroutine is running, so LateUpdate never starts a second
        /// one.
        /// </summary>
        private bool capturePending;
        /// <summary>
        /// Time.frameCount of the last endCameraRendering callback for the presenter's camera; an
        /// acknowledgement needs it to equal the current frame.
        /// </summary>
        private int renderedFrame = -1;
        private string motionReportPath;
        private bool motionReportCreated;
        private double nextMotionReport;
        /// <summary>
        /// Stays -1 until the first render is counted, and elapsed_seconds reports 0 until then.
        /// </summary>
        private double motionStarted = -1;
        private int motionForcedFrameRate;
        private long nativeFrames, appliedFrames, ackAttempts, ackCompleted, rejectedRender, rejectedFog, rejectedSession;

        /// <summary>
        /// Intervals between counted renders, between applied frames and between accepted
        /// acknowledgements, respectively.
        /// </summary>
        private readonly MotionIntervals renderIntervals = new MotionIntervals();
        private readonly MotionIntervals appliedIntervals = new MotionIntervals();
        private readonly MotionIntervals presentedIntervals = new MotionIntervals();

        /// <summary>
        /// Field names are snake_case because JsonUtility writes them as they are into the report.
        /// </summary>
        [Serializable] private sealed class MotionSummary { public long count, retained_count; public double mean_ms, p50_ms, p95_ms, max_ms; }

        /// <summary>
        /// Keeps the last 1024 intervals in milliseconds in a ring buffer, while count, sum and
        /// maximum cover every interval ever recorded.
        /// </summary>
        private sealed class MotionIntervals {
            private readonly double[] samples = new double[1024];
            private long count;
            private double previous = -1, sum, maximum;
            internal void Record(double now) {
                // The first call only stores the timestamp. A timestamp earlier than the previous
                // one adds no sample but still becomes the new baseline.
                if (previous >= 0 && now >= previous) {
                    double value = (now - previous) * 1000.0;
                    // The modulo overwrites the oldest slot once the buffer is full; for example,
                    // the 1025th sample goes to slot 0.
                    samples[count++ % samples.Length] = value;
                    sum += value;
                    maximum = Math.Max(maximum, value);
                }
                previous = now;
            }
            internal MotionSummary Summary() {
                // Percentiles come from the retained samples only, while the mean and maximum
                // cover all samples.
                int retained = (int)Math.Min(count, samples.Length);
                double[] sorted = new double[retained];
                Array.Copy(samples, sorted, retained);
                Array.Sort(sorted);
                return new MotionSummary { count = count, retained_count = retained,
                    mean_ms = count > 0 ? sum / count : 0, max_ms = maximum,
                    p50_ms = retained > 0 ? sorted[(int)Math.Ceiling(retained * 0.50) - 1] : 0,
                    p95_ms = retained > 0 ? sorted[(int)Math.Ceiling(retained * 0.95) - 1] : 0 };
            }
        }

        /// <summary>
        /// Top-level render section of the JSON written by SaveMotionReport, next to the session's
        /// transport diagnostics.
        /// </summary>
        [Serializable] private sealed class MotionRenderReport {
            public double elapsed_seconds;
            public int forced_frame_rate, target_frame_rate, v_sync_count;
            public long native_frames, applied_frames, ack_attempts, ack_completed, rejected_render, rejected_fog, rejected_session;
            public MotionSummary render_intervals, applied_intervals, presented_intervals;
        }

        /// <summary>
        /// Clone of the last applied frame, or null after Clear. AcknowledgeFrame compares its
        /// Sequence and Scope against the frame the coroutine captured.
        /// </summary>
        internal BroadcastView Applied { get; private set; }
        public static BroadcastViewPresenter Current { get; private set; }
        /// <summary>
        /// Returns the applied frame's camera center, visibility radius and view epoch. While the
        /// session is stale or no camera data has been applied, it returns false with all outputs
        /// set to zero.
        /// </summary>
        internal bool Sight(out Vector2 eye, out float radius, out ulong viewEpoch) {
            eye = Vector2.zero; radius = 0; viewEpoch = 0;
            if (session == null || !session.Fresh || Applied?.Camera == null) return false;
            eye = new Vector2(Applied.Camera.X, Applied.Camera.Y);
            radius = Applied.Camera.VisibilityRadius;
            viewEpoch = Applied.Scope.ViewEpoch;
            return true;
        }
        /// <summary>
        /// Registers Rendered so each camera render can be matched to the current frame; OnDisable
        /// removes it.
        /// </summary>
        private void OnEnable() { Current = this; RenderPipelineManager.endCameraRendering += Rendered; }
        /// <summary>
        /// Looks for the session on this object first, then on the NetworkManager singleton.
        /// </summary>
        private void Start() {
            session = GetComponent<BroadcastSession>() ?? NetworkManager.Singleton?.GetComponent<BroadcastSession>();
            art = AtmosphericArtCatalog.Load();
            string requestedProbe = Environment.GetEnvironmentVariable("ACTOR_BROADCAST_PROBE_PNG");
            // Each variable is removed from the process environment after it is read, so later
            // reads in this process find nothing.
            Environment.SetEnvironmentVariable("ACTOR_BROADCAST_PROBE_PNG", null);
            // The probe path is kept only if it passes the .png path checks in SafeProofPath.
            if (!string.IsNullOrEmpty(requestedProbe) && SafeProbePath(requestedProbe)) probePath = requestedProbe;
            string requestedReport = Environment.GetEnvironmentVariable("ACTOR_BROADCAST_MOTION_REPORT");
            string forcedFrameRate = Environment.GetEnvironmentVariable("ACTOR_BROADCAST_MOTION_FPS");
            Environment.SetEnvironmentVariable("ACTOR_BROADCAST_MOTION_REPORT", null);
            Environment.SetEnvironmentVariable("ACTOR_BROADCAST_MOTION_FPS", null);
            // SafeProofPath rejects a null or empty value, so the motion report stays off when the
            // variable is unset.
            if (SafeProofPath(requestedReport, ".json")) {
                motionReportPath = requestedReport;
                // The first report is written 5 s after start, and Update then rewrites it every 5
                // s.
                nextMotionReport = Time.realtimeSinceStartupAsDouble + 5;
                // Only "30" or "60" are accepted. vSyncCount is set to 0 because Unity ignores
                // targetFrameRate while vsync is on.
                if (forcedFrameRate == "30" || forcedFrameRate == "60") {
                    motionForcedFrameRate = forcedFrameRate == "30" ? 30 : 60;
                    QualitySettings.vSyncCount = 0;
                    Application.targetFrameRate = motionForcedFrameRate;
                }
            }
        }
        /// <summary>
        /// Ignores other cameras. Repeated callbacks within one Time.frameCount count as one
        /// render, and renders are counted only while reporting is on, a frame is applied and the
        /// session is fresh.
        /// </summary>
        private void Rendered(ScriptableRenderContext _, Camera view) {
            if (view != camera) return;
            bool firstFrame = renderedFrame != Time.frameCount;
            renderedFrame = Time.frameCount;
            if (motionReportPath != null && firstFrame && Applied != null && session != null && session.Fresh) {
                double now = Time.realtimeSinceStartupAsDouble;
                if (motionStarted < 0) motionStarted = now;
                ++nativeFrames;
                renderIntervals.Record(now);
            }
        }

        private void Update() {
            // Does nothing in headless runs, where no view is drawn.
            if (Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            // A stale session or missing art removes every proxy, shows the connection notice and
            // hides the notes panel.
            if (session == null || !session.Fresh || art == null) {
                Clear();
                if (publicState != null) publicState.text = "Broadcast · connection unavailable";
                if (notesHud != null) ArenaUI.Show(notesHud, false);
                return;
            }
            BroadcastView frame = session.Received;
            // The camera is looked up again each Update; Rendered, ArrangeLabels and
            // AcknowledgeFrame use the stored reference.
            camera = Camera.main;
            if (camera == null || !camera.isActiveAndEnabled) return;
            // A new view epoch first clears every proxy, so no actor or body from the previous
            // scope carries over into the new one.
            if (frame.Sequence != applied || frame.Scope.ViewEpoch != epoch) {
                if (frame.Scope.ViewEpoch != epoch) Clear();
                Apply(frame);
                applied = frame.Sequence;
                epoch = frame.Scope.ViewEpoch;
                Applied = frame.Clone();
                if (motionReportPath != null) { ++appliedFrames; appliedIntervals.Record(Time.realtimeSinceStartupAsDouble); }
            }
            AnimatePermitted();
            ArrangeLabels();
            // Rewrites the report on a 5 s cadence; a failed write sets motionReportPath to null,
            // which stops later reports.
            if (motionReportPath != null && Time.realtimeSinceStartupAsDouble >= nextMotionReport) {
                nextMotionReport = Time.realtimeSinceStartupAsDouble + 5;
                SaveMotionReport(false);
            }
        }

        /// <summary>
        /// Starts an acknowledgement whenever none is pending and the session has no presented view
        /// for the applied sequence, so a rejected frame is retried on later frames.
        /// </summary>
        private void LateUpdate() {
            if (session == null || !session.Fresh || Applied == null || camera == null || !camera.isActiveAndEnabled) return;
            if (!capturePending) {
                if (session.Presented == null || session.Presented.View.Sequence != applied)
                    StartCoroutine(AcknowledgeFrame(Applied));
            }
        }

        private void Apply(BroadcastView frame) {
            // Disables CameraFollow2D so it cannot move the camera away from the broadcast pose.
            if (camera.GetComponent<CameraFollow2D>() is {} follow) follow.enabled = false;
            camera.orthographic = true;
            camera.orthographicSize = frame.Camera.OrthographicSize;
            camera.transform.position = new Vector3(frame.Camera.X, frame.Camera.Y, -10f);
            camera.transform.rotation = Quaternion.identity;
            // Public frames change only on accepted observation cadence; a stable projection is not a
            // client animation.
            camera.aspect = frame.Camera.Aspect;
            // Letterboxes or pillarboxes the view to the requested aspect. For example, a request
            // of 16/9 on a 2560x1080 screen (about 2.37) gives a rect 0.75 wide at x 0.125. Max(1,
            // height) prevents division by zero.
            float requested = frame.Camera.Aspect, actual = (float)Screen.width / Math.Max(1, Screen.height);
            camera.rect = actual > requested ? new Rect((1 - requested / actual) / 2, 0, requested / actual, 1)
                : new Rect(0, (1 - actual / requested) / 2, 1, actual / requested);
            // The projection is reset after the aspect and size change, and the result is kept as
            // the reference for ProjectionMatches.
            camera.ResetProjectionMatrix();
            canonicalProjection = camera.projectionMatrix;
            projectionSet = true;
            // The stale ids are copied with ToArray first, because RemoveActor changes the
            // dictionary being enumerated.
            foreach (string key in actors.Keys.Where(k => !frame.Actors.Any(a => a.ActorId == k)).ToArray()) RemoveActor(key);
            foreach (BroadcastActor actor in frame.Actors) {
                // New actors get a root placed at the feet, a Visual child with sprite and
                // animator, and a mark child drawn above the sprite.
                if (!actors.TryGetValue(actor.ActorId, out Proxy proxy)) {
                    GameObject root = new GameObject("Permitted broadcast avatar");
                    root.transform.SetParent(transform, false);
                    GameObject sprite = new GameObject("Visual");
                    sprite.transform.SetParent(root.transform, false);
                    proxy = new Proxy {
                        Root = root,
                        Sprite = sprite.AddComponent<SpriteRenderer>(),
                        Animator = sprite.AddComponent<Animator>()
                    };
                    proxy.Sprite.sharedMaterial = art.paletteMaterial;
                    proxy.Animator.runtimeAnimatorController = art.characterController;
                    proxy.Actor = actor;
                    sprite.AddComponent<CharacterAnimationView>().SetMotionState(proxy);
                    GameObject mark = new GameObject("Public cosmetic stitch");
                    mark.transform.SetParent(sprite.transform, false);
                    mark.transform.localPosition = new Vector3(0, 0.39f, -0.001f);
                    mark.transform.localScale = Vector3.one * 0.45f;
                    proxy.Mark = mark.AddComponent<SpriteRenderer>();
                    proxy.Mark.sortingOrder = 1;
                    // Without a WorldLayer, Name stays null and ArrangeLabels skips this actor.
                    if (ArenaUI.WorldLayer != null)
                        proxy.Name = ArenaUI.Text(actor.DisplayName, "world-label player-nameplate", ArenaUI.WorldLayer);
                    actors.Add(actor.ActorId, proxy);
                }
                proxy.Actor = actor;
                // Moves the root 0.46 below the reported position each frame.
                proxy.Root.transform.position = new Vector3(actor.X, actor.Y - 0.46f, 0f);
                proxy.Sprite.enabled = true;
                proxy.Mark.sprite = art.identityMarks[(int)actor.CosmeticIndex];
                // The mark is hidden when Facing is 3, 4 or 5.
                proxy.Mark.enabled = actor.Facing is not 4 and not 5 and not 3;
                // The per-renderer property block sets _SkinColor from the cosmetic index while
                // sharedMaterial stays shared.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                block.SetColor("_SkinColor", SocialAvatarArt.Fabric((int)actor.CosmeticIndex));
                proxy.Sprite.SetPropertyBlock(block);
            }
            // Same pruning as for actors, except that bodies have no nameplate to detach.
            foreach (string key in bodies.Keys.Where(k => !frame.Bodies.Any(b => b.BodyId == k)).ToArray()) {
                Destroy(bodies[key].Root); bodies.Remove(key);
            }
            foreach (BroadcastBody body in frame.Bodies) {
                if (!bodies.TryGetValue(body.BodyId, out BodyProxy proxy)) {
                    GameObject root = new GameObject("Permitted broadcast body");
                    root.transform.SetParent(transform, false);
                    proxy = new BodyProxy { Root = root, Sprite = root.AddComponent<SpriteRenderer>() };
                    // folds[2] is the resting frame that AnimatePermitted also uses when no fold
                    // animation is playing.
                    proxy.Sprite.sprite = art.folds[2];
                    proxy.Sprite.sharedMaterial = art.paletteMaterial;
                    // Sorting order -1 draws the body beneath actor sprites, which keep the
                    // default order.
                    proxy.Sprite.sortingOrder = -1;
                    GameObject mark = new GameObject("Public cosmetic stitch");
                    mark.transform.SetParent(root.transform, false);
                    mark.transform.localPosition = new Vector3(0.13f, -0.10f, -0.001f);
                    mark.transform.localScale = Vector3.one * 0.28f;
                    proxy.Mark = mark.AddComponent<SpriteRenderer>();
                    proxy.Mark.sortingOrder = 0;
                    bodies.Add(body.BodyId, proxy);
                }
                proxy.Root.transform.position = new Vector3(body.X, body.Y, 0);
                proxy.Mark.sprite = art.identityMarks[(int)body.CosmeticIndex];
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                block.SetColor("_SkinColor", SocialAvatarArt.Fabric((int)body.CosmeticIndex));
                proxy.Sprite.SetPropertyBlock(block);
            }
            // An attack-witnessed fact starts the fold only if it was observed at most 640 ms
            // before the frame, has not been seen before, and its Label matches a tracked BodyId.
            foreach (var fact in frame.Facts) {
                long age = frame.ObservedAtUnixMs - fact.ObservedAtUnixMs;
                if (fact.Predicate == "attack-witnessed" && age >= 0 && age <= 640 && !seenAttacks.Contains(fact.EvidenceId) &&
                    bodies.TryGetValue(fact.Label, out BodyProxy folded)) {
                    seenAttacks.Add(fact.EvidenceId);
                    attackOrder.Enqueue(fact.EvidenceId);
                    while (attackOrder.Count > 256) seenAttacks.Remove(attackOrder.Dequeue());
                    // Backdates the start by the fact's age. For example, an age of 200 ms sets
                    // FoldAt to now - 0.2, so the 0.64 s animation begins 0.2 s in.
                    folded.FoldAt = Time.realtimeSinceStartupAsDouble - age / 1000.0;
                    // The acting actor gets the same start time, so its squash pulse lines up with
                    // the fold.
                    if (actors.TryGetValue(fact.ActorId, out Proxy struck)) struck.ImpulseAt = folded.FoldAt;
                }
            }
            DrawPublicView(frame);
        }

        /// <summary>
        /// Builds a compact label that wraps and does not shrink, which is what FullyVisible's
        /// height check measures against.
        /// </summary>
        private static Label ReadableLabel(VisualElement parent) {
            Label label = ArenaUI.Text("", "", parent);
            label.style.fontSize = 12; label.style.whiteSpace = WhiteSpace.Normal;
            label.style.paddingLeft = label.style.paddingRight = label.style.paddingTop = label.style.paddingBottom = 0;
            label.style.marginLeft = label.style.marginRight = label.style.marginTop = label.style.marginBottom = 0;
            label.style.flexShrink = 0;
            return label;
        }

        /// <summary>
        /// Builds the three HUD panels on the first call while HudLayer exists, then refreshes
        /// their text for each applied frame.
        /// </summary>
        private void DrawPublicView(BroadcastView frame) {
            VisualElement layer = ArenaUI.HudLayer; if (layer == null) return;
            if (hud == null) {
                hud = ArenaUI.Element("panel", layer); hud.pickingMode = PickingMode.Ignore;
                hud.style.position = Position.Absolute; hud.style.left = 16; hud.style.top = 16; hud.style.width = 260;
                watchingLabel = ReadableLabel(hud);
                watchingLabel.style.fontSize = 14; watchingLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
                publicState = ReadableLabel(hud);
                notesHud = ArenaUI.Element("panel", layer); notesHud.pickingMode = PickingMode.Ignore;
                notesHud.style.position = Position.Absolute; notesHud.style.right = 16; notesHud.style.top = 16;
                for (int index = 0; index < factLabels.Length; index++) factLabels[index] = ReadableLabel(notesHud);
                rosterHud = ArenaUI.Element("panel", layer); rosterHud.pickingMode = PickingMode.Ignore;
                rosterHud.style.position = Position.Absolute; rosterHud.style.left = 16; rosterHud.style.right = 16; rosterHud.style.bottom = 16;
                rosterLabel = ReadableLabel(rosterHud);
            }
            ArenaUI.Show(rosterHud, frame.CameraTargets.Count > 0);
            rosterLabel.text = BroadcastPresentationRules.CameraTargetsText(frame);
            // Records which frame produced the roster text, for the later
            // CameraTargetsWerePresented check.
            rosterScope = frame.Scope.Clone(); rosterSequence = frame.Sequence;
            ArenaUI.Show(notesHud, true);
            float layerWidth = layer.resolvedStyle.width;
            // Width is the layer width minus 308, clamped to 180–620. For example, 1000 gives 620
            // and 400 gives 180. An unresolved or zero width falls back to 430.
            notesHud.style.width = float.IsFinite(layerWidth) && layerWidth > 0 ? Mathf.Clamp(layerWidth - 308, 180, 620) : 430;

            var status = new StringBuilder();
            status.Append("Broadcast · ").Append(frame.Phase).Append("\nTasks ").Append(frame.CrewTasksCompleted)
                  .Append('/').Append(frame.TaskThreshold);
            // Remaining time in whole seconds, never negative; for example, 12,345 ms shows as
            // 12s.
            if (frame.PhaseEndsAtUnixMs > 0)
                status.Append(" · ").Append(Math.Max(0L, frame.PhaseEndsAtUnixMs - frame.ObservedAtUnixMs) / 1000).Append("s");
            // The focus name is looked up among camera targets first, then actors. If neither has
            // it, the anchor id is shown if present, else a generic title.
            string watchedName = frame.CameraTargets.FirstOrDefault(actor => actor.ActorId == frame.Camera.FocusActorId)?.DisplayName
                ?? frame.Actors.FirstOrDefault(actor => actor.ActorId == frame.Camera.FocusActorId)?.DisplayName;
            watchingLabel.text = watchedName != null ? "Watching · " + watchedName
                : frame.Camera.AnchorId.Length > 0 ? "View · " + frame.Camera.AnchorId : "Broadcast view";
            if (frame.EmergencyActive)
                status.Append("\nEmergency · ").Append(frame.EmergencyRoomId).Append(" · ")
                      .Append(Math.Max(0L, frame.EmergencyEndsAtUnixMs - frame.ObservedAtUnixMs) / 1000).Append("s");
            foreach (BroadcastBody body in frame.Bodies) status.Append("\nBody · ").Append(body.VictimDisplayName);
            if (frame.Meeting is {} meeting) {
                foreach (var participant in meeting.Participants) status.Append("\nRoll call · ").Append(participant.DisplayName).Append(" · ").Append(participant.Life);
                // An empty candidate id is a skip vote.
                foreach (var tally in meeting.Result) status.Append("\nVotes · ").Append(tally.CandidateActorId.Length == 0 ? "Skip" : Name(frame, tally.CandidateActorId)).Append(" · ").Append(tally.Votes);
                if (meeting.Resolution.Length > 0) status.Append("\nResult · ").Append(meeting.Resolution).Append(meeting.EjectedActorId.Length > 0 ? " · " + Name(frame, meeting.EjectedActorId) : "");
            }
            if (frame.Terminal) {
                status.Append("\nGameOver · ").Append(frame.WinningSide).Append(" · ").Append(frame.WinReason);
                foreach (var player in frame.FinalPlayers) status.Append("\n").Append(player.DisplayName).Append(" · ").Append(player.Alignment).Append(" · ").Append(player.Life);
            }
            publicState.text = status.ToString();
            // Drops a confirmed entry once the frame lacks that fact at the same version or its
            // retention has ended, so it is no longer re-reported.
            foreach (string id in confirmed.Keys.Where(id => !frame.Facts.Any(f => f.EvidenceId == id && f.Version == confirmed[id] && f.RetentionExpiresAtUnixMs > frame.ObservedAtUnixMs)).ToArray()) confirmed.Remove(id);
            displayedFacts = BroadcastPresentationRules.SelectHudFacts(frame, confirmed);
            for (int index = 0; index < factLabels.Length; index++) {
                Label label = factLabels[index];
                // Hides slots beyond the number of selected facts.
                ArenaUI.Show(label, index < displayedFacts.Length);
                if (index < displayedFacts.Length) label.text = FactText(frame, displayedFacts[index]);
            }
        }
        /// <summary>
        /// Prefixes the fact's observation time as UTC HH:mm:ss, then formats by predicate; any
        /// unmatched predicate falls through to the public-state form with Value as the task count.
        /// </summary>
        private static string FactText(BroadcastView frame, BroadcastEditorialFact fact) =>
            DateTimeOffset.FromUnixTimeMilliseconds(fact.ObservedAtUnixMs).UtcDateTime.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " UTC · " +
            (fact.Predicate == "discussion-claim" ? (fact.Label.Length > 0 ? fact.Label : "Player") + " claims: " + fact.Text :
            fact.Predicate == "attack-witnessed" ? "Visible attack · " + Name(frame, fact.ActorId) + " → " + Name(frame, fact.TargetActorId) :
            fact.Predicate == "activity-seen" ? Name(frame, fact.ActorId) + " · console activity " + fact.Label :
            fact.Predicate == "actor-seen" ? "Observed · " + fact.Label + " · " + fact.RoomId :
            fact.Predicate == "movement-seen" ? "Observed motion · " + fact.Label + " · " + MovementText(fact.Value) + " · " + fact.RoomId :
            fact.Predicate == "body-seen" ? "Observed body · " + fact.Label :
            "Public state · " + fact.Label + " · tasks " + fact.Value);
        /// <summary>
        /// Values 1–8 name compass directions clockwise from north, 9 means stationary, and every
        /// other value is unavailable.
        /// </summary>
        private static string MovementText(long value) => value switch {
            1 => "north", 2 => "northeast", 3 => "east", 4 => "southeast", 5 => "south", 6 => "southwest",
            7 => "west", 8 => "northwest", 9 => "stationary", _ => "unavailable"
        };
        /// <summary>
        /// A label counts only if it is in a panel, displayed and visible, has a finite positive
        /// size, has both corners inside the panel root, and its wrapped text height fits within
        /// its content height plus 1 px.
        /// </summary>
        private static bool FullyVisible(Label label) {
            if (label?.panel == null || label.resolvedStyle.display == DisplayStyle.None || !label.visible) return false;
            Rect bounds = label.worldBound, panel = label.panel.visualTree.worldBound;
            if (!float.IsFinite(bounds.width) || !float.IsFinite(bounds.height) || bounds.width <= 0 || bounds.height <= 0) return false;
            if (!panel.Contains(bounds.min) || !panel.Contains(bounds.max)) return false;
            Vector2 text = label.MeasureTextSize(label.text, label.contentRect.width, VisualElement.MeasureMode.Exactly, 0, VisualElement.MeasureMode.Undefined);
            return float.IsFinite(text.y) && text.y <= label.contentRect.height + 1f;
        }

        /// <summary>
        /// Resolves an id through actors, body victims, meeting participants and final players in
        /// that order, else shows at most its first 6 characters.
        /// </summary>
        private static string Name(BroadcastView frame, string actor) => frame.Actors.FirstOrDefault(a => a.ActorId == actor)?.DisplayName
            ?? frame.Bodies.FirstOrDefault(b => b.VictimActorId == actor)?.VictimDisplayName
            ?? frame.Meeting?.Participants.FirstOrDefault(p => p.ActorId == actor)?.DisplayName
            ?? frame.FinalPlayers.FirstOrDefault(p => p.ActorId == actor)?.DisplayName ?? "Participant " + actor.Substring(0, Math.Min(6, actor.Length));

        /// <summary>
        /// Actor squash pulse: amplitude 0.08 over 0.18 s. At 0.09 s the pulse is 0.08, giving a
        /// scale of (1.08, 0.92). Reduced motion turns it off.
        /// </summary>
        private void AnimatePermitted() {
            double now = Time.realtimeSinceStartupAsDouble;
            foreach (Proxy proxy in actors.Values) {
                float age = (float)(now - proxy.ImpulseAt);
                float pulse = !ArenaUI.ReducedMotion && age >= 0f && age < 0.18f ? Mathf.Sin(age / 0.18f * Mathf.PI) * 0.08f : 0;
                proxy.Sprite.transform.localScale = new Vector3(1 + pulse, 1 - pulse, 1);
            }
            foreach (BodyProxy body in bodies.Values) {
                float age = (float)(now - body.FoldAt);
                bool animating = age >= 0f && age < 0.64f;
                Vector2 eye = new Vector2(Applied.Camera.X, Applied.Camera.Y);
                Vector2 at = body.Root.transform.position;
                // A body is drawn only within the visibility radius of the camera center and with
                // line of sight from there.
                bool sighted = Vector2.Distance(eye, at) <= Applied.Camera.VisibilityRadius &&
                    SocialVisibilitySystem.LineOfSight(eye, at);
                body.Sprite.enabled = body.Mark.enabled = sighted;
                bool reducedMotion = ArenaUI.ReducedMotion;
                // Frame 0 shows until 0.16 s, frame 1 until 0.36 s, then frame 2; reduced motion
                // shows only frame 2.
                body.Sprite.sprite = art.folds[animating && !reducedMotion ? (age < 0.16f ? 0 : age < 0.36f ? 1 : 2) : 2];
                // During the fold the mark appears only from 0.36 s, when the final frame shows.
                body.Mark.enabled = sighted && (!animating || reducedMotion || age >= 0.36f);
                // Swells to at most 1.025 halfway through the 0.64 s fold.
                body.Root.transform.localScale = Vector3.one * (animating && !reducedMotion ? 1f + 0.025f * Mathf.Sin(age / 0.64f * Mathf.PI) : 1f);
            }
        }

        /// <summary>
        /// Projects a point 0.9 above each root to the screen, flips y into panel space, and
        /// offsets by half the 88-wide label so it centers above the head.
        /// </summary>
        private void ArrangeLabels() {
            VisualElement layer = ArenaUI.WorldLayer;
            if (layer?.panel == null || camera == null) return;
            labelSources.Clear();
            foreach (Proxy proxy in actors.Values.Where(proxy => proxy.Name != null)) {
                Vector3 screen = camera.WorldToScreenPoint(proxy.Root.transform.position + Vector3.up * 0.9f);
                Vector2 panel = RuntimePanelUtils.ScreenToPanel(layer.panel, new Vector2(screen.x, Screen.height - screen.y));
                int index = labelSources.Count;
                // The layout id is parsed from the first 16 characters of ActorId as hex, so each
                // id must start with 16 hex digits or Substring or Parse throws.
                labels[index] = new NameplateLayoutRules.Entry { Id = ulong.Parse(proxy.Actor.ActorId.Substring(0, 16), System.Globalization.NumberStyles.HexNumber),
                     SourceIndex = index,
                     X = panel.x - 44, Y = panel.y - 12 };
                labelSources.Add(proxy);
            }
            // Entries are read back through SourceIndex, so their order after Arrange does not
            // matter; Placed decides whether each label shows.
            NameplateLayoutRules.Arrange(labels, labelSources.Count, layer.resolvedStyle.width, layer.resolvedStyle.height);
            for (int index = 0; index < labelSources.Count; index++) {
                var entry = labels[index]; var label = (VisualElement)labelSources[entry.SourceIndex].Name;
                ArenaUI.Show(label, entry.Placed); label.style.position = Position.Absolute;
                label.style.left = entry.X; label.style.top = entry.Y; label.style.width = 88;
                label.tooltip = labelSources[entry.SourceIndex].Actor.DisplayName;
            }
        }

        /// <summary>
        /// Waits for the end of the frame so the checks see what was drawn. Every check must pass
        /// in order, and each failure adds to its own rejected counter. Only an accepted
        /// MarkPresented updates confirmed and attempts the probe.
        /// </summary>
        private IEnumerator AcknowledgeFrame(BroadcastView frame) {
            capturePending = true;
            yield return new WaitForEndOfFrame();
            if (motionReportPath != null) ++ackAttempts;
            // this != null uses Unity's destroyed-object check. The pose, viewport and projection
            // must still equal what Apply set for this exact sequence and scope.
            if (this != null && isActiveAndEnabled && camera != null && camera.isActiveAndEnabled &&
                renderedFrame == Time.frameCount && !ArenaUI.InputCaptured && Applied != null && Applied.Sequence == frame.Sequence && Applied.Scope.Equals(frame.Scope) &&
                BroadcastPresentationRules.CameraPoseMatches(frame.Camera, camera.orthographic, camera.transform.position.x,
                    camera.transform.position.y, camera.transform.position.z, camera.orthographicSize, camera.aspect,
                    camera.transform.rotation.x, camera.transform.rotation.y, camera.transform.rotation.z, camera.transform.rotation.w) &&
                BroadcastPresentationRules.CameraViewportMatches(frame.Camera.Aspect, Screen.width, Screen.height,
                    camera.rect.x, camera.rect.y, camera.rect.width, camera.rect.height) && ProjectionMatches()) {
                if (fog is null) fog = FindAnyObjectByType<SocialFogRenderer>();
                if (fog != null && fog.MatchesPresentedSight(new Vector2(frame.Camera.X, frame.Camera.Y), frame.Scope.ViewEpoch) &&
                    FullyVisible(publicState) && FullyVisible(watchingLabel)) {
                    // Evidence first repeats still-current confirmed facts at their confirmed
                    // version, then adds each displayed fact whose slot is fully visible.
                    var evidence = frame.Facts.Where(f => confirmed.TryGetValue(f.EvidenceId, out ulong v) && v == f.Version)
                        .Select(f => new BroadcastEvidenceRef { EvidenceId = f.EvidenceId, Version = f.Version }).ToList();
                    for (int index = 0; index < displayedFacts.Length; index++) {
                        if (!FullyVisible(factLabels[index])) continue;
                        evidence.Add(new BroadcastEvidenceRef { EvidenceId = displayedFacts[index].EvidenceId, Version = displayedFacts[index].Version });
                    }
                    bool rosterPresented = BroadcastPresentationRules.CameraTargetsWerePresented(
                        frame, rosterScope, rosterSequence, rosterLabel?.text, FullyVisible(rosterLabel));
                    // The frame number passed is at least 1.
                    if (session.MarkPresented(frame, evidence, (ulong)Math.Max(1, Time.frameCount), Screen.width, Screen.height, rosterPresented)) {
                        if (motionReportPath != null) { ++ackCompleted; presentedIntervals.Record(Time.realtimeSinceStartupAsDouble); }
                        foreach (var evidenceRef in evidence) confirmed[evidenceRef.EvidenceId] = evidenceRef.Version;
                        CaptureProbeOnce();
                    } else if (motionReportPath != null) ++rejectedSession;
                } else if (motionReportPath != null) ++rejectedFog;
            } else if (motionReportPath != null) ++rejectedRender;
            // Cleared whatever the outcome, so LateUpdate can retry on the next frame.
            capturePending = false;
        }
        /// <summary>
        /// Compares all 16 elements with a tolerance of 0.0001. Any non-finite value, or a
        /// projection not yet set, fails the check.
        /// </summary>
        private bool ProjectionMatches() {
            if (!projectionSet) return false;
            Matrix4x4 current = camera.projectionMatrix;
            for (int index = 0; index < 16; ++index)
                if (!float.IsFinite(current[index]) || !float.IsFinite(canonicalProjection[index]) || Math.Abs(current[index] - canonicalProjection[index]) >= 0.0001f) return false;
            return true;
        }
        private static bool SafeProbePath(string path) => SafeProofPath(path, ".png");
        /// <summary>
        /// Accepts only a nonexistent, absolute, already normalized path of at most 1024 characters
        /// with the given extension in any case, whose parent exists and none of whose ancestors is
        /// a reparse point; any exception yields false.
        /// </summary>
        private static bool SafeProofPath(string path, string extension) {
            try {
                if (string.IsNullOrEmpty(path) || path.Length > 1024 || !Path.IsPathRooted(path) || Path.GetFullPath(path) != path || Path.GetExtension(path).ToLowerInvariant() != extension ||
                    File.Exists(path) || Directory.Exists(path)) return false;
                DirectoryInfo parent = new DirectoryInfo(Path.GetDirectoryName(path));
                if (!parent.Exists) return false;
                for (DirectoryInfo current = parent; current != null; current = current.Parent)
                    if ((current.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                return true;
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// A final call also clears the path, so nothing is written afterwards. The first write
        /// rechecks the path. Any failure turns reporting off.
        /// </summary>
        private void SaveMotionReport(bool final) {
            string destination = motionReportPath;
            if (final) motionReportPath = null;
            if (destination == null) return;
            if (!motionReportCreated && !SafeProofPath(destination, ".json")) { motionReportPath = null; return; }
            // The JSON goes to a .partial file first, then replaces the destination in one step,
            // so a reader never sees a half-written report.
            string partial = destination + ".partial";
            bool partialCreated = false;
            try {
                var report = new MotionRenderReport {
                    elapsed_seconds = motionStarted < 0 ? 0 : Math.Max(0, Time.realtimeSinceStartupAsDouble - motionStarted),
                    forced_frame_rate = motionForcedFrameRate, target_frame_rate = Application.targetFrameRate,
                    v_sync_count = QualitySettings.vSyncCount, native_frames = nativeFrames, applied_frames = appliedFrames,
                    ack_attempts = ackAttempts, ack_completed = ackCompleted, rejected_render = rejectedRender,
                    rejected_fog = rejectedFog, rejected_session = rejectedSession,
                    render_intervals = renderIntervals.Summary(), applied_intervals = appliedIntervals.Summary(),
                    presented_intervals = presentedIntervals.Summary()
                };
                string transport = session != null ? JsonUtility.ToJson(session.MotionDiagnostics()) : "{}";
                byte[] json = Encoding.UTF8.GetBytes("{\"schema\":\"actor.broadcast-motion.v1\",\"render\":" + JsonUtility.ToJson(report) + ",\"transport\":" + transport + "}");
                // Reports over 32,768 bytes are not written, and reporting stops.
                if (json.Length > 32768) { motionReportPath = null; return; }
                using (FileStream stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    partialCreated = true;
                    // Mode bits 0400 | 0200 give owner read and write only. A nonzero result
                    // throws, which reaches the catch and removes the partial file.
                    if (PrivateFileMode(stream.SafeFileHandle.DangerousGetHandle().ToInt32(), (1u << 8) | (1u << 7)) != 0) throw new IOException();
                    stream.Write(json, 0, json.Length);
                    stream.Flush(true);
                }
                // The first write moves into place; later writes use File.Replace over the
                // existing report.
                if (motionReportCreated) File.Replace(partial, destination, null); else File.Move(partial, destination);
                partialCreated = false; motionReportCreated = true;
            } catch (Exception) { motionReportPath = null; } finally {
                // Removes the partial file only if it was created and not yet moved into place.
                if (partialCreated) { try { File.Delete(partial); } catch (Exception) { } }
            }
        }

        /// <summary>
        /// The probe is marked consumed before any checks, so a failed capture is never retried.
        /// </summary>
        private void CaptureProbeOnce() {
            if (probeConsumed || probePath == null || Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            probeConsumed = true; string destination = probePath; probePath = null; Texture2D texture = null;
            try {
                // Needs a screen of at least 320x180 and no more than 8,294,400 pixels.
                if (!SafeProbePath(destination) || Screen.width < 320 || Screen.height < 180 || (long)Screen.width * Screen.height > 8294400) return;
                texture = ScreenCapture.CaptureScreenshotAsTexture(); if (texture == null) return;
                // Rejects an empty encoding or one larger than 4 MiB.
                byte[] bytes = texture.EncodeToPNG(); if (bytes == null || bytes.Length == 0 || bytes.Length > 4 * 1024 * 1024) return;
                using (FileStream stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    if (PrivateFileMode(stream.SafeFileHandle.DangerousGetHandle().ToInt32(), (1u << 8) | (1u << 7)) != 0) return;
                    stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
                }
            } catch (Exception) { } finally { if (texture != null) Destroy(texture); }
        }

        /// <summary>
        /// Detaches the nameplate from the UI tree along with destroying the GameObject.
        /// </summary>
        private void RemoveActor(string key) { Proxy proxy = actors[key]; proxy.Name?.RemoveFromHierarchy(); Destroy(proxy.Root); actors.Remove(key); }
        /// <summary>
        /// Setting applied to 0 makes the next frame with a nonzero Sequence apply again. Resetting
        /// projectionSet makes acknowledgements fail until that happens.
        /// </summary>
        private void Clear() {
            foreach (string key in actors.Keys.ToArray()) RemoveActor(key);
            foreach (BodyProxy body in bodies.Values) Destroy(body.Root);
            bodies.Clear(); Applied = null; applied = 0; rosterScope = null; rosterSequence = 0; projectionSet = false;
            if (rosterHud != null) ArenaUI.Show(rosterHud, false);
        }
        /// <summary>
        /// Writes the last motion report on quit and turns reporting off.
        /// </summary>
        private void OnApplicationQuit() => SaveMotionReport(true);
        private void OnDisable() {
            SaveMotionReport(true);
            RenderPipelineManager.endCameraRendering -= Rendered;
            // Stopping coroutines would leave capturePending stuck as true, so it is reset here.
            StopAllCoroutines(); capturePending = false;
            Clear(); hud?.RemoveFromHierarchy(); notesHud?.RemoveFromHierarchy(); rosterHud?.RemoveFromHierarchy(); hud = notesHud = rosterHud = null; rosterLabel = null;
            // After re-enabling, confirmed evidence starts empty and must be presented again.
            confirmed.Clear();
            if (Current == this) Current = null;
        }
    }
}
