using System.Collections.Generic;

namespace Actor.Networking
{
    /// <summary>The broadcast frames sent to one observer and not yet acknowledged: at most a few in flight.</summary>
    internal sealed class BroadcastDeliveryWindow
    {
        const int Capacity = 4;
        readonly SortedDictionary<ulong, double> inFlight = new();
        ulong newest;
        internal int Count => inFlight.Count;
        internal int PeakCount { get; private set; }
        internal bool CanSend => inFlight.Count < Capacity;

        internal bool RecordSent(ulong sequence, double sentAt)
        {
            // Sequences must strictly increase. Because newest starts at 0, sequence 0 is never
            // accepted, and nothing is recorded while four frames are in flight.
            if (!CanSend || sequence <= newest) return false;
            newest = sequence;
            inFlight[sequence] = sentAt;
            if (inFlight.Count > PeakCount) PeakCount = inFlight.Count;
            return true;
        }

        /// <summary>An acknowledgement retires its frame and every older one still in flight.</summary>
        internal bool TryAcknowledge(ulong sequence, double now, out int retired, out double rttSeconds)
        {
            retired = 0; rttSeconds = 0;
            // An ack for a frame that was already retired or never sent returns false.
            if (!inFlight.TryGetValue(sequence, out double sentAt)) return false;
            rttSeconds = now - sentAt;
            // Acking 7 with 5, 6 and 7 in flight retires all three. The keys are copied first
            // because removing entries while enumerating the dictionary would throw. RTT comes
            // from the acked frame alone.
            foreach (var old in new List<ulong>(inFlight.Keys)) if (old <= sequence) { inFlight.Remove(old); retired++; }
            return true;
        }
    }

    /// <summary>Splits the server's frames into the authority's ticks (30 Hz) and the observers' (10 Hz), one kind a frame.</summary>
    internal sealed class BroadcastDeliveryCadence
    {
        double authorityAt, observerAt;
        internal (bool Authority, bool Observer) Take(double now)
        {
            // The observer check comes first, so when both are due the observer frame wins and the
            // authority tick waits for the next call.
            if (now >= observerAt) { observerAt = now + 1.0 / 10; return (false, true); }
            if (now >= authorityAt) { authorityAt = now + 1.0 / 30; return (true, false); }
            return (false, false);
        }
    }
}
