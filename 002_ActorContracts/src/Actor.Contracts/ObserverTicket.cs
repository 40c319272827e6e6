/*
 * Wraps the JoinTicketCodec format for broadcast observers by adding the "observer-v1." prefix and
 * signing with a key derived from the caller's secret by HMAC over the audience string. Because
 * the signing key is derived, tickets signed this way won't verify under JoinTicketCodec with the
 * raw secret, nor the reverse. Sign and TryVerify each derive a fresh key and zero it once the
 * inner call ends. ClaimsMatch then checks the parsed claims for audience, lobby, versions, a
 * short lifetime and a bounded connection generation.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Actor.Contracts
{
    [Serializable]
    public sealed class ObserverTicketClaims
    {
        public string audience;
        public string lobbyId;
        public string broadcastSessionId;
        public string observerId;
        public string gameVersion;
        public string protocolVersion;
        public long expiresAt;
        public string nonce;
        public ulong connectionGeneration;
        public override string ToString() { return "ObserverTicketClaims [private]"; }
    }

    public static class ObserverTicketCodec
    {
        /// <summary>
        /// This value is both the HMAC input for key derivation and the audience that ClaimsMatch
        /// requires.
        /// </summary>
        public const string Audience = "actor.quabetra.broadcast-observer.v1";
        public const string WirePrefix = "observer-v1.";
        public const int MaximumLifetimeSeconds = 60;
        public const ulong MaximumConnectionGeneration = 1000000UL;

        public static string Sign(string payloadJson, byte[] secret)
        {
            if (secret == null || secret.Length < 32) throw new ArgumentException("Invalid observer signing key.");
            // The 700-byte cap keeps the output verifiable: 700 bytes encode to 934 base64url
            // characters, plus '.' and a 43-character MAC gives 978, which is under the inner 1024
            // limit.
            if (String.IsNullOrEmpty(payloadJson) || Encoding.UTF8.GetByteCount(payloadJson) > 700)
                throw new ArgumentException("Invalid observer admission payload.");
            var key = Derive(secret);
            // The finally block zeros the derived key even when the inner Sign throws.
            try { return WirePrefix + JoinTicketCodec.Sign(payloadJson, key); }
            finally { Array.Clear(key, 0, key.Length); }
        }

        public static bool TryVerify(string ticket, byte[] secret, out string payloadJson)
        {
            payloadJson = null;
            // The length bound is the inner 1024 limit plus the prefix, which is stripped before
            // delegating.
            if (String.IsNullOrEmpty(ticket) || ticket.Length > 1024 + WirePrefix.Length ||
                !ticket.StartsWith(WirePrefix, StringComparison.Ordinal) || secret == null || secret.Length < 32) return false;
            var key = Derive(secret);
            try { return JoinTicketCodec.TryVerify(ticket.Substring(WirePrefix.Length), key, out payloadJson); }
            finally { Array.Clear(key, 0, key.Length); }
        }

        public static bool ClaimsMatch(ObserverTicketClaims claims, string lobbyId, string gameVersion,
            string protocolVersion, long now)
        {
            // Expiry must lie within (now, now + 60], and the check is written as a difference.
            // The lobbyId must equal the argument and also parse as an "N" Guid. The generation
            // must be in 1..1,000,000.
            return now >= 0 && claims != null && claims.audience == Audience && claims.lobbyId == lobbyId &&
                Guid.TryParseExact(claims.lobbyId, "N", out _) && claims.gameVersion == gameVersion &&
                claims.protocolVersion == protocolVersion && claims.expiresAt > now &&
                claims.expiresAt - now <= MaximumLifetimeSeconds && Guid.TryParseExact(claims.broadcastSessionId, "N", out _) &&
                Guid.TryParseExact(claims.observerId, "N", out _) && Guid.TryParseExact(claims.nonce, "N", out _) &&
                claims.connectionGeneration >= 1 && claims.connectionGeneration <= MaximumConnectionGeneration;
        }

        static byte[] Derive(byte[] secret)
        {
            using (var hmac = new HMACSHA256(secret)) return hmac.ComputeHash(Encoding.UTF8.GetBytes(Audience));
        }
    }
}
