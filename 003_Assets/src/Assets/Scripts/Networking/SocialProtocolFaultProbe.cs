/*
 * Runs a self-check of the social protocol only when the game is started with the report flag and
 * a path after it. It subscribes to the local owner's PermittedEvent and buffers each
 * SocialActionResultEvent with an increasing sequence number. It then submits deliberately invalid
 * or conflicting commands through the owner and matches each reply by correlation id and sequence
 * watermark. Checks 0 to 5 run one after another in Basic; only then do the ballot and cancel
 * checks run side by side each frame. Each outcome goes into a Report that is saved as JSON every
 * half second and on finish or destroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeTra.ActorProtocol.V1;
using Google.Protobuf;
using UnityEngine;

namespace Actor.Networking
{
    // Opt-in live fault oracle: actual local owned messages and only this actor's private protocol receipts.
    public sealed class SocialProtocolFaultProbe : MonoBehaviour
    {
        /// <summary>
        /// Awake stores the checks array in this report, so every Complete call shows up directly
        /// in the saved JSON.
        /// </summary>
        private readonly Report report = new Report();
        /// <summary>
        /// Buffer of result events not yet claimed; Observe trims it to the newest 64.
        /// </summary>
        private readonly List<Receipt> receipts = new List<Receipt>();
        /// <summary>
        /// The order is load-bearing: indices 0 to 5 are driven by basicStage in Basic, index 6 by
        /// Vote and index 7 by CancelBeforeAck.
        /// </summary>
        private readonly Check[] checks = {
            new Check{ name = "wrong_match_rejected" },
            new Check{ name = "expired_request_rejected" },
            new Check{ name = "stale_phase_kill_rejected" },
            new Check{ name = "self_target_kill_rejected" },
            new Check{ name = "identical_request_replayed" },
            new Check{ name = "cross_type_correlation_conflict_rejected" },
            new Check{ name = "final_ballot_not_overwritten" },
            new Check{ name = "cancel_before_start_ack_stops_work" },
        };
        /// <summary>
        /// Overall budget: once 300 seconds have passed since Awake, every check still open is
        /// failed and the report is finished.
        /// </summary>
        private const double LifetimeSeconds = 300.0;
        /// <summary>
        /// How long a submitted request waits for its result before the check is judged on a
        /// missing reply.
        /// </summary>
        private const double ReceiptTimeoutSeconds = 10.0;
        private NetworkSocialMatch owner;
        private string output;
        /// <summary>
        /// Correlation awaited by Basic or Vote; empty means nothing is pending. The two never
        /// overlap, because Vote starts only after Basic reaches stage 6 with this cleared.
        /// </summary>
        private string pendingCorrelation = string.Empty;
        /// <summary>
        /// Numbers each buffered receipt; the stored "after" values are watermarks, so only
        /// receipts that arrive after a submission can match it.
        /// </summary>
        private long sequence;
        private long pendingAfter;
        private string workCorrelation = string.Empty;
        private string cancelCorrelation = string.Empty;
        private long workAfter;
        /// <summary>
        /// nextSend paces Basic and Vote and also gates the start of CancelBeforeAck.
        /// </summary>
        private double started, sentAt, nextSend, nextSave, workSentAt;
        /// <summary>
        /// Index of the current Basic check, 0 to 5; the value 6 means the basic checks are done.
        /// </summary>
        private int basicStage;
        /// <summary>
        /// The stage-3 self-targeted kill, resent unchanged at stage 4 and reused for its
        /// correlation id at stage 5.
        /// </summary>
        private SocialKillCommand replayCommand;
        private SocialActionResultEvent originalReply;
        private SocialAction pendingAction;
        private string pendingReason = string.Empty;
        private bool voteStarted;
        private bool voteSecondSent;
        private string ballotCandidate = string.Empty;
        private bool ballotSkip;
        private string ballotMeeting = string.Empty;
        private ulong ballotPhase;
        /// <summary>
        /// ackBeforeCancel is set when a work receipt is observed before cancelSubmitted turns
        /// true, and it fails check 7.
        /// </summary>
        private bool workStarted, cancelSubmitted, ackBeforeCancel;
        private bool workAccepted, workInterrupted, cancelAccepted, workCompleted;

        /// <summary>
        /// Runs after the first scene load. Nothing happens unless the flag is present, a value
        /// follows it and no probe exists yet. For example, "--social-protocol-fault-report
        /// out/r.json" sets output to the full path of out/r.json.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            var args = Environment.GetCommandLineArgs();
            var index = Array.IndexOf(args, "--social-protocol-fault-report");
            if (index < 0 || index + 1 >= args.Length || FindFirstObjectByType<SocialProtocolFaultProbe>() != null) return;
            var host = new GameObject("Opt-in Social Protocol Fault Probe");
            // Keeps the probe alive across scene changes so the 300-second run is not cut short.
            DontDestroyOnLoad(host);
            host.AddComponent<SocialProtocolFaultProbe>().output = Path.GetFullPath(args[index + 1]);
        }

        private void Awake() { started = Time.realtimeSinceStartupAsDouble; report.checks = checks; }

        private void Update()
        {
            // A finished report is frozen; only OnDestroy still saves it.
            if (report.completed) return;
            var now = Time.realtimeSinceStartupAsDouble;
            try
            {
                var actor = NetworkSocialMatch.LocalOwner;
                // Moves the subscription whenever the local owner changes, so events are observed
                // from exactly one owner.
                if (owner != actor)
                {
                    if (owner != null) owner.PermittedEvent -= Observe;
                    owner = actor;
                    if (owner != null) owner.PermittedEvent += Observe;
                }
                if (now - started >= LifetimeSeconds)
                {
                    foreach (var check in checks.Where(check => !check.completed))
                        Complete(check, false, "bounded_prerequisite_or_receipt_timeout");
                    Finish();
                    return;
                }
                // Checks advance only while the local actor has state and is alive; the lifetime
                // clock keeps running meanwhile.
                if (owner != null && owner.HasOwnState && owner.Own.Life == SocialLife.Alive)
                {
                    if (basicStage < 6) Basic(now); else
                    {
                        Vote(now);
                        CancelBeforeAck(now);
                    }
                }
                if (checks.All(check => check.completed)) Finish();
                // Periodic saving leaves a partial report on disk even if the process ends without
                // OnDestroy.
                if (now >= nextSave) { nextSave = now + 0.5; Save(); }
            }
            catch (Exception)
            {
                // Any exception fails every open check as probe_failed and finishes, so the report
                // never reads as passed.
                report.probe_failures++;
                foreach (var check in checks.Where(check => !check.completed)) Complete(check, false, "probe_failed");
                Finish();
            }
        }

        private void Observe(IMessage value)
        {
            // Only action results are buffered. Clone keeps the stored copy independent of the
            // delivered message.
            if (!(value is SocialActionResultEvent result)) return;
            receipts.Add(new Receipt { Sequence = ++sequence, Value = result.Clone() });
            while (receipts.Count > 64) receipts.RemoveAt(0);
            // A receipt for the work correlation observed in this window means the server answered
            // before the cancel could be sent.
            if (workStarted && result.CorrelationId == workCorrelation && !cancelSubmitted) ackBeforeCancel = true;
        }

        private SocialActionResultEvent Take(string correlation, long after)
        {
            // Takes the oldest matching receipt newer than the watermark and removes it, so one
            // reply never satisfies two waits.
            var item = receipts.FirstOrDefault(item => item.Sequence > after && item.Value.CorrelationId == correlation);
            if (item == null) return null;
            receipts.Remove(item);
            report.matching_action_results++;
            return item.Value;
        }

        /// <summary>
        /// Counts only commands the owner accepted locally; a false return lets the caller fail its
        /// check at once.
        /// </summary>
        private bool Submit(IMessage command) { if (!owner.Submit(command)) return false; report.requests_submitted++; return true; }

        private void Basic(double now)
        {
            // Each stage has two halves: wait for the pending reply, or else build and send the
            // next malformed kill.
            if (pendingCorrelation.Length > 0)
            {
                var result = Take(pendingCorrelation, pendingAfter);
                // After 10 seconds with no reply, result stays null and the stage fails instead of
                // waiting any longer.
                if (result == null && now - sentAt < ReceiptTimeoutSeconds) return;
                // Every basic check expects a rejected, uncompleted reply with the exact action
                // and reason; for example, stage 0 needs Kill with "match_mismatch".
                var passed = result != null && !result.Accepted && !result.Completed && result.Action == pendingAction && result.ReasonCode == pendingReason;
                // Stage 3's reply is kept so stage 4 can require the replayed identical command to
                // produce a field-for-field equal reply.
                if (basicStage == 3 && passed) originalReply = result.Clone();
                if (basicStage == 4)
                    passed &= originalReply != null && originalReply.Equals(result);
                Complete(checks[basicStage], passed, passed ? "authoritative_outcome_verified" : "authoritative_outcome_missing_or_unexpected");
                pendingCorrelation = string.Empty;
                basicStage++;
                // Leaves 0.75 seconds between stages before the next command is sent.
                nextSend = now + 0.75;
                return;
            }
            if (now < nextSend) return;
            // Each stage starts from a fresh context and breaks one field. Stage 1 expires it 1000
            // ms in the past; stage 2 uses the previous phase revision; stage 3 keeps it valid but
            // targets self.
            var context = owner.Context();
            pendingAction = SocialAction.Kill;
            switch (basicStage)
            {
                case 0: context.MatchId = Guid.NewGuid().ToString("N"); pendingReason = "match_mismatch"; break;
                case 1: context.ExpiresAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1000; pendingReason = "action_expired"; break;
                case 2: context.PhaseRevision = owner.State.PhaseRevision - 1; pendingReason = "phase_changed"; break;
                default: pendingReason = "target_unavailable"; break;
            }
            IMessage command;
            if (basicStage == 4)
            {
                // Stages 4 and 5 depend on the stage-3 command; without it the stage fails and
                // advances without sending.
                if (replayCommand == null) { Complete(checks[basicStage++], false, "initial_rejection_not_recorded"); return; }
                command = replayCommand.Clone();
                // Reusing the original context keeps the same correlation id. Stage 3's reply was
                // already taken, so only a new reply can match.
                context = replayCommand.Context;
            }
            else if (basicStage == 5)
            {
                if (replayCommand == null) { Complete(checks[basicStage++], false, "initial_rejection_not_recorded"); return; }
                context = replayCommand.Context.Clone();
                // Same correlation id but a different command type, which the server is expected
                // to refuse with correlation_conflict.
                command = new SocialCancelWorkCommand { Context = context, WorkId = context.CorrelationId };
                pendingAction = SocialAction.CancelWork;
                pendingReason = "correlation_conflict";
            }
            else
            {
                var kill = new SocialKillCommand { Context = context, TargetActorId = owner.Self };
                if (basicStage == 3) replayCommand = kill.Clone();
                command = kill;
            }
            // The watermark is taken before submitting, so a reply delivered during Submit still
            // counts.
            pendingAfter = sequence;
            pendingCorrelation = context.CorrelationId;
            sentAt = now;
            // A local refusal fails this stage and advances with nothing pending.
            if (!Submit(command)) { Complete(checks[basicStage++], false, "local_submit_rejected"); pendingCorrelation = string.Empty; }
        }

        /// <summary>
        /// Check 6 needs an accepted ballot, then a contrary second ballot that must be rejected
        /// while the first stays recorded.
        /// </summary>
        private void Vote(double now)
        {
            var check = checks[6];
            if (check.completed) return;
            if (!voteStarted)
            {
                // Waits until a meeting is in the Voting phase, then pins its meeting id and phase
                // revision for later comparison.
                if (owner.State.Phase != SocialPhase.Voting || owner.Meeting.MeetingId.Length == 0) return;
                voteStarted = true;
                ballotMeeting = owner.Meeting.MeetingId;
                ballotPhase = owner.State.PhaseRevision;
                // If no ballot exists yet, a skip vote is cast first, and it must come back
                // accepted with "vote_recorded".
                if (!owner.Meeting.OwnBallotSubmitted)
                {
                    var initial = owner.Context();
                    pendingCorrelation = initial.CorrelationId;
                    pendingAfter = sequence;
                    sentAt = now;
                    if (!Submit(new SocialCastVoteCommand
                    {
                        Context = initial,
                        MeetingId = owner.Meeting.MeetingId,
                        Skip = true,
                    })) Complete(check, false, "local_submit_rejected");
                    return;
                }
                // An existing ballot needs no initial reply, so the wait is cleared and the second
                // ballot is sent once the pacing allows.
                pendingCorrelation = string.Empty;
            }
            if (!voteSecondSent)
            {
                // Any change of phase, revision or meeting before the second ballot makes the
                // result meaningless, so the check fails.
                if (owner.State.Phase != SocialPhase.Voting || owner.State.PhaseRevision != ballotPhase ||
                    owner.Meeting.MeetingId != ballotMeeting)
                {
                    Complete(check, false, "voting_ended_before_second_ballot");
                    pendingCorrelation = string.Empty;
                    return;
                }
                if (pendingCorrelation.Length > 0)
                {
                    var initial = Take(pendingCorrelation, pendingAfter);
                    if (initial == null && now - sentAt < ReceiptTimeoutSeconds) return;
                    if (initial == null || !initial.Accepted || initial.Action != SocialAction.CastVote ||
                        initial.ReasonCode != "vote_recorded")
                    {
                        Complete(check, false, "initial_ballot_not_accepted");
                        pendingCorrelation = string.Empty;
                        return;
                    }
                    pendingCorrelation = string.Empty;
                    nextSend = now + 0.75;
                }
                if (now < nextSend || !owner.Meeting.OwnBallotSubmitted) return;
                // The recorded ballot is snapshotted so it can be compared after the rejection.
                ballotCandidate = owner.Meeting.OwnCandidateActorId;
                ballotSkip = owner.Meeting.OwnSkip;
                var context = owner.Context();
                pendingCorrelation = context.CorrelationId;
                pendingAfter = sequence;
                sentAt = now;
                // Set before submitting so a locally refused ballot is never retried.
                voteSecondSent = true;
                if (!Submit(new SocialCastVoteCommand
                {
                    Context = context,
                    MeetingId = owner.Meeting.MeetingId,
                    Skip = !ballotSkip,
                    CandidateActorId = ballotSkip ? owner.Self : string.Empty,
                })) Complete(check, false, "local_submit_rejected");
                return;
            }
            var result = Take(pendingCorrelation, pendingAfter);
            if (result == null && now - sentAt < ReceiptTimeoutSeconds) return;
            // Passes only on rejection with "ballot_unavailable" at the pinned revision while the
            // meeting still shows the original ballot unchanged.
            var passed = result != null && !result.Accepted && result.Action == SocialAction.CastVote &&
                         result.ReasonCode == "ballot_unavailable" && result.PhaseRevision == ballotPhase &&
                         owner.Meeting.OwnBallotSubmitted && owner.Meeting.OwnSkip == ballotSkip &&
                         owner.Meeting.OwnCandidateActorId == ballotCandidate;
            Complete(check, passed, passed ? "authoritative_final_ballot_preserved" : "authoritative_ballot_outcome_missing_or_unexpected");
            pendingCorrelation = string.Empty;
        }

        /// <summary>
        /// Check 7 sends a task start and its cancel back to back, then expects the start to be
        /// acknowledged and interrupted and the cancel accepted, with no completion.
        /// </summary>
        private void CancelBeforeAck(double now)
        {
            var check = checks[7];
            if (check.completed) return;
            if (!workStarted)
            {
                // Starts only in Exploration with no active work and after Basic or Vote pacing
                // has elapsed.
                if (owner.State.Phase != SocialPhase.Exploration || owner.ActiveWorkId.Length > 0 || now < nextSend) return;
                var character = owner.GetComponent<NetworkCharacter>();
                // Requires a snapshot no older than 0.5 and a squared speed of at most 0.0025
                // (speed up to 0.05), so the server sees the actor where the client does.
                if (!character.HasAuthoritativeSnapshot || character.AuthoritativeSnapshotAge > 0.5f || character.AuthoritativeVelocity.sqrMagnitude > 0.0025f) return;
                var center = character.AuthoritativePosition + owner.GetComponent<CapsuleCollider2D>().offset;
                var world = owner.CaptureWorld();
                // Picks the first unfinished task whose terminal lies within the smaller of the
                // terminal radius and the interaction radius of the collider centre.
                var task = owner.Tasks.Tasks.FirstOrDefault(task => !task.Completed && world.Interactables.Any(terminal =>
                    terminal.EntityId == task.TerminalEntityId &&
                    Vector2.Distance(center, new Vector2(terminal.X, terminal.Y)) <= Math.Min(terminal.Radius, owner.State.InteractionRadius)));
                if (task == null) return;
                // Both contexts are built before sending so the cancel can name the work
                // correlation as its WorkId.
                var work = owner.Context();
                var cancel = owner.Context();
                workCorrelation = work.CorrelationId;
                cancelCorrelation = cancel.CorrelationId;
                workAfter = sequence;
                workSentAt = now;
                workStarted = true;
                if (!Submit(new SocialWorkTaskCommand { Context = work, TaskId = task.TaskId }))
                {
                    Complete(check, false, "local_submit_rejected");
                    return;
                }
                // Set before the cancel submit; from here on, work receipts no longer count as
                // arriving before the cancel.
                cancelSubmitted = true;
                if (!Submit(new SocialCancelWorkCommand { Context = cancel, WorkId = workCorrelation }))
                    Complete(check, false, "local_submit_rejected");
                return;
            }
            foreach (var receipt in receipts.Where(item => item.Sequence > workAfter &&
                                                           (item.Value.CorrelationId == workCorrelation || item.Value.CorrelationId == cancelCorrelation)).ToArray())
            {
                receipts.Remove(receipt);
                report.matching_action_results++;
                var result = receipt.Value;
                if (result.CorrelationId == workCorrelation)
                {
                    // The flags are OR-accumulated across frames, since the three replies may
                    // arrive over several updates.
                    workAccepted |= result.Action == SocialAction.WorkTask && result.Accepted && !result.Completed && result.ReasonCode == "work_started";
                    workInterrupted |= result.Action == SocialAction.WorkTask && !result.Accepted && !result.Completed && result.ReasonCode == "work_cancelled";
                    workCompleted |= result.Completed;
                }
                else cancelAccepted |= result.Action == SocialAction.CancelWork && result.Accepted && result.Completed && result.ReasonCode == "work_cancelled";
            }
            // Decides once the expected trio is seen, a completion or early acknowledgement rules
            // out a pass, or 10 seconds pass since the work was sent.
            if ((workAccepted && workInterrupted && cancelAccepted) || workCompleted || ackBeforeCancel ||
                now - workSentAt >= ReceiptTimeoutSeconds)
            {
                // The owner must also have no active work left, proving the cancel took effect
                // locally.
                var passed = workAccepted && workInterrupted && cancelAccepted && !workCompleted && !ackBeforeCancel && owner.ActiveWorkId.Length == 0;
                Complete(check, passed, passed ? "ordinary_work_cancelled_before_start_ack" : "authoritative_cancel_outcome_missing_or_unexpected");
            }
        }

        /// <summary>
        /// Marks a check final; the outcome string is the reason written to the report.
        /// </summary>
        private static void Complete(Check check, bool passed, string outcome)
        {
            check.completed = true;
            check.passed = passed;
            check.outcome = outcome;
        }

        private void Finish()
        {
            report.completed = true;
            // Passes only with no probe failures and every check completed and passed.
            report.passed = report.probe_failures == 0 && checks.All(check => check.completed && check.passed);
            Save();
        }

        private void Save()
        {
            // Without an output path nothing is written, though the report is still kept in
            // memory.
            if (string.IsNullOrEmpty(output)) return;
            report.duration_seconds = Time.realtimeSinceStartupAsDouble - started;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // Writes a temporary file first, then replaces or moves it over the target, so
                // readers never see a half-written report.
                var temporary = output + ".tmp";
                File.WriteAllText(temporary, JsonUtility.ToJson(report, true) + "\n");
                if (File.Exists(output)) File.Replace(temporary, output, null); else File.Move(temporary, output);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)
            {
                // File errors do not throw; they count as probe failures and force the report to
                // fail.
                report.probe_failures++;
                report.passed = false;
            }
        }

        /// <summary>
        /// Unsubscribes so the owner keeps no reference to this probe, then writes a final report.
        /// </summary>
        private void OnDestroy()
        {
            if (owner != null) owner.PermittedEvent -= Observe;
            Save();
        }

        private sealed class Receipt { internal long Sequence; internal SocialActionResultEvent Value; }
        /// <summary>
        /// Public fields are for JsonUtility; a check never completed keeps
        /// "prerequisite_not_observed" as its outcome.
        /// </summary>
        [Serializable] private sealed class Check { public string name; public bool completed; public bool passed; public string outcome = "prerequisite_not_observed"; }
        /// <summary>
        /// Field names are the JSON keys of the report file.
        /// </summary>
        [Serializable] private sealed class Report
        {
            public string schema = "actor.social-protocol-fault-probe.v1";
            public string scope = "Actual ordinary owned RPC and private authoritative action results; no roles, poses, IDs or payloads.";
            public bool completed, passed;
            public double duration_seconds;
            public int requests_submitted, matching_action_results, probe_failures;
            public Check[] checks;
        }
    }
}
