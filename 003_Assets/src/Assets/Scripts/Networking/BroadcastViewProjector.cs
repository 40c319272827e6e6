/*
 * Projects a per-observer spectator view of one social match from raw match, emergency, meeting
 * and world snapshots. Each Build call advances a sequence number, moves a smoothed camera toward
 * its focused actor, keeps only the actors and bodies the camera permits, and attaches editorial
 * facts recorded through Note. The finished frame is stored in a bounded prepared table. A later
 * ConfirmPresented for that sequence makes the acknowledged subset the presented view and commits
 * its facts; Select, SeenActorRecently and Witnesses then consult that presented view. An accepted
 * view switch bumps the scope's view epoch and discards prepared, presented and movement state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Actor.Contracts;
using QuabeTra.ActorProtocol.V1;
using Google.Protobuf;

namespace Actor.Networking
{
    internal sealed class BroadcastViewProjector
    {
        /// <summary>
        /// Raw per-player input handed to Build; nothing here is validated until Build filters it.
        /// </summary>
        internal sealed class Actor
        {
            internal string Id, Name, Room;
            internal float X, Y, VelocityX, VelocityY;
            internal uint Facing, Cosmetic;
            internal bool Alive;
        }

        /// <summary>
        /// Raw dead-body input for Build; Victim must pass the id rule or the body is skipped.
        /// </summary>
        internal sealed class Body
        {
            internal string Id, Victim, Name;
            internal float X, Y;
            internal uint Cosmetic;
        }

        /// <summary>
        /// Private copy of the observer scope; only Select changes it, by incrementing ViewEpoch.
        /// </summary>
        private readonly BroadcastScope scope;
        /// <summary>
        /// Line-of-sight predicate from the first (x, y) point to the second; it gates camera
        /// movement and every visibility check.
        /// </summary>
        private readonly Func<float, float, float, float, bool> sight;
        /// <summary>
        /// Monotonic clock in seconds, separate from the Unix-millisecond `at` values callers pass
        /// in.
        /// </summary>
        private readonly Func<double> monotonic;
        /// <summary>
        /// Unix-ms time of the last Build, paired with worldAt so Select can tell whether
        /// currentPoses is fresh.
        /// </summary>
        private long worldObservedAt;
        /// <summary>
        /// Last accepted monotonic reading; -1 means none yet, and TryClock rejects any later
        /// reading below it.
        /// </summary>
        private double lastClock = -1;
        /// <summary>
        /// Monotonic time of the last camera update; -1 makes FollowCurrentTarget treat elapsed
        /// time as zero.
        /// </summary>
        private double cameraAt = -1;
        /// <summary>
        /// Monotonic time at which currentPoses was last filled; -1 until the first Build.
        /// </summary>
        private double worldAt = -1;
        /// <summary>
        /// Target position at the previous follow step, used to detect a jump of more than 1.5
        /// units (2.25 squared).
        /// </summary>
        private float previousTargetX;
        private float previousTargetY;
        private bool hasTarget;
        /// <summary>
        /// Most recently built view; Build compares bodies against it, and Select clears it so
        /// every body is noted again after a switch.
        /// </summary>
        private BroadcastView last;
        /// <summary>
        /// Subset of a prepared frame that the client acknowledged; null until the first ack and
        /// after each accepted Select.
        /// </summary>
        private BroadcastView presented;
        /// <summary>
        /// Selectable focus actors, keyed by id with display names. Build adds the first six valid
        /// ids it sees, and nothing in this class removes them.
        /// </summary>
        private readonly Dictionary<string, string> cameraTargets = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Positions from the latest Build, including dead actors; when an id repeats, its first
        /// finite pose wins.
        /// </summary>
        private readonly Dictionary<string, (float X, float Y)> currentPoses = new Dictionary<string, (float X, float Y)>(StringComparer.Ordinal);
        /// <summary>
        /// Fixed room positions that Select can switch to by AnchorId.
        /// </summary>
        private readonly Dictionary<string, (float X, float Y)> anchors = new Dictionary<string, (float X, float Y)>(StringComparer.Ordinal)
        {
            { "main-hall", (0f, -0.94f) }, { "engineering", (0f, -6.54f) }, { "security", (6.44f, 3.77f) }, { "storage", (5.34f, -6.83f) }
        };
        /// <summary>
        /// Initial shot on the main-hall anchor. Aspect 320/240 ≈ 1.333 gives Permits a half-width
        /// of 3.4 × 1.333 ≈ 4.53 units.
        /// </summary>
        private BroadcastCamera camera = new BroadcastCamera
        {
            AnchorId = "main-hall", X = 0f, Y = -0.94f, VisibilityRadius = 3.5f, OrthographicSize = 3.4f,
            Aspect = 320f / 240f
        };
        /// <summary>
        /// Facts in insertion order, so Trim removes the oldest by dropping from the front.
        /// </summary>
        private readonly List<BroadcastEditorialFact> facts = new List<BroadcastEditorialFact>();
        /// <summary>
        /// Evidence ids dropped by Trim, sent with every view; at most the newest 96 are kept.
        /// </summary>
        private readonly Queue<string> revoked = new Queue<string>();
        /// <summary>
        /// Event ids already passed to Note; seenOrder evicts the oldest beyond 512, so a very old
        /// id would be accepted again.
        /// </summary>
        private readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> seenOrder = new Queue<string>();
        /// <summary>
        /// Room of each actor visible in the previous Build; an actor missing here, or in a
        /// different room, triggers an actor-seen fact.
        /// </summary>
        private readonly Dictionary<string, string> lastRooms = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Built frames by sequence, awaiting a presentation ack; limited to 32 entries and 1000 ms
        /// of age.
        /// </summary>
        private readonly Dictionary<ulong, BroadcastView> prepared = new Dictionary<ulong, BroadcastView>();
        private const int PreparedCapacity = 32;
        private const long PresentationReceiptMaxAgeMs = 1000;
        /// <summary>
        /// Evidence ids of facts in acknowledged frames; Build's pruning skips these, though Trim
        /// still expires them.
        /// </summary>
        private readonly HashSet<string> committed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Unix-ms time of construction or the last accepted switch; Select needs 8000 ms since
        /// then.
        /// </summary>
        private long switchedAt;
        /// <summary>
        /// Build time in Unix ms, kept non-decreasing by taking the maximum with each incoming
        /// `at`.
        /// </summary>
        private long now;
        private float movementX, movementY;
        /// <summary>
        /// Time of the last movement report or of the first sighting of movementActor.
        /// </summary>
        private long movementAt;
        private string movementActor = "";
        /// <summary>
        /// movementState is 1–8 for a heading octant and 9 for standing still; 0 in either field
        /// means nothing tracked or reported.
        /// </summary>
        private int movementState, reportedMovement;
        /// <summary>
        /// Incremented before each frame is built, so the first frame has sequence 1.
        /// </summary>
        private ulong sequence;
        /// <summary>
        /// Revision raised by every accepted Note and every public-signature change.
        /// </summary>
        private ulong semantic = 1;
        /// <summary>
        /// Summary of the last public state; an empty value makes the first Build always emit a
        /// public-state fact.
        /// </summary>
        private string publicSignature = "";

        /// <summary>
        /// Throws on an invalid scope or a null line-of-sight predicate. Without a clock argument
        /// it uses Stopwatch ticks divided by the tick frequency, which yields seconds.
        /// </summary>
        internal BroadcastViewProjector(BroadcastScope identity, Func<float, float, float, float, bool> lineOfSight,
            long at, Func<double> monotonicClock = null)
        {
            if (!BroadcastObserverRules.ValidScope(identity)) throw new ArgumentException("Invalid observer scope.");
            scope = identity.Clone();
            sight = lineOfSight ?? throw new ArgumentNullException(nameof(lineOfSight));
            switchedAt = at;
            monotonic = monotonicClock ?? (() => System.Diagnostics.Stopwatch.GetTimestamp() /
                (double)System.Diagnostics.Stopwatch.Frequency);
        }

        /// <summary>
        /// Fails when the clock throws, returns a non-finite or negative value, or goes below the
        /// last accepted reading. An equal reading is accepted, and only accepted readings update
        /// lastClock.
        /// </summary>
        private bool TryClock(out double value)
        {
            try { value = monotonic(); }
            catch { value = -1; return false; }
            if (!double.IsFinite(value) || value < 0 || (lastClock >= 0 && value < lastClock)) return false;
            lastClock = value;
            return true;
        }

        /// <summary>
        /// Sets the follow baseline to the new shot's position, so the next FollowCurrentTarget
        /// measures the target's jump from where the camera now is.
        /// </summary>
        private void ResetCamera(double at)
        {
            cameraAt = at;
            previousTargetX = camera.X;
            previousTargetY = camera.Y;
            hasTarget = camera.FocusActorId.Length > 0;
        }

        /// <summary>
        /// Snaps to the target when there was no prior target, more than 0.25 s has passed, or the
        /// target moved more than 1.5 units since the last step. Otherwise it eases with a 0.12 s
        /// time constant, with elapsed capped at 0.1 s. For 0.05 s, alpha = 1 − e^(−0.417) ≈ 0.34;
        /// at the cap it is ≈ 0.57. With zero elapsed time the camera holds still, but the baseline
        /// is still updated.
        /// </summary>
        private void FollowCurrentTarget(double at)
        {
            if (camera.FocusActorId.Length == 0) { hasTarget = false; cameraAt = at; return; }
            if (!currentPoses.TryGetValue(camera.FocusActorId, out var target)) { hasTarget = false; cameraAt = at; return; }
            var elapsed = cameraAt < 0 ? 0 : at - cameraAt;
            var dx = (double)target.X - previousTargetX;
            var dy = (double)target.Y - previousTargetY;
            if (!hasTarget || elapsed > 0.25 || dx * dx + dy * dy > 2.25)
            {
                camera.X = target.X;
                camera.Y = target.Y;
            }
            else if (elapsed > 0)
            {
                var alpha = 1 - Math.Exp(-Math.Min(elapsed, 0.1) / 0.12);
                var x = (float)(camera.X + ((double)target.X - camera.X) * alpha);
                var y = (float)(camera.Y + ((double)target.Y - camera.Y) * alpha);
                // A participant marker must remain a target of the lagged shot. The first
                // segment rejects overshoot within a wall; the second keeps the marker legal.
                if (!sight(camera.X, camera.Y, x, y) || !sight(x, y, target.X, target.Y)) { x = target.X; y = target.Y; }
                camera.X = x;
                camera.Y = y;
            }
            previousTargetX = target.X;
            previousTargetY = target.Y;
            cameraAt = at;
            hasTarget = true;
        }

        internal BroadcastScope Scope => scope.Clone();
        internal BroadcastView Last => last?.Clone();

        /// <summary>
        /// A point must lie inside the visibility circle and the orthographic rectangle, and be in
        /// line of sight from the camera. With the default camera at (0, −0.94), the point (0, 2.5)
        /// is 3.44 units away, which is within the 3.5 radius. It still fails, because 3.44 exceeds
        /// the 3.4 half-height.
        /// </summary>
        internal bool Permits(float x, float y)
        {
            if (!float.IsFinite(x) || !float.IsFinite(y)) return false;
            var dx = x - camera.X;
            var dy = y - camera.Y;
            return dx * dx + dy * dy <= camera.VisibilityRadius * camera.VisibilityRadius &&
                Math.Abs(dx) <= camera.OrthographicSize * camera.Aspect &&
                Math.Abs(dy) <= camera.OrthographicSize &&
                sight(camera.X, camera.Y, x, y);
        }

        /// <summary>
        /// The clock is read before any check, so even a rejected command advances lastClock. The
        /// command must be unexpired and expire at most 5000 ms ahead. At least 8000 ms must have
        /// passed since the last switch, and exactly one of AnchorId or FocusActorId must be set.
        /// </summary>
        internal BroadcastViewSelectionResultEvent Select(BroadcastSelectViewCommand command, long at)
        {
            bool clockOk = TryClock(out var monotonicNow);
            bool accepted = command != null && BroadcastObserverRules.SameScope(scope, command.Scope) &&
                BroadcastObserverRules.Id(command.CorrelationId) && command.ExpiresAtUnixMs > at &&
                command.ExpiresAtUnixMs <= at + 5000 && clockOk && at - switchedAt >= 8000 &&
                string.IsNullOrEmpty(command.AnchorId) != string.IsNullOrEmpty(command.FocusActorId);
            var next = camera.Clone();
            if (accepted && command.AnchorId.Length > 0)
            {
                accepted = anchors.TryGetValue(command.AnchorId, out var anchor);
                if (accepted) { next.AnchorId = command.AnchorId; next.FocusActorId = ""; next.X = anchor.X; next.Y = anchor.Y; }
            }
            else if (accepted)
            {
                // Focusing needs an actor the client was shown within the last 500 ms, either as a
                // camera target or as a visible actor.
                accepted = presented != null && at >= presented.ObservedAtUnixMs &&
                    at - presented.ObservedAtUnixMs <= 500 &&
                    (presented.CameraTargets.Any(p => p.ActorId == command.FocusActorId) ||
                     presented.Actors.Any(p => p.ActorId == command.FocusActorId));
                if (accepted)
                {
                    next.AnchorId = "";
                    next.FocusActorId = command.FocusActorId;
                    // The camera jumps to the actor's exact pose only if the last Build is within
                    // 500 ms on the wall clock and 0.5 s on the monotonic clock. Otherwise it
                    // keeps the old position and the next Build follows or snaps from there.
                    if (at >= worldObservedAt && at - worldObservedAt <= 500 && worldAt >= 0 && worldAt <= monotonicNow &&
                        monotonicNow - worldAt <= 0.5 &&
                        currentPoses.TryGetValue(command.FocusActorId, out var exactPose)) { next.X = exactPose.X; next.Y = exactPose.Y; }
                }
            }
            if (accepted)
            {
                // Accepting a switch invalidates all earlier frames. The epoch bump changes the
                // scope, and clearing lastRooms makes every visible actor produce a fresh
                // actor-seen fact.
                camera = next;
                ResetCamera(monotonicNow);
                scope.ViewEpoch++;
                switchedAt = at;
                last = presented = null;
                prepared.Clear();
                lastRooms.Clear();
                ResetMovement();
            }
            return new BroadcastViewSelectionResultEvent
            {
                Scope = scope.Clone(),
                CorrelationId = command?.CorrelationId?.Length <= 64 ? command.CorrelationId : "",
                Accepted = accepted,
                ReasonCode = accepted ? "view_selected" : "view_unavailable"
            };
        }

        /// <summary>
        /// The ack must name a prepared frame no older than 1000 ms, pass the acknowledgement rule,
        /// match the scope, and be newer than the current presented frame. Only unexpired facts
        /// become committed. Frames up to and including this sequence are dropped, so older ones
        /// cannot be acknowledged afterwards.
        /// </summary>
        internal bool ConfirmPresented(BroadcastPresentationAck ack, long at)
        {
            if (ack == null || !prepared.TryGetValue(ack.RenderedSequence, out var frame) ||
                !BroadcastPresentationRules.CanAcknowledge(frame, ack, false) ||
                !BroadcastObserverRules.SameScope(scope, ack.Scope) || at - frame.ObservedAtUnixMs > PresentationReceiptMaxAgeMs ||
                (presented != null && frame.Sequence <= presented.Sequence)) return false;
            presented = BroadcastPresentationRules.PresentedSubset(frame, ack);
            foreach (var fact in presented.Facts)
            {
                if (fact.RetentionExpiresAtUnixMs <= at) continue;
                committed.Add(fact.EvidenceId);
            }
            foreach (var key in prepared.Keys.Where(k => k <= frame.Sequence).ToArray()) prepared.Remove(key);
            return true;
        }

        /// <summary>
        /// Looks only at the acknowledged frame and requires it to be at most 500 ms old.
        /// </summary>
        internal bool SeenActorRecently(string actor, long at) =>
            presented != null && at - presented.ObservedAtUnixMs <= 500 && presented.Actors.Any(p => p.ActorId == actor);

        /// <summary>
        /// Both actors must have been presented recently, and both positions must pass Permits
        /// against the current camera rather than the presented one.
        /// </summary>
        internal bool Witnesses(string attacker, string victim, float ax, float ay, float vx, float vy, long at) =>
            SeenActorRecently(attacker, at) && SeenActorRecently(victim, at) &&
            Permits(ax, ay) && Permits(vx, vy);

        /// <summary>
        /// Invalid or oversized input, or an event id already seen, is dropped silently. Each fact
        /// is kept for 300000 ms, and its priority is clamped to 0–3. Only "discussion-claim" is
        /// classed as a player claim.
        /// </summary>
        internal void Note(string predicate, string eventId, string actor, string target, string text,
            string room, long at, int priority = 2, string label = "", long value = 0)
        {
            if (!BroadcastObserverRules.Id(eventId) || seen.Contains(eventId) ||
                predicate == null || room == null || label == null || actor == null || target == null || text == null ||
                System.Text.Encoding.UTF8.GetByteCount(text) > 512 ||
                predicate.Length > 48 || room.Length > 32 || label.Length > 128 ||
                actor.Length > 128 || target.Length > 128) return;
            seen.Add(eventId);
            seenOrder.Enqueue(eventId);
            while (seenOrder.Count > 512) seen.Remove(seenOrder.Dequeue());
            var fact = new BroadcastEditorialFact
            {
                EvidenceId = eventId, Version = 1,
                Kind = predicate == "discussion-claim" ? BroadcastFactKind.PlayerClaim : BroadcastFactKind.Observation,
                SourceEventId = eventId, Predicate = predicate, ObservedAtUnixMs = at,
                RetentionExpiresAtUnixMs = at + 300000, Priority = (uint)Math.Clamp(priority, 0, 3),
                TopicKey = predicate + ":" + actor + ":" + target, Text = text, RoomId = room,
                ActorId = actor, TargetActorId = target, Label = label, Value = value
            };
            if (actor.Length > 0) fact.SubjectIds.Add(actor);
            if (target.Length > 0 && target != actor) fact.SubjectIds.Add(target);
            facts.Add(fact);
            semantic++;
            Trim(at);
        }

        /// <summary>
        /// Expired facts are removed first, then the oldest until at most 96 remain and their
        /// serialized size totals no more than 32768 bytes. Every removed id is uncommitted and
        /// queued in revoked.
        /// </summary>
        private void Trim(long at)
        {
            foreach (var fact in facts.Where(f => f.RetentionExpiresAtUnixMs <= at).ToArray())
            {
                facts.Remove(fact);
                committed.Remove(fact.EvidenceId);
                revoked.Enqueue(fact.EvidenceId);
            }
            while (facts.Count > 96 || facts.Sum(f => f.CalculateSize()) > 32768)
            {
                revoked.Enqueue(facts[0].EvidenceId);
                committed.Remove(facts[0].EvidenceId);
                facts.RemoveAt(0);
            }
            while (revoked.Count > 96) revoked.Dequeue();
        }

        private void ResetMovement() { movementActor = ""; movementState = reportedMovement = 0; }

        /// <summary>
        /// Serializes only the outcome fields, with players sorted by every field, so a terminal
        /// result reordered in the input still yields the same signature.
        /// </summary>
        private static string TerminalSignature(BroadcastView view)
        {
            var projection = new BroadcastView { WinningSide = view.WinningSide, WinReason = view.WinReason };
            projection.FinalPlayers.Add(view.FinalPlayers.OrderBy(p => p.ActorId, StringComparer.Ordinal)
                .ThenBy(p => p.DisplayName, StringComparer.Ordinal).ThenBy(p => p.Alignment).ThenBy(p => p.Life)
                .Select(p => p.Clone()));
            return "GameOver:" + Convert.ToBase64String(projection.ToByteArray());
        }

        /// <summary>
        /// Tracks the focused actor only while it is visible; the first sighting records a baseline
        /// without reporting anything. A still actor counts as moving only above speed² 0.0064
        /// (0.08 units/s); a moving one stays moving above 0.0016 (0.04).
        /// </summary>
        private void ObserveMovement(BroadcastView view)
        {
            var actor = view.Actors.FirstOrDefault(a => a.ActorId == camera.FocusActorId);
            if (actor == null) { ResetMovement(); return; }
            if (movementActor != actor.ActorId)
            {
                movementActor = actor.ActorId; movementX = actor.X; movementY = actor.Y;
                movementAt = now; movementState = 9; reportedMovement = 0; return;
            }
            var moving = (double)actor.VelocityX * actor.VelocityX + (double)actor.VelocityY * actor.VelocityY >=
                (movementState == 9 ? 0.0064 : 0.0016);
            if (moving)
            {
                // Atan2 takes (vx, vy), so angles run clockwise from +Y. For velocity (0, 1) the
                // index is floor(8.5) % 8 = 0, giving state 1; for (1, 0) it is 10 % 8 = 2, giving
                // state 3; and for (0, −1) it gives state 5.
                var heading = Math.Atan2(actor.VelocityX, actor.VelocityY);
                movementState = 1 + (int)Math.Floor((heading + Math.PI * 2 + Math.PI / 8) / (Math.PI / 4)) % 8;
            }
            else movementState = 9;
            // After a report, the next one waits 8000 ms.
            if (reportedMovement != 0 && now - movementAt < 8000) return;
            var dx = (double)actor.X - movementX;
            var dy = (double)actor.Y - movementY;
            // A moving actor is reported only after covering 0.5 units since the last report. A
            // still actor is reported only once, after a movement report.
            if ((moving ? dx * dx + dy * dy < 0.25 : reportedMovement == 0 || reportedMovement == 9)) return;
            // lastRooms has already been rebuilt for this frame when Build calls this, so the room
            // is the actor's current one.
            var room = lastRooms.TryGetValue(actor.ActorId, out var previous) ? previous ?? "" : "";
            Note("movement-seen",
                Guid.NewGuid().ToString("N"), actor.ActorId, "", "", room, now, 2, actor.DisplayName, movementState);
            movementX = actor.X; movementY = actor.Y; movementAt = now; reportedMovement = movementState;
        }

        /// <summary>
        /// Throws on a wrong match, a rejected clock reading, or more than six actors or bodies.
        /// Taking seven items detects an overflow without enumerating the whole input.
        /// </summary>
        internal BroadcastView Build(SocialMatchStateObservation state, SocialEmergencyStateObservation emergency,
            SocialMeetingObservation meeting, IEnumerable<Actor> actorInputs, IEnumerable<Body> bodyInputs,
            SocialMatchSummary terminal, long at)
        {
            if (state == null || state.MatchId != scope.MatchId)
                throw new ArgumentException("Wrong match.");
            if (!TryClock(out var monotonicNow)) throw new ArgumentException("Invalid observer clock.");
            now = Math.Max(now, at);
            Trim(now);
            var actorArray = actorInputs.Take(7).ToArray();
            var bodyArray = bodyInputs.Take(7).ToArray();
            if (actorArray.Length > 6 || bodyArray.Length > 6) throw new ArgumentException("Observer world bound.");
            currentPoses.Clear();
            foreach (var input in actorArray)
            {
                if (!BroadcastObserverRules.Id(input.Id) || !JoinTicketCodec.IsPlayerNameValid(input.Name)) continue;
                if (!cameraTargets.ContainsKey(input.Id) && cameraTargets.Count < 6)
                    cameraTargets.Add(input.Id, input.Name);
                if (float.IsFinite(input.X) && float.IsFinite(input.Y) && !currentPoses.ContainsKey(input.Id))
                    currentPoses[input.Id] = (input.X, input.Y);
            }
            worldAt = monotonicNow;
            worldObservedAt = now;
            // The camera moves before visibility is computed, so Permits uses this frame's shot.
            FollowCurrentTarget(monotonicNow);
            // The match radius is clamped to 1–8, and 3.5 is used when it is not finite.
            camera.VisibilityRadius = float.IsFinite(state.VisibilityRadius)
                ? Math.Clamp(state.VisibilityRadius, 1f, 8f) : 3.5f;
            var view = new BroadcastView
            {
                Scope = scope.Clone(), Sequence = ++sequence, SemanticRevision = semantic,
                ObservedAtUnixMs = now, ExpiresAtUnixMs = now + 500, Camera = camera.Clone(),
                Phase = state.Phase, PhaseRevision = state.PhaseRevision,
                PhaseEndsAtUnixMs = state.PhaseEndsAtUnixMs, CrewTasksCompleted = state.CrewTasksCompleted,
                TaskThreshold = state.TaskThreshold,
                Terminal = state.Phase == SocialPhase.GameOver
            };
            view.CameraTargets.Add(cameraTargets.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new BroadcastCameraTarget { ActorId = p.Key, DisplayName = p.Value }));
            // Visible actors are alive, permitted and valid; facing is clamped to 0–7 and cosmetic
            // to 0–5.
            foreach (var input in actorArray.Where(a => a.Alive && Permits(a.X, a.Y)).OrderBy(a => a.Id))
            {
                if (!BroadcastObserverRules.Id(input.Id) || !JoinTicketCodec.IsPlayerNameValid(input.Name) ||
                    !float.IsFinite(input.VelocityX) || !float.IsFinite(input.VelocityY)) continue;
                view.Actors.Add(new BroadcastActor
                {
                    ActorId = input.Id, DisplayName = input.Name, X = input.X, Y = input.Y,
                    VelocityX = input.VelocityX, VelocityY = input.VelocityY,
                    Facing = Math.Min(input.Facing, 7u), CosmeticIndex = Math.Min(input.Cosmetic, 5u)
                });
                if (!lastRooms.TryGetValue(input.Id, out var room) || room != input.Room)
                    Note("actor-seen", Guid.NewGuid().ToString("N"), input.Id, "", "", input.Room ?? "", now, 2, input.Name);
            }
            // Rebuilt from this frame's visible actors only, so an actor who leaves view is noted
            // again on return.
            lastRooms.Clear();
            foreach (var actor in view.Actors)
                lastRooms[actor.ActorId] = actorArray.First(p => p.Id == actor.ActorId).Room;
            ObserveMovement(view);
            foreach (var input in bodyArray.Where(b => Permits(b.X, b.Y)).OrderBy(b => b.Id))
            {
                if (!BroadcastObserverRules.Id(input.Id) || !BroadcastObserverRules.Id(input.Victim)) continue;
                view.Bodies.Add(new BroadcastBody
                {
                    BodyId = input.Id, VictimActorId = input.Victim, VictimDisplayName = input.Name ?? "",
                    X = input.X, Y = input.Y, CosmeticIndex = Math.Min(input.Cosmetic, 5u)
                });
                // A body is noted once, when it first appears relative to the previous view.
                if (last == null || !last.Bodies.Any(p => p.BodyId == input.Id))
                    Note("body-seen", Guid.NewGuid().ToString("N"), input.Victim, "", "", "", now, 1, input.Name ?? "");
            }
            if (emergency != null && emergency.MatchId == scope.MatchId)
            {
                view.EmergencyActive = emergency.Active;
                view.EmergencyEndsAtUnixMs = emergency.EndsAtUnixMs;
                view.EmergencyRoomId = emergency.Active ? emergency.RoomId : "";
            }
            if (meeting != null && meeting.MatchId == scope.MatchId)
            {
                view.Meeting = new BroadcastMeeting
                {
                    MeetingId = meeting.MeetingId, EjectedActorId = meeting.EjectedActorId,
                    Resolution = meeting.Resolution
                };
                // Participants are copied only in the Discussion or Voting phases; results are
                // always copied, up to seven.
                if (state.Phase is SocialPhase.Discussion or SocialPhase.Voting)
                    view.Meeting.Participants.Add(meeting.Participants.Take(6).Select(p => p.Clone()));
                view.Meeting.Result.Add(meeting.Result.Take(7).Select(p => p.Clone()));
            }
            if (view.Terminal && terminal != null && terminal.MatchId == scope.MatchId)
            {
                view.WinningSide = terminal.WinningSide;
                view.WinReason = terminal.WinReason;
                view.FinalPlayers.Add(terminal.Players.Take(6).Select(p => new BroadcastFinalPlayer
                    { ActorId = p.ActorId, DisplayName = p.DisplayName, Alignment = p.Alignment, Life = p.Life }));
            }
            // Outside the terminal phase the signature joins phase, revision, tasks, emergency,
            // meeting resolution and the visible ids. A change raises the semantic revision, and
            // its Note raises it once more.
            string signature = view.Terminal ? TerminalSignature(view) :
                $"{state.Phase}:{state.PhaseRevision}:{view.CrewTasksCompleted}:" +
                $"{view.EmergencyActive}:{view.Meeting?.Resolution}:" +
                string.Join(",", view.Actors.Select(p => p.ActorId)) + ":" +
                string.Join(",", view.Bodies.Select(p => p.BodyId));
            if (signature != publicSignature)
            {
                publicSignature = signature;
                semantic++;
                Note("public-state", Guid.NewGuid().ToString("N"), "", "", "",
                    view.EmergencyRoomId, now, view.Terminal ? 0 : 2, state.Phase.ToString(), view.CrewTasksCompleted);
            }
            // Uncommitted facts that no longer match this frame are withdrawn: actors out of view,
            // superseded movement, bodies out of view, or a state from an earlier phase.
            facts.RemoveAll(f => !committed.Contains(f.EvidenceId) &&
                (f.Predicate == "actor-seen" && view.Actors.All(a => a.ActorId != f.ActorId) ||
                 f.Predicate == "movement-seen" && (f.ActorId != movementActor || f.Value != movementState) ||
                 f.Predicate == "body-seen" && view.Bodies.All(b => b.VictimActorId != f.ActorId) ||
                 f.Predicate == "public-state" && f.Label != state.Phase.ToString()));
            // Reassigned because the Note calls above raised semantic after the initializer ran.
            view.SemanticRevision = semantic;
            view.Facts.Add(facts.Select(f => f.Clone()));
            view.RevokedEvidenceIds.Add(revoked);
            last = view.Clone();
            // Stale frames are dropped before this one is stored; past 32 entries, the lowest
            // sequences go first. The caller receives a separate object from the stored clones.
            foreach (var old in prepared.Where(pair => now - pair.Value.ObservedAtUnixMs > PresentationReceiptMaxAgeMs).Select(pair => pair.Key).ToArray()) prepared.Remove(old);
            prepared[view.Sequence] = view.Clone();
            while (prepared.Count > PreparedCapacity) prepared.Remove(prepared.Keys.Min());
            return view;
        }
    }
}
