/*
 * Runs the server-side rules for one social deduction match: the lobby, role assignment,
 * exploration, meetings, voting and game over. It turns each input into a list of Delivery
 * messages addressed to actor ids. Callers drive it through Refresh (the approved participant
 * set), Execute (one command), ControlUnavailable and Tick (the clock). Each of these first
 * advances the monotonic clock `now` through Tick, then applies changes and evaluates victory.
 * Observation methods build per-recipient protobuf views filtered by distance, pose freshness and
 * the injected line-of-sight callback. Phase changes go through Transition, which bumps revisions
 * and fans out state to every tracked player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using QuabeTra.ActorProtocol.V1;
using Google.Protobuf;

namespace Actor.Networking
{
    /// <summary>
    /// Holds all mutable match state in private dictionaries keyed by actor, terminal, task or body
    /// id. Every entry point returns the deliveries produced by that call rather than sending them
    /// itself.
    /// </summary>
    internal sealed class SocialMatchAuthority
    {
        /// <summary>
        /// Execute rejects new commands with "request_capacity" once this many cached replies are
        /// live; Tick removes expired entries.
        /// </summary>
        internal const int MaxReplayEntries = 512;
        /// <summary>
        /// Record stops appending past this count and sets replayTruncated, which the final summary
        /// reports.
        /// </summary>
        internal const int MaxHistoryEntries = 256;
        /// <summary>
        /// Refresh stops creating players at this count. It also caps how many deadlines one Tick
        /// call can catch up on.
        /// </summary>
        internal const int MaxPlayersTracked = 32;

        /// <summary>
        /// A command's ExpiresAtUnixMs must fall in (now, now + 10000]; otherwise it is rejected as
        /// "action_expired".
        /// </summary>
        private const long ActionHorizonMs = 10000;
        /// <summary>
        /// Cached command replies live this long. It is also the upper bound allowed for
        /// WorkDurationMs and SensorSampleDelayMs.
        /// </summary>
        private const long ReplayRetentionMs = 30000;
        /// <summary>
        /// Fixed lengths of the RoleAssignment and VoteResolution phases. Tick moves both on to
        /// Exploration when they end.
        /// </summary>
        private const long AssignmentDurationMs = 1000;
        private const long ResolutionDurationMs = 1000;

        /// <summary>
        /// Tunable match rules. The constructor takes a memberwise copy and checks every field
        /// against ValidateConfiguration bounds, so later edits to the caller's instance have no
        /// effect.
        /// </summary>
        internal sealed class Configuration
        {
            internal int MinPlayers = 4;
            internal int MaxPlayers = 6;
            internal int ImpostorCount = 1;
            internal long MatchDurationMs = 900000;
            internal long DiscussionDurationMs = 90000;
            internal long VotingDurationMs = 60000;
            internal long KillCooldownMs = 30000;
            internal long EmergencyCooldownMs = 90000;
            internal long SabotageTimeoutMs = 150000;
            internal long WorkDurationMs = 12000;
            internal long SabotageCooldownMs = 90000;
            internal long WaitingTimeoutMs = 300000;
            internal long ReconnectGraceMs = 30000;
            internal long CalibrationStepMs = 2500;
            internal long SensorSampleDelayMs = 8000;
            internal long TaskDecisionTimeoutMs = 30000;
            internal double KillDistance = 0.9;
            internal double VisibilityRadius = 3.5;
            internal double BodyReportDistance = 1.2;
            internal double InteractionRadius = 1.25;
            internal int TaskThreshold = 8;
            internal int MeetingLimit = 3;
            internal int PlayerMeetingLimit = 1;
            internal Configuration Copy() => (Configuration)MemberwiseClone();
        }

        /// <summary>
        /// Pose and connection snapshot supplied by the host in Refresh and RefreshSuspendedPose.
        /// It is always stored as a copy, never by reference.
        /// </summary>
        internal sealed class Participant
        {
            internal string Id = "";
            internal string Name = "";
            internal string Room = "";
            internal double X, Y, VelocityX, VelocityY;
            /// <summary>
            /// When false, Fresh fails. That hides the player from observers and blocks interaction
            /// and match start.
            /// </summary>
            internal bool PoseFresh = true;
            /// <summary>
            /// A resume is accepted only if this is strictly greater than the stored
            /// Player.Generation.
            /// </summary>
            internal ulong ConnectionGeneration = 1;
            /// <summary>
            /// A change of this value on a still-connected player makes Refresh treat the
            /// connection as lost.
            /// </summary>
            internal ulong ConnectionEpoch;
            internal bool ResumeEligible;
            internal bool AuthenticatedResume;
            internal int JoinOrder;
            internal Participant Copy() => (Participant)MemberwiseClone();
        }

        /// <summary>
        /// World interactable. Kind must be "task", "meeting" or "life-support"; a Radius of 0
        /// falls back to config.InteractionRadius.
        /// </summary>
        internal sealed class Terminal
        {
            internal string Id = "";
            internal string Room = "";
            internal string Kind = "";
            internal double X, Y, ApproachX, ApproachY, Radius;
            internal bool Available = true;
            internal Terminal Copy() => (Terminal)MemberwiseClone();
        }

        internal sealed class TaskDefinition
        {
            internal string Id = "";
            internal string TerminalId = "";
            internal SocialTaskMechanic Mechanic = SocialTaskMechanic.MaintenanceHold;
        }

        /// <summary>
        /// One outgoing message and the actor id it is addressed to.
        /// </summary>
        internal sealed class Delivery
        {
            internal readonly string Recipient;
            internal readonly IMessage Payload;
            internal Delivery(string recipient, IMessage payload) { Recipient = recipient; Payload = payload; }
        }

        /// <summary>
        /// Per-actor authoritative state. KillReady, SabotageReady, MeetingReady and EliminatedAt
        /// are absolute Unix milliseconds. A nonzero TransportLostUntil means the player is inside
        /// the reconnect grace window.
        /// </summary>
        private sealed class Player
        {
            internal Participant Pose = null!;
            internal bool Connected = true;
            internal bool Ready;
            internal bool Assigned;
            internal CrewRole Duty = CrewRole.Crew;
            internal SocialAlignment Alignment;
            internal SocialLife Life = SocialLife.Alive;
            /// <summary>
            /// Compared with every command's ConnectionGeneration; a mismatch rejects the command
            /// with "connection_changed".
            /// </summary>
            internal ulong Generation = 1;
            /// <summary>
            /// Incremented by OwnChanged and sent as ServerRevision in own-state and task views.
            /// </summary>
            internal ulong OwnRevision;
            internal long KillReady, SabotageReady, MeetingReady, EliminatedAt;
            internal int MeetingsUsed;
            internal long TransportLostUntil;
        }

        /// <summary>
        /// An in-progress task or emergency repair, stored in works under the actor id, so each
        /// actor has at most one. Phase holds the PhaseRevision at start, so any phase change makes
        /// WorkValid fail.
        /// </summary>
        private sealed class Work
        {
            internal string Id = "", Actor = "", Terminal = "", Task = "", Correlation = "";
            internal bool Repair;
            internal long Ends;
            internal ulong Phase;
            internal SocialTaskMechanic Mechanic;
            internal int Step;
            internal int Attempts;
            internal int SampleA;
            internal int SampleB;
            internal int CalibrationOffset;
            internal long NotBefore;
            /// <summary>
            /// Starts at 1 and grows on each correct step. Clients must echo it in
            /// SocialTaskStepCommand, so a stale step is refused.
            /// </summary>
            internal ulong StepRevision = 1;
        }

        /// <summary>
        /// Cached reply for one actor and correlation id. Hash is a SHA-256 of the command, used to
        /// tell a retry from a conflicting reuse.
        /// </summary>
        private sealed class Replay
        {
            internal byte[] Hash = Array.Empty<byte>();
            internal SocialActionResultEvent Reply = null!;
            internal long Expires;
        }

        /// <summary>
        /// Per-actor rate limit state. It starts full at 4 tokens, and Rate refills it from At.
        /// </summary>
        private sealed class Bucket { internal long At; internal double Tokens = 4; }

        private readonly Configuration config;
        private readonly string match;
        /// <summary>
        /// Line-of-sight predicate from the host. When null, Sees always returns false, so nothing
        /// is ever visible or reachable.
        /// </summary>
        private readonly Func<string, float, float, bool>? canSee;
        /// <summary>
        /// Set only when a trusted seed is given. It makes role shuffles and task samples
        /// repeatable, and ValidateConfiguration then accepts shorter timings.
        /// </summary>
        private readonly Random? fixtureRandom;
        private readonly SocialMatchStateObservation state;
        private readonly SocialEmergencyStateObservation emergency;
        /// <summary>
        /// Replaced by BeginMeeting on every meeting. Before the first meeting its MeetingId is
        /// empty, which suppresses meeting events.
        /// </summary>
        private SocialMeetingObservation meeting;
        private readonly Dictionary<string, Player> players = new();
        private readonly Dictionary<string, Terminal> terminals = new();
        private readonly Dictionary<string, string> taskTerminals = new();
        private readonly Dictionary<string, SocialTaskMechanic> taskMechanics = new();
        private readonly HashSet<string> completedTasks = new();
        private readonly Dictionary<string, Work> works = new();
        private readonly Dictionary<string, SocialVisibleBody> bodies = new();
        private readonly HashSet<string> reportedBodies = new();
        private readonly Dictionary<string, string> ballots = new();
        private readonly Dictionary<string, Replay> replays = new();
        private readonly Dictionary<string, Bucket> buckets = new();
        /// <summary>
        /// Per-recipient counter behind NextVisibleRevision. Actors without an entry receive
        /// revision 0.
        /// </summary>
        private readonly Dictionary<string, ulong> visibleRevisions = new();
        private readonly List<SocialReplayEntry> history = new();
        private SocialMatchSummary? summary;
        private long now;
        /// <summary>
        /// waitingSince stays -1 until the first Tick sets it, and the waiting timeout counts from
        /// then. globalAt is the last refill time of the shared token pool.
        /// </summary>
        private long waitingSince = -1, globalAt;
        private double globalTokens = 16;
        /// <summary>
        /// Remaining emergency time frozen by BeginMeeting; ResumeEmergency adds it to the resume
        /// time.
        /// </summary>
        private long pausedEmergencyRemaining;
        private ulong sequence, waitingRevision = 1;
        private uint kills, reports, meetings, votes, sabotages;
        private bool replayTruncated;

        internal SocialMatchAuthority(
            string matchId,
            Configuration? configuration = null,
            int? trustedSeed = null,
            Func<string, float, float, bool>? canSee = null)
        {
            // The match id must be a 32-digit hex GUID with no separators (format "N").
            if (!Guid.TryParseExact(matchId, "N", out _)) throw new ArgumentException("Expected server match GUID.");
            config = (configuration ?? new Configuration()).Copy();
            ValidateConfiguration(config, trustedSeed.HasValue);
            match = matchId;
            this.canSee = canSee;
            if (trustedSeed.HasValue) fixtureRandom = new Random(trustedSeed.Value);
            // The public state starts in WaitingForPlayers, with both revisions at 1 and the tuned
            // limits published so clients can mirror them.
            state = new SocialMatchStateObservation { MatchId = match, Mode = "SocialDeduction", Phase = SocialPhase.WaitingForPlayers, PhaseRevision = 1, ServerRevision = 1, TaskThreshold = (uint)config.TaskThreshold, KillDistance = (float)config.KillDistance, BodyReportDistance = (float)config.BodyReportDistance, InteractionRadius = (float)config.InteractionRadius, VisibilityRadius = (float)config.VisibilityRadius, KillCooldownMs = (uint)config.KillCooldownMs };
            emergency = new SocialEmergencyStateObservation { MatchId = match };
            meeting = new SocialMeetingObservation { MatchId = match };
        }

        internal string MatchId { get { return match; } }
        internal event Action<string, string, string, float, float, long>? BroadcastActivity;
        internal bool Started { get { return state.StartedAtUnixMs > 0; } }
        internal bool IsTerminal { get { return state.Phase == SocialPhase.GameOver; } }
        internal SocialPhase Phase { get { return state.Phase; } }
        internal SocialMatchStateObservation State() { return state.Clone(); }
        internal SocialMatchSummary? Summary() { return summary?.Clone(); }

        internal SocialEmergencyStateObservation Emergency()
        {
            var result = emergency.Clone();
            // RemainingMs is computed when read. While paused it reports the frozen remainder;
            // otherwise it reports the time to the deadline, clamped at 0.
            result.RemainingMs = result.Active
                ? result.PausedForMeeting ? pausedEmergencyRemaining : Math.Max(0, result.EndsAtUnixMs - now)
                : 0;
            return result;
        }

        internal SocialOwnStateObservation OwnState(string actor)
        {
            // Unknown actors get a Spectator/Crew view with no revision, so a caller can always
            // render something.
            var result = new SocialOwnStateObservation { MatchId = match, ActorId = BoundActor(actor), Life = SocialLife.Spectator, Duty = CrewRole.Crew };
            if (!players.TryGetValue(actor, out var player)) return result;
            result.Alignment = player.Alignment;
            result.Duty = player.Duty;
            result.Life = player.Life;
            result.Assigned = player.Assigned;
            result.Ready = player.Ready;
            result.CanMove = CanMove(actor);
            // Kill and sabotage readiness go only to impostors, so crew views never expose those
            // timers.
            if (player.Alignment == SocialAlignment.Impostor)
            {
                result.KillReadyAtUnixMs = player.KillReady;
                result.SabotageReadyAtUnixMs = player.SabotageReady;
            }
            result.EmergencyReadyAtUnixMs = player.MeetingReady;
            // Clamped at 0 before the unsigned cast. Example: a limit of 1 with 1 used gives 0
            // remaining.
            result.RemainingMeetings = (uint)Math.Max(0, config.PlayerMeetingLimit - player.MeetingsUsed);
            result.ConnectionGeneration = player.Generation;
            result.ServerRevision = player.OwnRevision;
            return result;
        }

        internal SocialWaitingPlayersObservation Waiting(string actor)
        {
            var result = new SocialWaitingPlayersObservation { MatchId = match, RecipientActorId = BoundActor(actor), MinPlayers = (uint)config.MinPlayers, MaxPlayers = (uint)config.MaxPlayers };
            if (state.Phase != SocialPhase.WaitingForPlayers) return result;
            result.ServerRevision = waitingRevision;
            // Lists players who are connected or still inside their grace window, in join order,
            // capped at 6. A player in grace appears but is never counted as ready.
            foreach (var player in players.Values.Where(p => p.Connected || p.TransportLostUntil > now).OrderBy(p => p.Pose.JoinOrder).Take(6))
            {
                result.Players.Add(new SocialWaitingPlayer { ActorId = player.Pose.Id, DisplayName = SafeName(player.Pose.Name), Ready = player.Ready && player.Connected, Connected = player.Connected });
                if (player.Ready && player.Connected) result.ReadyCount++;
            }
            return result;
        }

        internal SocialOwnTaskWorkObservation TaskWork(string actor)
        {
            var result = new SocialOwnTaskWorkObservation { MatchId = match, RecipientActorId = BoundActor(actor) };
            if (!players.TryGetValue(actor, out var player)) return result;
            result.ServerRevision = player.OwnRevision;
            // Empty beyond the revision when there is no task work: repairs, dead or disconnected
            // actors, and a finished match all fall here.
            if (!works.TryGetValue(actor, out var work) || work.Repair || !Living(actor) || IsTerminal) return result;
            result.WorkId = work.Id;
            result.TaskId = work.Task;
            result.Mechanic = work.Mechanic;
            result.StepRevision = work.StepRevision;
            // StepIndex is 1-based for clients, while Work.Step counts completed steps from 0.
            result.StepIndex = (uint)(work.Step + 1);
            result.StepCount = (uint)(work.Mechanic == SocialTaskMechanic.CircuitCalibration ? 3 : 1);
            result.NotBeforeUnixMs = work.NotBefore;
            result.DeadlineUnixMs = work.Ends;
            if (work.Mechanic == SocialTaskMechanic.CircuitCalibration)
                result.RequiredChoice = CalibrationChoice(work);
            if (work.Mechanic == SocialTaskMechanic.SensorObservation)
            {
                result.SampleA = work.SampleA;
                // The second sensor sample is withheld until NotBefore, so the client cannot
                // answer before the delay has passed.
                result.SampleBReady = now >= work.NotBefore;
                if (result.SampleBReady) result.SampleB = work.SampleB;
            }
            return result;
        }

        internal SocialMeetingObservation Meeting(string actor)
        {
            var result = meeting.Clone();
            // An empty ballot string is how a skip is stored, which is why OwnSkip tests for
            // Length == 0.
            if (ballots.TryGetValue(actor, out var ballot)) { result.OwnBallotSubmitted = true; result.OwnSkip = ballot.Length == 0; result.OwnCandidateActorId = ballot; }
            return result;
        }

        internal SocialOwnTasksObservation Tasks(string actor)
        {
            var result = new SocialOwnTasksObservation { MatchId = match, RecipientActorId = BoundActor(actor) };
            // Only assigned, living players receive their task list, and the list is empty once
            // the match is over.
            if (!players.TryGetValue(actor, out var player) || !player.Assigned || player.Life != SocialLife.Alive || IsTerminal) return result;
            result.ContributesToCrewProgress = player.Alignment == SocialAlignment.Crew;
            result.ServerRevision = player.OwnRevision;
            // Every assigned player gets the same task set, ordered by task id. Completion is
            // tracked per actor through TaskKey.
            foreach (var item in taskTerminals.OrderBy(p => p.Key))
            {
                if (!terminals.TryGetValue(item.Value, out var terminal)) continue;
                result.Tasks.Add(new SocialTask
                {
                    TaskId = item.Key,
                    TerminalEntityId = terminal.Id,
                    RoomId = terminal.Room,
                    X = (float)terminal.X,
                    Y = (float)terminal.Y,
                    ApproachX = (float)terminal.ApproachX,
                    ApproachY = (float)terminal.ApproachY,
                    WorkDurationMs = (uint)config.WorkDurationMs,
                    Mechanic = taskMechanics[item.Key],
                    StepCount = (uint)(taskMechanics[item.Key] == SocialTaskMechanic.CircuitCalibration ? 3 : 1),
                    SampleDelayMs = (uint)config.SensorSampleDelayMs,
                    Completed = result.ContributesToCrewProgress
                        && completedTasks.Contains(TaskKey(actor, item.Key))
                });
            }
            return result;
        }

        internal void SetWorld(IEnumerable<Terminal> worldTerminals, IEnumerable<TaskDefinition> tasks)
        {
            // Taking 17 bounds enumeration of an untrusted sequence while still letting the "> 16"
            // check detect oversize input. Tasks likewise take 6 for the 3–5 rule.
            var terminalCopies = (worldTerminals ?? throw new ArgumentNullException(nameof(worldTerminals))).Take(17).ToArray();
            var taskCopies = (tasks ?? throw new ArgumentNullException(nameof(tasks))).Take(6).ToArray();
            // Rejects the world unless every terminal and task is well formed, ids are unique,
            // each task points at a "task" terminal, and there is exactly one meeting and one
            // life-support terminal.
            if (terminalCopies.Length > 16
                || terminalCopies.Any(t => t == null || !Identifier(t.Id) || !Identifier(t.Room) || !Coordinate(t.X) || !Coordinate(t.Y) || !Coordinate(t.ApproachX) || !Coordinate(t.ApproachY) || !Finite(t.Radius) || t.Radius < 0 || t.Radius > 5 || (t.Kind != "task" && t.Kind != "meeting" && t.Kind != "life-support"))
                || terminalCopies.Select(t => t.Id).Distinct().Count() != terminalCopies.Length
                || taskCopies.Length < 3 || taskCopies.Length > 5
                || taskCopies.Any(t => t == null || !Identifier(t.Id) || (t.Mechanic < SocialTaskMechanic.MaintenanceHold || t.Mechanic > SocialTaskMechanic.SensorObservation) || !terminalCopies.Any(s => s.Id == t.TerminalId && s.Kind == "task"))
                || taskCopies.Select(t => t.Id).Distinct().Count() != taskCopies.Length
                || terminalCopies.Count(t => t.Kind == "meeting") != 1
                || terminalCopies.Count(t => t.Kind == "life-support") != 1)
            {
                throw new ArgumentException("Expected bounded authored social terminals and tasks.");
            }
            // Tasks must make the threshold reachable with the fewest crew. Defaults: 5 tasks × (4
            // − 1 impostor) = 15 ≥ threshold 8. With 3 tasks and threshold 10, 3 × 3 = 9 throws.
            if (config.TaskThreshold > taskCopies.Length * (config.MinPlayers - config.ImpostorCount)) throw new ArgumentException("Task threshold exceeds the minimum admitted Crew assignment capacity.");
            // After the match starts, task ids, their terminals, mechanics and the terminal id set
            // must stay the same. Positions, rooms and Available may still change.
            if (Started && (!taskTerminals.OrderBy(p => p.Key).SequenceEqual(taskCopies.Select(t => new KeyValuePair<string, string>(t.Id, t.TerminalId)).OrderBy(p => p.Key))
                || !terminals.Keys.OrderBy(p => p).SequenceEqual(terminalCopies.Select(t => t.Id).OrderBy(p => p))
                || !taskMechanics.OrderBy(p => p.Key).SequenceEqual(taskCopies.Select(t => new KeyValuePair<string, SocialTaskMechanic>(t.Id, t.Mechanic)).OrderBy(p => p.Key))))
            {
                throw new InvalidOperationException("Social world identities are immutable after assignment.");
            }
            // The world is replaced wholesale with copies, so callers cannot later mutate stored
            // terminals.
            terminals.Clear();
            foreach (var terminal in terminalCopies) terminals.Add(terminal.Id, terminal.Copy());
            taskTerminals.Clear();
            foreach (var task in taskCopies) taskTerminals.Add(task.Id, task.TerminalId);
            taskMechanics.Clear();
            foreach (var task in taskCopies) taskMechanics.Add(task.Id, task.Mechanic);
        }

        internal List<Delivery> Refresh(IEnumerable<Participant> approved, long at)
        {
            // `approved` is the complete current set. Connected players missing from it are
            // collected as lost connections below, and their poses are copied before being marked
            // stale.
            var participants = (approved ?? throw new ArgumentNullException(nameof(approved))).Take(17).ToArray();
            if (participants.Length > 16 || participants.Any(p => p == null || !ActorIdentifier(p.Id)) || participants.Select(p => p.Id).Distinct().Count() != participants.Length) throw new ArgumentException("Expected distinct bounded approved identities.");
            var deliveries = new List<Delivery>();
            var ids = new HashSet<string>(participants.Select(p => p.Id));
            var invalid = players.Values.Where(p => p.Connected && !ids.Contains(p.Pose.Id)).ToList();
            foreach (var player in invalid) { player.Pose = player.Pose.Copy(); player.Pose.PoseFresh = false; }
            foreach (var p in participants)
            {
                if (players.TryGetValue(p.Id, out var player))
                {
                    // Resume path: only a player disconnected but still in grace, with an
                    // authenticated resume and a newer generation, reconnects. Ready is cleared so
                    // the lobby must re-confirm.
                    if (!player.Connected && player.TransportLostUntil > at && p.AuthenticatedResume && p.ConnectionGeneration > player.Generation)
                    {
                        player.Connected = true;
                        player.TransportLostUntil = 0;
                        player.Generation = p.ConnectionGeneration;
                        player.Pose = p.Copy();
                        player.Ready = false;
                        waitingRevision++;
                        OwnChanged(player, deliveries);
                    }
                    else
                    {
                        // A connection epoch change while still connected is treated as a drop and
                        // handled with the other lost players after the Tick.
                        if (player.Connected && player.Pose.ConnectionEpoch != p.ConnectionEpoch) invalid.Add(player);
                        player.Pose = p.Copy();
                        if (invalid.Contains(player)) player.Pose.PoseFresh = false;
                    }
                    continue;
                }
                // Once 32 actors are tracked, unknown ids are ignored rather than rejected.
                if (players.Count >= MaxPlayersTracked) continue;
                // Anyone first seen after start, or after game over, joins as a Spectator and
                // never gets a role.
                var created = new Player { Pose = p.Copy(), Life = Started || IsTerminal ? SocialLife.Spectator : SocialLife.Alive, OwnRevision = 1, Generation = p.ConnectionGeneration };
                players.Add(p.Id, created);
                visibleRevisions[p.Id] = 0;
                waitingRevision++;
                deliveries.Add(new Delivery(p.Id, new SocialOwnStateChangedEvent { State = OwnState(p.Id) }));
            }
            // Ticks to `at` first, so grace deadlines computed below are based on the advanced
            // clock and pending deadlines fire before disconnections are applied.
            deliveries.AddRange(Tick(at));
            foreach (var player in invalid)
            {
                // Players whose pose says they cannot resume forfeit at once; the others enter the
                // reconnect grace window.
                if (!player.Pose.ResumeEligible)
                {
                    Forfeit(player, deliveries, "connection_lost");
                    continue;
                }
                player.Connected = false;
                player.Ready = false;
                // Example: now 100000 with the default 30000 grace gives TransportLostUntil
                // 130000. A later Tick at or after that forfeits with "reconnect_expired".
                player.TransportLostUntil = now + config.ReconnectGraceMs;
                player.Pose.PoseFresh = true;
                player.Pose.VelocityX = player.Pose.VelocityY = 0;
                // Any running work ends with "transport_lost", since WorkValid needs a connected,
                // living actor.
                if (works.TryGetValue(player.Pose.Id, out var work)) EndWork(work, false, "transport_lost", deliveries);
                waitingRevision++;
                OwnChanged(player, deliveries);
            }
            EvaluateVictory(deliveries);
            // A second Tick at the current clock handles anything the disconnections made due,
            // such as works now invalid.
            deliveries.AddRange(Tick(now));
            return deliveries;
        }

        internal List<Delivery> ControlUnavailable(string actor, long at)
        {
            var deliveries = Tick(at);
            // Forfeits only a connected player in a running match. A player already in grace is
            // left to expire normally.
            if (players.TryGetValue(actor, out var player) && player.Connected && !IsTerminal) Forfeit(player, deliveries, "control_unavailable");
            EvaluateVictory(deliveries);
            deliveries.AddRange(Tick(now));
            return deliveries;
        }

        internal void RefreshSuspendedPose(Participant pose)
        {
            // Only players inside their grace window accept a suspended pose, and non-finite or
            // out-of-range coordinates are ignored. Velocity is zeroed because the avatar is not
            // being driven.
            if (pose == null || !players.TryGetValue(pose.Id, out var player) || player.Connected || player.TransportLostUntil <= now) return;
            if (!Coordinate(pose.X) || !Coordinate(pose.Y)) return;
            player.Pose.X = pose.X;
            player.Pose.Y = pose.Y;
            player.Pose.Room = pose.Room;
            player.Pose.PoseFresh = true;
            player.Pose.VelocityX = player.Pose.VelocityY = 0;
        }
        internal bool CanMove(string actor)
        {
            // Movement is allowed only for a connected living player during the lobby or
            // exploration, and never during meetings or after the match ends.
            return players.TryGetValue(actor, out var p) && p.Connected && p.Life == SocialLife.Alive
                && (state.Phase == SocialPhase.Exploration || state.Phase == SocialPhase.WaitingForPlayers);
        }

        internal bool CanCommunicate(string sender, string recipient, string channel)
        {
            if (recipient == null || channel == null) return false;
            if (!Living(sender) || IsTerminal) return false;
            // In meetings only the "discussion" channel works; an empty recipient means everyone,
            // and a named recipient must still be alive.
            if (state.Phase == SocialPhase.Discussion || state.Phase == SocialPhase.Voting)
                return channel == "discussion" && (recipient.Length == 0 || Living(recipient));
            if (state.Phase != SocialPhase.Exploration) return false;
            // In exploration, "direct" needs a named, visible recipient, while "proximity" also
            // allows the empty broadcast recipient. Other phases deny all channels.
            return channel == "direct" && recipient.Length > 0 && IsVisible(sender, recipient)
                || channel == "proximity" && (recipient.Length == 0 || IsVisible(sender, recipient));
        }

        internal bool IsVisible(string observer, string target)
        {
            // The observer must be fully Living, but the target only TargetAlive, so a player in
            // reconnect grace can still be seen. Nobody sees themselves.
            if (!Living(observer) || !players.TryGetValue(target, out var other) || !TargetAlive(target) || observer == target) return false;
            return Sees(observer, other.Pose.X, other.Pose.Y) && Fresh(other.Pose);
        }

        internal bool CanSee(string observer, float x, float y)
        {
            return Sees(observer, x, y);
        }

        internal List<SocialVisibleBody> Bodies(string observer)
        {
            // Reported bodies are dropped from every view, because reporting removes them from
            // play.
            return bodies.Values.Where(b => !reportedBodies.Contains(b.BodyId) && Sees(observer, b.X, b.Y)).Select(b => b.Clone()).ToList();
        }

        internal List<SocialVisibleBody> BodyStates()
        {
            return bodies.Values.Where(b => !reportedBodies.Contains(b.BodyId)).Select(b => b.Clone()).ToList();
        }

        /// <summary>
        /// Every call bumps the recipient's visible revision, even when the result is empty because
        /// the actor is not living.
        /// </summary>
        internal SocialVisibleWorldObservation VisibleWorld(string actor, long capturedAt)
        {
            var result = new SocialVisibleWorldObservation
            {
                MatchId = match,
                RecipientActorId = BoundActor(actor),
                CapturedAtUnixMs = capturedAt,
                VisibilityRadius = (float)config.VisibilityRadius,
                ServerRevision = NextVisibleRevision(actor)
            };
            if (!Living(actor) || IsTerminal) return result;
            foreach (var player in players.Values.Where(p => IsVisible(actor, p.Pose.Id)).OrderBy(p => p.Pose.Id))
            {
                result.Actors.Add(new SocialVisibleActor
                {
                    ActorId = player.Pose.Id,
                    DisplayName = SafeName(player.Pose.Name),
                    X = (float)player.Pose.X,
                    Y = (float)player.Pose.Y,
                    VelocityX = (float)player.Pose.VelocityX,
                    VelocityY = (float)player.Pose.VelocityY,
                    ObservedRevision = result.ServerRevision
                });
            }
            foreach (var body in Bodies(actor))
            {
                body.ObservedRevision = result.ServerRevision;
                result.Bodies.Add(body);
            }
            // Only Available terminals in sight are listed. The radius sent is the effective one,
            // after the InteractionRadius fallback.
            foreach (var terminal in terminals.Values.Where(t => t.Available && Sees(actor, t.X, t.Y)).OrderBy(t => t.Id))
            {
                result.Interactables.Add(new SocialVisibleInteractable
                {
                    EntityId = terminal.Id,
                    Kind = terminal.Kind,
                    RoomId = terminal.Room,
                    X = (float)terminal.X,
                    Y = (float)terminal.Y,
                    Radius = (float)Radius(terminal),
                    ApproachX = (float)terminal.ApproachX,
                    ApproachY = (float)terminal.ApproachY
                });
            }
            return result;
        }

        internal List<Delivery> Tick(long at)
        {
            // The clock never moves backward, so an older `at` cannot undo elapsed deadlines.
            now = Math.Max(now, at);
            if (waitingSince < 0) waitingSince = now;
            var deliveries = new List<Delivery>();
            // Expired replies are removed even after game over, so late retries stop matching.
            foreach (var expired in replays.Where(p => p.Value.Expires <= now).Select(p => p.Key).ToArray()) replays.Remove(expired);
            if (IsTerminal) return deliveries;
            // Players whose grace window has elapsed forfeit before any deadline processing.
            foreach (var player in players.Values.Where(p => !p.Connected && p.TransportLostUntil > 0 && p.TransportLostUntil <= now).ToArray())
            {
                Forfeit(player, deliveries, "reconnect_expired");
            }
            // Works whose preconditions no longer hold, such as the actor moving away or the phase
            // changing, end with "work_interrupted".
            foreach (var work in works.Values.Where(w => !WorkValid(w)).ToArray()) EndWork(work, false, "work_interrupted", deliveries);
            if (state.Phase == SocialPhase.WaitingForPlayers)
            {
                // The lobby times out relative to the first Tick. Example: first Tick at 0 with
                // the default 300000 ends the match with no winner at 300000 unless it has
                // started.
                if (now - waitingSince >= config.WaitingTimeoutMs) { Finish(SocialAlignment.Unspecified, "waiting_timeout", deliveries); return deliveries; }
                TryStart(deliveries);
            }
            // Catch-up loop. Each pass handles the earliest overdue deadline with `now`
            // temporarily set to that deadline, so the follow-on phase timestamps start from it.
            // Example: Tick at 200000 after discussion ended at 90000 and voting at 150000 runs
            // Discussion→Voting, then ResolveVote.
            for (var iteration = 0; iteration < MaxPlayersTracked && !IsTerminal; iteration++)
            {
                var phaseDeadline = state.PhaseEndsAtUnixMs > 0 ? state.PhaseEndsAtUnixMs : long.MaxValue;
                var matchDeadline = Started ? state.EndsAtUnixMs : long.MaxValue;
                var emergencyDeadline = emergency.Active && !emergency.PausedForMeeting ? emergency.EndsAtUnixMs : long.MaxValue;
                var workDeadline = works.Count > 0 ? works.Values.Min(w => w.Ends) : long.MaxValue;
                var next = Math.Min(Math.Min(phaseDeadline, matchDeadline), Math.Min(emergencyDeadline, workDeadline));
                if (next > now || next == long.MaxValue) break;
                var preserved = now;
                now = next;
                try
                {
                    // When deadlines coincide, match timeout wins over emergency expiry, then
                    // phase end, then work end.
                    if (matchDeadline == next) { Finish(SocialAlignment.Unspecified, "match_timeout", deliveries); break; }
                    if (emergencyDeadline == next) { Finish(SocialAlignment.Impostor, "sabotage_expired", deliveries); break; }
                    if (phaseDeadline == next)
                    {
                        if (state.Phase == SocialPhase.RoleAssignment) Transition(SocialPhase.Exploration, 0, deliveries);
                        else if (state.Phase == SocialPhase.Discussion) Transition(SocialPhase.Voting, meeting.VotingEndsAtUnixMs, deliveries);
                        else if (state.Phase == SocialPhase.Voting) ResolveVote(next, deliveries);
                        else if (state.Phase == SocialPhase.VoteResolution) { ResumeEmergency(next, deliveries); Transition(SocialPhase.Exploration, 0, deliveries); }
                        // After a phase change the loop re-reads all deadlines, because the new
                        // phase may already be overdue.
                        continue;
                    }
                    // MaintenanceHold tasks and repairs complete by outlasting their timer, while
                    // step-based mechanics that reach their deadline have timed out.
                    foreach (var work in works.Values.Where(w => w.Ends == next).ToArray()) EndWork(work, work.Repair || work.Mechanic == SocialTaskMechanic.MaintenanceHold, work.Repair || work.Mechanic == SocialTaskMechanic.MaintenanceHold ? "work_completed" : "task_timed_out", deliveries);
                    EvaluateVictory(deliveries);
                }
                finally
                {
                    now = preserved;
                }
            }
            EvaluateVictory(deliveries);
            return deliveries;
        }

        internal List<Delivery> Execute(string actor, IMessage command, long at)
        {
            var deliveries = Tick(at);
            if (!players.TryGetValue(actor, out var player) || command == null) return deliveries;
            var context = Context(command);
            var action = Action(command);
            if (context == null || action == SocialAction.Unspecified) return deliveries;
            // These rejections happen before the replay lookup and are never cached. A malformed
            // or stale request therefore cannot take a correlation slot.
            var rejectReason = context.MatchId != match ? "match_mismatch" : context.ConnectionGeneration != player.Generation ? "connection_changed"
                : !Identifier(context.CorrelationId) ? "invalid_correlation" : command.CalculateSize() > 2048 || !CommandBounds(command) ? "invalid_request" : "";
            if (rejectReason.Length > 0)
            {
                deliveries.Add(new Delivery(actor, Result(command, false, rejectReason)));
                return deliveries;
            }
            byte[] hash;
            // The hash covers the message type name, a zero separator and the serialized bytes, so
            // equal bytes of different command types still hash differently.
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(command.Descriptor.FullName + "\0").Concat(command.ToByteArray()).ToArray());
            var key = actor + ":" + context.CorrelationId;
            // Retrying the same command returns the cached reply, even if the actor has since died
            // or the phase has moved on. Reusing the correlation id with different content yields
            // "correlation_conflict".
            if (replays.TryGetValue(key, out var replay))
            {
                deliveries.Add(new Delivery(actor, replay.Hash.SequenceEqual(hash) ? replay.Reply.Clone() : Result(command, false, "correlation_conflict")));
                return deliveries;
            }
            // Conditions are checked in order and stop at the first failure. So a rate token is
            // spent only when all earlier checks pass, and capacity is checked only after that.
            rejectReason = IsTerminal ? "match_over"
                : !player.Connected || player.Life != SocialLife.Alive ? "action_unavailable"
                : context.PhaseRevision != state.PhaseRevision ? "phase_changed"
                : context.ExpiresAtUnixMs <= now || context.ExpiresAtUnixMs > now + ActionHorizonMs ? "action_expired"
                : !Rate(actor) ? "rate_limited" : replays.Count >= MaxReplayEntries ? "request_capacity" : "";
            if (rejectReason.Length > 0)
            {
                deliveries.Add(new Delivery(actor, Result(command, false, rejectReason)));
                return deliveries;
            }
            SocialActionResultEvent outcome;
            if (command is SocialReadyCommand readyCommand) outcome = Ready(player, readyCommand, deliveries);
            else if (command is SocialKillCommand killCommand) outcome = Kill(player, killCommand, deliveries);
            else if (command is SocialReportBodyCommand reportCommand) outcome = Report(player, reportCommand, deliveries);
            else if (command is SocialCallMeetingCommand meetingCommand) outcome = CallMeeting(player, meetingCommand, deliveries);
            else if (command is SocialCastVoteCommand voteCommand) outcome = Vote(player, voteCommand);
            else if (command is SocialWorkTaskCommand taskCommand) outcome = StartWork(player, taskCommand, deliveries);
            else if (command is SocialSabotageCommand sabotageCommand) outcome = Sabotage(player, sabotageCommand, deliveries);
            else if (command is SocialRepairEmergencyCommand repairCommand) outcome = StartRepair(player, repairCommand, deliveries);
            else if (command is SocialTaskStepCommand stepCommand) outcome = TaskStep(player, stepCommand, deliveries);
            else outcome = CancelWork(player, (SocialCancelWorkCommand)command, deliveries);
            // Handler results are cached whether accepted or rejected. EndWork may later overwrite
            // the cached reply with the final work outcome.
            replays[key] = new Replay { Hash = hash, Reply = outcome.Clone(), Expires = now + ReplayRetentionMs };
            deliveries.Add(new Delivery(actor, outcome));
            return deliveries;
        }

        private SocialActionResultEvent Ready(Player p, SocialReadyCommand command, List<Delivery> output)
        {
            if (state.Phase != SocialPhase.WaitingForPlayers) return Result(command, false, "phase_unavailable");
            // Any connected living player may toggle readiness in the lobby. TryStart then
            // re-checks the start conditions immediately.
            p.Ready = command.Ready;
            waitingRevision++;
            OwnChanged(p, output);
            TryStart(output);
            return Result(command, true, "ready_updated", true);
        }

        private void TryStart(List<Delivery> output)
        {
            // Eligible players are ordered by join order, then id, which keeps the input to the
            // shuffles deterministic under a fixture seed.
            var eligible = players.Values.Where(p => p.Connected && p.Life == SocialLife.Alive).OrderBy(p => p.Pose.JoinOrder).ThenBy(p => p.Pose.Id).ToArray();
            // Start needs a player count within limits, every eligible player ready with a fresh
            // pose, at least 3 tasks, enough task capacity for the threshold, and every terminal
            // Available.
            if (eligible.Length < config.MinPlayers || eligible.Length > config.MaxPlayers || eligible.Any(p => !p.Ready || !Fresh(p.Pose))
                || taskTerminals.Count < 3 || taskTerminals.Count * (eligible.Length - config.ImpostorCount) < config.TaskThreshold || terminals.Values.Any(t => !t.Available)) return;
            var roleOrder = eligible.ToArray();
            // Two independent shuffles, so a player's hidden alignment and public duty are chosen
            // separately; an impostor can also hold a duty.
            Shuffle(roleOrder);
            var assignmentOrder = eligible.ToArray();
            Shuffle(assignmentOrder);
            state.StartedAtUnixMs = now;
            state.EndsAtUnixMs = now + config.MatchDurationMs;
            foreach (var player in eligible)
            {
                player.Assigned = true;
                player.Alignment = SocialAlignment.Crew;
                player.Duty = CrewRole.Crew;
                // Kill and sabotage start on cooldown, while emergency meetings are available
                // immediately.
                player.KillReady = now + config.KillCooldownMs;
                player.SabotageReady = now + config.SabotageCooldownMs;
                player.MeetingReady = now;
            }
            for (var i = 0; i < config.ImpostorCount; i++) roleOrder[i].Alignment = SocialAlignment.Impostor;
            // The first two shuffled players get Engineer and Sheriff. MinPlayers ≥ 4 guarantees
            // both indices exist.
            assignmentOrder[0].Duty = CrewRole.Engineer;
            assignmentOrder[1].Duty = CrewRole.Sheriff;
            Record("match_started", "", "", "assigned");
            Transition(SocialPhase.RoleAssignment, now + AssignmentDurationMs, output);
        }

        private SocialActionResultEvent Kill(Player attacker, SocialKillCommand command, List<Delivery> output)
        {
            // A kill needs exploration, an impostor who is not working and off cooldown, and
            // another living target that is visible and within KillDistance. Every failure gives
            // the same "target_unavailable" reason.
            if (state.Phase != SocialPhase.Exploration || attacker.Alignment != SocialAlignment.Impostor || works.ContainsKey(attacker.Pose.Id) || now < attacker.KillReady
                || command.TargetActorId == attacker.Pose.Id || !TargetAlive(command.TargetActorId) || !IsVisible(attacker.Pose.Id, command.TargetActorId)
                || Distance(attacker.Pose, players[command.TargetActorId].Pose.X, players[command.TargetActorId].Pose.Y) > config.KillDistance) return Result(command, false, "target_unavailable");
            var victim = players[command.TargetActorId];
            // Witnesses are gathered before Eliminate. Afterwards the victim is no longer alive
            // and IsVisible would fail for them.
            var witnesses = players.Values.Where(p => p.Pose.Id != attacker.Pose.Id && p.Pose.Id != victim.Pose.Id && IsVisible(p.Pose.Id, attacker.Pose.Id) && IsVisible(p.Pose.Id, victim.Pose.Id)).Select(p => p.Pose.Id).ToArray();
            var bodyId = Guid.NewGuid().ToString("N");
            // The body is placed at the victim's last pose, under a fresh random id.
            bodies.Add(bodyId, new SocialVisibleBody { BodyId = bodyId, VictimActorId = victim.Pose.Id, VictimDisplayName = SafeName(victim.Pose.Name), X = (float)victim.Pose.X, Y = (float)victim.Pose.Y });
            Eliminate(victim, SocialLife.Dead, output);
            attacker.KillReady = now + config.KillCooldownMs;
            OwnChanged(attacker, output);
            kills++;
            foreach (var witness in witnesses) output.Add(new Delivery(witness, new SocialVisibleAttackEvent { MatchId = match, ObserverActorId = witness, AttackerActorId = attacker.Pose.Id, VictimActorId = victim.Pose.Id, X = (float)victim.Pose.X, Y = (float)victim.Pose.Y, ObservedAtUnixMs = now, ObservedRevision = NextVisibleRevision(witness) }));
            var presentationId = Guid.NewGuid().ToString("N");
            foreach (var audience in witnesses.Concat(new[] { attacker.Pose.Id, victim.Pose.Id }).Distinct())
                output.Add(new Delivery(audience, new SocialKillPresentationEvent { MatchId = match, RecipientActorId = audience, PresentationId = presentationId, BodyId = bodyId, VictimActorId = victim.Pose.Id, AttackerActorId = audience == victim.Pose.Id ? "" : attacker.Pose.Id, X = (float)victim.Pose.X, Y = (float)victim.Pose.Y, ServerUnixMs = now }));
            Record("kill", attacker.Pose.Id, victim.Pose.Id, "dead");
            EvaluateVictory(output);
            return Result(command, true, "kill_completed", true);
        }

        private SocialActionResultEvent Report(Player caller, SocialReportBodyCommand command, List<Delivery> output)
        {
            // Reporting needs exploration, an unreported body the caller can see within
            // BodyReportDistance, and remaining global meeting capacity; body reports count toward
            // MeetingLimit.
            if (state.Phase != SocialPhase.Exploration || meetings >= config.MeetingLimit || !bodies.TryGetValue(command.BodyId, out var body) || reportedBodies.Contains(command.BodyId)
                || !Sees(caller.Pose.Id, body.X, body.Y) || Distance(caller.Pose, body.X, body.Y) > config.BodyReportDistance) return Result(command, false, "body_unavailable");
            reportedBodies.Add(body.BodyId);
            reports++;
            BeginMeeting(caller.Pose.Id, "body_report", output);
            return Result(command, true, "body_reported", true);
        }

        private SocialActionResultEvent CallMeeting(Player caller, SocialCallMeetingCommand command, List<Delivery> output)
        {
            var terminal = terminals.Values.FirstOrDefault(t => t.Kind == "meeting");
            // Emergency meetings also need the caller to be at the single meeting terminal, with
            // personal uses and cooldown left.
            if (state.Phase != SocialPhase.Exploration || meetings >= config.MeetingLimit || caller.MeetingsUsed >= config.PlayerMeetingLimit
                || now < caller.MeetingReady || !At(caller, terminal)) return Result(command, false, "meeting_unavailable");
            caller.MeetingsUsed++;
            caller.MeetingReady = now + config.EmergencyCooldownMs;
            OwnChanged(caller, output);
            BeginMeeting(caller.Pose.Id, "emergency_meeting", output);
            return Result(command, true, "meeting_started", true);
        }

        private void BeginMeeting(string caller, string reason, List<Delivery> output)
        {
            // All work is cancelled first, so nothing keeps running through discussion and voting.
            CancelAllWork("phase_changed", output);
            ballots.Clear();
            meetings++;
            meeting = new SocialMeetingObservation
            {
                MatchId = match,
                MeetingId = Guid.NewGuid().ToString("N"),
                DiscussionEndsAtUnixMs = now + config.DiscussionDurationMs,
                VotingEndsAtUnixMs = now + config.DiscussionDurationMs + config.VotingDurationMs
            };
            // The roster includes every assigned player, including dead ones, each with their
            // current life state.
            foreach (var player in players.Values.Where(p => p.Assigned).OrderBy(p => p.Pose.Id)) meeting.Participants.Add(new SocialMeetingParticipant { ActorId = player.Pose.Id, DisplayName = SafeName(player.Pose.Name), Life = player.Life });
            if (emergency.Active)
            {
                // A running emergency is frozen. Its remaining time is stored and EndsAt cleared,
                // so Tick does not expire it mid-meeting.
                pausedEmergencyRemaining = Math.Max(0, emergency.EndsAtUnixMs - now);
                emergency.PausedForMeeting = true;
                emergency.EndsAtUnixMs = 0;
                emergency.ServerRevision++;
                EmergencyChanged(output);
            }
            Record("meeting", caller, "", reason);
            Transition(SocialPhase.Discussion, meeting.DiscussionEndsAtUnixMs, output);
        }

        private SocialActionResultEvent Vote(Player caller, SocialCastVoteCommand command)
        {
            // One ballot per actor per meeting. A skip must name no candidate, and a named
            // candidate must be alive, counting those in reconnect grace.
            if (state.Phase != SocialPhase.Voting || command.MeetingId != meeting.MeetingId || ballots.ContainsKey(caller.Pose.Id)
                || (command.Skip && command.CandidateActorId.Length > 0) || (!command.Skip && !TargetAlive(command.CandidateActorId))) return Result(command, false, "ballot_unavailable");
            ballots.Add(caller.Pose.Id, command.Skip ? "" : command.CandidateActorId);
            votes++;
            Record("vote", caller.Pose.Id, command.Skip ? "" : command.CandidateActorId, command.Skip ? "skip" : "cast");
            return Result(command, true, "vote_recorded", true);
        }

        private void ResolveVote(long deadline, List<Delivery> output)
        {
            // Votes are counted per ballot string, with the empty string as the skip count.
            var tallies = ballots.Values.GroupBy(p => p).ToDictionary(p => p.Key, p => p.Count());
            int skip, skipVotes;
            skip = tallies.TryGetValue("", out skipVotes) ? skipVotes : 0;
            // Candidates are ranked by votes, then id. Anyone who stopped being alive since voting
            // is dropped from the ranking but stays in the published tally.
            var ranked = tallies.Where(p => p.Key.Length > 0 && TargetAlive(p.Key)).OrderByDescending(p => p.Value).ThenBy(p => p.Key).ToArray();
            meeting.Result.Clear();
            foreach (var item in tallies.OrderBy(p => p.Key)) meeting.Result.Add(new SocialVoteTally { CandidateActorId = item.Key, Votes = (uint)item.Value });
            // Ejection needs a strict top candidate with more votes than skips. Example: A 2, B 2,
            // skip 1 is a tie, so no ejection; A 3, skip 3 also fails; A 3, B 1, skip 2 ejects A.
            var ejected = ranked.Length > 0 && ranked[0].Value > skip && (ranked.Length == 1 || ranked[0].Value > ranked[1].Value);
            meeting.Resolution = ejected ? "ejected" : "no_ejection";
            meeting.EjectedActorId = ejected ? ranked[0].Key : "";
            if (ejected)
            {
                Eliminate(players[ranked[0].Key], SocialLife.Ejected, output);
                Record("ejection", ranked[0].Key, "", "ejected");
            }
            // The resolution phase is timed from the voting deadline, not from the tick time, so
            // catch-up keeps the schedule.
            Transition(SocialPhase.VoteResolution, deadline + ResolutionDurationMs, output);
            EvaluateVictory(output);
        }

        private SocialActionResultEvent StartWork(Player caller, SocialWorkTaskCommand command, List<Delivery> output)
        {
            // Starting a task needs exploration, a known task whose terminal the caller is At, and
            // no current work. Only Crew are refused on tasks they already completed; impostors
            // may repeat tasks.
            if (state.Phase != SocialPhase.Exploration || !taskTerminals.TryGetValue(command.TaskId, out var terminalId) || !terminals.TryGetValue(terminalId, out var terminal)
                || !At(caller, terminal) || works.ContainsKey(caller.Pose.Id) || (caller.Alignment == SocialAlignment.Crew && completedTasks.Contains(TaskKey(caller.Pose.Id, command.TaskId)))) return Result(command, false, "task_unavailable");
            var work = NewWork(caller, terminal, command.Context.CorrelationId);
            work.Task = command.TaskId;
            work.Mechanic = taskMechanics[command.TaskId];
            if (work.Mechanic == SocialTaskMechanic.CircuitCalibration)
            {
                // Calibration: a random offset picks the step answers, the first step unlocks
                // after one CalibrationStepMs, and the deadline allows three steps plus the
                // decision timeout. Defaults: now + 7500 + 30000.
                work.CalibrationOffset = RandomNumber(3);
                work.NotBefore = now + config.CalibrationStepMs;
                work.Ends = now + 3L * config.CalibrationStepMs + config.TaskDecisionTimeoutMs;
            }
            else if (work.Mechanic == SocialTaskMechanic.SensorObservation)
            {
                // Sensor: SampleA is in 20–79 and SampleB differs by −1, 0 or +1. The deadline is
                // the sample delay plus the decision timeout (defaults: now + 38000).
                work.SampleA = 20 + RandomNumber(60);
                work.SampleB = work.SampleA + (RandomNumber(3) - 1);
                work.NotBefore = now + config.SensorSampleDelayMs;
                work.Ends = work.NotBefore + config.TaskDecisionTimeoutMs;
            }
            works.Add(caller.Pose.Id, work);
            Activity(work, "working", output);
            OwnChanged(caller, output);
            return Result(command, true, "work_started", false, work);
        }

        private SocialActionResultEvent TaskStep(Player caller, SocialTaskStepCommand command, List<Delivery> output)
        {
            // Step commands apply only to the caller's current non-repair work with a step
            // mechanic, and only while the work is still valid.
            if (!works.TryGetValue(caller.Pose.Id, out var work) || work.Id != command.WorkId || work.Repair || !WorkValid(work)
                || work.Mechanic == SocialTaskMechanic.MaintenanceHold) return Result(command, false, "task_step_unavailable");
            if (command.StepRevision != work.StepRevision) return Result(command, false, "task_step_changed", false, work);
            if (now < work.NotBefore) return Result(command, false, "task_step_not_ready", false, work);
            // Sensor answers are Rising, Falling or Stable, by comparing the two samples;
            // calibration answers come from CalibrationChoice.
            var expected = work.Mechanic == SocialTaskMechanic.CircuitCalibration
                ? CalibrationChoice(work)
                : (work.SampleB > work.SampleA ? SocialTaskChoice.Rising : work.SampleB < work.SampleA ? SocialTaskChoice.Falling : SocialTaskChoice.Stable);
            if (command.Choice != expected)
            {
                // Wrong answers count up. The third consecutive wrong one ends the work, and a
                // correct answer resets the count.
                work.Attempts++;
                if (work.Attempts >= 3) EndWork(work, false, "task_attempts_exhausted", output);
                return Result(command, false, "incorrect_task_step", false, work);
            }
            work.Step++;
            work.StepRevision++;
            work.Attempts = 0;
            OwnChanged(caller, output);
            // Sensor work finishes after one correct step, calibration after three. Between
            // calibration steps the next one is gated by another CalibrationStepMs.
            var complete = work.Mechanic == SocialTaskMechanic.SensorObservation || work.Step >= 3;
            if (complete) EndWork(work, true, "work_completed", output);
            else work.NotBefore = now + config.CalibrationStepMs;
            return Result(command, true, complete ? "work_completed" : "task_step_completed", complete, work);
        }

        private static SocialTaskChoice CalibrationChoice(Work work)
        {
            // Cycles through enum values 2, 3 and 4 as the step advances. Example: offset 1 gives
            // 3, 4, 2 for steps 0, 1, 2.
            return (SocialTaskChoice)(2 + ((work.CalibrationOffset + work.Step) % 3));
        }

        private int RandomNumber(int upper)
        {
            // Uses the seeded generator when present; otherwise four cryptographic random bytes
            // reduced modulo `upper`.
            if (fixtureRandom != null) return fixtureRandom.Next(upper);
            using var rng = RandomNumberGenerator.Create();
            var bytes = new byte[4];
            rng.GetBytes(bytes);
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)upper);
        }
        private SocialActionResultEvent Sabotage(Player caller, SocialSabotageCommand command, List<Delivery> output)
        {
            // Sabotage needs exploration, an impostor off cooldown who is not working, no active
            // emergency, and the caller At the named life-support terminal.
            if (state.Phase != SocialPhase.Exploration || caller.Alignment != SocialAlignment.Impostor || emergency.Active || now < caller.SabotageReady
                || works.ContainsKey(caller.Pose.Id) || !terminals.TryGetValue(command.TerminalEntityId, out var terminal) || terminal.Kind != "life-support"
                || !At(caller, terminal)) return Result(command, false, "sabotage_unavailable");
            caller.SabotageReady = now + config.SabotageCooldownMs;
            OwnChanged(caller, output);
            emergency.EmergencyId = Guid.NewGuid().ToString("N");
            emergency.Active = true;
            emergency.PausedForMeeting = false;
            // The emergency deadline is absolute. If no repair completes before it, Tick ends the
            // match as an impostor win.
            emergency.EndsAtUnixMs = now + config.SabotageTimeoutMs;
            emergency.TerminalEntityId = terminal.Id;
            emergency.RoomId = terminal.Room;
            emergency.ApproachX = (float)terminal.ApproachX;
            emergency.ApproachY = (float)terminal.ApproachY;
            emergency.ServerRevision++;
            sabotages++;
            Record("sabotage", caller.Pose.Id, terminal.Id, "started");
            EmergencyChanged(output);
            return Result(command, true, "sabotage_started", true);
        }

        private SocialActionResultEvent StartRepair(Player caller, SocialRepairEmergencyCommand command, List<Delivery> output)
        {
            // Only Crew can repair, only while the emergency runs unpaused, and the command must
            // name the current emergency id.
            if (state.Phase != SocialPhase.Exploration || caller.Alignment != SocialAlignment.Crew || !emergency.Active || emergency.PausedForMeeting
                || command.EmergencyId != emergency.EmergencyId || works.ContainsKey(caller.Pose.Id) || !terminals.TryGetValue(emergency.TerminalEntityId, out var terminal)
                || !At(caller, terminal)) return Result(command, false, "repair_unavailable");
            var work = NewWork(caller, terminal, command.Context.CorrelationId);
            work.Repair = true;
            works.Add(caller.Pose.Id, work);
            Activity(work, "working", output);
            // A repair finishes by lasting WorkDurationMs while it stays valid; Tick then
            // completes it.
            return Result(command, true, "work_started", false, work);
        }

        private SocialActionResultEvent CancelWork(Player caller, SocialCancelWorkCommand command, List<Delivery> output)
        {
            // The caller may name either the work id or the correlation id of the command that
            // started it.
            if (!works.TryGetValue(caller.Pose.Id, out var work) || (work.Id != command.WorkId && work.Correlation != command.WorkId)) return Result(command, false, "work_unavailable");
            EndWork(work, false, "work_cancelled", output);
            return Result(command, true, "work_cancelled", true);
        }

        private Work NewWork(Player player, Terminal terminal, string correlation)
        {
            return new Work
            {
                Id = Guid.NewGuid().ToString("N"),
                Actor = player.Pose.Id,
                Terminal = terminal.Id,
                Correlation = correlation,
                Ends = now + config.WorkDurationMs,
                Phase = state.PhaseRevision
            };
        }

        private bool WorkValid(Work work)
        {
            // Work stays valid only during the exploration phase it started in, while the actor is
            // living and At the terminal. A repair also needs the emergency running and unpaused.
            return state.Phase == SocialPhase.Exploration && state.PhaseRevision == work.Phase && Living(work.Actor) && terminals.TryGetValue(work.Terminal, out var terminal)
                && At(players[work.Actor], terminal) && (!work.Repair || (emergency.Active && !emergency.PausedForMeeting));
        }

        private void EndWork(Work work, bool complete, string reason, List<Delivery> output)
        {
            // The work is removed before anything else, so the nested EndWork calls below never
            // revisit it.
            works.Remove(work.Actor);
            // Completion is re-checked against the current state. A timer completion after the
            // actor walked away reports "work_interrupted" instead.
            var actual = complete && WorkValid(work);
            OwnChanged(players[work.Actor], output);
            if (complete && !actual) reason = "work_interrupted";
            if (actual && work.Repair)
            {
                emergency.Active = false;
                emergency.PausedForMeeting = false;
                emergency.EndsAtUnixMs = 0;
                pausedEmergencyRemaining = 0;
                emergency.ServerRevision++;
                EmergencyChanged(output);
                Record("repair", work.Actor, work.Terminal, "restored");
                // One successful repair ends all other repairs in progress, each with
                // "emergency_restored".
                foreach (var other in works.Values.Where(w => w.Repair).ToArray())
                    EndWork(other, false, "emergency_restored", output);
            }
            else if (actual && players[work.Actor].Alignment == SocialAlignment.Crew)
            {
                // The set insert guards against counting a task twice. A duplicate becomes a
                // failed "task_unavailable" result.
                if (completedTasks.Add(TaskKey(work.Actor, work.Task)))
                {
                    OwnChanged(players[work.Actor], output);
                    state.CrewTasksCompleted = (uint)completedTasks.Count;
                    PublicChanged(output);
                    Record("task", work.Actor, work.Task, "completed");
                }
                else
                {
                    actual = false;
                    reason = "task_unavailable";
                }
            }
            Activity(work, "stopped", output);
            var result = new SocialActionResultEvent
            {
                MatchId = match,
                CorrelationId = work.Correlation,
                Action = work.Repair ? SocialAction.RepairEmergency : SocialAction.WorkTask,
                Accepted = actual,
                Completed = actual,
                ReasonCode = reason,
                WorkId = work.Id,
                PhaseRevision = state.PhaseRevision
            };
            result.TaskStepRevision = work != null ? work.StepRevision : 0;
            result.TaskStepIndex = (uint)(work != null ? work.Step : 0);
            // Rewrites the cached reply of the starting command, so a later retry returns the
            // final work outcome instead of "work_started".
            if (replays.TryGetValue(work.Actor + ":" + work.Correlation, out var replay)) replay.Reply = result.Clone();
            output.Add(new Delivery(work.Actor, result));
        }

        private void Activity(Work work, string activity, List<Delivery> output)
        {
            // The host event fires for every actor, while visible-activity deliveries go only to
            // living observers who can see the worker.
            if (players.TryGetValue(work.Actor, out var player)) BroadcastActivity?.Invoke(work.Actor, work.Terminal, activity, (float)player.Pose.X, (float)player.Pose.Y, now);
            foreach (var observer in players.Keys.Where(id => id != work.Actor && IsVisible(id, work.Actor)).ToArray())
                output.Add(new Delivery(observer, new SocialVisibleActivityEvent { MatchId = match, ObserverActorId = observer, ActorId = work.Actor, TerminalEntityId = work.Terminal, Activity = activity, ObservedAtUnixMs = now, ObservedRevision = NextVisibleRevision(observer) }));
        }

        private void CancelAllWork(string reason, List<Delivery> output)
        {
            foreach (var work in works.Values.ToArray()) EndWork(work, false, reason, output);
        }

        private void ResumeEmergency(long at, List<Delivery> output)
        {
            // Does nothing unless an emergency is both active and paused.
            if (!emergency.Active || !emergency.PausedForMeeting) return;
            emergency.PausedForMeeting = false;
            // Example: 40000 ms left when paused and a resume at T gives a new deadline of T +
            // 40000.
            emergency.EndsAtUnixMs = at + pausedEmergencyRemaining;
            pausedEmergencyRemaining = 0;
            emergency.ServerRevision++;
            EmergencyChanged(output);
        }

        private void Forfeit(Player p, List<Delivery> output, string reason)
        {
            p.Connected = false;
            p.TransportLostUntil = 0;
            waitingRevision++;
            // After game over only the connection flags change.
            if (IsTerminal) return;
            p.Ready = false;
            // Before start the player is removed entirely, freeing a lobby seat. After start a
            // living player is eliminated as Disconnected, and a non-living one only loses any
            // running work.
            if (!Started) { players.Remove(p.Pose.Id); visibleRevisions.Remove(p.Pose.Id); Record("disconnect", p.Pose.Id, "", reason); return; }
            if (p.Life == SocialLife.Alive) { Eliminate(p, SocialLife.Disconnected, output); Record("disconnect", p.Pose.Id, "", reason); }
            else if (works.TryGetValue(p.Pose.Id, out var work)) EndWork(work, false, "control_unavailable", output);
        }

        private void Eliminate(Player p, SocialLife life, List<Delivery> output)
        {
            p.Life = life;
            p.EliminatedAt = now;
            if (works.TryGetValue(p.Pose.Id, out var work)) EndWork(work, false, "life_changed", output);
            OwnChanged(p, output);
            // During meeting phases the roster entry is updated and everyone is sent the new
            // meeting state. A disconnected player's ballot is withdrawn.
            if (meeting.MeetingId.Length > 0 && (state.Phase == SocialPhase.Discussion || state.Phase == SocialPhase.Voting || state.Phase == SocialPhase.VoteResolution))
            {
                if (life == SocialLife.Disconnected) ballots.Remove(p.Pose.Id);
                var participant = meeting.Participants.FirstOrDefault(entry => entry.ActorId == p.Pose.Id);
                if (participant != null) participant.Life = life;
                PublicChanged(output);
                foreach (var id in players.Keys) output.Add(new Delivery(id, new SocialMeetingChangedEvent { State = Meeting(id) }));
            }
        }

        private void EvaluateVictory(List<Delivery> output)
        {
            if (!Started || IsTerminal) return;
            // Players in reconnect grace still count as alive here.
            var impostors = players.Values.Count(p => p.Assigned && p.Life == SocialLife.Alive && p.Alignment == SocialAlignment.Impostor);
            var crew = players.Values.Count(p => p.Assigned && p.Life == SocialLife.Alive && p.Alignment == SocialAlignment.Crew);
            // Checked in order: nobody alive, no impostors, task threshold reached, then parity.
            // Example: 1 impostor and 1 crew alive with tasks short ends as an impostor win by
            // parity.
            if (impostors + crew == 0) Finish(SocialAlignment.Unspecified, "all_players_lost", output);
            else if (impostors == 0) Finish(SocialAlignment.Crew, "impostors_eliminated", output);
            else if (completedTasks.Count >= config.TaskThreshold) Finish(SocialAlignment.Crew, "tasks_completed", output);
            else if (impostors >= crew) Finish(SocialAlignment.Impostor, "parity", output);
        }

        private void Finish(SocialAlignment winner, string reason, List<Delivery> output)
        {
            if (IsTerminal) return;
            // Work is cancelled before the phase becomes GameOver, because CancelAllWork reports
            // through EndWork.
            CancelAllWork("match_over", output);
            state.WinningSide = winner;
            state.WinReason = reason;
            emergency.Active = false;
            emergency.PausedForMeeting = false;
            emergency.EndsAtUnixMs = 0;
            pausedEmergencyRemaining = 0;
            emergency.ServerRevision++;
            EmergencyChanged(output);
            Record("match_ended", "", "", reason);
            Transition(SocialPhase.GameOver, 0, output);
            summary = new SocialMatchSummary
            {
                MatchId = match,
                Mode = "SocialDeduction",
                WinningSide = winner,
                WinReason = reason,
                DurationMs = Started ? Math.Max(0, Math.Min(now, state.EndsAtUnixMs) - state.StartedAtUnixMs) : 0,
                Kills = kills,
                BodyReports = reports,
                Meetings = meetings,
                Votes = votes,
                CrewTasksCompleted = (uint)completedTasks.Count,
                Sabotages = sabotages,
                ReplayTruncated = replayTruncated
            };
            // SurvivalMs runs to elimination, or to the end for survivors. TeamWon is false for
            // everyone when there is no winning side.
            foreach (var player in players.Values.Where(p => p.Assigned).OrderBy(p => p.Pose.JoinOrder).ThenBy(p => p.Pose.Id)) summary.Players.Add(new SocialFinalPlayer { ActorId = player.Pose.Id, DisplayName = SafeName(player.Pose.Name), Alignment = player.Alignment, Duty = player.Duty, Life = player.Life, SurvivalMs = Math.Max(0, (player.EliminatedAt > 0 ? player.EliminatedAt : now) - state.StartedAtUnixMs), TeamWon = winner != SocialAlignment.Unspecified && player.Alignment == winner, Survived = player.Life == SocialLife.Alive });
            summary.Replay.Add(history.Select(h => h.Clone()));
            foreach (var id in players.Keys) output.Add(new Delivery(id, new SocialMatchEndedEvent { Summary = summary.Clone() }));
        }

        private void Transition(SocialPhase phase, long end, List<Delivery> output)
        {
            state.Phase = phase;
            state.PhaseEndsAtUnixMs = end;
            // Each transition bumps PhaseRevision, so commands stamped with the old revision are
            // refused as "phase_changed".
            state.PhaseRevision++;
            PublicChanged(output);
            meeting.PhaseRevision = state.PhaseRevision;
            foreach (var player in players.Values)
            {
                OwnChanged(player, output);
                // Meeting events go out only in meeting phases and only after a meeting has
                // actually been created.
                if (meeting.MeetingId.Length > 0
                    && (phase == SocialPhase.Discussion || phase == SocialPhase.Voting || phase == SocialPhase.VoteResolution))
                    output.Add(new Delivery(player.Pose.Id, new SocialMeetingChangedEvent { State = Meeting(player.Pose.Id) }));
            }
            Record("phase", "", "", phase.ToString());
        }

        private void PublicChanged(List<Delivery> output)
        {
            // Every public broadcast carries a fresh ServerRevision.
            state.ServerRevision++;
            foreach (var id in players.Keys) output.Add(new Delivery(id, new SocialMatchChangedEvent { State = State() }));
        }

        private void OwnChanged(Player p, List<Delivery> output)
        {
            p.OwnRevision++;
            output.Add(new Delivery(p.Pose.Id, new SocialOwnStateChangedEvent { State = OwnState(p.Pose.Id) }));
        }

        private void EmergencyChanged(List<Delivery> output)
        {
            foreach (var id in players.Keys) output.Add(new Delivery(id, new SocialEmergencyChangedEvent { State = Emergency() }));
        }

        private bool Living(string actor)
        {
            // Requires a connected, role-assigned, alive player. Spectators and players in grace
            // fail.
            return actor != null && players.TryGetValue(actor, out var p) && p.Connected && p.Assigned && p.Life == SocialLife.Alive;
        }

        private bool TargetAlive(string actor)
        {
            // Like Living, but a player inside the grace window still qualifies, so they can be
            // targeted, voted for and seen.
            return actor != null && players.TryGetValue(actor, out var p) && p.Assigned && p.Life == SocialLife.Alive && (p.Connected || p.TransportLostUntil > now);
        }

        private bool Sees(string actor, double x, double y)
        {
            // Needs a living observer with a fresh pose, a finite point within VisibilityRadius,
            // and the host line-of-sight callback to agree.
            return Living(actor) && Fresh(players[actor].Pose) && Finite(x) && Finite(y) && Distance(players[actor].Pose, x, y) <= config.VisibilityRadius && (canSee?.Invoke(actor, (float)x, (float)y) ?? false);
        }

        private bool At(Player p, Terminal terminal)
        {
            // Needs the same room, the terminal centre within its effective radius, and the
            // terminal in sight.
            return terminal != null && terminal.Available && Fresh(p.Pose) && p.Pose.Room == terminal.Room && Distance(p.Pose, terminal.X, terminal.Y) <= Radius(terminal) && Sees(p.Pose.Id, terminal.X, terminal.Y);
        }

        private double Radius(Terminal terminal)
        {
            return terminal.Radius > 0 ? terminal.Radius : config.InteractionRadius;
        }

        private static bool Fresh(Participant p)
        {
            // A pose counts only if flagged fresh, with coordinates within ±10000 and each
            // velocity component at most 1000 in magnitude.
            return p.PoseFresh && Coordinate(p.X) && Coordinate(p.Y) && Finite(p.VelocityX) && Math.Abs(p.VelocityX) <= 1000 && Finite(p.VelocityY) && Math.Abs(p.VelocityY) <= 1000;
        }

        private static double Distance(Participant p, double x, double y) { return Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y)); }

        private ulong NextVisibleRevision(string actor)
        {
            // Pre-increment, so the first revision sent to a tracked actor is 1.
            return visibleRevisions.ContainsKey(actor) ? ++visibleRevisions[actor] : 0;
        }

        private void Record(string kind, string actor, string target, string outcome)
        {
            if (history.Count >= MaxHistoryEntries) { replayTruncated = true; return; }
            // Elapsed time is measured from match start and is 0 for lobby events.
            history.Add(new SocialReplayEntry { Sequence = ++sequence, ElapsedMs = Started ? Math.Max(0, now - state.StartedAtUnixMs) : 0, Kind = kind, ActorId = actor, TargetId = target, Outcome = outcome });
        }

        private bool Rate(string actor)
        {
            if (!buckets.TryGetValue(actor, out var bucket)) buckets[actor] = bucket = new Bucket { At = now };
            // The actor refills 2 tokens per second up to 4; the shared pool refills 8 per second
            // up to 16. Example: an actor who spent all 4 at time 0 has 3 at 1500 ms.
            bucket.Tokens = Math.Min(4, bucket.Tokens + Math.Max(0, now - bucket.At) / 1000.0 * 2);
            bucket.At = now;
            globalTokens = Math.Min(16, globalTokens + Math.Max(0, now - globalAt) / 1000.0 * 8);
            globalAt = now;
            // Both the actor and the shared pool must hold a whole token, and one is taken from
            // each.
            if (bucket.Tokens < 1 || globalTokens < 1) return false;
            bucket.Tokens--;
            globalTokens--;
            return true;
        }

        private void Shuffle<T>(T[] values)
        {
            for (var i = values.Length - 1; i > 0; i--)
            {
                int j;
                if (fixtureRandom != null) j = fixtureRandom.Next(i + 1);
                else
                {
                    using var rng = RandomNumberGenerator.Create();
                    var bytes = new byte[4];
                    // Draws at or above `limit` are redrawn, so the remainder taken modulo i + 1
                    // picks each index with equal probability.
                    uint value, limit = uint.MaxValue - (uint.MaxValue % (uint)(i + 1));
                    do { rng.GetBytes(bytes); value = BitConverter.ToUInt32(bytes, 0); } while (value >= limit);
                    j = (int)(value % (uint)(i + 1));
                }
                var copy = values[i];
                values[i] = values[j];
                values[j] = copy;
            }
        }

        private static void ValidateConfiguration(Configuration c, bool trustedFixture)
        {
            // Fixture mode lowers several minimum durations. Kill distance may not exceed the
            // visibility radius, because kills also need the target to be visible.
            if (c.MinPlayers < 4 || c.MaxPlayers > 6 || c.MinPlayers > c.MaxPlayers || c.ImpostorCount != 1 || c.MatchDurationMs < 60000 || c.MatchDurationMs > 3600000
                || c.DiscussionDurationMs < (trustedFixture ? 1000 : 10000) || c.DiscussionDurationMs > 300000 || c.VotingDurationMs < (trustedFixture ? 1000 : 10000) || c.VotingDurationMs > 180000
                || c.KillCooldownMs < (trustedFixture ? 1000 : 5000) || c.KillCooldownMs > 300000 || c.EmergencyCooldownMs < (trustedFixture ? 1000 : 10000) || c.EmergencyCooldownMs > 600000
                || c.SabotageCooldownMs < (trustedFixture ? 1000 : 10000) || c.SabotageCooldownMs > 600000 || c.SabotageTimeoutMs < (trustedFixture ? 10000 : 30000) || c.SabotageTimeoutMs > 600000
                || c.WorkDurationMs < 1000 || c.WorkDurationMs > ReplayRetentionMs || c.WaitingTimeoutMs < (trustedFixture ? 1000 : 30000) || c.WaitingTimeoutMs > 900000
                || c.TaskThreshold < 1 || c.TaskThreshold > 20 || c.ReconnectGraceMs < 1000 || c.ReconnectGraceMs > 120000
                || c.CalibrationStepMs < 500 || c.CalibrationStepMs > ActionHorizonMs || c.SensorSampleDelayMs < 1000 || c.SensorSampleDelayMs > ReplayRetentionMs
                || c.TaskDecisionTimeoutMs < 1000 || c.TaskDecisionTimeoutMs > 120000
                || c.MeetingLimit < 1 || c.MeetingLimit > 8 || c.PlayerMeetingLimit < 1 || c.PlayerMeetingLimit > 3 || c.PlayerMeetingLimit > c.MeetingLimit
                || !Finite(c.KillDistance) || c.KillDistance < 0.4 || c.KillDistance > 2 || !Finite(c.VisibilityRadius) || c.VisibilityRadius < 2 || c.VisibilityRadius > 8
                || !Finite(c.BodyReportDistance) || c.BodyReportDistance < 0.5 || c.BodyReportDistance > 2.5 || !Finite(c.InteractionRadius) || c.InteractionRadius < 0.5 || c.InteractionRadius > 2 || c.KillDistance > c.VisibilityRadius)
                throw new ArgumentException("Invalid bounded social match configuration.");
        }

        private static SocialActionContext? Context(IMessage message)
        {
            // Maps each supported command type to its action context; any other message yields
            // null and is ignored by Execute.
            return message switch
            {
                SocialReadyCommand c => c.Context,
                SocialKillCommand c => c.Context,
                SocialReportBodyCommand c => c.Context,
                SocialCallMeetingCommand c => c.Context,
                SocialCastVoteCommand c => c.Context,
                SocialWorkTaskCommand c => c.Context,
                SocialSabotageCommand c => c.Context,
                SocialRepairEmergencyCommand c => c.Context,
                SocialCancelWorkCommand c => c.Context,
                SocialTaskStepCommand c => c.Context,
                _ => null
            };
        }

        private static SocialAction Action(IMessage message)
        {
            return message switch
            {
                SocialReadyCommand => SocialAction.Ready,
                SocialKillCommand => SocialAction.Kill,
                SocialReportBodyCommand => SocialAction.ReportBody,
                SocialCallMeetingCommand => SocialAction.CallMeeting,
                SocialCastVoteCommand => SocialAction.CastVote,
                SocialWorkTaskCommand => SocialAction.WorkTask,
                SocialSabotageCommand => SocialAction.Sabotage,
                SocialRepairEmergencyCommand => SocialAction.RepairEmergency,
                SocialCancelWorkCommand => SocialAction.CancelWork,
                SocialTaskStepCommand => SocialAction.TaskStep,
                _ => SocialAction.Unspecified
            };
        }

        private SocialActionResultEvent Result(IMessage command, bool accepted, string reason, bool completed = false, Work? work = null)
        {
            // The echoed correlation id is cut to 64 chars, and WorkEndsAt is 0 when there is no
            // work.
            var result = new SocialActionResultEvent { MatchId = match, CorrelationId = Bound(Context(command)?.CorrelationId), Action = Action(command), Accepted = accepted, Completed = completed, ReasonCode = reason, PhaseRevision = state.PhaseRevision, WorkId = work?.Id ?? "", WorkEndsAtUnixMs = work?.Ends ?? 0 };
            result.TaskStepRevision = work != null ? work.StepRevision : 0;
            result.TaskStepIndex = (uint)(work != null ? work.Step : 0);
            return result;
        }

        private static bool CommandBounds(IMessage command)
        {
            // Checks per-command id formats. Step commands must also carry a positive revision and
            // a choice between Unspecified and Falling (excluding Unspecified); types without
            // fields pass.
            return command switch
            {
                SocialKillCommand c => ActorIdentifier(c.TargetActorId),
                SocialReportBodyCommand c => Identifier(c.BodyId),
                SocialCastVoteCommand c => Identifier(c.MeetingId) && (c.Skip ? c.CandidateActorId.Length == 0 : ActorIdentifier(c.CandidateActorId)),
                SocialWorkTaskCommand c => Identifier(c.TaskId),
                SocialSabotageCommand c => Identifier(c.TerminalEntityId),
                SocialRepairEmergencyCommand c => Identifier(c.EmergencyId),
                SocialCancelWorkCommand c => Identifier(c.WorkId),
                SocialTaskStepCommand c => Identifier(c.WorkId) && c.StepRevision > 0 && c.Choice > SocialTaskChoice.Unspecified && c.Choice <= SocialTaskChoice.Falling,
                _ => true
            };
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
        private static string TaskKey(string actor, string task) => actor + ":" + task;
        private static bool Coordinate(double value) => Finite(value) && Math.Abs(value) <= 10000;

        private static bool Identifier(string value)
        {
            // 1–64 chars of letters, digits, '-', '_' or '.'. char.IsLetterOrDigit also accepts
            // non-ASCII letters and digits.
            return value != null && value.Length > 0 && value.Length <= 64 && value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.');
        }

        private static bool ActorIdentifier(string value)
        {
            // Same character rule as Identifier, but allows up to 128 chars for actor ids.
            return value != null && value.Length > 0 && value.Length <= 128 && value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.');
        }

        private static string Bound(string value)
        {
            // Truncates to 64 UTF-16 units, matching the Identifier length limit; null becomes
            // empty.
            return value == null ? "" : value[..Math.Min(value.Length, 64)];
        }

        private static string BoundActor(string value)
        {
            return value == null ? "" : value[..Math.Min(value.Length, 128)];
        }

        private static string SafeName(string value)
        {
            // Display names are cut to 24 UTF-16 units wherever they are sent.
            return value == null ? "" : value[..Math.Min(value.Length, 24)];
        }
    }
}
