/*
 * Predicts the local player's movement between server snapshots. Record stores each sent input,
 * and Advance steps the current input every frame. Reconcile resets to the server's state and
 * replays the retained inputs after the acknowledged one, limited to the last half second.
 * Simulate runs the motor in fixed-timestep chunks, and Sweep moves the capsule against static
 * colliders with up to three slide passes. The correction field keeps the gap between the
 * previously shown and the reconciled position, so RenderedPosition eases toward the new state
 * instead of jumping.
 */
using System.Collections.Generic;
using Actor.Characters;
using UnityEngine;

namespace Actor.Networking
{
    /// <summary>
    /// Owner-side movement prediction using the same motor as the server. Acknowledged post-step
    /// state is applied verbatim; retained unacknowledged commands are then deterministically
    /// replayed. The visual correction decays exponentially and is dropped when it is too large
    /// or when snapshots had gone stale.
    /// </summary>
    public sealed class OwnerMovementPrediction
    {
        /// <summary>
        /// Replay is limited to the last half second; prediction freezes when no snapshot arrived
        /// for half a second; Skin is the gap kept from surfaces.
        /// </summary>
        const float MaxReplaySeconds = .5f, SnapshotTimeout = .5f, Skin = .003f;
        readonly CharacterMotor2D motor;
        readonly CapsuleCollider2D capsule;
        readonly ContactFilter2D filter;
        /// <summary>
        /// At most 32 hits per cast are examined.
        /// </summary>
        readonly RaycastHit2D[] hits = new RaycastHit2D[32];
        readonly List<InputSample> history = new List<InputSample>(64);
        Vector2 position, correction;
        float lastSnapshotAt, lastAdvancedAt;
        uint lastSnapshot;
        bool hasSnapshot;

        public Vector2 Velocity { get; private set; }
        public FacingDirection Facing { get; private set; }
        public Vector2 Position => position;
        /// <summary>Displayed position including the correction, swept so it cannot move into a wall.</summary>
        public Vector2 RenderedPosition { get { var ignored = Vector2.zero; return Sweep(position, correction, ref ignored); } }

        public OwnerMovementPrediction(CharacterMotor2D motor, CapsuleCollider2D capsule, Vector2 spawn)
        {
            this.motor = motor;
            this.capsule = capsule;
            position = spawn;
            // Both clocks start at construction, so the stale timeout counts from creation until
            // the first snapshot.
            lastSnapshotAt = lastAdvancedAt = Time.unscaledTime;
            filter = new ContactFilter2D { useTriggers = false };
            // Ignores triggers and uses the capsule layer's collision matrix, so casts hit what
            // the capsule itself would collide with.
            filter.SetLayerMask(Physics2D.GetLayerCollisionMask(capsule.gameObject.layer));
        }

        public void Record(uint sequence, Vector2 input, float now)
        {
            history.Add(new InputSample { Sequence = sequence, Input = input, Time = now });
            // Once the history passes 128 samples, the oldest one is dropped.
            if (history.Count > 128) history.RemoveAt(0);
        }

        /// <summary>Advance the last command in fixed-timestep quanta, at most 0.1 s per call.</summary>
        public void Advance(Vector2 input, float now)
        {
            // Elapsed time is clamped at zero if now goes backwards.
            float displayed = Mathf.Max(0f, now - lastAdvancedAt);
            lastAdvancedAt = now;
            // With no snapshot for over 0.5 s, position stays put and velocity and correction are
            // zeroed.
            if (now - lastSnapshotAt > SnapshotTimeout) { Velocity = Vector2.zero; correction = Vector2.zero; return; }
            // Simulation is capped at 0.1 s per call, but the decay uses the full elapsed time; a
            // 16 ms frame keeps about 62% of the correction (e^-0.48).
            Simulate(input, Mathf.Min(displayed, .1f));
            correction *= Mathf.Exp(-30f * displayed);
        }

