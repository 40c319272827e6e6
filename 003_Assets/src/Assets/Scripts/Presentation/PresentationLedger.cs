/*
 * Accepts each presentation event id once per match and keeps a bounded window of the most recent
 * ids.
 */
using System;
using System.Collections.Generic;

namespace Actor.Presentation
{
    // Accept the recipient's rendering validity once and reject replays.
    public sealed class PresentationLedger
    {
        readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        readonly Queue<string> order = new Queue<string>();
        string match = "";
        public int Count => seen.Count;

        public bool Accept(string expectedMatch, string self, string eventMatch,
            string recipient, string id, string bodyId, string victim,
            float x, float y, long at, long now)
        {
            // Rejects events for another match or recipient, ids that are not 32-digit hex GUIDs,
            // and times more than 3000 before or 1000 after now (in the same units as now).
            if (string.IsNullOrEmpty(expectedMatch) || expectedMatch != eventMatch ||
                string.IsNullOrEmpty(self) || self != recipient ||
                !Guid.TryParseExact(id, "N", out _) ||
                !Guid.TryParseExact(bodyId, "N", out _) ||
                string.IsNullOrEmpty(victim) || victim.Length > 128 ||
                !float.IsFinite(x) || !float.IsFinite(y) ||
                at <= 0 || at > now + 1000 || at < now - 3000)
                return false;
            // A new match resets the history, so ids seen in an earlier match do not block events
            // in this one.
            if (match != expectedMatch)
            {
                seen.Clear();
                order.Clear();
                match = expectedMatch;
            }
            if (!seen.Add(id)) return false;
            order.Enqueue(id);
            while (order.Count > 256) seen.Remove(order.Dequeue());
            return true;
        }
    }
}
