/*
 * Runs an opt-in check in which the local impostor submits a kill against a peer it saw early in
 * the main hall but no longer sees, and expects the server to reject it. Bootstrap creates one
 * persistent probe only when the report option carries a path. Update follows the current local
 * owner, builds the roster, sends at most one command and enforces timeouts. Observe matches the
 * result by correlation id, and Finish records the verdict. Save writes the Report as JSON from
 * Update every half second, on finish and on destroy.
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
    /// <summary>
    /// Opt-in active proof that a peer which was legitimately visible earlier
    /// but is no longer visible is denied if sent as a kill.  The scene object
    /// is inert unless Unity receives --social-out-of-sight-kill-report; login,
    /// visibility and rejection remain server decisions.
    /// </summary>
    public sealed class SocialOutOfSightKillProbe : MonoBehaviour
    {
        /// <summary>
        /// JsonUtility serializes these public fields, so the snake_case names become the report's
        /// JSON keys.
        /// </summary>
        [Serializable]
        private sealed class Report
        {
            public string schema = "actor.social-out-of-sight-kill-probe.v1";
            public bool completed, passed, eligible, candidate_was_not_visible;
            public string outcome = "awaiting_own_state";
            public int attempts, authoritative_rejections, accepted, probe_failures;
            public int initial_legitimate_candidates;
            public long match_started_at_unix_ms, requested_at_unix_ms;
            public long request_world_captured_at_unix_ms, received_at_unix_ms;
            public double duration_seconds;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            string[] args = Environment.GetCommandLineArgs();
            int option = Array.IndexOf(args, "--social-out-of-sight-kill-report");
            // The flag needs a value after it: a flag given as the last argument is ignored, and
            // an existing probe prevents a second one.
            if (option < 0 || option + 1 >= args.Length ||
                FindFirstObjectByType<SocialOutOfSightKillProbe>() != null) return;
            var go = new GameObject("Opt-in Active Out-of-Sight Kill Audit");
            DontDestroyOnLoad(go);
            go.AddComponent<SocialOutOfSightKillProbe>().output =
                Path.GetFullPath(args[option + 1]);
        }

        private readonly Report report = new Report();
        /// <summary>
        /// Ids seen during the opening hall window, capped at six; they are the only candidates
        /// that can become targets.
        /// </summary>
        private readonly HashSet<string> initialHallActors = new HashSet<string>();
        private NetworkSocialMatch owner;
        private string output, correlation = "";
        /// <summary>
        /// started is the realtime baseline for the 300 s limit and for duration; sentAt starts the
        /// 10 s receipt limit; nextSave throttles periodic writes.
        /// </summary>
        private double started, sentAt, nextSave;

        private void Awake() => started = Time.realtimeSinceStartupAsDouble;

        private void Update()
        {
            if (report.completed) return;
            double now = Time.realtimeSinceStartupAsDouble;
            try
            {
                var current = NetworkSocialMatch.LocalOwner;
                // Moving the PermittedEvent subscription keeps Observe attached only to the owner
                // currently in use.
                if (owner != current)
                {
                    if (owner != null) owner.PermittedEvent -= Observe;
                    owner = current;
                    if (owner != null) owner.PermittedEvent += Observe;
                }
                // This overall limit is checked before anything else, so it also covers the wait
                // for a receipt.
                if (now - started > 300.0) { Finish(false, "bounded_prerequisite_timeout"); return; }
                if (report.attempts > 0)
                {
                    // Once the command is sent, only Observe or this 10 s limit can end the probe.
                    if (now - sentAt > 10.0) Finish(false, "authoritative_receipt_timeout");
                    return;
                }
                if (owner == null || !owner.HasOwnState || !owner.Own.Assigned) return;
                if (owner.Own.Alignment != SocialAlignment.Impostor)
                {
                    // A participant who is not an impostor cannot attempt a kill, so the probe
                    // ends as passed without acting.
                    Finish(true, "own_participant_ineligible"); return;
                }
                report.eligible = true;
                SocialMatchStateObservation state = owner.State;
                if (state.StartedAtUnixMs > 0)
                    report.match_started_at_unix_ms = state.StartedAtUnixMs;
                if (state.Phase == SocialPhase.GameOver)
                {
                    Finish(false, "terminal_before_attempt"); return;
                }
                long wall = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                SocialVisibleWorldObservation world = owner.CaptureWorld();
                // Freeze a bounded roster only during the first Hall window of
                // the match.  Later spawns/joins are unrelated and must not
                // overwrite this previously-legitimate relationship before absence.
                if (owner.GetComponent<NetworkRoomMembership>().CurrentRoomId ==
                    "main-hall" &&
                    (state.StartedAtUnixMs == 0 || wall - state.StartedAtUnixMs < 20_000))
                {
                    foreach (var actor in world.Actors)
                    {
                        // This skips self, empty ids and ids over 128 characters, and stops at six
                        // entries. An id seen again is absorbed by the set.
                        if (actor.ActorId == owner.Self || actor.ActorId.Length == 0 ||
                            actor.ActorId.Length > 128 ||
                            initialHallActors.Count >= 6) continue;
                        initialHallActors.Add(actor.ActorId);
                    }
                }
                report.initial_legitimate_candidates = initialHallActors.Count;
                // The probe waits until 90 s after the match starts, the kill cooldown has passed,
                // it is alive and the phase is exploration.
                if (state.StartedAtUnixMs <= 0 || wall - state.StartedAtUnixMs < 90_000 ||
                    owner.Own.KillReadyAtUnixMs > wall || owner.Own.Life != SocialLife.Alive ||
                    state.Phase != SocialPhase.Exploration) return;
                NetworkCharacter character = owner.GetComponent<NetworkCharacter>();
                // The snapshot must be at most 0.5 s old and the world capture within 400 ms of
                // wall time, so a missing actor reflects current visibility.
                if (!character.HasAuthoritativeSnapshot || character.AuthoritativeSnapshotAge > 0.5f ||
                    world.CapturedAtUnixMs <= 0 || Math.Abs(wall - world.CapturedAtUnixMs) > 400) return;
                // Deterministically pick a previously visible peer the
                // current snapshot no longer contains.
                string target = initialHallActors
                    .OrderBy(it => it, StringComparer.Ordinal)
                    .FirstOrDefault(id => !world.Actors.Any(actor => actor.ActorId == id));
                // Null means the roster is empty or every member is still visible, so the probe
                // retries next frame.
                if (target == null) return;
                report.candidate_was_not_visible = true;
                report.requested_at_unix_ms = wall;
                report.request_world_captured_at_unix_ms = world.CapturedAtUnixMs;
                var context = owner.Context();
                correlation = context.CorrelationId;
                // attempts is set before Submit and reset if the submit is refused locally.
                sentAt = now; report.attempts = 1;
                if (!owner.Submit(new SocialKillCommand { Context = context, TargetActorId = target }))
                {
                    report.attempts = 0; Finish(false, "local_submit_rejected"); return;
                }
                // The verdict from Observe is kept if one was already recorded by this point.
                if (!report.completed)
                    report.outcome = "awaiting_authoritative_rejection";
                Save();
            }
            catch (Exception) { report.probe_failures++; Finish(false, "probe_failed"); }
            // Periodic saves also run on frames where Finish has just written.
            if (now >= nextSave) { nextSave = now + .5; Save(); }
        }

        private void Observe(Google.Protobuf.IMessage value)
        {
            // Only a result carrying the sent command's correlation id counts; an empty id means
            // nothing has been sent yet.
            if (value is not SocialActionResultEvent result ||
                correlation.Length == 0 || result.CorrelationId != correlation) return;
            report.received_at_unix_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (result.Accepted) report.accepted++;
            // The expected denial is a kill that was neither accepted nor completed, with reason
            // target_unavailable.
            bool rejected = result.Action == SocialAction.Kill && !result.Accepted &&
                !result.Completed && result.ReasonCode == "target_unavailable";
            if (rejected) report.authoritative_rejections++;
            // A pass also needs exactly one attempt and no accepted result.
            Finish(rejected && report.attempts == 1 && report.accepted == 0,
                rejected ? "authoritative_rejection_verified" : "authoritative_outcome_unexpected");
        }
        private void Finish(bool passed, string outcome)
        {
            // Any probe failure forces passed to false, even if the outcome looked correct.
            report.completed = true; report.passed = passed && report.probe_failures == 0;
            report.outcome = outcome; Save();
        }
        private void Save()
        {
            // Without an output path, for example when the component was added outside Bootstrap,
            // nothing is written.
            if (string.IsNullOrEmpty(output)) return;
            report.duration_seconds = Math.Max(0, Time.realtimeSinceStartupAsDouble - started);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                // Writing to a .tmp file and then replacing or moving it means a reader never sees
                // a partly written report.
                string temp = output + ".tmp";
                File.WriteAllText(temp, JsonUtility.ToJson(report, true) + "\n");
                if (File.Exists(output)) File.Replace(temp, output, null);
                else File.Move(temp, output);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            { report.probe_failures++; report.passed = false; }
        }
        private void OnDestroy()
        {
            // This detaches from the owner and writes a last report when the object is destroyed.
            if (owner != null) owner.PermittedEvent -= Observe;
            Save();
        }
    }
}
