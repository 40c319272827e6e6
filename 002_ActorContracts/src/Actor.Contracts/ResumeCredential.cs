/*
 * Issues and verifies resume credentials: "ar1." followed by a JoinTicketCodec ticket signed under
 * a key derived by HMAC over a fixed domain string. Unlike the other codecs, both directions
 * require a secret of exactly 32 bytes. ClaimsMatch binds a parsed credential to one match and
 * version pair. It also requires Guid ids, a valid player name, a generation strictly between 0
 * and UInt64.MaxValue, and expiry within 180 seconds.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Actor.Contracts
{
    [Serializable]
    public sealed class ResumeCredentialClaims
    {
        public string matchId;
        public string actorId;
        public string playerName;
        public string gameVersion;
        public string protocolVersion;
        public string credentialId;
        public ulong generation;
        public long expiresAt;
        public override string ToString() { return "ResumeCredentialClaims [private]"; }
    }

    public static class ResumeCredentialCodec
    {
        /// <summary>
        /// This outer cap exceeds the inner codec's limit; after the prefix is removed,
        /// JoinTicketCodec.TryVerify still rejects anything over 1024 characters.
        /// </summary>
        public const int MaximumLength = 2048;
        static readonly byte[] Domain = Encoding.ASCII.GetBytes("ACTOR:resume:v1");

        public static string Sign(string payloadJson, byte[] secret)
        {
            // A null payload throws here, whereas an empty one passes and is signed.
            if (payloadJson == null || Encoding.UTF8.GetByteCount(payloadJson) > 700 || secret == null || secret.Length != 32)
                throw new ArgumentException("Invalid bounded resume credential input.");
            byte[] key;
            // Hashing the domain label under the secret yields a 32-byte key that is separate from
            // tickets signed directly with the secret.
            using (var hmac = new HMACSHA256(secret)) key = hmac.ComputeHash(Domain);
            return "ar1." + JoinTicketCodec.Sign(payloadJson, key);
        }

        public static bool TryVerify(string credential, byte[] secret, out string payloadJson)
        {
            payloadJson = null;
            if (credential == null || credential.Length > MaximumLength ||
                !credential.StartsWith("ar1.", StringComparison.Ordinal) || secret == null || secret.Length != 32)
                return false;
            byte[] key;
            using (var hmac = new HMACSHA256(secret)) key = hmac.ComputeHash(Domain);
            // Substring(4) removes exactly the "ar1." prefix checked above.
            return JoinTicketCodec.TryVerify(credential.Substring(4), key, out payloadJson);
        }

        public static bool ClaimsMatch(ResumeCredentialClaims claims, string matchId, string gameVersion,
            string protocolVersion, long now)
        {
            // With now = 1000, expiresAt values 1001 through 1180 pass; the generation must be at
            // least 1 and below UInt64.MaxValue.
            return claims != null && claims.matchId == matchId && claims.gameVersion == gameVersion &&
                claims.protocolVersion == protocolVersion && Guid.TryParseExact(claims.matchId, "N", out _) &&
                Guid.TryParseExact(claims.actorId, "N", out _) && Guid.TryParseExact(claims.credentialId, "N", out _) &&
                JoinTicketCodec.IsPlayerNameValid(claims.playerName) && claims.generation > 0 &&
                claims.generation < UInt64.MaxValue && claims.expiresAt > now && claims.expiresAt <= now + 180;
        }
    }
}
