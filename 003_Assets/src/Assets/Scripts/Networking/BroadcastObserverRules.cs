/*
 * Decides which clients may observe a broadcast session, keeping state that persists across calls.
 * Admit checks a scope and a one-time nonce, then binds the client to a copy of the scope. At most
 * two bindings exist at once, and a generation per session-and-observer pair must rise strictly.
 * Revoke reports a session's bound clients but leaves their bindings, which need Remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeTra.ActorProtocol.V1;

namespace Actor.Networking
{
    internal sealed class BroadcastObserverRules
    {
        private readonly Dictionary<ulong, Binding> active = new Dictionary<ulong, Binding>();
        private readonly Dictionary<string, ulong> generations = new Dictionary<string, ulong>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> nonces = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly HashSet<string> revokedSessions = new HashSet<string>(StringComparer.Ordinal);
        internal sealed class Binding { internal ulong Client; internal BroadcastScope Scope; }
        internal IEnumerable<Binding> Active => active.Values;
        internal bool Contains(ulong client) => active.ContainsKey(client);
        internal Binding Find(ulong client) => active.TryGetValue(client, out var value) ? value : null;
        internal bool Admit(ulong client, BroadcastScope scope, string nonce, long expiresSeconds, long nowSeconds)
        {
            // Nonces whose expiry is at or before now are pruned first, so the 128-nonce cap and
            // the replay check count only live nonces.
            var expired = nonces.Where(p => p.Value <= nowSeconds).Select(p => p.Key).ToArray();
            foreach (var stale in expired) nonces.Remove(stale);
            // The expiry must fall in (now, now + 60], so with now = 1000, 1060 passes and 1000 or
            // 1061 fails. An observer or session already bound to any client also blocks
            // admission.
            if (!ValidScope(scope) || !Id(nonce) || expiresSeconds <= nowSeconds || expiresSeconds > nowSeconds + 60 ||
                revokedSessions.Contains(scope.BroadcastSessionId) || revokedSessions.Count >= 128 || active.Count >= 2 || active.ContainsKey(client) ||
                nonces.ContainsKey(nonce) || nonces.Count >= 128 ||
                active.Values.Any(p => p.Scope.ObserverId == scope.ObserverId || p.Scope.BroadcastSessionId == scope.BroadcastSessionId)) return false;
            var key = scope.BroadcastSessionId + ":" + scope.ObserverId;
            // Generations outlive bindings: with 3 stored for a key, generation 3 is refused and 4
            // is accepted. Keys are never removed, so a new key is refused once 128 exist.
            if ((generations.TryGetValue(key, out var generation) && scope.ConnectionGeneration <= generation) ||
                (!generations.ContainsKey(key) && generations.Count >= 128)) return false;
            nonces.Add(nonce, expiresSeconds);
            generations[key] = scope.ConnectionGeneration;
            active.Add(client, new Binding { Client = client, Scope = scope.Clone() });
            return true;
        }
        internal void Remove(ulong client) => active.Remove(client);
        internal ulong[] Revoke(string session)
        {
            if (!Id(session)) return Array.Empty<ulong>();
            var clients = active.Values.Where(b => b.Scope.BroadcastSessionId == session).Select(b => b.Client).ToArray();
            // Past 128 revoked sessions nothing more is recorded, and Admit then refuses every
            // scope.
            if (revokedSessions.Count < 128) revokedSessions.Add(session);
            return clients;
        }
        internal static bool Id(string value) => Guid.TryParseExact(value, "N", out _);
        /// <summary>
        /// Ids must parse as 32-digit GUIDs in format "N", with no hyphens. ViewEpoch only has to
        /// be non-zero.
        /// </summary>
        internal static bool ValidScope(BroadcastScope scope) => scope != null && Id(scope.MatchId) && Id(scope.BroadcastSessionId) && Id(scope.ObserverId) &&
            scope.ConnectionGeneration > 0 && scope.ConnectionGeneration <= 1000000 && scope.ViewEpoch != 0;
        internal static bool SameScope(BroadcastScope a, BroadcastScope b) => a != null && b != null && a.Equals(b);
    }
}
