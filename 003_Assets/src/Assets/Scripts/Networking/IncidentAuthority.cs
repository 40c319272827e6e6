/*
 * Runs the server-side rules for one cooling-failure incident in a match. It tracks the approved
 * participants and their crew roles, and starts an incident once an engineer and a sheriff have
 * both held their roles for the configured delay. It then judges inspections, repairs and the
 * sheriff's report until the incident resolves, fails, expires or is cancelled. Input and time
 * arrive through Refresh, Tick, Execute and ControlUnavailable, and each returns an ordered list
 * of Delivery items that the caller sends to the named actors. Execute and ControlUnavailable run
 * Tick first and Refresh runs it last, so every decision uses the monotonic clock kept in lastNow.
 * State changes are followed by Advance, which bumps the revision that outgoing messages carry.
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
    /// One instance serves one match. Nothing in the class sets IncidentStatus back to None after
    /// Begin, so an instance runs at most one incident. After that incident ends, its id, final
    /// status and captured role holders remain as the final record.
    /// </summary>
    internal sealed class IncidentAuthority
    {
        /// <summary>
        /// Caps the replay cache, which Execute checks before running a new command (a full cache
        /// gives request_capacity). Also caps the maintenance history, which TrimHistory cuts from
        /// the oldest end.
        /// </summary>
        internal const int MaxReplayEntries = 512, MaxHistoryEntries = 64;
        /// <summary>
        /// Source entity ids stamped into evidence provenance and into maintenance records that
        /// name an actor.
        /// </summary>
        private const string CoolingEntity = "engineering-cooling-01", SecurityEntity = "main-hall-security-01";
        /// <summary>
        /// The constructor rejects out-of-range values, for example NaturalDelayMs above 120000 or
        /// RepairDurationMs below 100. An empty ActiveCircuit means a random choice between alpha
        /// and beta.
        /// </summary>
        internal sealed class ScenarioConfiguration { internal int Seed = 1; internal bool NaturalEnabled = true; internal long NaturalDelayMs = 15000, IncidentTtlMs = 300000, RepairDurationMs = 2000; internal string ActiveCircuit = ""; }
        /// <summary>
        /// Room and the X/Y position are what At tests against a terminal, so range checks always
        /// use the latest Refresh.
        /// </summary>
        internal sealed class Participant { internal string Id = "", Name = "", Room = ""; internal double X, Y; }
        /// <summary>
        /// One outgoing message and the actor id it is addressed to; method results keep these in
        /// the order they were produced.
        /// </summary>
        internal sealed class Delivery { internal string Recipient; internal IMessage Payload; internal Delivery(string recipient, IMessage payload) { Recipient = recipient; Payload = payload; } }
        /// <summary>
        /// The true cause of the incident, fixed in Begin and never sent to clients; a report
        /// validates only when its proposed origin matches it.
        /// </summary>
        private enum HiddenOrigin { Mechanical, Manual }
        /// <summary>
        /// A circular interaction zone; Set forces Available to false when its geometry is not
        /// finite or the radius is outside (0, 5].
        /// </summary>
        private sealed class Terminal { internal double X, Y, Radius; internal bool Available = true; }
        /// <summary>
        /// Cached outcome of one actor's correlation id: the SHA-256 of the command that produced
        /// it, the reply to resend, and when the entry is dropped.
        /// </summary>
        private sealed class Replay { internal byte[] Hash; internal IMessage Reply; internal long Expires; }
        /// <summary>
        /// Per-actor token bucket for Rate, starting full at four tokens.
        /// </summary>
        private sealed class Bucket { internal double Tokens = 4; internal long At; }

        private readonly string match;
        private readonly bool naturalEnabled;
        private readonly long naturalDelay, lifetime, repairDuration;
        private readonly int seed;
        private readonly string activeCircuit;
        /// <summary>
        /// Approved actors by id, rebuilt wholesale on each Refresh.
        /// </summary>
        private readonly Dictionary<string, Participant> actors = new Dictionary<string, Participant>();
        /// <summary>
        /// An actor missing here counts as Crew. Select never lets two actors hold Engineer or
        /// Sheriff, so Holder finds at most one actor per duty role.
        /// </summary>
        private readonly Dictionary<string, CrewRole> roles = new Dictionary<string, CrewRole>();
        /// <summary>
        /// Keyed as actor id, colon, correlation id, so Refresh can drop a departed actor's entries
        /// by prefix.
        /// </summary>
        private readonly Dictionary<string, Replay> replays = new Dictionary<string, Replay>();
        private readonly Dictionary<string, Bucket> buckets = new Dictionary<string, Bucket>();
        /// <summary>
        /// Maintenance records of the current readiness cycle, used for override limits and copied
        /// into security evidence; ResetCycle empties it.
        /// </summary>
        private readonly List<MaintenanceRecord> history = new List<MaintenanceRecord>();
        /// <summary>
        /// Default terminal zones until SetTerminals replaces them.
        /// </summary>
        private readonly Terminal cooling = new Terminal { X = -.25, Y = -6.54, Radius = 1.25 }, security = new Terminal { X = -1, Y = -.65, Radius = 1.6 };
        /// <summary>
        /// The authoritative public state; callers only ever receive clones of it.
        /// </summary>
        private readonly CoolingStateObservation state = new CoolingStateObservation();
        /// <summary>
        /// Role-private evidence for the current incident, built on first inspection and cleared by
        /// Begin and Finish.
        /// </summary>
        private DiagnosticEvidence diagnostic;
        private SecurityEvidence securityEvidence;
        private HiddenOrigin hiddenOrigin;
        /// <summary>
        /// fixedEngineer and fixedSheriff are the duty holders captured when the incident began.
        /// repairCorrelation is non-empty while a repair runs. deliveredDiagnosticId is the
        /// diagnostic id last passed from engineer to sheriff.
        /// </summary>
        private string fixedEngineer = "", fixedSheriff = "", repairCorrelation = "", deliveredDiagnosticId = "";
        private bool pendingManual;
        /// <summary>
        /// readyAt is -1 until both duty roles are held, then the time they became ready. lastNow
        /// is the highest time seen, so clock regressions are ignored. globalAt is when the shared
        /// bucket was last refilled.
        /// </summary>
        private long readyAt = -1, faultWindowStart, faultWindowEnd, nextReport, nextMaintenance, lastNow, globalAt;
        private int reportAttempts;
        /// <summary>
        /// Shared token bucket across all actors, capped at 16.
        /// </summary>
        private double globalTokens = 16;
        /// <summary>
        /// Bumped by Advance and copied into state and replies.
        /// </summary>
        private ulong revision;

        internal IncidentAuthority(string matchId, ScenarioConfiguration configuration = null)
        {
            // The match id must be a 32-digit hex GUID without hyphens, which is the "N" format.
            if (!Guid.TryParseExact(matchId, "N", out _)) throw new ArgumentException("Expected match GUID.");
            var c = configuration ?? new ScenarioConfiguration();
            if (c.NaturalDelayMs < 0 || c.NaturalDelayMs > 120000 || c.IncidentTtlMs < 1000 || c.IncidentTtlMs > 900000 || c.RepairDurationMs < 100 || c.RepairDurationMs > 10000 || (c.ActiveCircuit != "" && c.ActiveCircuit != "alpha" && c.ActiveCircuit != "beta")) throw new ArgumentException("Invalid trusted incident configuration.");
            // An empty ActiveCircuit is replaced by RandomCircuit, so the circuit whose override
            // leads to a manual-origin incident is fixed for the life of the instance.
            match = matchId; seed = c.Seed; naturalEnabled = c.NaturalEnabled; naturalDelay = c.NaturalDelayMs; lifetime = c.IncidentTtlMs; repairDuration = c.RepairDurationMs; activeCircuit = c.ActiveCircuit.Length > 0 ? c.ActiveCircuit : RandomCircuit();
            // Starts in the quiet pre-incident state with an empty incident id.
            state.MatchId = match; state.CoolingStatus = CoolingStatus.Operational; state.IncidentStatus = IncidentStatus.None; state.Severity = CoolingSeverity.Normal; state.LocationId = "engineering"; state.ReasonCode = "operational";
        }
        internal bool Active => state.IncidentStatus == IncidentStatus.Active;
        internal string MatchId => match;
        internal string IncidentId => state.IncidentId;
        /// <summary>
        /// Once an incident id exists, even after the incident has ended, this returns the holder
        /// captured at Begin rather than whoever holds the role now.
        /// </summary>
        internal string EngineerActorId => Active || state.IncidentId.Length > 0 ? fixedEngineer : Holder(CrewRole.Engineer);
        internal string SheriffActorId => Active || state.IncidentId.Length > 0 ? fixedSheriff : Holder(CrewRole.Sheriff);
        /// <summary>
        /// Returns a clone so callers cannot change the authoritative state.
        /// </summary>
        internal CoolingStateObservation State() => state.Clone();
        /// <summary>
        /// SelectionLocked mirrors Active because Select refuses role changes while an incident
        /// runs.
        /// </summary>
        internal OwnRoleObservation OwnRole(string actor) => new OwnRoleObservation { ActorId = Bound(actor), Role = Role(actor), SelectionLocked = Active, MatchId = match, ServerRevision = revision };
        internal DutyRosterObservation Roster()
        {
            var observation = new DutyRosterObservation { MatchId = match, ServerRevision = revision };
            // Sorted by id so every actor receives the same roster order, whatever the dictionary
            // order.
            observation.Entries.Add(actors.Values.OrderBy(p => p.Id).Select(p => new DutyRoleEntry { ActorId = p.Id, DisplayName = p.Name ?? "", Role = Role(p.Id) }));
            return observation;
        }
        internal OwnInvestigationViewObservation OwnView(string actor)
        {
            var observation = new OwnInvestigationViewObservation { RecipientActorId = Bound(actor), IncidentId = state.IncidentId, MatchId = match, ServerRevision = revision };
            // Outside an active incident, or for an unknown actor, the view carries only
            // identifiers and no evidence.
            if (!Active || !actors.ContainsKey(actor)) return observation;
            // Evidence is shown only to the captured holder who still holds the matching role, and
            // only while it is live at lastNow; a demoted holder sees nothing. Each actor has one
            // role, so at most one of these two branches applies.
            if (actor == fixedEngineer && Role(actor) == CrewRole.Engineer && EvidenceLive(diagnostic?.Provenance, lastNow)) { observation.Diagnostic = diagnostic.Clone(); observation.ExpiresAtUnixMs = diagnostic.Provenance.ExpiresAtUnixMs; }
            if (actor == fixedSheriff && Role(actor) == CrewRole.Sheriff && EvidenceLive(securityEvidence?.Provenance, lastNow)) { observation.Security = securityEvidence.Clone(); observation.ExpiresAtUnixMs = securityEvidence.Provenance.ExpiresAtUnixMs; }
            return observation;
        }
        internal void SetTerminals(bool coolingAvailable, double cx, double cy, double coolingRadius, bool securityAvailable, double sx, double sy, double securityRadius) { Set(cooling, coolingAvailable, cx, cy, coolingRadius); Set(security, securityAvailable, sx, sy, securityRadius); }
        /// <summary>
        /// The coordinates are stored even when invalid; the cleared Available flag is what stops
        /// At and the terminal checks from using them.
        /// </summary>
        private static void Set(Terminal t, bool available, double x, double y, double radius) { t.Available = available && Finite(x) && Finite(y) && Finite(radius) && radius > 0 && radius <= 5; t.X = x; t.Y = y; t.Radius = radius; }

        internal List<Delivery> Refresh(IEnumerable<Participant> approved, long now)
        {
            // Taking 17 items detects an oversized input without enumerating all of it. The call
            // throws before any state changes when more than 16 actors arrive, when an id is blank
            // or longer than 64 characters, or when ids repeat.
            var selected = approved.Take(17).ToArray(); if (selected.Length > 16 || selected.Any(p => !Identifier(p.Id)) || selected.Select(p => p.Id).Distinct().Count() != selected.Length) throw new ArgumentException("Expected bounded distinct approved actors.");
            var next = selected.ToDictionary(p => p.Id);
            var deliveries = new List<Delivery>();
            // Only membership and display names count as a change; moves between rooms or
            // positions update silently, with no broadcast.
            bool changed = actors.Count != next.Count || actors.Any(p => !next.TryGetValue(p.Key, out var value) || p.Value.Name != value.Name);
            foreach (var removed in actors.Keys.Where(id => !next.ContainsKey(id)).ToArray())
            {
                // Losing either captured holder during an active incident cancels it before the
                // holder's role and cached replies are removed.
                if (Active && (removed == fixedEngineer || removed == fixedSheriff)) Finish(IncidentStatus.Cancelled, "role_holder_disconnected");
                roles.Remove(removed); buckets.Remove(removed);
                // The ordinal prefix match with the trailing colon keeps actor "a" from clearing
                // the entries of actor "ab".
                foreach (var key in replays.Keys.Where(k => k.StartsWith(removed + ":", StringComparison.Ordinal)).ToArray()) replays.Remove(key);
            }
            // New actors start as Crew; existing actors keep their roles.
            actors.Clear(); foreach (var pair in next) { actors.Add(pair.Key, pair.Value); if (!roles.ContainsKey(pair.Key)) roles.Add(pair.Key, CrewRole.Crew); }
            // The broadcast goes only to the new membership, so removed actors receive nothing.
            if (changed) { Advance(); deliveries.AddRange(Broadcast(true)); }
            // Tick runs after the membership change so readiness and repair checks see the new
            // roster.
            deliveries.AddRange(Tick(now));
            return deliveries;
        }

        internal List<Delivery> Tick(long now)
        {
            // Time never moves backward: Tick(5000) followed by Tick(4000) evaluates both at 5000.
            // Callers such as Execute reread lastNow afterwards.
            lastNow = Math.Max(lastNow, now); now = lastNow;
            var deliveries = new List<Delivery>();
            // Expired replay entries are purged first so their correlation ids can be used again.
            foreach (var key in replays.Where(p => p.Value.Expires <= now).Select(p => p.Key).ToArray()) replays.Remove(key);
            bool ready = Holder(CrewRole.Engineer).Length > 0 && Holder(CrewRole.Sheriff).Length > 0;
            if (state.IncidentStatus == IncidentStatus.None)
            {
                // Losing either duty holder resets the whole cycle, including the override history
                // and the pending manual flag. The readiness clock starts on the first tick that
                // sees both roles held.
                if (!ready) ResetCycle(); else if (readyAt < 0) readyAt = now;
                // The delay is at least one second; NaturalDelayMs 0 still waits 1000 ms.
                long delay = Math.Max(1000, naturalDelay);
                if (ready && now - readyAt >= delay)
                {
                    // The incident is dated to when it became due, not to this tick. Ready at
                    // 10000 with a 15000 delay and ticked at 27000, it begins at 25000, so the
                    // fault window and expiry count from 25000.
                    long due = readyAt + delay;
                    // With no pending manual override and natural incidents disabled, or with
                    // either terminal unavailable, the cycle resets. Readiness then restarts from
                    // now, discarding overrides made so far.
                    if ((pendingManual || naturalEnabled) && cooling.Available && security.Available) { Begin(pendingManual ? HiddenOrigin.Manual : HiddenOrigin.Mechanical, due); deliveries.AddRange(Broadcast(true, true)); }
                    else { ResetCycle(); readyAt = now; }
                }
            }
            if (!Active) return deliveries;
            // Expiry is checked before repair progress, so a repair that would complete at or
            // after expiry is ended by Finish instead.
            if (now >= state.ExpiresAtUnixMs) { Finish(IncidentStatus.Expired, "incident_expired"); deliveries.AddRange(Broadcast(true)); return deliveries; }
            if (repairCorrelation.Length > 0)
            {
                // A running repair is interrupted when the engineer leaves, loses the role, walks
                // out of the cooling zone, or the diagnostic stops being live. The interruption
                // reply replaces the cached reply for the repair's correlation id.
                if (!actors.TryGetValue(fixedEngineer, out var engineer) || Role(fixedEngineer) != CrewRole.Engineer || !At(engineer, cooling, "engineering") || !EvidenceLive(diagnostic?.Provenance, now))
                {
                    string correlation = repairCorrelation; ClearRepair(); Advance(); deliveries.Add(new Delivery(fixedEngineer, Repair(correlation, false, "repair_interrupted", false))); CacheReply(fixedEngineer, correlation, deliveries.Last().Payload); deliveries.AddRange(Broadcast(false));
                }
                else if (now >= state.RepairCompletesAtUnixMs)
                {
                    // Cooling is restored before ResolveIfReady, so an already validated report
                    // resolves the incident in the same tick. The cached repair_started reply is
                    // overwritten, so a resend of that correlation id returns the completion.
                    string correlation = repairCorrelation; repairCorrelation = ""; state.RepairCompletesAtUnixMs = 0; state.CoolingStatus = CoolingStatus.Restored; state.Severity = CoolingSeverity.Normal; Advance(); ResolveIfReady(); var reply = Repair(correlation, true, "cooling_restored", true); CacheReply(fixedEngineer, correlation, reply); deliveries.Add(new Delivery(fixedEngineer, reply)); deliveries.AddRange(Broadcast(true));
                }
            }
            return deliveries;
        }

        internal List<Delivery> Execute(string actor, IMessage command, long now)
        {
            // Tick runs first so every check below uses the clamped clock and the current incident
            // status.
            var deliveries = Tick(now); now = lastNow;
            // Commands from actors outside the approved set, and null commands, get no reply of
            // their own.
            if (!actors.TryGetValue(actor, out var caller) || command == null) return deliveries;
            // Checks run in order: match id, correlation id, then size bounds. An unrecognised
            // command type has an empty match id and is rejected as match_mismatch.
            string correlation = Correlation(command); string reject = Match(command) != match ? "match_mismatch" : !Identifier(correlation) ? "invalid_correlation" : Bounds(command);
            // These early rejections are not cached, so the same correlation id can be retried
            // with a corrected command.
            if (reject.Length > 0) { deliveries.Add(new Delivery(actor, Rejection(actor, command, reject))); return deliveries; }
            string replayKey = actor + ":" + correlation;
            // The hash covers the message type name, a NUL separator and the serialized bytes, so
            // two commands of different types with identical bytes get different hashes.
            byte[] hash; using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(command.Descriptor.FullName + "\0").Concat(command.ToByteArray()).ToArray());
            // A repeated correlation id with a different command is a conflict, and a matching one
            // returns the cached reply. A cached evidence reply is withheld once the incident is
            // inactive, the actor can no longer read that evidence, or it has expired. Replays
            // spend no rate tokens.
            if (replays.TryGetValue(replayKey, out var replay)) { if (!replay.Hash.SequenceEqual(hash)) deliveries.Add(new Delivery(actor, Rejection(actor, command, "correlation_conflict"))); else if (PrivateReply(replay.Reply) && (!Active || !RoleCanRead(actor, command) || ReplyExpiry(replay.Reply) <= now)) deliveries.Add(new Delivery(actor, Rejection(actor, command, "evidence_unavailable"))); else deliveries.Add(new Delivery(actor, Clone(replay.Reply))); return deliveries; }
            // Because of the short-circuit, a full cache rejects the command without touching the
            // rate buckets; otherwise Rate spends a token from both the actor's bucket and the
            // shared one.
            if (replays.Count >= MaxReplayEntries || !Rate(actor, now)) { deliveries.Add(new Delivery(actor, Rejection(actor, command, replays.Count >= MaxReplayEntries ? "request_capacity" : "rate_limited"))); return deliveries; }
            IEnumerable<Delivery> produced = command is SelectRoleCommand select ? Select(actor, select, now) : command is MaintenanceOverrideCommand maintenance ? Override(caller, maintenance, now) : Investigate(caller, command, now);
            var produced2 = produced.ToList(); deliveries.AddRange(produced2);
            // Only the last reply-type message addressed to the caller is cached; broadcasts and
            // views are not.
            var primary = produced2.LastOrDefault(d => d.Recipient == actor && IsReply(d.Payload));
            // The entry lives for the incident lifetime counted from now, 300000 ms by default.
            if (primary != null) replays[replayKey] = new Replay { Hash = hash, Reply = Clone(primary.Payload), Expires = now + lifetime };
            return deliveries;
        }

        private List<Delivery> Select(string actor, SelectRoleCommand command, long now)
        {
            string reason = "";
            // Rules in order: only Crew, Engineer and Sheriff are valid; while an incident is
            // active, only reselecting the current role passes; a duty role held by another actor
            // is unavailable. Crew is never unavailable.
            if (command.Role != CrewRole.Crew && command.Role != CrewRole.Engineer && command.Role != CrewRole.Sheriff) reason = "invalid_role";
            else if (Active && command.Role != Role(actor)) reason = "role_selection_locked";
            else if (command.Role != CrewRole.Crew && roles.Any(p => p.Key != actor && p.Value == command.Role)) reason = "role_unavailable";
            var deliveries = new List<Delivery>();
            // An actual change before any incident resets the cycle, throwing away overrides and
            // the readiness clock. Reselecting the same role changes nothing but is still answered
            // as role_selected.
            if (reason.Length == 0 && Role(actor) != command.Role) { roles[actor] = command.Role; if (state.IncidentStatus == IncidentStatus.None) ResetCycle(); Advance(); deliveries.AddRange(Broadcast(true)); }
            // Readiness is recomputed after every selection before an incident starts, so after a
            // change the delay counts again from now.
            if (state.IncidentStatus == IncidentStatus.None) { if (Holder(CrewRole.Engineer).Length <= 0 || Holder(CrewRole.Sheriff).Length <= 0) readyAt = -1; else if (readyAt < 0) readyAt = now; }
            deliveries.Add(new Delivery(actor, new RoleResultEvent { CorrelationId = command.CorrelationId, Accepted = reason.Length == 0, ReasonCode = reason.Length == 0 ? "role_selected" : reason, State = OwnRole(actor), MatchId = match, ServerRevision = revision }));
            return deliveries;
        }

        private List<Delivery> Override(Participant caller, MaintenanceOverrideCommand command, long now)
        {
            string reason = "";
            // Checks run in order and the first failure names the reason; sheriffs may not
            // override.
            if (Role(caller.Id) != CrewRole.Crew && Role(caller.Id) != CrewRole.Engineer) reason = "maintenance_permission_required";
            else if (!cooling.Available) reason = "terminal_unavailable";
            else if (!At(caller, cooling, "engineering")) reason = "cooling_out_of_range";
            else if (command.CircuitRef != "alpha" && command.CircuitRef != "beta") reason = "invalid_circuit";
            else if (state.IncidentStatus != IncidentStatus.None) reason = "incident_conflict";
            else if (now < nextMaintenance) reason = "maintenance_cooldown";
            else if (Holder(CrewRole.Engineer).Length == 0 || Holder(CrewRole.Sheriff).Length == 0) reason = "duty_roles_required";
            else if (history.Any(r => r.Action == AuditAction.FlowAdjustment && r.CircuitRef == command.CircuitRef)) reason = "maintenance_cycle_capacity";
            var deliveries = new List<Delivery>();
            // A 2000 ms cooldown follows. Adjusting the active circuit arms a manual-origin
            // incident; adjusting the other circuit only leaves an audit record that never
            // correlates with the diagnostic.
            if (reason.Length == 0) { nextMaintenance = now + 2000; history.Add(Record(command.CircuitRef, now, AuditAction.FlowAdjustment, caller.Id, true)); TrimHistory(); if (command.CircuitRef == activeCircuit) pendingManual = true; }
            deliveries.Add(new Delivery(caller.Id, ActionResult(command, reason)));
            return deliveries;
        }

        private List<Delivery> Investigate(Participant caller, IMessage command, long now)
        {
            // The requested id must equal the current incident id, which stays set after the
            // incident ends; before any incident, every investigation command fails as
            // incident_not_found. Both cancel commands are judged before the Active check.
            // Cancelling a repair is accepted even when none runs, and either captured holder may
            // cancel the investigation after it ended, which only finishes it if still active.
            var deliveries = new List<Delivery>(); string requested = RequestedIncident(command), reason = ""; if (requested.Length == 0 || requested != state.IncidentId) reason = "incident_not_found";
            else if (command is CancelCoolingRepairCommand) { if (caller.Id != fixedEngineer || Role(caller.Id) != CrewRole.Engineer) reason = "engineer_required"; else if (repairCorrelation.Length > 0) { string correlation = repairCorrelation; ClearRepair(); Advance(); var repair = Repair(correlation, false, "repair_cancelled", false); CacheReply(caller.Id, correlation, repair); deliveries.Add(new Delivery(caller.Id, repair)); deliveries.AddRange(Broadcast(false)); } deliveries.Add(new Delivery(caller.Id, ActionResult(command, reason))); return deliveries; }
            else if (command is CancelInvestigationCommand) { if (caller.Id != fixedEngineer && caller.Id != fixedSheriff) reason = "incident_participant_required"; else if (Active) { Finish(IncidentStatus.Cancelled, "participant_cancelled"); deliveries.AddRange(Broadcast(true)); } deliveries.Add(new Delivery(caller.Id, ActionResult(command, reason))); return deliveries; }
            else if (!Active) reason = state.IncidentStatus == IncidentStatus.Expired ? "incident_expired" : "incident_not_active";
            // Rejection builds the reply type that matches the command, so the caller always gets
            // the shape it expects.
            if (reason.Length > 0) { deliveries.Add(new Delivery(caller.Id, Rejection(caller.Id, command, reason))); return deliveries; }
            if (command is InspectCoolingCommand inspectCooling)
            {
                // A live diagnostic is reused so its evidence id stays stable across inspections.
                // A new one clears deliveredDiagnosticId, so the engineer must pass the new id to
                // the sheriff again.
                if (caller.Id != fixedEngineer || Role(caller.Id) != CrewRole.Engineer) reason = "engineer_required"; else if (!cooling.Available) reason = "terminal_unavailable"; else if (!At(caller, cooling, "engineering")) reason = "cooling_out_of_range"; else if (!EvidenceLive(diagnostic?.Provenance, now)) { diagnostic = BuildDiagnostic(now); deliveredDiagnosticId = ""; }
                // On success the caller also gets a refreshed private view. The view is not a
                // reply type, so the evidence reply is still what Execute caches.
                deliveries.Add(new Delivery(caller.Id, DiagnosticReply(inspectCooling.CorrelationId, caller.Id, reason))); if (reason.Length == 0) deliveries.Add(new Delivery(caller.Id, OwnView(caller.Id)));
            }
            else if (command is InspectSecurityRecordsCommand inspectSecurity)
            {
                // Same flow as the cooling inspection, but in the main hall; rebuilding the
                // security evidence leaves deliveredDiagnosticId untouched.
                if (caller.Id != fixedSheriff || Role(caller.Id) != CrewRole.Sheriff) reason = "sheriff_required"; else if (!security.Available) reason = "terminal_unavailable"; else if (!At(caller, security, "main-hall")) reason = "security_out_of_range"; else if (!EvidenceLive(securityEvidence?.Provenance, now)) securityEvidence = BuildSecurity(now);
                deliveries.Add(new Delivery(caller.Id, SecurityReply(inspectSecurity.CorrelationId, caller.Id, reason))); if (reason.Length == 0) deliveries.Add(new Delivery(caller.Id, OwnView(caller.Id)));
            }
            else if (command is RepairCoolingCommand repair)
            {
                // The repair must cite the live diagnostic's id. Once cooling is restored, a
                // repeat repair is answered as accepted and completed without restarting anything,
                // and a second repair while one runs is refused.
                if (caller.Id != fixedEngineer || Role(caller.Id) != CrewRole.Engineer) reason = "engineer_required"; else if (!cooling.Available) reason = "terminal_unavailable"; else if (!At(caller, cooling, "engineering")) reason = "cooling_out_of_range"; else if (!EvidenceLive(diagnostic?.Provenance, now) || repair.DiagnosticEvidenceId != diagnostic.Provenance.EvidenceId) reason = "diagnostic_evidence_required"; else { if (state.CoolingStatus == CoolingStatus.Restored) { deliveries.Add(new Delivery(caller.Id, Repair(repair.CorrelationId, true, "already_restored", true))); return deliveries; } if (repairCorrelation.Length > 0) reason = "repair_in_progress"; }
                // Storing the correlation id lets Tick complete, interrupt or cancel this repair
                // later and update its cached reply.
                if (reason.Length == 0) { repairCorrelation = repair.CorrelationId; state.CoolingStatus = CoolingStatus.Repairing; state.RepairCompletesAtUnixMs = now + repairDuration; Advance(); deliveries.AddRange(Broadcast(false)); }
                // repair_started carries Completed false; the completion comes later from Tick.
                deliveries.Add(new Delivery(caller.Id, Repair(repair.CorrelationId, reason.Length == 0, reason.Length == 0 ? "repair_started" : reason, false)));
            }
            else if (command is SubmitInvestigationReportCommand report) deliveries.AddRange(Report(caller, report, now));
            else deliveries.Add(new Delivery(caller.Id, Rejection(caller.Id, command, "invalid_action")));
            return deliveries;
        }

        private List<Delivery> Report(Participant caller, SubmitInvestigationReportCommand report, long now)
        {
            string reason = "";
            // Checks run in order; only the three listed hypotheses are valid, and a validated
            // report cannot be resubmitted.
            if (caller.Id != fixedSheriff || Role(caller.Id) != CrewRole.Sheriff) reason = "sheriff_required"; else if (!security.Available) reason = "terminal_unavailable"; else if (!At(caller, security, "main-hall")) reason = "security_out_of_range"; else if (state.ReportValidated) reason = "report_already_validated"; else if (now < nextReport) reason = "report_cooldown"; else if (report.ProposedOrigin != ProposedOrigin.MechanicalFailure && report.ProposedOrigin != ProposedOrigin.ManualInterference && report.ProposedOrigin != ProposedOrigin.InsufficientEvidence) reason = "invalid_hypothesis";
            // Claiming insufficient evidence is accepted and starts the 2000 ms cooldown, but it
            // neither validates the report nor counts as a failed attempt.
            if (reason.Length == 0 && report.ProposedOrigin == ProposedOrigin.InsufficientEvidence) { nextReport = now + 2000; return new List<Delivery> { new Delivery(caller.Id, Investigation(report.CorrelationId, true, "insufficient_evidence")) }; }
            if (reason.Length == 0 && (!EvidenceLive(diagnostic?.Provenance, now) || !EvidenceLive(securityEvidence?.Provenance, now))) reason = "evidence_required";
            // The report needs the exact diagnostic id that OnDeliveredEvidence saw pass from
            // engineer to sheriff; a rebuilt diagnostic invalidates an earlier delivery.
            if (reason.Length == 0 && deliveredDiagnosticId != diagnostic.Provenance.EvidenceId) reason = "diagnostic_reference_not_delivered";
            // Exactly three distinct ids are needed: the diagnostic id, the security evidence id
            // and one record id.
            if (reason.Length == 0 && (report.SupportingEvidenceIds.Count != 3 || report.SupportingEvidenceIds.Distinct().Count() != 3 || !report.SupportingEvidenceIds.Contains(diagnostic.Provenance.EvidenceId) || !report.SupportingEvidenceIds.Contains(securityEvidence.Provenance.EvidenceId))) reason = "invalid_evidence_references";
            var deliveries = new List<Delivery>();
            if (reason.Length == 0)
            {
                // The checks above leave exactly one other id, so Single finds the record id.
                nextReport = now + 2000; string recordId = report.SupportingEvidenceIds.Single(id => id != diagnostic.Provenance.EvidenceId && id != securityEvidence.Provenance.EvidenceId);
                // Yields null when the id names no record in the security evidence.
                var correlated = securityEvidence.Records.SingleOrDefault(r => r.RecordId == recordId);
                // fullBase requires the chosen record to match the diagnostic's circuit, revisions
                // and window, and the coverage to span the whole failure window. Of
                // BuildSecurity's records, only the active circuit's history record can pass.
                bool fullBase = correlated != null && Correlates(correlated, diagnostic) && securityEvidence.CompleteForListedCircuits && securityEvidence.CircuitRefs.Contains(diagnostic.CircuitRef) && securityEvidence.CoverageWindowStartUnixMs <= diagnostic.FailureWindowStartUnixMs && securityEvidence.CoverageWindowEndUnixMs >= diagnostic.FailureWindowEndUnixMs;
                bool manual = fullBase && correlated.Action == AuditAction.FlowAdjustment && correlated.ActorId.Length > 0;
                bool mechanical = fullBase && (correlated.Action == AuditAction.ControllerCheck || correlated.Action == AuditAction.Inspect) && !securityEvidence.Records.Any(r => Correlates(r, diagnostic) && r.Action == AuditAction.FlowAdjustment && r.ActorId.Length > 0);
                // The record's kind and the proposal must both agree with the hidden origin. With
                // a mechanical origin, the active circuit's ControllerCheck record plus
                // MechanicalFailure validates. Any other combination counts as a failed attempt,
                // and the third failure ends the incident as Failed.
                if ((fullBase && manual && hiddenOrigin == HiddenOrigin.Manual && report.ProposedOrigin == ProposedOrigin.ManualInterference) || (mechanical && hiddenOrigin == HiddenOrigin.Mechanical && report.ProposedOrigin == ProposedOrigin.MechanicalFailure)) { state.ReportValidated = true; Advance(); ResolveIfReady(); deliveries.AddRange(Broadcast(true)); }
                else { reportAttempts++; reason = "report_not_supported"; if (reportAttempts >= 3) { Finish(IncidentStatus.Failed, "report_attempts_exhausted"); deliveries.AddRange(Broadcast(true)); } }
            }
            // The reply is added after any broadcast, so it is the last reply addressed to the
            // caller and the one Execute caches.
            deliveries.Add(new Delivery(caller.Id, Investigation(report.CorrelationId, reason.Length == 0, reason.Length == 0 ? "report_validated" : reason))); return deliveries;
        }

        /// <summary>
        /// Task messages are allowed only for the captured holders, still in their roles, about the
        /// active incident.
        /// </summary>
        internal bool AllowsTaskMessage(string actor, string taskId) => Active && actors.ContainsKey(actor) && taskId == state.IncidentId && ((actor == fixedEngineer && Role(actor) == CrewRole.Engineer) || (actor == fixedSheriff && Role(actor) == CrewRole.Sheriff));
        internal string ValidateEvidenceMessage(string sender, string recipient, string channel, string taskId, string text, bool sensitive)
        {
            // References are found by a case-insensitive substring match on the 32-character
            // evidence ids.
            bool diagnosticReference = ContainsReference(text, diagnostic?.Provenance.EvidenceId), securityReference = ContainsReference(text, securityEvidence?.Provenance.EvidenceId);
            // Text that mentions neither id is not evidence and passes with an empty result.
            if (!diagnosticReference && !securityReference) return "";
            if (!Active || taskId != state.IncidentId) return "evidence_incident_unavailable";
            if (!sensitive || channel != "direct") return "evidence_requires_sensitive_direct";
            // Diagnostic ids may go only from engineer to sheriff, and security ids only the other
            // way. The two holders are different actors, so text naming both ids is refused.
            if ((diagnosticReference && (sender != fixedEngineer || recipient != fixedSheriff)) || (securityReference && (sender != fixedSheriff || recipient != fixedEngineer))) return "evidence_recipient_not_permitted";
            return "";
        }
        internal void OnDeliveredEvidence(string sender, string recipient, string incidentId, string text, long now)
        {
            // Only a live diagnostic id sent from the engineer to the sheriff, both still in role,
            // counts as delivered.
            if (!Active || incidentId != state.IncidentId || sender != fixedEngineer || recipient != fixedSheriff || Role(sender) != CrewRole.Engineer || Role(recipient) != CrewRole.Sheriff || !EvidenceLive(diagnostic?.Provenance, now) || !ContainsReference(text, diagnostic.Provenance.EvidenceId)) return;
            deliveredDiagnosticId = diagnostic.Provenance.EvidenceId;
        }

        internal List<Delivery> ControlUnavailable(string actor, long now)
        {
            var deliveries = Tick(now);
            // A captured holder losing control cancels the active incident and is demoted to Crew.
            // Before any incident, a duty holder losing control is demoted and the readiness cycle
            // resets.
            if (Active && (actor == fixedEngineer || actor == fixedSheriff)) { Finish(IncidentStatus.Cancelled, "role_holder_control_unavailable"); roles[actor] = CrewRole.Crew; Advance(); deliveries.AddRange(Broadcast(true)); }
            else if (state.IncidentStatus == IncidentStatus.None && (Role(actor) == CrewRole.Engineer || Role(actor) == CrewRole.Sheriff)) { roles[actor] = CrewRole.Crew; ResetCycle(); Advance(); deliveries.AddRange(Broadcast(true)); }
            return deliveries;
        }

        private void Begin(HiddenOrigin origin, long now)
        {
            // Holders are captured here so later role changes cannot move the incident. The fault
            // window runs from readiness to the due time.
            hiddenOrigin = origin; fixedEngineer = Holder(CrewRole.Engineer); fixedSheriff = Holder(CrewRole.Sheriff); faultWindowStart = readyAt; faultWindowEnd = now;
            diagnostic = null; securityEvidence = null; deliveredDiagnosticId = ""; reportAttempts = 0; nextReport = 0;
            // DetectedAt is rounded down to 10 s, so 1234567 becomes 1230000; expiry counts from
            // the due time.
            state.IncidentId = Guid.NewGuid().ToString("N"); state.IncidentStatus = IncidentStatus.Active; state.CoolingStatus = CoolingStatus.Failure; state.Severity = CoolingSeverity.Elevated; state.DetectedAtUnixMs = now / 10000 * 10000; state.ExpiresAtUnixMs = now + lifetime; state.ReportValidated = false; state.RepairCompletesAtUnixMs = 0; state.ReasonCode = "cooling_failure";
            // Each circuit without an override gets a ControllerCheck record, leaving one record
            // per circuit, which BuildSecurity's Single requires.
            foreach (var circuit in new[] { "alpha", "beta" }) if (!history.Any(r => r.CircuitRef == circuit && r.Action == AuditAction.FlowAdjustment)) history.Add(Record(circuit, now, AuditAction.ControllerCheck, "", true));
            TrimHistory(); Advance();
        }

        private DiagnosticEvidence BuildDiagnostic(long now)
        {
            // Wear depends only on the seed: seed 2 gives .55 + 2 × .1 = .75. Revisions before and
            // after are equal and match the active circuit's history record.
            var evidence = new DiagnosticEvidence { Provenance = Provenance(fixedEngineer, CrewRole.Engineer, CoolingEntity, now), CircuitRef = activeCircuit, FailureWindowStartUnixMs = faultWindowStart, FailureWindowEndUnixMs = faultWindowEnd, EquipmentWear = .55 + ((uint)seed % 4) * .1, ControllerRevisionBefore = ControllerRevision(activeCircuit), ControllerRevisionAfter = ControllerRevision(activeCircuit) };
            long elapsed = Math.Max(0, now - faultWindowEnd);
            // Six evenly spaced samples run from the end of the fault window to now, decaying from
            // 1.0 toward .51 with a 300 ms time constant. With 1500 ms elapsed they fall at 0,
            // 300, …, 1500 ms, and the second reads about .69.
            for (int i = 0; i < 6; i++) { long at = elapsed * i / 5; evidence.Samples.Add(new PressureSample { AtUnixMs = faultWindowEnd + at, Pressure = .51 + .49 * Math.Exp(-at / 300.0) }); }
            return evidence;
        }
        private SecurityEvidence BuildSecurity(long now)
        {
            // The coverage equals the fault window, so the coverage test in Report passes for this
            // evidence.
            var evidence = new SecurityEvidence { Provenance = Provenance(fixedSheriff, CrewRole.Sheriff, SecurityEntity, now), CoverageWindowStartUnixMs = faultWindowStart, CoverageWindowEndUnixMs = faultWindowEnd, CompleteForListedCircuits = true };
            evidence.CircuitRefs.Add(new[] { "alpha", "beta" });
            foreach (var circuit in new[] { "alpha", "beta" })
            {
                // Each circuit's history record is copied with its window set to the fault window,
                // so it overlaps the diagnostic.
                var record = history.Single(r => r.CircuitRef == circuit).Clone(); record.WindowStartUnixMs = faultWindowStart; record.WindowEndUnixMs = faultWindowEnd; evidence.Records.Add(record);
            }
            // Ends 8000 ms before the fault window starts, so Correlates rejects it.
            evidence.Records.Add(Record("alpha", faultWindowStart - 8000, AuditAction.Inspect, "", true));
            var nonCorrelatedBeta = Record("beta", faultWindowStart, AuditAction.ControllerCheck, "", true);
            // Both revisions are shifted by 20, so they no longer match the diagnostic.
            nonCorrelatedBeta.WindowEndUnixMs = faultWindowEnd; nonCorrelatedBeta.PriorControllerRevision += 20; nonCorrelatedBeta.ResultingControllerRevision += 20; nonCorrelatedBeta.SourceEntityId = "cooling-controller-archive-01";
            evidence.Records.Add(nonCorrelatedBeta);
            // Unconfirmed, so it never correlates.
            evidence.Records.Add(Record("alpha", faultWindowStart, AuditAction.Access, "", false));
            return evidence;
        }
        /// <summary>
        /// Records that name an actor are attributed to the cooling station and the rest to the
        /// controller; prior and resulting revisions are equal.
        /// </summary>
        private MaintenanceRecord Record(string circuit, long now, AuditAction action, string actor, bool confirmed) => new MaintenanceRecord { RecordId = Guid.NewGuid().ToString("N"), SourceEntityId = actor.Length > 0 ? CoolingEntity : "engineering-controller-01", CircuitRef = circuit, WindowStartUnixMs = now, WindowEndUnixMs = now, Action = action, ActorId = actor, InteractionConfirmed = confirmed, PriorControllerRevision = ControllerRevision(circuit), ResultingControllerRevision = ControllerRevision(circuit) };
        /// <summary>
        /// Seed 1 gives 101 for alpha and 111 for beta.
        /// </summary>
        private ulong ControllerRevision(string circuit) => 100 + (uint)seed % 10 + (ulong)(circuit == "beta" ? 10 : 0);
        private void TrimHistory() { if (history.Count > MaxHistoryEntries) history.RemoveRange(0, history.Count - MaxHistoryEntries); }
        /// <summary>
        /// Clears readiness, any armed manual origin, the override history and the override
        /// cooldown.
        /// </summary>
        private void ResetCycle() { readyAt = -1; pendingManual = false; history.Clear(); nextMaintenance = 0; }

        /// <summary>
        /// The low bit of one random byte picks the circuit, giving each an even chance.
        /// </summary>
        private static string RandomCircuit()
        {
            using var random = RandomNumberGenerator.Create();
            byte[] value = new byte[1]; random.GetBytes(value);
            return (value[0] & 1) == 0 ? "alpha" : "beta";
        }

        /// <summary>
        /// Evidence expires with the incident and names the single actor and role allowed to read
        /// it.
        /// </summary>
        private EvidenceProvenance Provenance(string actor, CrewRole role, string source, long now) => new EvidenceProvenance { EvidenceId = Guid.NewGuid().ToString("N"), IncidentId = state.IncidentId, SourceEntityId = source, ObservedAtUnixMs = now, ExpiresAtUnixMs = state.ExpiresAtUnixMs, ServerRevision = revision, MatchId = match, RecipientActorId = actor, RecipientRole = role, Visibility = EvidenceVisibility.RolePrivate };
        /// <summary>
        /// Evidence from another match or incident, or past its expiry, is treated as absent.
        /// </summary>
        private bool EvidenceLive(EvidenceProvenance p, long now) => p != null && p.MatchId == match && p.IncidentId == state.IncidentId && p.ExpiresAtUnixMs > now;
        /// <summary>
        /// Inclusive overlap test: a record from 100 to 200 overlaps a window from 200 to 300.
        /// </summary>
        private static bool Correlates(MaintenanceRecord r, DiagnosticEvidence d) => r.InteractionConfirmed && r.CircuitRef == d.CircuitRef && r.WindowStartUnixMs <= d.FailureWindowEndUnixMs && r.WindowEndUnixMs >= d.FailureWindowStartUnixMs && r.PriorControllerRevision == d.ControllerRevisionBefore && r.ResultingControllerRevision == d.ControllerRevisionAfter;

        /// <summary>
        /// Both conditions are required, so whichever of report validation and repair completion
        /// comes second resolves the incident.
        /// </summary>
        private void ResolveIfReady() { if (Active && state.ReportValidated && state.CoolingStatus == CoolingStatus.Restored) Finish(IncidentStatus.Resolved, "incident_resolved"); }
        private void Finish(IncidentStatus status, string reason)
        {
            // A repair still running at the end gets its cached reply replaced with a failure
            // carrying the finish reason.
            string correlation = repairCorrelation; ClearRepair(); state.IncidentStatus = status; state.ReasonCode = reason; Advance(); if (correlation.Length > 0) CacheReply(fixedEngineer, correlation, Repair(correlation, false, reason, false));
            diagnostic = null; securityEvidence = null; deliveredDiagnosticId = "";
            // Cached evidence replies are dropped so no resend returns evidence after the incident
            // ends; those correlation ids then run as new commands.
            foreach (var id in replays.Where(p => PrivateReply(p.Value.Reply)).Select(p => p.Key).ToArray()) replays.Remove(id);
        }
        /// <summary>
        /// Only a running repair falls back to Failure; restored cooling stays restored.
        /// </summary>
        private void ClearRepair() { repairCorrelation = ""; state.RepairCompletesAtUnixMs = 0; if (state.CoolingStatus == CoolingStatus.Repairing) state.CoolingStatus = CoolingStatus.Failure; }
        private void Advance() { revision++; state.ServerRevision = revision; }
        private List<Delivery> Broadcast(bool includeRoles, bool started = false)
        {
            var deliveries = new List<Delivery>();
            foreach (string id in actors.Keys)
            {
                // Each actor gets the public state, its own private view, and a started or changed
                // event. Updates that affect roles also add the actor's role and the roster.
                deliveries.Add(new Delivery(id, state.Clone())); deliveries.Add(new Delivery(id, OwnView(id))); deliveries.Add(new Delivery(id, started ? (IMessage)new IncidentStartedEvent { State = state.Clone() } : new IncidentChangedEvent { State = state.Clone() }));
                if (includeRoles) { deliveries.Add(new Delivery(id, OwnRole(id))); deliveries.Add(new Delivery(id, Roster())); }
            }
            return deliveries;
        }
        private CrewRole Role(string actor) => roles.TryGetValue(actor, out var role) ? role : CrewRole.Crew;
        /// <summary>
        /// Empty string when nobody holds the role.
        /// </summary>
        private string Holder(CrewRole role) => roles.FirstOrDefault(p => p.Value == role).Key ?? "";
        /// <summary>
        /// Squared distance avoids a square root. For the terminal at (-.25, -6.54) with radius
        /// 1.25, an actor at (.5, -6) gives .5625 + .2916 ≈ .85, within 1.5625.
        /// </summary>
        private static bool At(Participant p, Terminal t, string room) => t.Available && p.Room == room && Finite(p.X) && Finite(p.Y) && (p.X - t.X) * (p.X - t.X) + (p.Y - t.Y) * (p.Y - t.Y) <= t.Radius * t.Radius;
        private static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);
        private static bool Identifier(string s) => !string.IsNullOrWhiteSpace(s) && s.Length <= 64;
        /// <summary>
        /// Truncates to 64 characters and maps null to empty.
        /// </summary>
        private static string Bound(string s) => s != null && s.Length > 64 ? s.Substring(0, 64) : s ?? "";
        private static bool ContainsReference(string text, string id) => text != null && id != null && id.Length == 32 && text.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0;
        private bool Rate(string actor, long now)
        {
            if (!buckets.TryGetValue(actor, out var bucket)) buckets[actor] = bucket = new Bucket { At = now };
            // The actor bucket refills one token per 500 ms and the shared one one token per 125
            // ms. An actor who spent all four tokens at time 0 has two again at 1000.
            bucket.Tokens = Math.Min(4, bucket.Tokens + Math.Max(0, now - bucket.At) * .002); bucket.At = now;
            globalTokens = Math.Min(16, globalTokens + Math.Max(0, now - globalAt) * .008); globalAt = now;
            // Both buckets must hold a token, and a refusal spends neither.
            if (bucket.Tokens < 1 || globalTokens < 1) return false; bucket.Tokens--; globalTokens--; return true;
        }
        /// <summary>
        /// Used only for cached evidence replies; any command other than a cooling inspection is
        /// judged as a security read.
        /// </summary>
        private bool RoleCanRead(string actor, IMessage command) => command is InspectCoolingCommand ? actor == fixedEngineer && Role(actor) == CrewRole.Engineer : actor == fixedSheriff && Role(actor) == CrewRole.Sheriff;
        private static bool PrivateReply(IMessage m) => m is DiagnosticEvidenceEvent || m is SecurityEvidenceEvent;
        private static long ReplyExpiry(IMessage m) => m is DiagnosticEvidenceEvent d ? d.ExpiresAtUnixMs : m is SecurityEvidenceEvent s ? s.ExpiresAtUnixMs : long.MaxValue;
        private static bool IsReply(IMessage m) => m is RoleResultEvent || PrivateReply(m) || m is RepairResultEvent || m is InvestigationResultEvent || m is IncidentActionResultEvent;
        /// <summary>
        /// Round-trips through the message's own parser to get an independent copy of the same
        /// type.
        /// </summary>
        private static IMessage Clone(IMessage m) => m.Descriptor.Parser.ParseFrom(m.ToByteArray());
        /// <summary>
        /// Only updates an entry that already exists, so replies for correlation ids that were
        /// never cached are not added.
        /// </summary>
        private void CacheReply(string actor, string correlation, IMessage reply) { if (replays.TryGetValue(actor + ":" + correlation, out var replay)) replay.Reply = Clone(reply); }
        /// <summary>
        /// Evidence and expiry are filled only on acceptance, which needs a built diagnostic.
        /// </summary>
        private DiagnosticEvidenceEvent DiagnosticReply(string correlation, string actor, string reason) => new DiagnosticEvidenceEvent { CorrelationId = correlation, Accepted = reason.Length == 0, ReasonCode = reason.Length == 0 ? "evidence_observed" : reason, Evidence = reason.Length == 0 ? diagnostic.Clone() : null, MatchId = match, RecipientActorId = actor, ExpiresAtUnixMs = reason.Length == 0 ? diagnostic.Provenance.ExpiresAtUnixMs : 0, ServerRevision = revision };
        private SecurityEvidenceEvent SecurityReply(string correlation, string actor, string reason) => new SecurityEvidenceEvent { CorrelationId = correlation, Accepted = reason.Length == 0, ReasonCode = reason.Length == 0 ? "evidence_observed" : reason, Evidence = reason.Length == 0 ? securityEvidence.Clone() : null, MatchId = match, RecipientActorId = actor, ExpiresAtUnixMs = reason.Length == 0 ? securityEvidence.Provenance.ExpiresAtUnixMs : 0, ServerRevision = revision };
        private RepairResultEvent Repair(string correlation, bool accepted, string reason, bool completed) => new RepairResultEvent { CorrelationId = correlation, Accepted = accepted, ReasonCode = reason, IncidentId = state.IncidentId, Completed = completed, CoolingStatus = state.CoolingStatus, IncidentStatus = state.IncidentStatus, ServerRevision = revision, MatchId = match };
        private InvestigationResultEvent Investigation(string correlation, bool accepted, string reason) => new InvestigationResultEvent { CorrelationId = correlation, Accepted = accepted, ReasonCode = reason, IncidentId = state.IncidentId, ReportValidated = state.ReportValidated, IncidentStatus = state.IncidentStatus, ServerRevision = revision, MatchId = match };
        /// <summary>
        /// Commands that are neither overrides nor repair cancellations are labelled as
        /// investigation cancellations.
        /// </summary>
        private IncidentActionResultEvent ActionResult(IMessage command, string reason) => new IncidentActionResultEvent { CorrelationId = Bound(Correlation(command)), Action = command is MaintenanceOverrideCommand ? IncidentAction.MaintenanceOverride : command is CancelCoolingRepairCommand ? IncidentAction.CancelRepair : IncidentAction.CancelInvestigation, Accepted = reason.Length == 0, ReasonCode = reason.Length == 0 ? "accepted" : reason, IncidentId = state.IncidentId, CoolingStatus = state.CoolingStatus, IncidentStatus = state.IncidentStatus, MatchId = match, ServerRevision = revision };
        /// <summary>
        /// Maps each command type to its own reply type, so a rejection reaches the client in the
        /// shape it waits for.
        /// </summary>
        private IMessage Rejection(string actor, IMessage command, string reason) => command is SelectRoleCommand ? new RoleResultEvent { CorrelationId = Bound(Correlation(command)), Accepted = false, ReasonCode = reason, State = OwnRole(actor), MatchId = match, ServerRevision = revision } : command is InspectCoolingCommand ? DiagnosticReply(Bound(Correlation(command)), actor, reason) : command is InspectSecurityRecordsCommand ? SecurityReply(Bound(Correlation(command)), actor, reason) : command is RepairCoolingCommand ? Repair(Bound(Correlation(command)), false, reason, false) : command is SubmitInvestigationReportCommand ? Investigation(Bound(Correlation(command)), false, reason) : (IMessage)ActionResult(command, reason);
        private static string Bounds(IMessage command)
        {
            // Limits are 4096 serialized bytes and 64-character incident ids; reports allow at
            // most eight non-blank ids and 512 UTF-8 bytes of explanation.
            if (command.CalculateSize() > 4096 || RequestedIncident(command).Length > 64) return "invalid_identifier";
            if (command is RepairCoolingCommand repair && repair.DiagnosticEvidenceId.Length > 64) return "invalid_identifier";
            if (command is MaintenanceOverrideCommand maintenance && maintenance.CircuitRef.Length > 32) return "invalid_identifier";
            if (command is SubmitInvestigationReportCommand report && (report.SupportingEvidenceIds.Count > 8 || report.SupportingEvidenceIds.Any(id => !Identifier(id)) || Encoding.UTF8.GetByteCount(report.Explanation) > 512)) return "invalid_report_payload";
            return "";
        }
        /// <summary>
        /// Unknown message types yield an empty string, which fails the correlation check.
        /// </summary>
        private static string Correlation(IMessage m) => m is SelectRoleCommand s ? s.CorrelationId : m is InspectCoolingCommand i ? i.CorrelationId : m is InspectSecurityRecordsCommand v ? v.CorrelationId : m is RepairCoolingCommand r ? r.CorrelationId : m is CancelCoolingRepairCommand ce ? ce.CorrelationId : m is CancelInvestigationCommand ci ? ci.CorrelationId : m is MaintenanceOverrideCommand mo ? mo.CorrelationId : m is SubmitInvestigationReportCommand sr ? sr.CorrelationId : "";
        private static string Match(IMessage m) => m is SelectRoleCommand s ? s.MatchId : m is InspectCoolingCommand i ? i.MatchId : m is InspectSecurityRecordsCommand v ? v.MatchId : m is RepairCoolingCommand r ? r.MatchId : m is CancelCoolingRepairCommand ce ? ce.MatchId : m is CancelInvestigationCommand ci ? ci.MatchId : m is MaintenanceOverrideCommand mo ? mo.MatchId : m is SubmitInvestigationReportCommand sr ? sr.MatchId : "";
        private static string RequestedIncident(IMessage m) => m is InspectCoolingCommand i ? i.IncidentId : m is InspectSecurityRecordsCommand v ? v.IncidentId : m is RepairCoolingCommand r ? r.IncidentId : m is CancelCoolingRepairCommand ce ? ce.IncidentId : m is CancelInvestigationCommand ci ? ci.IncidentId : m is SubmitInvestigationReportCommand sr ? sr.IncidentId : "";
    }
}
