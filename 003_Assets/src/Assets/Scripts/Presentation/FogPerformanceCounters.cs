/*
 * Collects per-frame fog timing samples in fixed-size ring buffers and turns them into a
 * serializable report. Record is called once per frame with a timestamp in seconds. It rejects
 * invalid or out-of-order input, writes the frame interval and four measurements at one shared
 * cursor, and updates running totals and maxima that span every accepted frame. Snapshot copies
 * those totals into a Report and uses Summarize to compute nearest-rank percentiles over only the
 * most recent Capacity samples.
 */
using System;

namespace Actor.Presentation
{
    internal sealed class FogPerformanceCounters
    {
        /// <summary>
        /// Ring size shared by the five sample arrays; they use one cursor, so slot i in each array
        /// belongs to the same frame.
        /// </summary>
        internal const int Capacity = 4096;
        private readonly double[] frame = new double[Capacity];
        private readonly double[] fog = new double[Capacity];
        private readonly double[] geometry = new double[Capacity];
        private readonly double[] upload = new double[Capacity];
        private readonly double[] lag = new double[Capacity];
        /// <summary>
        /// count is how many slots hold data and stops at Capacity; cursor is the next slot to be
        /// overwritten.
        /// </summary>
        private int count, cursor;
        /// <summary>
        /// Lifetime totals that the ring never trims, so they cover all accepted frames, not just
        /// the last Capacity.
        /// </summary>
        private long frames, updates, rays, moving, frameDeadlineMisses;
        /// <summary>
        /// first and last are the timestamps of the first and the latest accepted frame; they give
        /// the report's duration.
        /// </summary>
        private double first, last, maxFog, maxFrame;

        internal void Record(double at, double fogMs, double geometryMs,
            double uploadMs, int rayCount, bool refreshed,
            bool sightChanged, double lagPixels)
        {
            // Finite timestamps, bounded ray counts and non-negative durations only.
            if (!double.IsFinite(at) || at < 0 || !Finite(fogMs) ||
                !Finite(geometryMs) || !Finite(uploadMs) ||
                !Finite(lagPixels) || rayCount < 0 || rayCount > 193)
                return;
            // Timestamps may not go backwards; an equal timestamp is accepted and records a zero
            // interval.
            if (frames > 0 && at < last) return;
            // Interval in milliseconds since the previous accepted frame; for example, at = 10.020
            // after 10.000 gives 20 ms. The first frame has no predecessor, so it stores NaN,
            // which Summarize later drops.
            double frameInterval = frames == 0 ? double.NaN : (at - last) * 1000.0;
            if (frames == 0) first = at;
            else
            {
                maxFrame = Math.Max(maxFrame, frameInterval);
                // Anything above this threshold is counted as a deadline miss; the 20 ms example
                // above is counted.
                if (frameInterval > 16.71666666666667) frameDeadlineMisses++;
            }
            frame[cursor] = frameInterval;
            fog[cursor] = fogMs;
            geometry[cursor] = geometryMs;
            upload[cursor] = uploadMs;
            lag[cursor] = lagPixels;
            // Once 4096 frames have been recorded, the cursor wraps to 0 and overwrites the oldest
            // sample while count stays at Capacity.
            cursor = (cursor + 1) % Capacity;
            count = Math.Min(count + 1, Capacity);
            frames++;
            if (refreshed) updates++;
            if (sightChanged) moving++;
            rays += rayCount;
            last = at;
            maxFog = Math.Max(maxFog, fogMs);
        }

        /// <summary>
        /// Accepts only finite, non-negative values; it validates input here and filters out the
        /// NaN first interval in Summarize.
        /// </summary>
        private static bool Finite(double value) =>
            double.IsFinite(value) && value >= 0;

        [Serializable] internal sealed class Distribution
        {
            public int count;
            public double p50, p95, p99, max;
        }

        [Serializable] internal sealed class Report
        {
            public string schema = "actor.fog-performance.v1";
            public string algorithm = "human-current-eye-v1";
            public string timing = "";
            public long active_frames;
            public long geometry_updates;
            public long actual_sight_queries;
            public long moving_frames;
            public long frames_over_16_72_ms;
            public double duration_seconds;
            public double geometry_updates_per_second;
            public double sight_queries_per_second;
            public double max_fog_cpu_ms_all_frames;
            public double max_frame_interval_ms_all_frames;
            public string scope = "active Human fog LateUpdate; percentiles from most recent 4096 frames; no GPU or gameplay acceptance";
            public Distribution frame_interval_ms = new Distribution();
            public Distribution fog_cpu_ms = new Distribution();
            public Distribution geometry_cpu_ms = new Distribution();
            public Distribution mesh_upload_cpu_ms = new Distribution();
            public Distribution eye_lag_pixels = new Distribution();
        }

        internal Report Snapshot(bool legacyTiming)
        {
            // Measured from the first to the latest timestamp; with one frame it is 0, so both
            // rates report 0 rather than dividing by zero.
            double seconds = Math.Max(0, last - first);
            return new Report
            {
                timing = legacyTiming ? "legacy30" : "per-render-moving",
                active_frames = frames,
                geometry_updates = updates,
                actual_sight_queries = rays,
                moving_frames = moving,
                frames_over_16_72_ms = frameDeadlineMisses,
                duration_seconds = seconds,
                geometry_updates_per_second = seconds > 0 ? updates / seconds : 0,
                sight_queries_per_second = seconds > 0 ? rays / seconds : 0,
                max_fog_cpu_ms_all_frames = maxFog,
                max_frame_interval_ms_all_frames = maxFrame,
                frame_interval_ms = Summarize(frame),
                fog_cpu_ms = Summarize(fog),
                geometry_cpu_ms = Summarize(geometry),
                mesh_upload_cpu_ms = Summarize(upload),
                eye_lag_pixels = Summarize(lag)
            };
        }

        /// <summary>
        /// Takes the first count slots (their ring order does not matter once sorted), drops
        /// non-finite values, sorts them and picks nearest-rank percentiles. Example: valid = 10
        /// gives p50 = sorted[4], p95 = sorted[9] and p99 = sorted[9]. With no valid samples it
        /// returns an all-zero Distribution.
        /// </summary>
        private Distribution Summarize(double[] values)
        {
            double[] sorted = new double[count];
            int valid = 0;
            for (int i = 0; i < count; i++)
                if (Finite(values[i])) sorted[valid++] = values[i];
            Array.Sort(sorted, 0, valid);
            if (valid == 0) return new Distribution();
            double At(double q) => sorted[Math.Max(0, (int)Math.Ceiling(valid * q) - 1)];
            return new Distribution
            {
                count = valid, p50 = At(.50), p95 = At(.95),
                p99 = At(.99), max = sorted[valid - 1]
            };
        }
    }
}
