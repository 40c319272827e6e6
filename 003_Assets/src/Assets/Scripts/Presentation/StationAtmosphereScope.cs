/*
 * Holds a match, connection and epoch identity that requires session and observer ids only for
 * observers, and eases a fog value upward toward its allowed limit; the two parts share no state.
 */
using System;
using UnityEngine;

namespace Actor.Presentation
{
    internal readonly struct StationAtmosphereScope
    {
        internal readonly string Match;
        internal readonly string Session;
        internal readonly string ObserverId;
        internal readonly ulong Connection;
        internal readonly ulong Epoch;
        internal readonly bool Observer;
        internal StationAtmosphereScope(string match, ulong connection, ulong epoch, bool observer, string session = "", string observerId = "")
        { Match = match; Connection = connection; Epoch = epoch; Observer = observer; Session = session; ObserverId = observerId; }
        /// <summary>
        /// An observer is valid only with both a session and an observer id, while a non-observer
        /// ignores those fields.
        /// </summary>
        internal bool Valid => !string.IsNullOrEmpty(Match) && Connection > 0 && Epoch > 0 && (!Observer || !string.IsNullOrEmpty(Session) && !string.IsNullOrEmpty(ObserverId));
        /// <summary>
        /// Two default scopes never match, because each side must be valid.
        /// </summary>
        internal bool Matches(StationAtmosphereScope other) => Valid && other.Valid && Connection == other.Connection && Epoch == other.Epoch && Observer == other.Observer && StationAtmosphereRules.SamePublicMatch(Match, other.Match) && (!Observer || string.Equals(Session, other.Session, StringComparison.Ordinal) && string.Equals(ObserverId, other.ObserverId, StringComparison.Ordinal));
    }
    internal static class TemporalFogRules
    {
        internal static float Step(float allowed, float previous, float seconds, bool reset)
        {
            if (!float.IsFinite(allowed) || allowed <= 0) return 0;
            // A reset, a bad previous value or a gap over 0.2 seconds jumps straight to the
            // allowed value.
            if (reset || !float.IsFinite(previous) || previous < 0 || !float.IsFinite(seconds) || seconds > 0.2f) return allowed;
            // A drop in the limit applies at once, so only rises are smoothed.
            if (previous >= allowed) return allowed;
            if (seconds <= 0) return previous;
            // The gap closes exponentially with a 0.075-second time constant: from 0 toward 1, a
            // 0.075-second step gives about 0.632.
            return Math.Min(allowed, previous + (allowed - previous) * (float)(1 - Math.Exp(-seconds / 0.075)));
        }
    }
}
