/*
 * Holds server rules for station signals. Validate checks a request in a fixed order and returns
 * the first rejection. Create builds the authoritative event for the main hall, with text taken
 * from Message.
 */
using System;
using QuabeTra.ActorProtocol.V1;

namespace Actor.Networking
{
    internal static class StationSignalRules
    {
        internal enum Rejection : byte
        {
            None,
            Unavailable,
            NotAuthorized,
            TooFar,
            Cooldown,
            InvalidAction
        }

        /// <summary>
        /// The cooldowns and radius are in seconds and world units; Validate compares the radius
        /// squared.
        /// </summary>
        internal const double PlayerCooldownSeconds = 2.0;
        internal const double StationCooldownSeconds = 0.75;
        internal const double InteractionRadius = 1.6;
        internal const int MaxMessageUtf8Bytes = 256;
        internal const string MainHall = "main-hall";

        /// <summary>
        /// Callers get ready times and squared distance precomputed. Only the first failing check
        /// is reported, so a request that is both unauthorized and too far returns NotAuthorized.
        /// </summary>
        internal static Rejection Validate(
            bool consoleAvailable,
            bool approvedOwner,
            bool inMainHall,
            double squaredDistance,
            double now,
            double ownerReadyAt,
            double stationReadyAt,
            byte kind)
        {
            if (!consoleAvailable) return Rejection.Unavailable;
            if (!approvedOwner || !inMainHall) return Rejection.NotAuthorized;
            // The raw kind must be 1 or 2.
            if (kind != 1 && kind != 2) return Rejection.InvalidAction;
            // With radius 1.6 the limit is 2.56: 2.56 passes, 2.57 or NaN is TooFar.
            if (!Finite(squaredDistance) || squaredDistance < 0 ||
                squaredDistance > InteractionRadius * InteractionRadius) return Rejection.TooFar;
            // now must be at least both ready times; equal passes, and a non-finite time counts as
            // cooldown.
            if (!Finite(now) || !Finite(ownerReadyAt) || !Finite(stationReadyAt) ||
                now < ownerReadyAt || now < stationReadyAt) return Rejection.Cooldown;
            return Rejection.None;
        }

        internal static string Message(StationSignalKind kind)
        {
            switch (kind)
            {
                case StationSignalKind.RoutineNotice: return "Routine station status update.";
                case StationSignalKind.UrgentRecall:
                    return "All available personnel must return to Main Hall immediately.";
                // Any other kind throws, which Create passes through.
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        internal static StationSignalEvent Create(
            StationSignalKind kind,string sourceActorId,long serverUnixMs,ulong revision)
        {
            // The source id must be non-blank and at most 64 UTF-16 chars, the time positive and
            // the revision nonzero.
            if (string.IsNullOrWhiteSpace(sourceActorId) || sourceActorId.Length > 64 ||
                serverUnixMs <= 0 || revision == 0)
                throw new ArgumentException(
                    "A station signal requires authoritative identity, time and revision.");
            // SignalId is a fresh 32-hex-digit Guid; the target room and audience are fixed.
            return new StationSignalEvent
            {
                SignalId = Guid.NewGuid().ToString("N"),
                SignalKind = kind,
                SourceActorId = sourceActorId,
                TargetRoomId = MainHall,
                Message = Message(kind),
                ServerUnixMs = serverUnixMs,
                Audience = StationSignalAudience.StationWide,
                ServerRevision = revision
            };
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
