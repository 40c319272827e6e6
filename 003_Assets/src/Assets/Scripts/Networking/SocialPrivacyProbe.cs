/*
 * Passively audits what a social-mode client receives and, when the game is launched with
 * --social-privacy-report followed by a path, writes a JSON pass/fail report to that path.
 * External code passes protobuf payloads to the two static hooks, which route them into Observe.
 * Observe checks each recipient or observer id against the local owner's actor id and counts facts
 * that fall outside the owner's sight while the owner stands still in the security room. Update
 * runs about every 0.1 s on a pure client: it resolves the owner, opens or closes that
 * far-security window, and inspects remote spawned objects for private state. It rewrites the
 * report every 0.5 s and once more on destroy. One instance is kept in a static field, so the
 * hooks and the component share a single report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeTra.ActorProtocol.V1;
using Google.Protobuf;
using Unity.Netcode;
using UnityEngine;

namespace Actor.Networking {
    public sealed class SocialPrivacyProbe : MonoBehaviour {
        /// <summary>
        /// The one live probe. The static hooks return at once while this is null, and Awake
        /// disables any second instance.
        /// </summary>
        private static SocialPrivacyProbe active;
        private readonly Report report = new Report();
        /// <summary>
        /// Holds remote actor ids seen in incoming world frames while the owner is in main-hall. It
        /// is capped at 6, and its count must be nonzero for far-security coverage.
        /// </summary>
        private readonly HashSet<string> initialHallActors = new HashSet<string>();
        /// <summary>
        /// Maps a remote actor id to the realtime at which it was first seen outside permitted
        /// sight. It is capped at 16 entries and pruned when the object is no longer spawned.
        /// </summary>
        private readonly Dictionary<string, double> badActorSight = new Dictionary<string, double>();
        private readonly Dictionary<string, double> badBodySight = new Dictionary<string, double>();
        private readonly List<string> currentActors = new List<string>();
        private readonly List<string> currentBodies = new List<string>();
        private readonly List<string> removals = new List<string>();
        /// <summary>
        /// Recipients checked before the local actor id is known wait here, up to 128, and are
        /// replayed by ResolveOwner. A non-empty queue at save fails the bounded-auditor check.
        /// </summary>
        private readonly List<(string recipient, bool adapter)> pendingRecipients = new List<(string, bool)>();
        private string output;
        private string self;
        private NetworkSocialMatch owner;
        /// <summary>
        /// lastOwnWorldAt starts at -100, so no world frame counts as recent until one arrives.
        /// Gaps over 0.75 s turn off far and sight tracking.
        /// </summary>
        private double started, nextAudit, nextSave, lastAudit, lastOwnWorldAt = -100.0;
        /// <summary>
        /// Realtime when the owner became far-eligible, or -1 while not eligible. FarReady also
        /// needs one full second since this moment.
        /// </summary>
        private double farSince = -1.0;
        /// <summary>
        /// Wall-clock milliseconds taken together with farSince. Payload timestamps are compared
        /// against it so that frames from before the window are ignored.
        /// </summary>
        private long farEnteredUnixMs;
        private readonly List<FarInterval> stableFarIntervals = new List<FarInterval>();
        /// <summary>
        /// The interval now collecting frames. It is nulled when eligibility lapses, so the next
        /// eligible stretch opens a new entry.
        /// </summary>
        private FarInterval currentFarInterval;

        /// <summary>
        /// Runs once after the first scene loads. Without the flag no host object is made, so
        /// normal runs carry no probe.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap() {
            if (Argument("--social-privacy-report") == null) return;
            var host = new GameObject("Passive Social Privacy Auditor");
            DontDestroyOnLoad(host);
            host.AddComponent<SocialPrivacyProbe>();
        }
        private static string Argument(string flag) {
            string[] values = Environment.GetCommandLineArgs();
            // For args [game, --social-privacy-report, out.json] the index is 1 and "out.json" is
            // returned. A flag that is the last argument yields null.
            int index = Array.IndexOf(values, flag);
            return index < 0 || index + 1 >= values.Length ? null : values[index + 1];
        }
        private void Awake() {
            output = Argument("--social-privacy-report");
            // An empty path or an existing active probe disables this component, so only one
            // instance records.
            if (string.IsNullOrEmpty(output) || active != null) { enabled = false; return; }
            active = this;
            started = lastAudit = Time.realtimeSinceStartupAsDouble;
        }
        /// <summary>
        /// ownerEndpoint is null when the caller does not say which endpoint received the payload;
        /// only calls that give it count toward endpointCheckedCalls. Exceptions become probe
        /// failures instead of reaching the caller.
        /// </summary>
        public static void ObserveIncoming(IMessage payload, bool? ownerEndpoint = null) {
            if (active == null || payload == null) return;
            try {
                if (ownerEndpoint.HasValue) {
                    ++active.report.endpointCheckedCalls;
                    if (!ownerEndpoint.Value) ++active.report.foreignEndpointIncoming;
                }
                active.Observe(payload, false);
            } catch (Exception) { ++active.report.probeFailures; }
        }
        public static void ObserveAdapterCapture(IMessage payload) {
            if (active == null || payload == null) return;
            try { active.Observe(payload, true); }
            catch (Exception) { ++active.report.probeFailures; }
        }
        /// <summary>
        /// Called at each observation and each audit. Nothing is fixed until the owner has a
        /// non-empty Self. If that id later differs from the stored one, a failure is counted and
        /// the first id is kept. On first resolution the queued recipients are checked and cleared.
        /// </summary>
        private void ResolveOwner() {
            owner = NetworkSocialMatch.LocalOwner;
            if (owner == null || owner.Self.Length == 0) return;
            if (self != null && self != owner.Self) { ++report.probeFailures; return; }
            self = owner.Self;
            foreach (var pending in pendingRecipients) CheckRecipient(pending.recipient, pending.adapter);
            pendingRecipients.Clear();
        }
        private void CheckRecipient(string recipient, bool adapter) {
            // Null ids and ids over 128 characters are counted as failures rather than queued,
            // which keeps the queue bounded.
            if (recipient == null || recipient.Length > 128) { report.probeFailures++; return; }
            if (self == null) {
                if (pendingRecipients.Count < 128) pendingRecipients.Add((recipient, adapter));
                else report.probeFailures++;
                return;
            }
            if (recipient != self) {
                if (adapter) report.wrongRecipientAdapter++;
                else report.wrongRecipientIncoming++;
            }
        }
        /// <summary>
        /// Resolves the owner first so that recipient checks use the current self. It then
        /// dispatches on payload type: recipient or observer ids must equal self, world frames are
        /// size-limited, and legacy payload types count only when they come from the adapter.
        /// </summary>
        private void Observe(IMessage payload, bool adapter) {
            ResolveOwner();
            if (adapter) ++report.adapterHookCalls; else ++report.incomingHookCalls;
            switch (payload) {
                case SocialOwnStateObservation state: CheckRecipient(state.ActorId, adapter); break;
                // A changed event without a state is checked as "", which never equals a resolved
                // non-empty self, so it counts as a wrong recipient.
                case SocialOwnStateChangedEvent changed: CheckRecipient(changed.State?.ActorId ?? "", adapter); break;
                case SocialOwnTasksObservation tasks: CheckRecipient(tasks.RecipientActorId, adapter); break;
                case SocialWaitingPlayersObservation waiting:
                    CheckRecipient(waiting.RecipientActorId, adapter); if (waiting.Players.Count > 6) report.probeFailures++; break;
                case SocialOwnTaskWorkObservation work: CheckRecipient(work.RecipientActorId, adapter); break;
                case SocialVisibleWorldObservation world:
                    CheckRecipient(world.RecipientActorId, adapter);
                    if (adapter) ++report.adapterWorldFrames; else { ++report.incomingWorldFrames; lastOwnWorldAt = Time.realtimeSinceStartupAsDouble; }
                    // A frame with more than 6 actors, 6 bodies or 16 interactables is a failure,
                    // and break leaves the switch before any far analysis.
                    if (world.Actors.Count > 6 || world.Bodies.Count > 6 || world.Interactables.Count > 16) { ++report.probeFailures; break; }
                    if (owner != null && world.RecipientActorId == self) {
                        // Only incoming frames received while the owner is in main-hall seed the
                        // initial hall actors. Adapter frames and the owner's own id are skipped.
                        if (!adapter && OwnerRoom() == "main-hall") foreach (var actor in world.Actors) {
                            if (actor.ActorId != self && actor.ActorId.Length > 0 && initialHallActors.Count < 6) initialHallActors.Add(actor.ActorId);
                        }
                        // Only frames captured at or after the window start count. With
                        // farEnteredUnixMs 1000, a frame captured at 999 is ignored.
                        if (FarReady() && world.CapturedAtUnixMs >= farEnteredUnixMs) {
                            RecordFarWorld(world.CapturedAtUnixMs, adapter);
                            if (adapter) ++report.farAdapterFrames; else ++report.farWorldFrames;
                            // Each actor or body that is beyond visibility radius plus 0.35 or
                            // that fails the line-of-sight test adds one forbidden entry.
                            var outside = world.Actors.Count(actor => !PermittedPoint(new Vector2(actor.X, actor.Y), .35f))
                                + world.Bodies.Count(body => !PermittedPoint(new Vector2(body.X, body.Y), .35f));
                            if (adapter) report.farForbiddenAdapterEntries += outside;
                            else report.farForbiddenIncomingEntries += outside;
                        }
                    }
                    break;
                case SocialVisibleAttackEvent attack:
                    CheckRecipient(attack.ObserverActorId, adapter);
                    // Only incoming attack events are checked for out-of-sight positions. Adapter
                    // attack events get just the observer check.
                    if (!adapter && FarReady() && attack.ObservedAtUnixMs >= farEnteredUnixMs && !PermittedPoint(new Vector2(attack.X, attack.Y), .35f)) ++report.farForbiddenAttackEvents;
                    break;
                case SocialVisibleActivityEvent activity: CheckRecipient(activity.ObserverActorId, adapter); break;
                case SocialKillPresentationEvent kill:
                    CheckRecipient(kill.RecipientActorId, adapter);
                    // A kill event that names the local player as victim and also carries an
                    // attacker id counts as a probe failure.
                    if (kill.VictimActorId == self && kill.AttackerActorId.Length > 0) ++report.probeFailures;
                    if (FarReady() && kill.ServerUnixMs >= farEnteredUnixMs && !PermittedPoint(new Vector2(kill.X, kill.Y), .35f)) ++report.farForbiddenAttackEvents;
                    break;
                // A postgame summary that arrives before game over is seen, whether through a
                // match event or the owner's state, counts as early disclosure.
                case SocialPostgameObservation post: if (post.Summary != null && !TerminalObserved()) ++report.earlyPostgamePayloads; break;
                case SocialMatchStateObservation state: RecordMatchStart(state.StartedAtUnixMs); if (state.Phase == SocialPhase.GameOver) report.completed = true; break;
                case SocialMatchChangedEvent changed: if (changed.State != null) RecordMatchStart(changed.State.StartedAtUnixMs); if (changed.State?.Phase == SocialPhase.GameOver) report.completed = true; break;
                case SocialMatchEndedEvent _: report.completed = true; break;
                case OwnRoleObservation _: case DutyRosterObservation _: case OwnInvestigationViewObservation _:
                case DiagnosticEvidenceEvent _: case SecurityEvidenceEvent _:
                    if (adapter) ++report.legacyAdapterPayloads; break;
            }
        }
        private bool TerminalObserved() {
            return report.completed || (owner != null && owner.State.Phase == SocialPhase.GameOver);
        }
        /// <summary>
        /// The first positive start time is kept. A later, different positive value counts as a
        /// failure, and zero or negative values are ignored.
        /// </summary>
        private void RecordMatchStart(long startedAt) {
            if (startedAt <= 0) return;
            if (report.matchStartedAtUnixMs != 0 && report.matchStartedAtUnixMs != startedAt) {
                ++report.probeFailures;
                return;
            }
            report.matchStartedAtUnixMs = startedAt;
        }
        /// <summary>
        /// A non-positive capture time is a failure. After 16 intervals, opening another one fails
        /// instead of growing the list. Post-increment makes the first frame of each kind set its
        /// first timestamp, and Math.Max keeps the last timestamp from moving backward if frames
        /// arrive out of order.
        /// </summary>
        private void RecordFarWorld(long capturedAt, bool adapter) {
            if (capturedAt <= 0) {
                ++report.probeFailures;
                return;
            }
            if (currentFarInterval == null) {
                if (stableFarIntervals.Count >= 16) {
                    ++report.probeFailures;
                    return;
                }
                currentFarInterval = new FarInterval();
                stableFarIntervals.Add(currentFarInterval);
            }
            if (adapter) {
                if (currentFarInterval.adapter_frames++ == 0)
                    currentFarInterval.adapter_first_unix_ms = capturedAt;
                currentFarInterval.adapter_last_unix_ms =
                    Math.Max(currentFarInterval.adapter_last_unix_ms, capturedAt);
            } else {
                if (currentFarInterval.incoming_frames++ == 0)
                    currentFarInterval.incoming_first_unix_ms = capturedAt;
                currentFarInterval.incoming_last_unix_ms =
                    Math.Max(currentFarInterval.incoming_last_unix_ms, capturedAt);
            }
        }
        private string OwnerRoom() { return owner == null ? "" : owner.GetComponent<NetworkRoomMembership>().CurrentRoomId; }
        /// <summary>
        /// Eligible means spawned, with own state, alive, in exploration, in the security room, and
        /// with a world frame in the last 0.75 s. The authoritative snapshot must be at most 0.5 s
        /// old and the squared velocity at most 0.04, which is a speed of 0.2 or less.
        /// </summary>
        private bool FarEligible() {
            if (owner == null || !owner.IsSpawned || !owner.HasOwnState || owner.Own.Life != SocialLife.Alive
                || owner.State.Phase != SocialPhase.Exploration || OwnerRoom() != "security"
                || Time.realtimeSinceStartupAsDouble - lastOwnWorldAt > .75) return false;
            var character = owner.GetComponent<NetworkCharacter>();
            return character.HasAuthoritativeSnapshot && character.AuthoritativeSnapshotAge <= .5f
                && character.AuthoritativeVelocity.sqrMagnitude <= .04f;
        }
        /// <summary>
        /// Needs a continuous eligible stretch of at least 1 s as well as eligibility now.
        /// Eligibility is re-evaluated on every call.
        /// </summary>
        private bool FarReady() { return farSince >= 0 && Time.realtimeSinceStartupAsDouble - farSince >= 1 && FarEligible(); }
        /// <summary>
        /// With radius 5 and margin 0.35 the squared limit is 28.6225, so a point 5.3 away (28.09)
        /// passes if line of sight holds. Non-finite points, and radii that are non-positive or
        /// non-finite, reject every point.
        /// </summary>
        private bool PermittedPoint(Vector2 point, float margin) {
            if (owner == null || !float.IsFinite(point.x) || !float.IsFinite(point.y)) return false;
            var observer = (Vector2)owner.GetComponent<CapsuleCollider2D>().bounds.center;
            float radius = owner.World.VisibilityRadius;
            return radius > 0 && float.IsFinite(radius)
                && ((observer - point).sqrMagnitude <= (radius + margin) * (radius + margin))
                && SocialVisibilitySystem.LineOfSight(observer, point);
        }
        /// <summary>
        /// Throttled to one pass per 0.1 s of realtime. Only pure clients, never hosts, sample the
        /// owner and spawned objects.
        /// </summary>
        private void Update() {
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < nextAudit) return;
            nextAudit = now + .1;
            try {
                ResolveOwner();
                NetworkManager manager = NetworkManager.Singleton;
                if (manager != null && SocialVisibilitySystem.IsSocial(manager)) report.socialModeObserved = true;
                if (owner != null && owner.IsSpawned && manager != null && manager.IsClient && !manager.IsServer) {
                    ++report.ownStateSamples;
                    if (owner.State.Phase == SocialPhase.GameOver) report.completed = true;
                    if (FarEligible()) {
                        if (farSince < 0) {
                            farSince = now;
                            farEnteredUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        }
                        // Adds the time elapsed since the previous pass. lastAudit advances on
                        // every pass, so only eligible gaps are added.
                        report.farSecuritySeconds += Math.Max(0, now - lastAudit);
                        report.maxFarSecurityContinuousSeconds = Math.Max(report.maxFarSecurityContinuousSeconds, now - farSince);
                    } else { farSince = -1; currentFarInterval = null; }
                    AuditSpawned(manager, now);
                    AuditLegacy(owner.gameObject);
                }
                lastAudit = now;
                if (now >= nextSave) { nextSave = now + .5; Save(); }
            } catch (Exception) { ++report.probeFailures; }
        }
        private void AuditSpawned(NetworkManager manager, double now) {
            ++report.spawnAuditSamples;
            currentActors.Clear(); currentBodies.Clear();
            // Own objects are intentionally excluded; remote objects are the privacy-critical set.
            foreach (var spawned in manager.SpawnManager.SpawnedObjectsList) {
                if (spawned.IsOwner) continue;
                var match = spawned.GetComponent<NetworkSocialMatch>();
                if (match != null) {
                    ++report.foreignComponentSamples;
                    // Any populated private field on a remote match component counts once for each
                    // audit sample.
                    if (match.Own.Assigned || match.Own.Alignment != SocialAlignment.Unspecified
                        || match.Own.Duty != CrewRole.Unspecified || match.Own.Life != SocialLife.Unspecified
                        || match.Own.ActorId.Length > 0 || match.Tasks.Tasks.Count > 0
                        || match.Tasks.RecipientActorId.Length > 0 || match.TaskWork.RecipientActorId.Length > 0
                        || match.TaskWork.WorkId.Length > 0 || match.Waiting.RecipientActorId.Length > 0
                        || match.Waiting.Players.Count > 0) ++report.foreignPrivateComponentSamples;
                    AuditLegacy(spawned.gameObject);
                    var character = spawned.GetComponent<NetworkCharacter>();
                    // Remote actors with no character or no authoritative id are not tracked for
                    // sight.
                    string actorId = character != null ? character.AuthoritativeActorId : "";
                    if (actorId.Length > 0) {
                        currentActors.Add(actorId);
                        TrackSight(badActorSight, actorId,
                            PermittedPoint(spawned.GetComponent<CapsuleCollider2D>().bounds.center, .35f), now, false);
                    }
                }
                var body = spawned.GetComponent<SocialBody>();
                if (body != null && body.BodyId.Length > 0) {
                    currentBodies.Add(body.BodyId);
                    // Bodies are located by transform position, while actors use their collider
                    // center.
                    TrackSight(badBodySight, body.BodyId, PermittedPoint(spawned.transform.position, .35f), now, true);
                }
            }
            Prune(badActorSight, currentActors); Prune(badBodySight, currentBodies);
        }
        /// <summary>
        /// A permitted sighting, a dead owner, a non-exploration phase or a stale world frame
        /// clears the start. The first bad sighting only records a start; later ones at least 0.75
        /// s on count every pass. A start at 10.0 gives counts at 10.8, 10.9 and onward.
        /// </summary>
        private void TrackSight(Dictionary<string, double> starts, string id, bool permitted, double now, bool body) {
            if (permitted || owner.Own.Life != SocialLife.Alive || owner.State.Phase != SocialPhase.Exploration
                || now - lastOwnWorldAt > .75) { starts.Remove(id); return; }
            if (!starts.TryGetValue(id, out double start)) {
                if (starts.Count < 16) starts[id] = now;
                else ++report.probeFailures;
                return;
            }
            if (now - start >= .75) {
                if (body) ++report.persistentOutOfSightBodies; else ++report.persistentOutOfSightActors;
            }
        }
        /// <summary>
        /// Ids are collected into the reused removals list first, because removing keys while
        /// enumerating the dictionary is not allowed.
        /// </summary>
        private void Prune(Dictionary<string, double> starts, List<string> current) {
            removals.Clear();
            foreach (string id in starts.Keys) if (!current.Contains(id)) removals.Add(id);
            foreach (string id in removals) starts.Remove(id);
        }
        /// <summary>
        /// Any non-default legacy investigation or cooperation state on the given object counts one
        /// sample.
        /// </summary>
        private void AuditLegacy(GameObject target) {
            var investigation = target.GetComponent<NetworkInvestigation>();
            if (investigation != null) {
                var view = investigation.CaptureOwnView();
                if (investigation.Role.ActorId.Length > 0 || investigation.Role.Role != CrewRole.Unspecified
                    || investigation.Roster.Entries.Count > 0 || view.Diagnostic != null || view.Security != null
                    || investigation.DiagnosticEvidenceCount > 0 || investigation.SecurityEvidenceCount > 0)
                    ++report.legacyInvestigationSamples;
            }
            var cooperation = target.GetComponent<NetworkCooperation>();
            if (cooperation != null && (cooperation.TaskState.TaskId.Length > 0
                || cooperation.PrivateDiagnostic != null || cooperation.DiagnosticCount > 0))
                ++report.legacyCalibrationSamples;
        }
        /// <summary>
        /// Rebuilds every derived field and all checks, then overwrites the whole file. Coverage
        /// needs at least 4 s continuous far time, at least one hall actor, and 10 or more frames
        /// from each source. Overall pass also needs a completed match and social mode observed.
        /// </summary>
        private void Save() {
            if (string.IsNullOrEmpty(output)) return;
            report.initialLegitimateHallActors = initialHallActors.Count;
            report.stableFarIntervals = stableFarIntervals.ToArray();
            report.durationSeconds = Math.Max(0, Time.realtimeSinceStartupAsDouble - started);
            report.farSecurityCoverage = report.maxFarSecurityContinuousSeconds >= 4.0
                && initialHallActors.Count > 0 && report.farWorldFrames >= 10
                && report.farAdapterFrames >= 10;
            report.checks = new[] {
                new Check{name="actual_incoming_and_adapter_hooks_exercised", passed=report.incomingWorldFrames>0 && report.adapterWorldFrames>0 && report.endpointCheckedCalls>0},
                new Check{name="actual_ngo_spawn_audit_exercised", passed=report.spawnAuditSamples>0 && report.ownStateSamples>0},
                new Check{name="only_own_private_rpc_and_adapter_values", passed=report.wrongRecipientIncoming==0 && report.wrongRecipientAdapter==0 && report.foreignEndpointIncoming==0},
                new Check{name="remote_endpoints_never_contain_private_state", passed=report.foreignPrivateComponentSamples==0},
                new Check{name="social_has_no_legacy_private_or_roster_state", passed=report.legacyInvestigationSamples==0 && report.legacyCalibrationSamples==0 && report.legacyAdapterPayloads==0},
                new Check{name="no_sustained_out_of_sight_network_objects", passed=report.persistentOutOfSightActors==0 && report.persistentOutOfSightBodies==0},
                new Check{name="far_security_receives_no_out_of_sight_facts", passed=report.farForbiddenIncomingEntries==0 && report.farForbiddenAdapterEntries==0 && report.farForbiddenAttackEvents==0},
                new Check{name="postgame_disclosure_is_terminal", passed=report.earlyPostgamePayloads==0},
                new Check{name="auditor_is_bounded_and_operational", passed=report.probeFailures==0 && pendingRecipients.Count==0}
            };
            report.passed = report.completed && report.socialModeObserved && report.checks.All(check => check.passed);
            string path = Path.GetFullPath(output);
            // Creates the target directory if it is missing so the first save can succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonUtility.ToJson(report, true) + "\n");
        }
        /// <summary>
        /// Writes a final report, then frees the static slot only if this instance holds it.
        /// </summary>
        private void OnDestroy() { Save(); if (active == this) active = null; }
        [Serializable] private sealed class Check { public string name; public bool passed; }
        /// <summary>
        /// First and last timestamps stay zero for a source until a frame from that source arrives
        /// in the interval.
        /// </summary>
        [Serializable] private sealed class FarInterval {
            public long incoming_first_unix_ms, incoming_last_unix_ms;
            public long adapter_first_unix_ms, adapter_last_unix_ms;
            public int incoming_frames, adapter_frames;
        }
        /// <summary>
        /// Serialized by JsonUtility; the public field names become the JSON keys, and schema
        /// labels the format.
        /// </summary>
        [Serializable] private sealed class Report {
            public string schema = "actor.social-privacy-probe.v1";
            public bool completed, passed, socialModeObserved, farSecurityCoverage;
            public long incomingHookCalls, adapterHookCalls, incomingWorldFrames, adapterWorldFrames;
            public long spawnAuditSamples, ownStateSamples, foreignComponentSamples, initialLegitimateHallActors;
            public long farWorldFrames, farAdapterFrames;
            public long endpointCheckedCalls, foreignEndpointIncoming;
            public long wrongRecipientIncoming, wrongRecipientAdapter;
            public long foreignPrivateComponentSamples, legacyInvestigationSamples, legacyCalibrationSamples;
            public long legacyAdapterPayloads;
            public long persistentOutOfSightActors, persistentOutOfSightBodies;
            public long farForbiddenIncomingEntries, farForbiddenAdapterEntries, farForbiddenAttackEvents;
            public long earlyPostgamePayloads;
            public long probeFailures;
            public double durationSeconds, farSecuritySeconds, maxFarSecurityContinuousSeconds;
            public long matchStartedAtUnixMs;
            public FarInterval[] stableFarIntervals;
            public Check[] checks;
        }
    }
}
