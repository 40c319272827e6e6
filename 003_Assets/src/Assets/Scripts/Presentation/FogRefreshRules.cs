/*
 * Pure timing rules for when fog geometry is rebuilt, when the next idle rebuild falls due and how
 * much of a fog opening is shown.
 */
using System;

namespace Actor.Presentation
{
    internal static class FogRefreshRules
    {
        internal const double IdleInterval = 1d / 30d;

        /// <summary>
        /// A reached deadline always forces a refresh. Otherwise only a non-observer using
        /// per-frame timing refreshes early: before initialization, when sight changed, or while
        /// opening.
        /// </summary>
        internal static bool Refresh(
            bool observer,
            bool legacyTiming,
            bool initialized,
            bool sightChanged,
            bool opening,
            double now,
            double deadline) =>
            now >= deadline ||
            (!observer && !legacyTiming && (!initialized || sightChanged || opening));

        /// <summary>
        /// Keeps idle refreshes on a 1/30 s grid anchored at the old deadline. Example: deadline
        /// 1.0 and now 1.05 give floor(1.5) + 1 = 2 steps, so the result is about 1.0667. A missing
        /// deadline, or one more than 0.2 s behind, restarts the grid at now.
        /// </summary>
        internal static double NextIdleDeadline(double now, double deadline)
        {
            if (!double.IsFinite(now))
                throw new ArgumentOutOfRangeException(nameof(now));
            if (!double.IsFinite(deadline) || deadline <= 0.0 || now - deadline > 0.2)
                return now + IdleInterval;
            if (deadline > now)
                return deadline;
            double next = deadline +
                (Math.Floor((now - deadline) / IdleInterval) + 1.0) * IdleInterval;
            return next > now ? next : now + IdleInterval;
        }

        /// <summary>
        /// Returns 0 for invalid input. It returns allowed when displayed is within 0.0001 below it
        /// or at or above it; otherwise it returns the smaller of the two.
        /// </summary>
        internal static float FinishOpening(float allowed, float displayed)
        {
            if (!float.IsFinite(allowed) || allowed <= 0f ||
                !float.IsFinite(displayed) || displayed < 0f)
                return 0f;
            return allowed - displayed <= 0.0001f
                ? allowed
                : Math.Min(allowed, displayed);
        }
    }
}
