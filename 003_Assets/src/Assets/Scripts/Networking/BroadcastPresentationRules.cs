/*
 * Validates broadcast views against an admitted scope, and validates presentation acknowledgements
 * against the view they claim to have rendered. PresentedSubset and ForCognition cut a view down
 * to what the ack proves was shown. The remaining helpers check a rendered camera's pose, viewport
 * and fog against what a view asked for. They also pick a few HUD facts and build a signature that
 * ignores motion-only fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using QuabeTra.ActorProtocol.V1;
using Actor.Contracts;
using Google.Protobuf;

namespace Actor.Networking
{
    internal static class BroadcastPresentationRules
    {
        /// <summary>
        /// Unlike SameScope, ViewEpoch is ignored, so a view from a newer epoch of the same
        /// connection still matches.
        /// </summary>
        internal static bool SameIdentity(BroadcastScope a, BroadcastScope b) => a != null && b != null && a.MatchId == b.MatchId && a.BroadcastSessionId == b.BroadcastSessionId && a.ObserverId == b.ObserverId && a.ConnectionGeneration == b.ConnectionGeneration;

        internal static bool ValidView(BroadcastView value, BroadcastScope expected)
        {
            var camera = value?.Camera;
            // The view may not expire more than 1000 ms after it was observed. The terminal flag
            // must equal Phase == GameOver, and a non-terminal view may carry no final players,
            // winning side or win reason. Because && binds tighter than ||, the GameOver test
            // applies whether or not the view is terminal.
            if (value == null || !BroadcastObserverRules.ValidScope(value.Scope) || !SameIdentity(value.Scope, expected) ||
                value.Scope.ViewEpoch < expected.ViewEpoch ||
                value.Sequence == 0 || value.SemanticRevision == 0 || value.ObservedAtUnixMs <= 0 ||
                value.ExpiresAtUnixMs <= value.ObservedAtUnixMs || value.ExpiresAtUnixMs - value.ObservedAtUnixMs > 1000 ||
                camera == null || !float.IsFinite(camera.X) || !float.IsFinite(camera.Y) || !float.IsFinite(camera.VisibilityRadius) ||
                camera.VisibilityRadius < 1 || camera.VisibilityRadius > 8 || !float.IsFinite(camera.OrthographicSize) ||
                camera.OrthographicSize < 1 || camera.OrthographicSize > 5 || !float.IsFinite(camera.Aspect) || camera.Aspect < .75f || camera.Aspect > 2 ||
                value.Actors.Count > 6 || value.Bodies.Count > 6 || value.Facts.Count > 96 || value.RevokedEvidenceIds.Count > 96 ||
                !ValidCameraTargets(value) ||
                (!value.Terminal && ((value.FinalPlayers.Count > 0) || value.WinningSide != SocialAlignment.Unspecified || value.WinReason.Length > 0) ||
                    value.Terminal != (value.Phase == SocialPhase.GameOver))) return false;
            // Each actor and body needs GUID ids and finite coordinates. Actor CosmeticIndex above
            // 5 or Facing above 7 rejects the whole view.
            foreach (var actor in value.Actors) if (!BroadcastObserverRules.Id(actor.ActorId) || !JoinTicketCodec.IsPlayerNameValid(actor.DisplayName) ||
                !float.IsFinite(actor.X) || !float.IsFinite(actor.Y) || !float.IsFinite(actor.VelocityX) || !float.IsFinite(actor.VelocityY) ||
                actor.CosmeticIndex > 5 || actor.Facing > 7) return false;
            foreach (var body in value.Bodies) if (!BroadcastObserverRules.Id(body.BodyId) || !BroadcastObserverRules.Id(body.VictimActorId) ||
                !float.IsFinite(body.X) || !float.IsFinite(body.Y) || body.CosmeticIndex > 5) return false;
            return true;
        }

        internal static bool CanAcknowledge(BroadcastView view, BroadcastPresentationAck ack, bool headless)
        {
            // Headless clients never acknowledge. The ack scope must equal the view scope in every
            // field, ViewEpoch included, and must name the view's sequence. Resolution must lie
            // between 320x180 and 7680x4320. Claiming camera targets were presented requires the
            // view to have at least one.
            return !headless && view != null && ack != null && BroadcastObserverRules.SameScope(view.Scope, ack.Scope) && ack.RenderedSequence == view.Sequence &&
                ack.FrameCounter > 0 && ack.PresentedAtMonotonicMs >= 0 && double.IsFinite(ack.PresentedAtMonotonicMs) &&
                ack.Width >= 320 && ack.Width <= 7680 && ack.Height >= 180 && ack.Height <= 4320 &&
                ValidReferences(view, ack) && ValidCameraTargets(view) && (!ack.CameraTargetsPresented || view.CameraTargets.Count > 0);
        }

        private static bool ValidCameraTargets(BroadcastView view)
        {
            // Allows up to six targets, each with a distinct GUID actor id and a valid player
            // name.
            if (view.CameraTargets.Count > 6) return false;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var target in view.CameraTargets)
                if (!BroadcastObserverRules.Id(target.ActorId) || !ids.Add(target.ActorId) ||
                    !JoinTicketCodec.IsPlayerNameValid(target.DisplayName)) return false;
            return true;
        }

        /// <summary>
        /// Targets named A and B give "Players · A · B". CameraTargetsWerePresented compares this
        /// string with the text actually drawn.
        /// </summary>
        internal static string CameraTargetsText(BroadcastView view) => "Players · " + string.Join(" · ", view.CameraTargets.Select(t => t.DisplayName));

        internal static bool CameraTargetsWerePresented(BroadcastView view, BroadcastScope drawnScope,
            ulong drawnSequence, string drawnText, bool fullyVisible) => fullyVisible && view != null && view.CameraTargets.Count > 0 &&
            ValidCameraTargets(view) && BroadcastObserverRules.SameScope(view.Scope, drawnScope) &&
            view.Sequence == drawnSequence && drawnText == CameraTargetsText(view);

        internal static bool CameraPoseMatches(BroadcastCamera expected, bool orthographic, float x, float y, float z, float orthographicSize, float aspect, float rotationX = 0, float rotationY = 0, float rotationZ = 0, float rotationW = 1)
        {
            // The rotation must be the identity quaternion within 0.0001. W may be 1 or -1, since
            // both give the same rotation. Z is fixed at -10, and the camera must be orthographic.
            return expected != null && orthographic && float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z) &&
                float.IsFinite(orthographicSize) && float.IsFinite(aspect) && float.IsFinite(expected.X) && float.IsFinite(expected.Y) &&
                float.IsFinite(expected.OrthographicSize) && float.IsFinite(expected.Aspect) && float.IsFinite(rotationX) &&
                float.IsFinite(rotationY) && float.IsFinite(rotationZ) && float.IsFinite(rotationW) &&
                Math.Abs(rotationX) < .0001f && Math.Abs(rotationY) < .0001f && Math.Abs(rotationZ) < .0001f && Math.Abs(Math.Abs(rotationW) - 1) < .0001f &&
                Math.Abs(x - expected.X) < .0001f && Math.Abs(y - expected.Y) < .0001f && Math.Abs(z + 10) < .0001f &&
                Math.Abs(orthographicSize - expected.OrthographicSize) < .0001f && Math.Abs(aspect - expected.Aspect) < .0001f;
        }

        internal static bool CameraViewportMatches(float aspect, int width, int height, float x, float y, float w, float h)
        {
            if (!float.IsFinite(aspect) || aspect <= 0 || width <= 0 || height <= 0 ||
                !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(w) || !float.IsFinite(h)) return false;
            var device = width / (float)height;
            // Wider screens get side bars and narrower ones get top and bottom bars. At 1920x1080
            // (device 1.778) with aspect 1.5, x = (1 - 0.84375) / 2 = 0.078125, w = 0.84375, y = 0
            // and h = 1. With aspect 2 instead, y = (1 - 0.889) / 2 ≈ 0.056 and h ≈ 0.889. Equal
            // ratios give the full viewport.
            var pillar = device > aspect ? (1 - aspect / device) / 2 : 0;
            var letter = device > aspect ? 0 : (1 - device / aspect) / 2;
            var expectedW = device > aspect ? aspect / device : 1;
            var expectedH = device > aspect ? 1 : device / aspect;
            return Math.Abs(x - pillar) < .0001f && Math.Abs(y - letter) < .0001f && Math.Abs(w - expectedW) < .0001f && Math.Abs(h - expectedH) < .0001f;
        }

        private static bool ValidReferences(BroadcastView view, BroadcastPresentationAck ack)
        {
            // Each referenced evidence id may appear once, with a non-zero version. It must match
            // a fact in the view by both id and version.
            if (ack.PresentedEvidence.Count > 96) return false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var reference in ack.PresentedEvidence)
                if (!BroadcastObserverRules.Id(reference.EvidenceId) || reference.Version == 0 || !seen.Add(reference.EvidenceId) ||
                    !view.Facts.Any(f => f.EvidenceId == reference.EvidenceId && f.Version == reference.Version)) return false;
            return true;
        }

        internal static BroadcastView PresentedSubset(BroadcastView source, BroadcastPresentationAck ack)
        {
            // Returns null when the ack fails CanAcknowledge. Otherwise it keeps only facts whose
            // id and version the ack listed, and drops camera targets unless the ack says they
            // were shown.
            if (!CanAcknowledge(source, ack, false)) return null;
            var subset = source.Clone();
            subset.Facts.Clear();
            subset.Facts.Add(source.Facts.Where(f => ack.PresentedEvidence.Any(r => r.EvidenceId == f.EvidenceId && r.Version == f.Version)).Select(f => f.Clone()));
            if (!ack.CameraTargetsPresented) subset.CameraTargets.Clear();
            return subset;
        }

        internal static BroadcastView ForCognition(BroadcastView source, BroadcastPresentationAck ack, IReadOnlyDictionary<string, ulong> known)
        {
            // Revoked evidence ids are kept only for evidence already in the known map; the others
            // are discarded.
            var subset = PresentedSubset(source, ack); if (subset == null) return null;
            subset.RevokedEvidenceIds.Clear();
            subset.RevokedEvidenceIds.Add(source.RevokedEvidenceIds.Where(known.ContainsKey));
            return subset;
        }

        internal static string SemanticSignature(BroadcastView source)
        {
            // Sequence, revision, timestamps, camera position, and actor and body positions,
            // velocities and facing are zeroed on a clone. Views differing only in those fields
            // serialize to the same base64 string.
            var clone = source.Clone(); clone.Sequence = clone.SemanticRevision = 0; clone.ObservedAtUnixMs = clone.ExpiresAtUnixMs = 0;
            clone.Camera.X = clone.Camera.Y = 0;
            foreach (var actor in clone.Actors) { actor.X = actor.Y = actor.VelocityX = actor.VelocityY = 0; actor.Facing = 0; }
            foreach (var body in clone.Bodies) { body.X = body.Y = 0; }
            return Convert.ToBase64String(clone.ToByteArray());
        }

        internal static BroadcastEditorialFact[] SelectHudFacts(BroadcastView view,
            IReadOnlyDictionary<string, ulong> confirmed)
        {
            var selected = new List<BroadcastEditorialFact>(3);
            var length = 0;
            // Facts already confirmed at the same version are skipped. The rest are ordered by
            // priority, then observation time, then evidence id.
            foreach (var fact in view.Facts.Where(f => !confirmed.TryGetValue(f.EvidenceId, out var version) || version != f.Version)
                .OrderBy(f => f.Priority).ThenBy(f => f.ObservedAtUnixMs).ThenBy(f => f.EvidenceId))
            {
                var factBytes = System.Text.Encoding.UTF8.GetByteCount(fact.Text + fact.Label + fact.RoomId);
                if (selected.Count == 3) break;
                // Takes at most three facts. The first is always taken, however long it is. After
                // that, the loop stops at the first fact that would push the UTF-8 bytes of text,
                // label and room past 512. With sizes 300 then 250 it stops after one fact, and
                // later smaller facts are not tried.
                if (selected.Count > 0 && length + factBytes > 512) break;
                selected.Add(fact);
                length += factBytes;
            }
            return selected.ToArray();
        }

        internal static bool FogMatches(ulong appliedEpoch, float appliedX, float appliedY,
            ulong wantedEpoch, float wantedX, float wantedY, bool ready)
        {
            // Fog counts as applied only when ready, for the same epoch, with both centres finite
            // and within 0.0001.
            return ready && appliedEpoch == wantedEpoch && float.IsFinite(appliedX) && float.IsFinite(appliedY) &&
                float.IsFinite(wantedX) && float.IsFinite(wantedY) &&
                Math.Abs(appliedX - wantedX) < .0001f && Math.Abs(appliedY - wantedY) < .0001f;
        }
    }
}
