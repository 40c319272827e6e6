/*
 * Tracks player seats and resume credentials in memory, keyed by actor id. TryAdmit either seats a
 * fresh join in the lowest free slot or lets a disconnected binding resume within its grace
 * period. Disconnected starts that grace period or forfeits it, and Revoke clears a binding's
 * credentials. Credential gives the current credential a two-minute expiry, and Acknowledge
 * retires the superseded one once the client confirms. Each resume increments Generation and
 * rotates to a new credential id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Actor.Contracts;

namespace Actor.Networking
{
    /// <summary>
    /// Runtime admission authority. A fresh join takes a free seat; a resume reclaims a
    /// disconnected binding within its grace period using the current or the immediately
    /// superseded credential.
    /// </summary>
    internal sealed class ResumeAdmissionRegistry
    {
        internal sealed class Binding
        {
            internal string Actor = "", Name = "";
            /// <summary>
            /// Generation rises by one on each resume; the Previous fields hold the credential
            /// replaced by the latest resume that used the current one.
            /// </summary>
            internal ulong Generation, ClientId, PreviousGeneration;
            internal string CredentialId = "", PreviousCredentialId = "";
            internal int Slot;
            internal bool Connected, CredentialAcknowledged;
            /// <summary>
            /// Milliseconds on the caller's clock; CredentialExpiresAt stays 0 until Credential is
            /// called, so a new credential cannot resume before it has been issued.
            /// </summary>
            internal long GraceUntil, PreviousExpiresAt, CredentialExpiresAt;

            /// <summary>
            /// A fixed text, so logging a binding does not print its fields.
            /// </summary>
            public override string ToString() { return "ResumeBinding [private]"; }
        }
        private readonly int capacity;
        private readonly long graceMs;
        private readonly Dictionary<string, Binding> bindings = new Dictionary<string, Binding>();
        internal IEnumerable<Binding> Bindings => bindings.Values;

        internal ResumeAdmissionRegistry(int capacity, long graceMs)
        {
            if (capacity < 2 || capacity > 16 || graceMs < 1000 || graceMs > 120000)
                throw new ArgumentException("Invalid admission limits.");
            this.capacity = capacity; this.graceMs = graceMs;
        }
        internal Binding Find(string actor) { return actor != null && bindings.TryGetValue(actor, out var x) ? x : null; }

        internal bool TryAdmit(JoinTicketClaims claims, ulong clientId, long now, out Binding result, out string reason)
        {
            result = null; reason = "resume_unavailable";
            // The actor id must be a 32-digit GUID in "N" form; failures here report
            // resume_unavailable.
            if (claims == null || !Guid.TryParseExact(claims.actorId, "N", out _) ||
                !JoinTicketCodec.IsPlayerNameValid(claims.playerName)) return false;
            if (!claims.resume)
            {
                // A fresh join must claim generation 1 and carry no resume fields.
                if (claims.connectionGeneration != 1 || claims.resumeGeneration != 0 || !string.IsNullOrEmpty(claims.resumeCredentialId)) return false;
                // Removes disconnected bindings whose grace has ended, including forfeited ones
                // with GraceUntil 0.
                foreach (string stale in bindings.Where(x => !x.Value.Connected && x.Value.GraceUntil <= now).Select(x => x.Key).ToList()) bindings.Remove(stale);
                // room_full also covers an actor id that is already bound, and a hard limit of 32
                // entries.
                if (bindings.ContainsKey(claims.actorId) || bindings.Count >= 32 ||
                    bindings.Values.Count(x => x.Connected || x.GraceUntil > now) >= capacity) { reason = "room_full"; return false; }
                // Held seats number fewer than capacity and each has its own slot, so a free index
                // always exists.
                int seat = Enumerable.Range(0, capacity).First(i => !bindings.Values.Any(x => x.Slot == i && (x.Connected || x.GraceUntil > now)));
                result = new Binding { Actor = claims.actorId, Name = claims.playerName, Generation = 1, ClientId = clientId, Slot = seat,
                    CredentialId = Guid.NewGuid().ToString("N"), Connected = true };
                bindings.Add(result.Actor, result); claims.connectionGeneration = 1;
                reason = "";
                return true;
            }
            if (!bindings.TryGetValue(claims.actorId, out Binding b) || b.Name != claims.playerName ||
                b.Connected || b.GraceUntil <= now || b.Generation == ulong.MaxValue) return false;
            // Resuming with the current credential requires its generation, its id and an
            // unexpired issue.
            bool current = claims.resumeGeneration == b.Generation && claims.resumeCredentialId == b.CredentialId && b.CredentialExpiresAt > now;
            // Only the immediately superseded password remains valid, and only before its bounded grace expires.
            bool previous = !b.CredentialAcknowledged && claims.resumeGeneration == b.PreviousGeneration &&
                claims.resumeCredentialId == b.PreviousCredentialId && b.PreviousExpiresAt > now;
            if (!current && !previous) return false;
            // Only a resume with the current credential moves it to Previous; e.g. generation 3
            // becomes previous 3 and the binding moves to 4.
            if (current) { b.PreviousCredentialId = b.CredentialId; b.PreviousGeneration = b.Generation; b.PreviousExpiresAt = b.CredentialExpiresAt; }
            b.Generation++; b.ClientId = clientId; b.Connected = true; b.GraceUntil = 0;
            // The new credential cannot be used until Credential sets its expiry.
            b.CredentialAcknowledged = false; b.CredentialId = Guid.NewGuid().ToString("N"); b.CredentialExpiresAt = 0;
            claims.connectionGeneration = b.Generation; result = b;
            reason = "";
            return true;
        }

        /// <summary>Called for every connection close. A binding without a credential forfeits its grace.</summary>
        internal void Disconnected(ulong clientId, long now, bool forfeited = false)
        {
            // Assumes at most one connected binding per client id; SingleOrDefault throws if there
            // are more.
            Binding b = bindings.Values.SingleOrDefault(x => x.Connected && x.ClientId == clientId);
            if (b == null) return;
            // A revoked binding has an empty credential, so its disconnect always forfeits grace.
            forfeited |= b.CredentialId.Length == 0;
            b.Connected = false;
            // A forfeited binding gets GraceUntil 0, so the next fresh join prunes it.
            b.GraceUntil = forfeited ? 0 : now + graceMs;
            if (forfeited) Revoke(b.Actor);
        }
        internal void Revoke(string actor)
        {
            Binding b = Find(actor); if (b == null) return;
            // Connection state is untouched; only credentials and grace are cleared.
            b.CredentialId = ""; b.PreviousCredentialId = ""; b.CredentialExpiresAt = b.PreviousExpiresAt = b.GraceUntil = 0;
        }
        internal bool Acknowledge(string actor, ulong generation, ulong clientId)
        {
            Binding b = Find(actor);
            // Only the connected client at the current generation can confirm.
            if (b == null || !b.Connected || b.ClientId != clientId || b.Generation != generation) return false;
            b.CredentialAcknowledged = true; b.PreviousCredentialId = ""; b.PreviousExpiresAt = 0;
            return true;
        }
        /// <summary>Issues the current resume credential of a connected binding, valid for two minutes.</summary>
        internal ResumeCredentialClaims Credential(string actor, string match, string gameVersion, string protocolVersion, long now)
        {
            // Returns null for disconnected or revoked bindings.
            Binding b = Find(actor); if (b == null || !b.Connected || b.CredentialId.Length == 0) return null;
            b.CredentialExpiresAt = now + 120000;
            // expiresAt is in seconds, while the stored expiry is in milliseconds.
            return new ResumeCredentialClaims { matchId = match, actorId = actor, playerName = b.Name,
                generation = b.Generation, credentialId = b.CredentialId, expiresAt = b.CredentialExpiresAt / 1000,
                gameVersion = gameVersion, protocolVersion = protocolVersion };
        }
    }
}
