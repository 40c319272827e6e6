/*
 * Runs the server-side rules for one match: the approved roster, chat messages with acceptance and
 * delivery receipts, and a two-person calibration task that can only be completed once the
 * coordinator passes a server-made code to the technician in a direct message. Each entry point
 * returns a list of Delivery records, each pairing a recipient with a protobuf payload, and sends
 * nothing itself. Refresh, Execute and Acknowledge first call Tick, so expired tasks, cached
 * replies and unacknowledged messages are settled before new input is handled. Commands are
 * deduplicated per actor and correlation id through a replay cache that holds a SHA-256 of each
 * command. Task and roster broadcasts carry revision counters, and all state sits in plain
 * dictionaries with no locking, so callers must serialize access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using QuabeTra.ActorProtocol.V1;
using Actor.Protocol.Standard.Communication.V1;
using Google.Protobuf;

namespace Actor.Networking
{
    /// <summary>
    /// One instance serves one match and holds at most one calibration task, which each new start
    /// overwrites in the task field.
    /// </summary>
    internal sealed class CooperativeAuthority
    {
        /// <summary>
        /// Server match id in Guid "N" form, checked in the constructor and compared with every
        /// command's MatchId.
        /// </summary>
        private readonly string match;
        /// <summary>
        /// Optional hook, called with (actor, taskId) only when the built-in task check would
        /// reject a message's task id; true lets the message keep that id.
        /// </summary>
        private readonly Func<string, string, bool> additionalTaskScope;
        /// <summary>
        /// Optional hook that runs only after every built-in message check passes; a non-empty
        /// return becomes the rejection reason, and null or empty lets the message through.
        /// </summary>
        private readonly Func<string, SendMessageCommand, string> additionalMessagePolicy;
        /// <summary>
        /// Optional hook called with (sender, candidate, channel) to pick the recipients of
        /// non-direct messages; when set, it also switches the channel set to PolicyChannels and
        /// the numbering to per-recipient sequences.
        /// </summary>
        private readonly Func<string, string, string, bool> recipientPolicy;
        /// <summary>
        /// Limit counted in UTF-8 bytes, so 200 three-byte characters (600 bytes) fail even though
        /// the string has only 200 characters.
        /// </summary>
        internal const int MaxTextBytes = 512;
        /// <summary>
        /// Once this many messages await acknowledgement, new sends are rejected with
        /// delivery_capacity.
        /// </summary>
        internal const int MaxPending = 64;
        /// <summary>
        /// Once full, every new correlation is rejected with request_capacity until Tick drops
        /// entries older than five minutes.
        /// </summary>
        internal const int MaxReplays = 512;
        /// <summary>
        /// Stored by reference from the caller of Refresh, so later changes to Room, X or Y are
        /// seen by the terminal range checks without another Refresh.
        /// </summary>
        internal sealed class Participant { internal string Id = "", Name = "", Room = ""; internal double X, Y; }
        internal sealed class Delivery { internal string Recipient; internal IMessage Payload; internal Delivery(string recipient, IMessage payload) { Recipient = recipient; Payload = payload; } }
        /// <summary>
        /// Hash is the SHA-256 of the original command, which lets a reused correlation with a
        /// different body be detected; Expires is the Unix ms time after which Tick drops the
        /// entry.
        /// </summary>
        private sealed class Replay { internal byte[] Hash = Array.Empty<byte>(); internal IMessage Reply = new MessageDeliveryResultEvent(); internal long Expires; }
        /// <summary>
        /// Recipients shrinks as acknowledgements arrive; Receipt is the server_accepted result,
        /// and each later receipt is a clone of it.
        /// </summary>
        private sealed class Pending { internal string Sender = "", Correlation = "", Task = ""; internal HashSet<string> Recipients = new HashSet<string>(); internal MessageDeliveryResultEvent Receipt = new MessageDeliveryResultEvent(); internal long Expires; internal bool Authorization; }
        /// <summary>
        /// Starts full at four tokens; At is the time of the last refill.
        /// </summary>
        private sealed class Bucket { internal double Tokens = 4; internal long At; }

        /// <summary>
        /// Replaced in full by each Refresh.
        /// </summary>
        private readonly Dictionary<string, Participant> actors = new Dictionary<string, Participant>();
        /// <summary>
        /// Keyed "actor:correlation", which bounds the key because both parts are limited to 64
        /// characters.
        /// </summary>
        private readonly Dictionary<string, Replay> replay = new Dictionary<string, Replay>();
        /// <summary>
        /// Keyed by the server-generated message id.
        /// </summary>
        private readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
        private readonly Dictionary<string, Bucket> buckets = new Dictionary<string, Bucket>();
        /// <summary>
        /// Used only with a recipient policy; entries are never removed, so an actor who leaves and
        /// returns continues its numbering.
        /// </summary>
        private readonly Dictionary<string, ulong> recipientSequences = new Dictionary<string, ulong>();
        /// <summary>
        /// ServerRevision rises on every task change so clients can discard older states.
        /// </summary>
        private readonly CalibrationTaskStateObservation task = new CalibrationTaskStateObservation();
        /// <summary>
        /// Empty whenever no task is running, which turns off the authorization scan in Send.
        /// </summary>
        private string challenge = "";
        /// <summary>
        /// nextAttempt is the earliest time of the next submission, lastStart the time of the last
        /// successful start, and globalAt the last refill of the shared bucket.
        /// </summary>
        private long nextAttempt, lastStart, globalAt;
        /// <summary>
        /// Set when the technician acknowledges a message containing the challenge; submissions are
        /// refused until then.
        /// </summary>
        private bool authorizationDelivered;
        /// <summary>
        /// Bucket shared by all actors, with a capacity of 16 tokens.
        /// </summary>
        private double globalTokens = 16;
        /// <summary>
        /// sequence numbers messages for the whole match when no recipient policy is set;
        /// rosterRevision rises on each roster change and is sent in peer views.
        /// </summary>
        private ulong sequence, rosterRevision;
        /// <summary>
        /// Any status other than these two counts as inactive, including Available before the first
        /// start.
        /// </summary>
        internal bool Active => task.Status == CalibrationStatus.AwaitingDiagnostic || task.Status == CalibrationStatus.AwaitingAuthorization;
        /// <summary>
        /// Terminal presence and positions read by AtDiagnostic and AtCalibration, replaced only
        /// through SetTerminals.
        /// </summary>
        private bool diagnosticAvailable = true;
        private bool calibrationAvailable = true;
        private double diagnosticX = 1.0, diagnosticY = -0.65, calibrationX = 0.25, calibrationY = -6.54;
        internal string MatchId => match;

        /// <summary>
        /// Does not end a running task, but an unavailable terminal makes later inspect or submit
        /// commands fail with terminal_unavailable.
        /// </summary>
        internal void SetTerminals(bool diagnosticExists, double dx, double dy, bool calibrationExists, double cx, double cy)
        {
            diagnosticAvailable = diagnosticExists; diagnosticX = dx; diagnosticY = dy;
            calibrationAvailable = calibrationExists; calibrationX = cx; calibrationY = cy;
        }

        /// <summary>
        /// Peers and Send choose between this set and PolicyChannels by the same null test on
        /// recipientPolicy.
        /// </summary>
        internal static readonly string[] Channels = { "direct", "station" };
        // The channels of an authority with a recipient policy (the social match).
        internal static readonly string[] PolicyChannels = { "direct", "proximity", "discussion" };

        /// <summary>
        /// Throws for any match id that is not 32 hex digits without hyphens; the task starts
        /// Available with the match id set, so StateFor and Progress can report it before any
        /// start.
        /// </summary>
        internal CooperativeAuthority(string matchId, Func<string, string, bool> additionalTaskScope = null, Func<string, SendMessageCommand, string> additionalMessagePolicy = null, Func<string, string, string, bool> recipientPolicy = null)
        {
            if (!Guid.TryParseExact(matchId, "N", out _)) throw new ArgumentException("Expected server match identity.");
            match = matchId;
            task.MatchId = match;
            task.Status = CalibrationStatus.Available;
            this.additionalTaskScope = additionalTaskScope;
            this.additionalMessagePolicy = additionalMessagePolicy;
            this.recipientPolicy = recipientPolicy;
        }

        /// <summary>
        /// Takes at most 17 entries, so a roster over 16 is caught without reading all of it, and
        /// throws before any state changes if an id is blank, longer than 64 characters or
        /// repeated.
        /// </summary>
        internal List<Delivery> Refresh(IEnumerable<Participant> approved, long now)
        {
            Participant[] participants = approved.Take(17).ToArray();
            if (participants.Length > 16 || participants.Any(p => !Identifier(p.Id)) || participants.Select(p => p.Id).Distinct().Count() != participants.Length) throw new ArgumentException("Approved roster must contain distinct bounded actors.");
            Dictionary<string, Participant> next = participants.ToDictionary(p => p.Id, p => p);
            // Expiry is handled first, so timeouts are reported against the old roster.
            List<Delivery> deliveries = Tick(now);
            // For each actor missing from the new roster, a running task they belong to is
            // cancelled, their rate bucket is dropped, and any pending message they sent or were
            // due to receive is discarded.
            foreach (string removed in actors.Keys.Where(id => !next.ContainsKey(id)).ToArray())
            {
                if (Active && ParticipantOfTask(removed)) Finish(CalibrationStatus.Cancelled, "participant_disconnected");
                buckets.Remove(removed);
                foreach (KeyValuePair<string, Pending> item in pending.Where(p => p.Value.Sender == removed || p.Value.Recipients.Contains(removed)).ToArray())
                {
                    // A sender who is still present gets a rejected receipt; pending messages of a
                    // removed sender are dropped without one.
                    if (item.Value.Sender != removed)
                    {
                        MessageDeliveryResultEvent failed = item.Value.Receipt.Clone();
                        failed.Stage = MessageDeliveryStage.Rejected;
                        failed.ReasonCode = "recipient_disconnected";
                        // Overwrites the sender's cached reply, so a retry with the same
                        // correlation returns this rejection and not the earlier acceptance.
                        CacheReceipt(item.Value.Sender, item.Value.Correlation, failed);
                        deliveries.Add(new Delivery(item.Value.Sender, failed));
                    }
                    pending.Remove(item.Key);
                }
            }
            // Counts as a change if the size differs, an id is missing or a display name changed;
            // moving between rooms or positions triggers no broadcast. A removal always counts,
            // which is how a cancellation above reaches clients.
            bool rosterChanged = actors.Count != next.Count || actors.Any(p => !next.TryGetValue(p.Key, out Participant current) || current.Name != p.Value.Name);
            actors.Clear();
            foreach (KeyValuePair<string, Participant> item in next) actors.Add(item.Key, item.Value);
            // On a change, every actor gets a fresh peer list and the full task state.
            if (rosterChanged) { rosterRevision++; foreach (string id in actors.Keys) deliveries.Add(new Delivery(id, Peers())); deliveries.AddRange(StateDeliveries()); }
            return deliveries;
        }

        /// <summary>
        /// Sorted by id so every actor sees the same order; a null name is sent as an empty string.
        /// </summary>
        internal CommunicationPeersObservation Peers()
        {
            var view = new CommunicationPeersObservation { MatchId = match, ServerRevision = rosterRevision };
            view.AllowedChannels.Add(recipientPolicy == null ? Channels : PolicyChannels);
            view.Peers.Add(actors.Values.OrderBy(p => p.Id).Select(p => new CommunicationPeer { ActorId = p.Id, DisplayName = p.Name ?? "" }));
            return view;
        }

        /// <summary>
        /// Non-participants get a state holding only the match id; the task id and status still
        /// reach them through Progress.
        /// </summary>
        internal CalibrationTaskStateObservation StateFor(string actor)
        { return ParticipantOfTask(actor) ? task.Clone() : new CalibrationTaskStateObservation { MatchId = match }; }

        /// <summary>
        /// Summary broadcast to every actor, without the assigned actors or the expiry.
        /// </summary>
        internal CalibrationProgressObservation Progress()
        { return new CalibrationProgressObservation { TaskId = task.TaskId, Status = task.Status, ServerRevision = task.ServerRevision, MatchId = match, ReasonCode = task.ReasonCode }; }

        /// <summary>
        /// Matches the last assigned actors even after the task has finished, so callers that need
        /// a running task also check Active.
        /// </summary>
        private bool ParticipantOfTask(string actor) { return actor == task.CoordinatorActorId || actor == task.TechnicianActorId; }

        /// <summary>
        /// A running task past its expiry becomes Expired and is broadcast; cached replies and
        /// pending messages whose Expires is at or before now are removed, and each pending sender
        /// gets a client_ack_timeout rejection.
        /// </summary>
        internal List<Delivery> Tick(long now)
        {
            List<Delivery> deliveries = new List<Delivery>();
            if (Active && now >= task.ExpiresAtUnixMs) { Finish(CalibrationStatus.Expired, "authorization_expired"); deliveries.AddRange(StateDeliveries()); }
            foreach (string key in replay.Where(x => x.Value.Expires <= now).Select(x => x.Key).ToArray()) replay.Remove(key);
            foreach (KeyValuePair<string, Pending> item in pending.Where(x => x.Value.Expires <= now).ToArray())
            {
                MessageDeliveryResultEvent failed = item.Value.Receipt.Clone();
                failed.Stage = MessageDeliveryStage.Rejected;
                failed.ReasonCode = "client_ack_timeout";
                CacheReceipt(item.Value.Sender, item.Value.Correlation, failed);
                deliveries.Add(new Delivery(item.Value.Sender, failed));
                pending.Remove(item.Key);
            }
            return deliveries;
        }

        /// <summary>
        /// A caller who is not on the roster gets only the expiry output and no reply.
        /// </summary>
        internal List<Delivery> Execute(string actor, IMessage command, long now)
        {
            List<Delivery> deliveries = Tick(now);
            if (!actors.TryGetValue(actor, out Participant caller)) return deliveries;
            // An unknown command type yields an empty correlation and match, so it is rejected
            // with match_mismatch, which takes precedence over invalid_correlation.
            string correlation = Correlation(command);
            string commandMatch = CommandMatch(command);
            if (!Identifier(correlation) || commandMatch != match) { deliveries.Add(new Delivery(actor, Rejection(command, correlation, commandMatch != match ? "match_mismatch" : "invalid_correlation", now))); return deliveries; }
            string key = actor + ":" + correlation;
            // The hash covers the message type name plus the serialized bytes, so commands of
            // different types with identical bytes still differ.
            byte[] hash; using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(command.Descriptor.FullName + "\0").Concat(command.ToByteArray()).ToArray());
            // A repeat with an identical body gets the cached reply again without running the
            // command or spending a rate token.
            if (replay.TryGetValue(key, out Replay cached))
            {
                if (!cached.Hash.SequenceEqual(hash)) deliveries.Add(new Delivery(actor, Rejection(command, correlation, "correlation_conflict", now)));
                else if (cached.Reply is DiagnosticResultEvent && !Active) deliveries.Add(new Delivery(actor, Rejection(command, correlation, "task_not_active", now)));
                else deliveries.Add(new Delivery(actor, Clone(cached.Reply)));
                return deliveries;
            }
            // Capacity is tested first, and the short-circuit means a full cache spends no rate
            // tokens.
            if (replay.Count >= MaxReplays || !Rate(actor, now))
            { deliveries.Add(new Delivery(actor, Rejection(command, correlation, replay.Count >= MaxReplays ? "request_capacity" : "rate_limited", now))); return deliveries; }
            List<Delivery> produced = command is SendMessageCommand send ? Send(actor, send, now) : Calibrate(caller, command, now);
            deliveries.AddRange(produced);
            // Picks the caller's last result event to cache; for an inspect, the diagnostic result
            // that carries the code is the one stored.
            Delivery reply = produced.LastOrDefault(d => d.Recipient == actor && (d.Payload is MessageDeliveryResultEvent || d.Payload is CalibrationResultEvent || d.Payload is DiagnosticResultEvent));
            if (command is InspectDiagnosticCommand) reply = produced.LastOrDefault(d => d.Recipient == actor && d.Payload is DiagnosticResultEvent) ?? reply;
            // Cached for five minutes.
            if (reply != null) replay[key] = new Replay { Hash = hash, Reply = Clone(reply.Payload), Expires = now + 300000 };
            return deliveries;
        }

        /// <summary>
        /// Refills 0.002 tokens per ms per actor (two per second, capped at four) and 0.008 per ms
        /// overall (eight per second, capped at sixteen), then spends one from each. Example: an
        /// actor at 0.5 who waits 300 ms gains 0.6, reaches 1.1, and is allowed, leaving 0.1. Both
        /// buckets are refilled even when the request is refused, and a backwards clock adds
        /// nothing.
        /// </summary>
        private bool Rate(string actor, long now)
        {
            if (!buckets.TryGetValue(actor, out Bucket bucket)) buckets[actor] = bucket = new Bucket { At = now };
            bucket.Tokens = Math.Min(4, bucket.Tokens + Math.Max(0, now - bucket.At) * 0.002); bucket.At = now;
            globalTokens = Math.Min(16, globalTokens + Math.Max(0, now - globalAt) * 0.008); globalAt = now;
            if (bucket.Tokens < 1 || globalTokens < 1) return false;
            bucket.Tokens--; globalTokens--; return true;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins; for example, an empty text on an
        /// unknown channel reports channel_unavailable.
        /// </summary>
        private List<Delivery> Send(string actor, SendMessageCommand command, long now)
        {
            string rejection = "";
            bool validChannel = (recipientPolicy == null ? Channels : PolicyChannels).Contains(command.ChannelId);
            if (!validChannel) rejection = "channel_unavailable";
            else if (string.IsNullOrWhiteSpace(command.Text) || Encoding.UTF8.GetByteCount(command.Text) > MaxTextBytes) rejection = "invalid_text";
            else if (command.TtlMs < 1000 || command.TtlMs > 300000) rejection = "invalid_ttl";
            else if (command.ChannelId == "direct" && (!actors.ContainsKey(command.RecipientActorId) || command.RecipientActorId == actor)) rejection = "recipient_unavailable";
            else if (command.ChannelId != "direct" && command.RecipientActorId.Length > 0) rejection = "invalid_recipient";
            else if (command.RecipientActorId.Length > 64 || command.TaskId.Length > 64) rejection = "invalid_identifier";
            else if (command.Sensitive && command.ChannelId != "direct") rejection = "sensitive_requires_direct";
            else if (pending.Count >= MaxPending) rejection = "delivery_capacity";
            else if (command.TaskId.Length > 0 && (command.TaskId != task.TaskId || !ParticipantOfTask(actor)) && !(additionalTaskScope?.Invoke(actor, command.TaskId) ?? false)) rejection = "task_not_assigned";
            if (rejection.Length == 0) rejection = additionalMessagePolicy?.Invoke(actor, command) ?? "";
            // Any text containing the current challenge, ignoring case, counts as the handoff
            // whatever its flags, and may only go directly from coordinator to technician; this
            // test overwrites any earlier reason.
            bool authorization = challenge.Length > 0 && command.Text.IndexOf(challenge, StringComparison.OrdinalIgnoreCase) >= 0;
            if (authorization && (command.ChannelId != "direct" || actor != task.CoordinatorActorId || command.RecipientActorId != task.TechnicianActorId)) rejection = "authorization_requires_private_partner";
            if (rejection.Length > 0) return new List<Delivery> { new Delivery(actor, Rejection(command, command.CorrelationId, rejection, now)) };
            // A handoff is marked sensitive and tagged with the task id even if the sender set
            // neither.
            bool protectedMessage = command.Sensitive || authorization;
            string taskId = authorization ? task.TaskId : command.TaskId;
            long expires = now + command.TtlMs;
            // Protected messages for the task cannot outlive it; for example, a 60 s TTL sent 20 s
            // before the task expires lasts 20 s. If that expiry has already passed, the next line
            // refuses the message.
            if (protectedMessage && taskId == task.TaskId && task.TaskId.Length > 0) expires = Math.Min(expires, task.ExpiresAtUnixMs);
            if (expires <= now) return new List<Delivery> { new Delivery(actor, Rejection(command, command.CorrelationId, "authorization_expired", now)) };
            string messageId = Guid.NewGuid().ToString("N");
            // Non-direct messages go to every roster actor the policy admits; with no policy set,
            // that includes the sender, who must acknowledge too.
            string[] recipients = command.ChannelId == "direct" ? new[] { command.RecipientActorId } : actors.Keys.Where(id => recipientPolicy == null || recipientPolicy(actor, id, command.ChannelId)).ToArray();
            MessageDeliveryResultEvent receipt = new MessageDeliveryResultEvent { CorrelationId = command.CorrelationId, MessageId = messageId, AcceptedByServer = true, Stage = MessageDeliveryStage.ServerAccepted, ReasonCode = "server_accepted", ServerUnixMs = now, RecipientActorId = command.RecipientActorId, TaskId = taskId, MatchId = match };
            List<Delivery> output = new List<Delivery> { new Delivery(actor, receipt) };
            // Without a policy, one shared counter numbers each message once for all its
            // recipients; with a policy, each recipient gets its own consecutive numbers.
            ulong messageSequence = recipientPolicy == null ? ++sequence : 0;
            foreach (string recipient in recipients) output.Add(new Delivery(recipient, new MessageReceivedEvent { MessageId = messageId, SenderActorId = actor, RecipientActorId = recipient, ChannelId = command.ChannelId, Text = command.Text, ServerUnixMs = now, CorrelationId = command.CorrelationId, TaskId = taskId, Sensitive = protectedMessage, ExpiresAtUnixMs = expires, MatchId = match, ServerSequence = recipientPolicy == null ? messageSequence : NextRecipientSequence(recipient) }));
            // The pending entry times out after the TTL or ten seconds, whichever comes first, so
            // a long TTL does not delay the client_ack_timeout.
            pending[messageId] = new Pending { Sender = actor, Correlation = command.CorrelationId, Task = taskId, Recipients = new HashSet<string>(recipients), Receipt = receipt, Expires = Math.Min(expires, now + 10000), Authorization = authorization };
            return output;
        }

        /// <summary>
        /// A missing entry starts at zero, so the first number is 1.
        /// </summary>
        private ulong NextRecipientSequence(string actor)
        {
            recipientSequences.TryGetValue(actor, out ulong value);
            return recipientSequences[actor] = value + 1;
        }

        /// <summary>
        /// A wrong match, an unknown message id, or an actor who is not or is no longer a recipient
        /// is ignored, so duplicate acknowledgements have no effect.
        /// </summary>
        internal List<Delivery> Acknowledge(string actor, string messageId, string matchId, long now)
        {
            List<Delivery> deliveries = Tick(now);
            if (matchId != match || !pending.TryGetValue(messageId, out Pending message) || !message.Recipients.Remove(actor)) return deliveries;
            // The technician's acknowledgement of a handoff for the running task is what unlocks
            // submission.
            if (message.Authorization && actor == task.TechnicianActorId && message.Task == task.TaskId && Active) authorizationDelivered = true;
            // The sender is told only after the last recipient acknowledges.
            if (message.Recipients.Count != 0) return deliveries;
            MessageDeliveryResultEvent receipt = message.Receipt.Clone();
            receipt.Stage = MessageDeliveryStage.ClientReceived;
            receipt.ReasonCode = "client_received";
            receipt.ServerUnixMs = now;
            pending.Remove(messageId);
            CacheReceipt(message.Sender, message.Correlation, receipt);
            deliveries.Add(new Delivery(message.Sender, receipt));
            return deliveries;
        }

        /// <summary>
        /// Updates only an existing cache entry; if that reply has already expired, the receipt is
        /// just delivered.
        /// </summary>
        private void CacheReceipt(string sender, string correlation, MessageDeliveryResultEvent receipt)
        {
            if (replay.TryGetValue(sender + ":" + correlation, out Replay cached)) cached.Reply = receipt.Clone();
        }

        /// <summary>
        /// Apart from the identifier check, every path ends with a result event to the caller, plus
        /// a diagnostic result for an inspect.
        /// </summary>
        private List<Delivery> Calibrate(Participant caller, IMessage command, long now)
        {
            string correlation = Correlation(command);
            string reason = "";
            CalibrationAction action = Action(command);
            var deliveries = new List<Delivery>();
            // Over-long ids are refused before any task state is read, and this return skips the
            // result events below.
            if (TaskId(command).Length > 64 || (command is SubmitCalibrationCommand submission && submission.AuthorizationCode.Length > 64)) return new List<Delivery> { new Delivery(caller.Id, Rejection(command, correlation, "invalid_identifier", now)) };
            if (command is StartCalibrationCommand start)
            {
                // A start needs no active task, an available diagnostic terminal, a technician on
                // the roster who is not the caller, the caller in range of the diagnostic
                // terminal, and two seconds since the last successful start.
                if (Active)
                    reason = "task_already_active";
                else if (!diagnosticAvailable)
                    reason = "terminal_unavailable";
                else if (!actors.ContainsKey(start.TechnicianActorId) || start.TechnicianActorId == caller.Id) reason = "distinct_partner_required";
                else if (!AtDiagnostic(caller)) reason = "diagnostic_out_of_range";
                else if (now < lastStart + 2000) reason = "task_cooldown";
                else
                {
                    lastStart = now; authorizationDelivered = false; nextAttempt = 0;
                    // 16 random bytes become a 32-character upper-case hex challenge once
                    // BitConverter's hyphens are removed.
                    byte[] secret = new byte[16]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(secret);
                    challenge = BitConverter.ToString(secret).Replace("-", "");
                    task.TaskId = Guid.NewGuid().ToString("N"); task.Status = CalibrationStatus.AwaitingDiagnostic;
                    task.CoordinatorActorId = caller.Id; task.TechnicianActorId = start.TechnicianActorId;
                    // The task lasts five minutes and allows three submission attempts.
                    task.ExpiresAtUnixMs = now + 300000; task.AttemptsRemaining = 3; task.ReasonCode = "participants_assigned";
                    task.ServerRevision++;
                    // Each participant gets an assignment naming its own role.
                    foreach (string id in new[] { caller.Id, start.TechnicianActorId }) deliveries.Add(new Delivery(id, new CalibrationAssignmentEvent { TaskId = task.TaskId, CoordinatorActorId = caller.Id, TechnicianActorId = start.TechnicianActorId, Role = id == caller.Id ? CalibrationRole.Coordinator : CalibrationRole.Technician, ExpiresAtUnixMs = task.ExpiresAtUnixMs, MatchId = match, ServerRevision = task.ServerRevision }));
                    deliveries.AddRange(StateDeliveries());
                }
            }
            else
            {
                string taskId = TaskId(command);
                // A different or empty task id fails first; an inactive task then reports whether
                // it expired.
                if (taskId != task.TaskId || taskId.Length == 0) reason = "task_not_found";
                else if (!Active) reason = task.Status == CalibrationStatus.Expired ? "authorization_expired" : "task_not_active";
                else if (!ParticipantOfTask(caller.Id)) reason = "task_not_assigned";
                else if (command is InspectDiagnosticCommand)
                {
                    if (caller.Id != task.CoordinatorActorId) reason = "coordinator_required";
                    else if (!diagnosticAvailable)
                        reason = "terminal_unavailable";
                    else if (!AtDiagnostic(caller))
                        reason = "diagnostic_out_of_range";
                    else
                    {
                        // Inspecting moves the task to AwaitingAuthorization and returns the code
                        // only in the diagnostic result built below; repeating it keeps the status
                        // and raises the revision again.
                        task.Status = CalibrationStatus.AwaitingAuthorization;
                        task.ReasonCode = "diagnostic_issued";
                        task.ServerRevision++;
                        deliveries.AddRange(StateDeliveries());
                    }
                }
                else if (command is SubmitCalibrationCommand submit)
                {
                    // A submission needs, in order: the technician, an available calibration
                    // terminal in range, a prior inspect, two seconds since the last attempt, and
                    // an acknowledged handoff.
                    if (caller.Id != task.TechnicianActorId)
                        reason = "technician_required";
                    else if (!calibrationAvailable)
                        reason = "terminal_unavailable";
                    else if (!AtCalibration(caller))
                        reason = "calibration_out_of_range";
                    else if (task.Status != CalibrationStatus.AwaitingAuthorization)
                        reason = "diagnostic_required";
                    else if (now < nextAttempt)
                        reason = "attempt_cooldown";
                    else if (!authorizationDelivered)
                        reason = "authorization_not_delivered";
                    else
                    {
                        // The cooldown starts on every checked attempt, right or wrong.
                        nextAttempt = now + 2000;
                        // Example: after two wrong codes one attempt remains, and a third wrong
                        // code reaches zero and fails the task; each wrong code returns
                        // invalid_authorization even though the task state changed.
                        if (!SecretEquals(submit.AuthorizationCode, challenge)) { task.AttemptsRemaining--; reason = "invalid_authorization"; task.ServerRevision++; if (task.AttemptsRemaining == 0) Finish(CalibrationStatus.Failed, "attempts_exhausted"); }
                        else Finish(CalibrationStatus.Completed, "calibration_completed");
                        deliveries.AddRange(StateDeliveries());
                    }
                }
                else if (command is CancelCalibrationCommand)
                { Finish(CalibrationStatus.Cancelled, "participant_cancelled"); deliveries.AddRange(StateDeliveries()); }
                else reason = "invalid_action";
            }
            // Always reports the task's current id, status and revision, even for a rejection.
            deliveries.Add(new Delivery(caller.Id, new CalibrationResultEvent { CorrelationId = correlation, Action = action, Accepted = reason.Length == 0, ReasonCode = reason.Length == 0 ? "accepted" : reason, TaskId = task.TaskId, Status = task.Status, ServerRevision = task.ServerRevision, MatchId = match }));
            // The challenge is included only on success; a rejected inspect carries an empty code
            // and a zero expiry.
            if (command is InspectDiagnosticCommand) deliveries.Add(new Delivery(caller.Id, new DiagnosticResultEvent { CorrelationId = correlation, TaskId = task.TaskId, Accepted = reason.Length == 0, ReasonCode = reason.Length == 0 ? "accepted" : reason, AuthorizationCode = reason.Length == 0 ? challenge : "", Sensitive = true, ExpiresAtUnixMs = reason.Length == 0 ? task.ExpiresAtUnixMs : 0, ServerRevision = task.ServerRevision, MatchId = match }));
            return deliveries;
        }

        /// <summary>
        /// Cancels only a running task that includes the actor, and otherwise returns nothing;
        /// unlike the other entry points it does not run Tick first.
        /// </summary>
        internal List<Delivery> ControlUnavailable(string actor)
        {
            if (!Active || !ParticipantOfTask(actor)) return new List<Delivery>();
            Finish(CalibrationStatus.Cancelled, "participant_control_unavailable");
            return StateDeliveries();
        }

        /// <summary>
        /// Clears the challenge so messages are no longer scanned for it, and drops cached
        /// diagnostic replies so the code cannot be replayed; the task id and actors stay in place.
        /// </summary>
        private void Finish(CalibrationStatus status, string reason)
        {
            task.Status = status; task.ReasonCode = reason; task.ServerRevision++; challenge = ""; authorizationDelivered = false;
            foreach (string key in replay.Where(x => x.Value.Reply is DiagnosticResultEvent).Select(x => x.Key).ToArray()) replay.Remove(key);
        }

        /// <summary>
        /// Every actor gets progress and its own view of the task, and participants also get a
        /// change event with a full copy.
        /// </summary>
        private List<Delivery> StateDeliveries()
        {
            List<Delivery> deliveries = new List<Delivery>();
            foreach (string id in actors.Keys)
            {
                deliveries.Add(new Delivery(id, Progress()));
                deliveries.Add(new Delivery(id, StateFor(id)));
                if (ParticipantOfTask(id)) deliveries.Add(new Delivery(id, new CalibrationTaskChangedEvent { State = task.Clone() }));
            }
            return deliveries;
        }

        /// <summary>
        /// Range requires the named room as well as distance: within 1.6 of the diagnostic terminal
        /// or 1.25 of the calibration terminal.
        /// </summary>
        private bool AtDiagnostic(Participant p) => p.Room == "main-hall" && Within(p, diagnosticX, diagnosticY, 1.6);
        private bool AtCalibration(Participant p) => p.Room == "engineering" && Within(p, calibrationX, calibrationY, 1.25);
        /// <summary>
        /// Compares squared distances; NaN or infinite coordinates are out of range. Example: an
        /// offset of 1.0 and 1.2 gives 1.0 + 1.44 = 2.44, within 1.6 squared (2.56).
        /// </summary>
        private static bool Within(Participant p, double x, double y, double radius) { return !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y) && (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y) <= radius * radius; }
        private static bool Identifier(string value) { return !string.IsNullOrWhiteSpace(value) && value.Length <= 64; }
        /// <summary>
        /// Checks every character without stopping at the first mismatch and fails at once on
        /// differing or zero length; unlike the scan in Send, it is case-sensitive.
        /// </summary>
        private static bool SecretEquals(string a, string b)
        {
            if (a.Length != b.Length || a.Length == 0) return false;
            int difference = 0;
            for (int i = 0; i < a.Length; i++) difference |= a[i] ^ b[i];
            return difference == 0;
        }
        /// <summary>
        /// Deep copy made by serializing and reparsing with the message's own parser, which returns
        /// the concrete type.
        /// </summary>
        private static IMessage Clone(IMessage value) { return value.Descriptor.Parser.ParseFrom(value.ToByteArray()); }
        /// <summary>
        /// Truncates echoed identifiers to 64 characters, so rejections of over-long input stay
        /// bounded.
        /// </summary>
        private static string Bound(string value) { return value.Length > 64 ? value.Substring(0, 64) : value; }
        /// <summary>
        /// Builds a rejection of the same result type the command would normally get, so clients
        /// can match it by correlation.
        /// </summary>
        private IMessage Rejection(IMessage command, string correlation, string reason, long now)
        {
            if (command is SendMessageCommand send) return new MessageDeliveryResultEvent { CorrelationId = Bound(correlation), AcceptedByServer = false, ReasonCode = reason, Stage = MessageDeliveryStage.Rejected, ServerUnixMs = now, RecipientActorId = Bound(send.RecipientActorId), TaskId = Bound(send.TaskId), MatchId = match };
            if (command is InspectDiagnosticCommand) return new DiagnosticResultEvent { CorrelationId = Bound(correlation), TaskId = Bound(TaskId(command)), Accepted = false, ReasonCode = reason, Sensitive = true, MatchId = match };
            return new CalibrationResultEvent { CorrelationId = Bound(correlation), Action = Action(command), Accepted = false, ReasonCode = reason, TaskId = Bound(TaskId(command)), Status = task.Status, ServerRevision = task.ServerRevision, MatchId = match };
        }
        /// <summary>
        /// Unknown message types yield empty strings here and in the two helpers below, and
        /// Unspecified from Action.
        /// </summary>
        private static string Correlation(IMessage m) { return m is SendMessageCommand s ? s.CorrelationId : m is StartCalibrationCommand a ? a.CorrelationId : m is InspectDiagnosticCommand d ? d.CorrelationId : m is SubmitCalibrationCommand submit ? submit.CorrelationId : m is CancelCalibrationCommand c ? c.CorrelationId : ""; }
        private static string CommandMatch(IMessage m) { return m is SendMessageCommand s ? s.MatchId : m is StartCalibrationCommand a ? a.MatchId : m is InspectDiagnosticCommand d ? d.MatchId : m is SubmitCalibrationCommand submit ? submit.MatchId : m is CancelCalibrationCommand c ? c.MatchId : ""; }
        private static string TaskId(IMessage m) { return m is InspectDiagnosticCommand d ? d.TaskId : m is SubmitCalibrationCommand submit ? submit.TaskId : m is CancelCalibrationCommand c ? c.TaskId : ""; }
        private static CalibrationAction Action(IMessage m) { return m is StartCalibrationCommand ? CalibrationAction.Start : m is InspectDiagnosticCommand ? CalibrationAction.InspectDiagnostic : m is SubmitCalibrationCommand ? CalibrationAction.Submit : m is CancelCalibrationCommand ? CalibrationAction.Cancel : CalibrationAction.Unspecified; }
    }
}
