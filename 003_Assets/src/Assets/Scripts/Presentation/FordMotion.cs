/*
 * Encodes, decodes and paces a client-to-host movement exchange. Clients pack each new stick input
 * with several earlier ones, so a lost packet is covered by the next. The host's Inbox stores them
 * by sequence and releases a few per simulation tick, repeating or skipping inputs as gaps and
 * backlogs require. The host answers with state packets: a header carrying the acknowledged
 * sequence, then one row per actor. On the receiving side, Playout turns arrival times into a
 * delayed playback tick, and each actor's Track interpolates its stored poses at that tick. Both
 * directions must share the same epoch and version byte, or packets are rejected.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Actor.Presentation
{
    /// <summary>Compact authoritative movement protocol. Clients send sequenced, repeated inputs; the host replies with
    /// the newest acknowledged sequence and authoritative poses.</summary>
    internal static class FordMotion
    {
        /// <summary>
        /// Hz is ticks per second, and History is the ring size that every sequence is indexed
        /// modulo. MaxStepsPerTick bounds catch-up to three inputs per tick, and MaxDeferredTicks
        /// bounds how much catch-up can accumulate.
        /// </summary>
        internal const int Hz = 30, Repeat = 4, History = 128, MaxActors = 48, RecoveryHistory = 36, MaxDeferredTicks = 24, MaxStepsPerTick = 3;
        /// <summary>Movement per tick: one unit per second.</summary>
        internal const float Step = 1f / Hz;
        /// <summary>
        /// Input packets use bytes 0 to 9 (version, sequence, repeat, epoch). State rows start at
        /// byte 20, so a full 48-actor packet is 20 + 48 * 12 = 596 bytes.
        /// </summary>
        internal const int Header = 20, Row = 12, InputHeader = 10;
        /// <summary>
        /// Overlays a float and an int at the same offset so a float's raw bits can be written as
        /// an int and read back unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)] private struct Bits { [FieldOffset(0)] internal float f; [FieldOffset(0)] internal int i; }
        private const byte Version = 2;

        /// <summary>
        /// Little-endian: the lowest byte goes first, independent of the machine's byte order.
        /// </summary>
        internal static void PutInt(byte[] b, int p, int n) { b[p] = (byte)n; b[p + 1] = (byte)(n >> 8); b[p + 2] = (byte)(n >> 16); b[p + 3] = (byte)(n >> 24); }
        internal static int GetInt(byte[] b, int p) { return b[p] | b[p + 1] << 8 | b[p + 2] << 16 | b[p + 3] << 24; }
        private static void PutFloat(byte[] b, int p, float x) { var v = new Bits { f = x }; PutInt(b, p, v.i); }
        private static float GetFloat(byte[] b, int p) { var v = new Bits { i = GetInt(b, p) }; return v.f; }

        /// <summary>Quantized stick vector.</summary>
        internal readonly struct Axis
        {
            internal readonly sbyte x, y;
            internal Axis(sbyte x, sbyte y) { this.x = x; this.y = y; }
            /// <summary>
            /// The vector is clamped to unit length before scaling to -127..127. For example, (1,
            /// 1) becomes about (0.707, 0.707), which rounds to (90, 90).
            /// </summary>
            internal static Axis Of(Vector2 v) { v = Vector2.ClampMagnitude(v, 1); return new Axis((sbyte)Mathf.RoundToInt(v.x * 127), (sbyte)Mathf.RoundToInt(v.y * 127)); }
            /// <summary>
            /// The result is clamped again because received bytes can reach -128, which would
            /// otherwise give a component slightly past -1.
            /// </summary>
            internal Vector2 Direction => Vector2.ClampMagnitude(new Vector2(x / 127f, y / 127f), 1f);
        }

        internal struct Input { internal int seq; internal Axis axis; internal Vector2 end; internal float speed; internal double at; }

        /// <summary>Buffers sequenced inputs received from a client and releases them tick by tick; a short gap repeats
        /// the previous input.</summary>
        internal sealed class Inbox
        {
            /// <summary>
            /// ack is the newest sequence already consumed, and latest is the newest received, so
            /// latest - ack inputs are pending. guessed counts consecutive ticks filled without a
            /// real input.
            /// </summary>
            internal int ack, latest;
            internal int guessed;
            private Axis prior;
            internal float residenceMs;
            /// <summary>
            /// unspentTicks counts ticks that passed with nothing to consume while movement was
            /// expected; later ticks may consume extra inputs to pay it back.
            /// </summary>
            private int unspentTicks, quietTicks;
            private float previousSpeed;
            private readonly Input[] ring = new Input[History];

            internal bool Offer(byte[] b, int n, int epoch, double now = 0)
            {
                // A valid packet holds at least one axis pair (12 bytes), and its epoch must
                // match, so packets from another session are dropped.
                if (b == null || n > b.Length || n < 12 || b[0] != Version || GetInt(b, 6) != epoch) return false;
                int first = GetInt(b, 1), repeat = b[5];
                // Rejects stale or implausible headers: an already-consumed newest sequence, a
                // repeat count larger than the sequence itself, a length not exactly 10 + 2 *
                // repeat, or a jump of more than 512 past latest.
                if (first <= ack || first > 0x7FFFFF7F || repeat < 1 || repeat > RecoveryHistory || repeat > first ||
                    n != InputHeader + repeat * 2 || latest > 0 && first > latest + 512) return false;
                // On the first packet, ack is placed just before the oldest carried input. For
                // example, first 10 and repeat 4 gives ack 6, so inputs 7 to 10 are stored.
                if (latest == 0) ack = first - repeat;
                // Pair i holds sequence first - i, because pairs are sent newest first. Entries
                // already stored, already consumed, or older than the ring window are left alone.
                for (int i = repeat - 1; i >= 0; i--)
                {
                    int seq = first - i;
                    if (seq > ack && seq > latest - History && ring[seq % History].seq != seq)
                        ring[seq % History] = new Input { seq = seq, at = now, axis = new Axis((sbyte)b[InputHeader + i * 2], (sbyte)b[InputHeader + 1 + i * 2]) };
                }
                latest = Math.Max(latest, first);
                return true;
            }
            internal int ReadTick(Axis[] steps, float speed, double now)
            {
                // A speed change or a stop discards any catch-up debt, so inputs buffered at one
                // speed are not replayed at another.
                if (speed != previousSpeed || speed <= 0) unspentTicks = 0;
                previousSpeed = speed;
                if (latest <= ack)
                {
                    // After 36 consecutive empty ticks, the client is treated as idle and the debt
                    // is cleared. Otherwise, each empty tick adds one tick of debt, up to 24.
                    quietTicks = Math.Min(quietTicks + 1, RecoveryHistory);
                    if (quietTicks >= RecoveryHistory) unspentTicks = 0;
                    else if (latest > 0 && speed > 0) unspentTicks = Math.Min(MaxDeferredTicks, unspentTicks + 1);
                    return 0;
                }
                quietTicks = 0;
                // Consumes one input, plus up to two more while debt remains. For example, with
                // debt 5 and four pending inputs, three are applied and the debt drops to 5 - 2 =
                // 3.
                int steady = 1 + Math.Min(unspentTicks, MaxStepsPerTick - 1), applied = 0;
                while (applied < steady && latest > ack) steps[applied++] = Consume(now, unspentTicks);
                unspentTicks = Math.Max(0, unspentTicks - (applied - 1));
                // Fully draining the buffer means the client is caught up, so any leftover debt is
                // dropped.
                if (latest == ack) unspentTicks = 0;
                return applied;
            }
            internal Axis Consume(double now = 0, int deferred = 0)
            {
                if (latest <= ack) return default;
                // While standing still, runs of received zero inputs are skipped, so resuming
                // movement is not delayed by queued idle ticks. One pending input is always kept.
                while (latest - ack > 1 && prior.x == 0 && prior.y == 0)
                {
                    var zero = ring[(ack + 1) % History];
                    if (zero.seq != ack + 1 || zero.axis.x != 0 || zero.axis.y != 0) break;
                    ack++;
                }
                // An oversized backlog is cut so that deferred + 2 inputs remain after this one.
                // For example, latest 100, ack 80 and deferred 0 gives ack 97; this call returns
                // 98, leaving 99 and 100.
                if (latest - ack > deferred + 6) ack = latest - deferred - 3;
                int seq = ++ack;
                var packet = ring[seq % History];
                if (packet.seq == seq)
                {
                    // residenceMs is how long the input waited between arrival and use; -1 marks a
                    // tick with no real input.
                    residenceMs = (float)Math.Max(0, (now - packet.at) * 1000.0);
                    prior = packet.axis; guessed = 0;
                    return prior;
                }
                residenceMs = -1f; guessed++;
                // A missing input repeats the previous axis for up to two consecutive ticks, then
                // yields zero so a lost stream stops the actor.
                return guessed <= 2 ? prior : default;
            }
        }

        /// <summary>Input prefix: version, newest sequence, repeat count and epoch, followed by the repeated axis pairs,
        /// newest first.</summary>
        internal static int WriteInputs(byte[] data, Input[] ring, int seq, int epoch, int repeat = Repeat)
        {
            // The count is at least 1, at most 36, and never more than seq. For example, seq 2
            // with repeat 4 sends two pairs. The ring must be indexed by seq % History, as Inbox
            // does.
            int count = Math.Min(seq, Math.Max(1, Math.Min(repeat, RecoveryHistory)));
            data[0] = Version;
            PutInt(data, 1, seq); data[5] = (byte)count; PutInt(data, 6, epoch);
            for (int i = 0; i < count; i++)
            {
                var axis = ring[(seq - i) % History].axis;
                data[InputHeader + i * 2] = (byte)axis.x; data[InputHeader + 1 + i * 2] = (byte)axis.y;
            }
            return InputHeader + count * 2;
        }
        internal static void BeginState(byte[] b, int tick, int count, int epoch)
        {
            // Bytes 5 to 8, which ReadHeader returns as ack, are not written here.
            b[0] = Version; PutInt(b, 1, tick); b[9] = (byte)count; PutInt(b, 10, epoch);
        }

        /// <summary>State prefix: version, tick, newest acknowledged sequence, row count and epoch. Each row is 12 bytes:
        /// actor id, float x and y, quantized facing and a moving flag.</summary>
        internal static bool ReadHeader(byte[] b, int n, int epoch, out int tick, out int ack, out int count)
        { tick = ack = count = 0; if (b == null || n < Header || n > b.Length || b[0] != Version || GetInt(b, 10) != epoch) return false; tick = GetInt(b, 1); ack = GetInt(b, 5); count = b[9]; return tick > 0 && ack >= 0 && count <= MaxActors && n == Header + count * Row; }
        /// <summary>
        /// The id is truncated to one byte, and facing is quantized to the same 8-bit axis form as
        /// inputs.
        /// </summary>
        internal static void WriteRow(byte[] b, int i, Pose p)
        { int o = Header + i * Row; var a = Axis.Of(p.face); b[o] = (byte)p.id; PutFloat(b, o + 1, p.at.x); PutFloat(b, o + 5, p.at.y); b[o + 9] = (byte)a.x; b[o + 10] = (byte)a.y; b[o + 11] = (byte)(p.moving ? 1 : 0); }
        /// <summary>
        /// The pose is filled even when false is returned. Valid rows need an id of 1 to 48,
        /// coordinates in [0, 65536) and a moving byte of 0 or 1.
        /// </summary>
        internal static bool ReadRow(byte[] b, int i, int tick, out Pose pose)
        { int o = Header + i * Row; pose = new Pose { id = b[o], tick = tick, at = new Vector2(GetFloat(b, o + 1), GetFloat(b, o + 5)), face = new Axis((sbyte)b[o + 9], (sbyte)b[o + 10]).Direction, moving = b[o + 11] != 0 }; return pose.id > 0 && pose.id <= MaxActors && pose.at.x >= 0 && pose.at.y >= 0 && pose.at.x < 65536 && pose.at.y < 65536 && b[o + 11] <= 1; }

        internal struct Pose { internal int id, tick; internal Vector2 at, face; internal bool moving; }

        /// <summary>Short history of authoritative poses for one actor, sampled by interpolation with a brief
        /// extrapolation past the newest moving pose.</summary>
        internal sealed class Track
        {
            /// <summary>
            /// Holds the 12 newest poses in a ring; head indexes the newest one.
            /// </summary>
            private readonly Pose[] samples = new Pose[12];
            private int count, head;
            internal int LatestTick => count == 0 ? 0 : samples[head].tick;
            internal void Push(Pose p)
            {
                // Out-of-order or duplicate ticks are ignored, so the ring stays in increasing
                // tick order.
                if (count > 0 && p.tick <= samples[head].tick) return;
                // A jump of more than 32 units (squared distance 1024) clears the history, so the
                // actor is not interpolated across a teleport.
                if (count > 0 && (p.at - samples[head].at).sqrMagnitude > 1024) count = 0;
                head = (head + 1) % samples.Length; samples[head] = p; count = Math.Min(count + 1, samples.Length);
            }
            internal bool Sample(double tick, out Pose result)
            {
                result = default; if (count == 0) return false;
                result = samples[head];
                // Walks back from the newest pose to the first pose at or before the target tick,
                // then blends toward the next newer pose. For example, poses at tick 10 (0,0) and
                // tick 12 (2,0) sampled at 11 give d = 0.5 and (1,0).
                for (int i = 1; i < count; i++)
                {
                    Pose prior = samples[(head + samples.Length - i) % samples.Length];
                    if (prior.tick <= tick)
                    {
                        double d = (tick - prior.tick) / (result.tick - prior.tick);
                        if (d <= 1) result.at = Vector2.Lerp(prior.at, result.at, (float)d);
                        else if (result.moving && i == 1)
                        {
                            float extra = Mathf.Clamp((float)(tick - result.tick), 0, 1f);
                            result.at += Vector2.ClampMagnitude((result.at - prior.at) / (result.tick - prior.tick), 6f) * extra;
                        }
                        return true;
                    }
                    result = prior;
                }
                // A target older than every stored pose returns the oldest one unchanged.
                return true;
            }
        }

        /// <summary>Maps arrival times to a playback tick behind the newest received tick, with a delay that grows with jitter.</summary>
        internal sealed class Playout
        {
            private bool initialized;
            private double anchor, previousArrival, jitter;
            private int last;
            /// <summary>
            /// The delay is 0.95 + 2 * jitter, clamped to 1.15..4 ticks. Zero jitter gives 1.15;
            /// jitter 0.5 gives 1.95.
            /// </summary>
            internal double DelayTicks => Math.Max(1.15, Math.Min(4, 0.95 + jitter * 2));

            /// <summary>
            /// anchor estimates when tick 0 would have arrived, so this is the ticks elapsed since
            /// then, minus the playout delay.
            /// </summary>
            internal double At(double now) { return (now - anchor) * FordMotion.Hz - DelayTicks; }
            internal bool Receive(int tick, double now)
            {
                // Only strictly newer ticks are accepted; returning false lets callers drop late
                // state packets.
                if (initialized && tick <= last) return false;
                double calibrated = now - tick / (double)FordMotion.Hz;
                // The first packet, or one arriving more than a second after the previous, resets
                // timing instead of blending.
                if (!initialized || now - previousArrival > 1)
                {
                    anchor = calibrated; jitter = 0; initialized = true;
                }
                else
                {
                    // Jitter is a running average, with weight 0.1, of how far arrival spacing (in
                    // ticks) differed from tick spacing.
                    double interval = Math.Abs((now - previousArrival) * FordMotion.Hz - (tick - last));
                    jitter += 0.1 * (interval - jitter);
                    // The anchor moves 8% toward the new estimate, but by at most 12 ms earlier or
                    // 1 ms later per packet, so the delay grows quickly and shrinks slowly.
                    anchor += Math.Max(-0.012, Math.Min(0.001, (calibrated - anchor) * 0.08));
                }
                previousArrival = now; last = tick;
                return true;
            }
        }
    }
}