        public void Reconcile(uint snapshot, uint acknowledgedInput, float appliedSeconds,
            Vector2 serverPosition, Vector2 serverVelocity, FacingDirection serverFacing, float now)
        {
            // Wrap-aware ordering: snapshot 1 after 4294967295 gives a difference of 2 and is
            // accepted, while duplicates and older snapshots are ignored.
            if (hasSnapshot && unchecked((int)(snapshot - lastSnapshot)) <= 0) return;
            // Measured before lastSnapshotAt is refreshed, so it reflects the gap before this
            // snapshot.
            bool wasStale = now - lastSnapshotAt > SnapshotTimeout;
            hasSnapshot = true; lastSnapshot = snapshot; lastSnapshotAt = lastAdvancedAt = now;
            // Captured before position is overwritten, so the correction can be computed from it
            // afterwards.
            Vector2 rendered = RenderedPosition;
            position = serverPosition; Velocity = serverVelocity; Facing = serverFacing;

            int index = history.FindIndex(sample => sample.Sequence == acknowledgedInput);
            // An unknown nonzero acknowledgement skips replay and leaves the server state; 0 means
            // nothing was acknowledged yet, so the whole history is replayed.
            if (index >= 0 || acknowledgedInput == 0)
            {
                // The acknowledged sample stays at index 0 because the server may have applied
                // only part of it.
                if (index > 0) history.RemoveRange(0, index);
                if (history.Count > 0)
                {
                    // Replay starts where the server stopped inside the acknowledged input, its
                    // time plus appliedSeconds, but never earlier than half a second ago.
                    float at = index >= 0 ? history[0].Time + appliedSeconds : history[0].Time;
                    at = Mathf.Max(at, now - MaxReplaySeconds);
                    float end = now; Vector2 current = history[0].Input;
                    // E.g. at = 1.00, samples at 1.02 and 1.05, now 1.08: the running input is
                    // simulated for 0.02 s, then 0.03 s, then the 1.05 input for 0.03 s after the
                    // loop.
                    foreach (InputSample sample in history)
                    {
                        if (sample.Time <= at) { current = sample.Input; continue; }
                        if (sample.Time >= end) break;
                        Simulate(current, sample.Time - at); at = sample.Time; current = sample.Input;
                    }
                    if (end > at) Simulate(current, end - at);
                }
            }
            // A correction above 0.75 units, or one following a stale period, is dropped so the
            // view snaps to the prediction.
            Vector2 delta = rendered - position;
            correction = wasStale || delta.sqrMagnitude > .75f * .75f ? Vector2.zero : delta;
        }

        void Simulate(Vector2 input, float duration)
        {
            // Facing changes only when the input magnitude exceeds 0.1.
            if (input.sqrMagnitude > 0.01f)
                Facing = CharacterMotor2D.FacingFor(input);
            // Steps of fixedDeltaTime with a shorter final step; a remainder under 1e-5 s is
            // discarded.
            while (duration > 1e-5f)
            {
                float step = Mathf.Min(duration, Time.fixedDeltaTime);
                Vector2 velocity = motor.StepVelocity(Velocity, input, step);
                // Velocity is passed by reference so Sweep can remove the component pushing into a
                // surface.
                position = Sweep(position, velocity * step, ref velocity);
                Velocity = velocity;
                duration -= step;
            }
        }

        Vector2 Sweep(Vector2 from, Vector2 delta, ref Vector2 velocity)
        {
            // The cast uses the capsule's world size (absolute scale) and its offset scaled with
            // sign.
            Vector2 scale = capsule.transform.lossyScale,
                size = Vector2.Scale(capsule.size, new Vector2(Mathf.Abs(scale.x), Mathf.Abs(scale.y))),
                offset = Vector2.Scale(capsule.offset, scale);
            for (int pass = 0; pass < 3 && delta.sqrMagnitude > 1e-8f; pass++)
            {
                float distance = delta.magnitude; Vector2 direction = delta / distance;
                int count = Physics2D.CapsuleCast(from + offset, size, capsule.direction, 0f,
                    direction, filter, hits, distance + Skin);
                int best = -1; float nearest = distance + Skin;
                for (int i = 0; i < count; i++)
                {
                    RaycastHit2D hit = hits[i];
                    // Skips the capsule itself, non-static rigidbodies, surfaces not facing the
                    // motion, and hits no nearer than the best so far.
                    if (hit.collider == capsule || (hit.rigidbody != null && hit.rigidbody.bodyType != RigidbodyType2D.Static) ||
                        Vector2.Dot(direction, hit.normal) >= -1e-4f || hit.distance >= nearest) continue;
                    best = i; nearest = hit.distance;
                }
                if (best < 0) { from += delta; break; }
                // Stops Skin short of the hit surface.
                float travel = Mathf.Max(0f, nearest - Skin);
                from += direction * travel; Vector2 normal = hits[best].normal;
                // Removes only the inward part: a remaining move (1,-1) against normal (0,1)
                // becomes (1,0), a slide along the floor.
                delta -= direction * travel; delta -= normal * Mathf.Min(0f, Vector2.Dot(delta, normal));
                velocity -= normal * Mathf.Min(0f, Vector2.Dot(velocity, normal));
            }
            return from;
        }

        struct InputSample { public uint Sequence; public float Time; public Vector2 Input; }
    }
}
