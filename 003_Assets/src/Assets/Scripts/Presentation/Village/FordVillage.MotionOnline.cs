/*
 * Carries resident movement over a FordNetSession at a fixed 30 ticks per second. The authority
 * queues peer inputs in per-peer inboxes and runs ticks through SimulateMotionTick. A client
 * predicts its own body, keeps a 128-slot ring of inputs and sends recent ones every tick. On each
 * server state it rolls back to the server position, replays the unacknowledged inputs and hides
 * the difference as a decaying display offset. Remote residents are buffered per id and drawn at
 * motionClock's playout time, and AttachMovement and NetStopMovement reset every buffer and
 * counter between sessions.
 */
using System;
using Actor.Sdk;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Presentation
{
    public sealed partial class FordVillage
    {
        // null means "sample the local keyboard"; otherwise this value is
        // used as the movement direction.
        public Vector2? NetTestDirection { get; set; }

        // Diagnostics for transport-integration scenes. All fields are values,
        // so polling this property allocates nothing and has no gameplay effect.
        public FordMotionStats OnlineMotionStats { get; private set; }

        /// <summary>
        /// Unsubscribes first, so no session event fires into the buffers being cleared. Setting
        /// ownMotionId to -1 and motionSpawned to false makes the next state snap instead of
        /// reconcile.
        /// </summary>
        void NetStopMovement()
        {
            if (motionSession != null)
            {
                DetachGameProof(motionSession);
                motionSession.MoveInput -= ReceiveMotionInput;
                motionSession.MoveState -= ReceiveMotionState;
                motionSession.PeerLeft -= ForgetMotionPeer;
            }

            motionSession = null;
            Array.Clear(motionInbox, 0, motionInbox.Length);
            Array.Clear(networkGaits, 0, networkGaits.Length);
            Array.Clear(motionHistory, 0, motionHistory.Length);
            Array.Clear(lastMotionInterest, 0, lastMotionInterest.Length);
            serverMotionTick = clientMotionSeq = clientMotionAck = 0;
            lastMotionPacket = lastMotionAckTime = motionAccumulator = 0;
            displayCorrection = Vector2.zero;
            ownMotionId = -1;
            motionSpawned = false;
            motionClock = new FordMotion.Playout();
            OnlineMotionStats = default;
        }

        /// <summary>
        /// Returns early for the same session. Otherwise it tears the old session down before
        /// subscribing, so handlers are never attached twice; null only detaches.
        /// </summary>
        void AttachMovement(FordNetSession session)
        {
            if (motionSession == session) return;
            NetStopMovement();
            motionSession = session;
            if (session == null) return;
            AttachGameProof(session);
            session.MoveInput += ReceiveMotionInput;
            session.MoveState += ReceiveMotionState;
            session.PeerLeft += ForgetMotionPeer;
        }

        /// <summary>
        /// Drops a departed peer's queued input; peers outside the inbox range are ignored.
        /// </summary>
        void ForgetMotionPeer(int peer) { if (peer > 0 && peer < motionInbox.Length) motionInbox[peer] = null; }
        /// <summary>
        /// Creates the gait on first use; id must be inside networkGaits.
        /// </summary>
        NetGait Gait(int id) => networkGaits[id] ?? (networkGaits[id] = new NetGait());

        /// <summary>
        /// A client lets the network drive every resident's pose, while the authority does so only
        /// for humans; suppressed residents are excluded on both sides.
        /// </summary>
        bool NetOwnsResidentPose(Resident person) => motionSession != null
            && (!motionSession.IsAuthority || NetIsHuman(person)) && !NetMotionSuppressed(person);

        bool NetResidentMoving(Resident person)
        {
            var id = NetResidentId(person);
            return id > 0 && id < networkGaits.Length && networkGaits[id]?.moving == true;
        }

        /// <summary>
        /// Authority only. Rejects peers outside the inbox array or without a resident, creates the
        /// inbox on the first packet and stamps each offer with netRound and arrival time.
        /// </summary>
        void ReceiveMotionInput(int peer, byte[] data, int count)
        {
            if (motionSession == null || !motionSession.IsAuthority) return;
            if (peer < 1 || peer >= motionInbox.Length || NetPeerResident(peer) <= 0) return;
            (motionInbox[peer] ??= new FordMotion.Inbox()).Offer(data, count, netRound, Time.realtimeSinceStartupAsDouble);
        }

        /// <summary>
        /// Client only. A packet that fails the header check for this netRound, or that
        /// motionClock.Receive rejects, is dropped before any stats change.
        /// </summary>
        void ReceiveMotionState(byte[] packet, int length)
        {
            if (motionSession == null || motionSession.IsAuthority
                || !FordMotion.ReadHeader(packet, length, netRound, out var tick, out var ack, out var rows)) return;
            var localId = NetPeerResident(motionSession.LocalPeer);
            if (localId < 1) return;

            var now = Time.realtimeSinceStartupAsDouble;
            if (!motionClock.Receive(tick, now)) return;
            var stats = OnlineMotionStats;
            stats.received++; stats.receivedBytes += length;
            stats.lastArrivalMilliseconds = lastMotionPacket > 0 ? (float)((now - lastMotionPacket) * 1000.0) : 0;
            lastMotionPacket = now; stats.serverTick = tick;
            // The int at offset 14 minus ack gives the inputs the server still holds.
            stats.queuedInputs = Math.Max(0, FordMotion.GetInt(packet, 14) - ack);
            stats.unacknowledged = Math.Max(0, clientMotionSeq - ack);
            // Bytes 18–19 hold a little-endian residence in quarter milliseconds, with 0xFFFF
            // meaning none: 40 reads as 10 ms and 0xFFFF as -1.
            var residence = packet[18] | packet[19] << 8;
            stats.serverInputResidenceMs = residence == ushort.MaxValue ? -1 : residence * 0.25f;
            // Ticks run at 30 per second, so a delay of 3 ticks reads as 100 ms.
            stats.remotePlayoutDelayMs = (float)(motionClock.DelayTicks * 1000.0 / 30.0);
            stats.localResidentId = localId;
            stats.peers = motionSession.Peers.Length;
            stats.remoteActors = 0;

            for (var i = 0; i < rows; i++)
            {
                if (!FordMotion.ReadRow(packet, i, tick, out var actor)) continue;
                lastMotionInterest[actor.id] = tick;
                if (actor.id == localId)
                {
                    // On the first row for us, or after the local id changes, everything snaps to
                    // the server position rather than reconciling from a stale prediction.
                    if (!motionSpawned || ownMotionId != localId)
                    {
                        predictedGround = actor.at; displayCorrection = Vector2.zero; ownMotionId = localId;
                        motionSpawned = true; feet = previousFeet = cameraFocus = actor.at;
                        localResident.at = actor.at; cameraVelocity = lead = leadVelocity = Vector2.zero;
                        if (actor.face.sqrMagnitude > .01f) worldHeading = actor.face;
                    }
                    ReconcileMovement(actor, ack, now, ref stats);
                }
                else
                {
                    Gait(actor.id).track.Push(actor);
                    stats.remoteActors++;
                    TraceRemoteMotion(actor);
                }
            }
            // A remote id missing from this packet loses its gait, so NetStepMovement stops
            // drawing it from a stale track.
            for (var id = 1; id < networkGaits.Length; id++)
                if (id != localId && networkGaits[id] != null && lastMotionInterest[id] != tick) networkGaits[id] = null;
            OnlineMotionStats = stats;
            ObserveMotionAcknowledgement(stats);
        }

        // Server checkpoint: immediately accept it, then replay the few inputs
        // the server had not yet consumed over the same local ground.
        // Correction is retained as a smooth display offset, not a visual snap.
        void ReconcileMovement(FordMotion.Pose pose, int ack, double now, ref FordMotionStats stats)
        {
            // An ack older than the last one, or newer than any input sent, is ignored.
            if (ack < clientMotionAck || ack > clientMotionSeq) return;
            if (ack > clientMotionAck)
            {
                lastMotionAckTime = now;
                // The ring is keyed by seq % 128; the seq check rejects a slot already overwritten
                // by a newer input.
                var checkpoint = motionHistory[ack % 128];
                if (checkpoint.seq == ack)
                {
                    stats.lastErrorPixels = Vector2.Distance(checkpoint.end, pose.at);
                    stats.maxErrorPixels = Mathf.Max(stats.maxErrorPixels, stats.lastErrorPixels);
                    stats.ackMilliseconds = (float)((now - checkpoint.at) * 1000.0);
                }
            }
            clientMotionAck = ack;
            stats.acknowledged = ack;

            var unack = clientMotionSeq - ack;
            var anchor = pose.at;
            var speed = NetActorSpeed(localResident);
            // With 128 or more unacknowledged inputs the ring has wrapped, so they can't be
            // replayed.
            if (unack >= 128)
            {
                // Never replay a body made overdue by a stall. Accept the server.
                predictedGround = pose.at; displayCorrection = Vector2.zero; return;
            }
            for (var seq = ack + 1; seq <= clientMotionSeq; seq++)
            {
                ref var item = ref motionHistory[seq % 128];
                var step = speed <= 0 ? 0 : item.speed; // A body that cannot move now replays no motion.
                if (step > 0) anchor = AdvanceMap(anchor, item.axis, step);
                // Stores the replayed end, so later acks measure error against the corrected
                // prediction.
                item.end = anchor;
            }
            // Adds the old prediction minus the new one so the feet don't jump: a prediction of
            // (100,0) and an anchor of (96,0) add (4,0), which keeps the feet at 100 while the
            // offset eases back to 96.
            displayCorrection += predictedGround - anchor;
            var corrected = displayCorrection.sqrMagnitude;
            if (corrected > 64f * 64f || speed <= 0 || (corrected > .01f && !OpenSegment(anchor, anchor + displayCorrection)))
                displayCorrection = Vector2.zero; // Large, blocked or immobile corrections snap instead of easing.
            predictedGround = anchor;
        }

        /// <summary>
        /// One tick of motion is speed/30 along the axis, walked through WalkOnPaths; a zero axis
        /// or speed returns from unchanged.
        /// </summary>
        Vector2 AdvanceMap(Vector2 from, FordMotion.Axis axis, float speed)
        => speed <= 0 || (axis.x == 0 && axis.y == 0) ? from
               : WalkOnPaths(from, axis.Direction * (speed * (1f / 30f)));

        void NetStepMovement(float time, float dt, bool acceptLocalKeys)
        {
            var active = FordNetSession.Active;
            AttachMovement(active);
            if (active == null) return;
            RunGameProof();
            // Clamping to 0.2 s caps a frame hitch at 6 ticks.
            var frameStep = Mathf.Clamp(dt, 0, 0.20f);
            motionAccumulator += frameStep;

            if (active.IsAuthority)
            {
                while (motionAccumulator >= 1f / 30f)
                {
                    motionAccumulator -= 1f / 30f;
                    // The flag is true only on the last tick of this frame.
                    SimulateMotionTick(active, motionAccumulator < 1f / 30f);
                }
                return;
            }
            StepMotionProof(time, dt);
            // Until the client is ready and spawned, accumulated time is dropped, so no burst of
            // ticks runs at spawn.
            if (!active.IsClientReady || !motionSpawned) { motionAccumulator = 0; return; }

            previousFeet = feet;
            // While a menu or the council takes input, the command is zero, but ticks still run
            // and send.
            var command = acceptLocalKeys && !CraftOpen && !HudConsumesInput && !CouncilActive
                ? FordMotion.Axis.Of(NetTestDirection ?? ReadNetworkDirection()) : default;
            var speed = NetActorSpeed(localResident);
            var stats = OnlineMotionStats;
            while (motionAccumulator >= 1f / 30f)
            {
                motionAccumulator -= 1f / 30f;
                predictedGround = AdvanceMap(predictedGround, command, speed);
                var seq = ++clientMotionSeq;
                motionHistory[seq % 128] = new FordMotion.Input
                {
                    seq = seq, axis = command, speed = speed, end = predictedGround, at = Time.realtimeSinceStartupAsDouble
                };
                // Normally each packet resends the last four inputs; once more than 0.1 s has
                // passed since the last ack, it sends every unacknowledged input, never fewer than
                // four.
                var count = lastMotionAckTime > 0 && Time.realtimeSinceStartupAsDouble - lastMotionAckTime > .1
                    ? Math.Max(4, seq - clientMotionAck) : 4;
                var length = FordMotion.WriteInputs(motionCommand, motionHistory, seq, netRound, count);
                active.SendMove(motionCommand, length); stats.sentBytes += length;
            }

            var present = predictedGround;
            // Extrapolates the unfinished part of a tick, so the drawn position doesn't stall
            // between ticks.
            if (speed > 0 && (command.x != 0 || command.y != 0)) present = WalkOnPaths(present, command.Direction * (speed * motionAccumulator));
            var correctionDistance = displayCorrection.magnitude;
            if (correctionDistance > 0)
                displayCorrection = Vector2.MoveTowards(displayCorrection, Vector2.zero,
                    Mathf.Min(correctionDistance * (1f - Mathf.Exp(-frameStep * 18f)), 150f * frameStep));
            // Offsets under 0.01 units are cleared.
            if (displayCorrection.sqrMagnitude < .0001f) displayCorrection = Vector2.zero;
            feet = displayCorrection == Vector2.zero ? present : WalkOnPaths(present, displayCorrection);
            localResident.at = feet;
            if (command.x != 0 || command.y != 0) worldHeading = command.Direction;
            DrawMovingResident(localResident, ownMotionId, feet, worldHeading, time, frameStep);
            heading = localResident.facing;

            // Remote residents are sampled at motionClock's playout time; a track that can't
            // produce a sample leaves its resident where it is.
            var present500 = motionClock.At(Time.realtimeSinceStartupAsDouble);
            var peers = motionSession.Peers.Length;
            for (var id = 1; id < networkGaits.Length; id++)
            {
                if (id == ownMotionId || networkGaits[id] == null || !networkGaits[id].track.Sample(present500, out var pose)) continue;
                var remote = NetResident(id);
                if (remote == null) continue;
                remote.at = pose.at;
                DrawMovingResident(remote, id, pose.at, pose.face, time, frameStep);
            }
            stats.peers = peers;
            stats.localGround = feet;
            OnlineMotionStats = stats;
        }

        /// <summary>
        /// Opposite keys cancel, and diagonals are normalized to length 1. y grows downward in this
        /// screen vector, and FromScreen turns it into a world direction.
        /// </summary>
        Vector2 ReadNetworkDirection()
        {
            var keys = Keyboard.current;
            if (keys == null) return default;
            var right = keys.dKey.isPressed || keys.rightArrowKey.isPressed ? 1 : 0;
            var left = keys.aKey.isPressed || keys.leftArrowKey.isPressed ? 1 : 0;
            var down = keys.sKey.isPressed || keys.downArrowKey.isPressed ? 1 : 0;
            var up = keys.wKey.isPressed || keys.upArrowKey.isPressed ? 1 : 0;
            // Screen-space keys become a world direction before sending.
            return FromScreen(new Vector2(right - left, down - up).normalized);
        }
    }
}
