/*
 * Signs and verifies compact tickets of the form base64url(payload) + "." + base64url(HMAC-SHA256
 * over that encoded text), then checks parsed join claims against the expected lobby, versions and
 * clock. Sign encodes the JSON and MACs the encoding; TryVerify recomputes the MAC and compares it
 * before it decodes the payload strictly. ClaimsMatch is a separate step, run on claims that the
 * caller has read out of the verified payload. The observer and resume codecs reuse Sign and
 * TryVerify with keys derived from their own secrets.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Actor.Contracts
{
    [Serializable]
    public sealed class JoinTicketClaims
    {
        public string lobbyId; public string playerName; public string gameVersion; public string protocolVersion;
        public long expiresAt; public string nonce;
        public string actorId; public ulong connectionGeneration;
        public bool resume; public ulong resumeGeneration; public string resumeCredentialId;
        /// <summary>
        /// A fixed string keeps claim values out of logs that print the object.
        /// </summary>
        public override string ToString() { return "JoinTicketClaims [private]"; }
    }

    public static class JoinTicketCodec
    {
        public static string Sign(string payloadJson, byte[] secret)
        {
            // The MAC covers the encoded text rather than the raw JSON, so the verifier can check
            // parts[0] exactly as received before decoding it.
            string encoded = Encode(Encoding.UTF8.GetBytes(payloadJson));
            using (var hmac = new HMACSHA256(secret))
                return encoded + "." + Encode(hmac.ComputeHash(Encoding.ASCII.GetBytes(encoded)));
        }

        public static bool TryVerify(string ticket, byte[] secret, out string payloadJson)
        {
            payloadJson = null;
            // Only TryVerify enforces the 1024-character cap and the 32-byte minimum key; Sign
            // applies neither bound.
            if (String.IsNullOrEmpty(ticket) || ticket.Length > 1024 || secret == null || secret.Length < 32)
                return false;
            var parts = ticket.Split('.');
            // The base64url alphabet has no '.', so a well-formed ticket always splits into
            // exactly two parts.
            if (parts.Length != 2) return false;
            try
            {
                var signature = Decode(parts[1]);
                using (var hmac = new HMACSHA256(secret))
                {
                    var expected = hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0]));
                    if (signature.Length != expected.Length) return false;
                    int diff = 0;
                    // OR-ing the XOR of each byte pair checks all 32 bytes, so the loop's running
                    // time does not depend on where the first mismatch is.
                    for (int i = 0; i < expected.Length; i++) diff |= signature[i] ^ expected[i];
                    if (diff != 0) return false;
                }
                // The strict decoder throws DecoderFallbackException on invalid UTF-8 instead of
                // substituting characters, and the catch below turns that into false.
                payloadJson = new UTF8Encoding(false, true).GetString(Decode(parts[0]));
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is DecoderFallbackException)
            { payloadJson = null; return false; }
        }

        public static bool ClaimsMatch(JoinTicketClaims claims, string lobbyId, string gameVersion,
            string protocolVersion, long now)
        {
            // Expiry must fall in (now, now + 300]; with now = 1000, expiresAt values 1001 through
            // 1300 pass. The nonce must be a 32-hex-digit "N" Guid.
            if (claims == null || claims.lobbyId != lobbyId || claims.gameVersion != gameVersion || claims.protocolVersion != protocolVersion ||
                claims.expiresAt <= now || claims.expiresAt > now + 300 || !IsPlayerNameValid(claims.playerName) ||
                !Guid.TryParseExact(claims.nonce, "N", out _)) return false;
            // Actor and resume fields are only checked for protocol "4"; other versions pass on
            // the common checks alone.
            if (protocolVersion != "4") return true;
            if (!Guid.TryParseExact(claims.actorId, "N", out _)) return false;
            // A fresh join must be generation 1 with no resume data, while a resume needs a
            // positive resumeGeneration and an "N" Guid credential id.
            if (!claims.resume)
                return claims.connectionGeneration == 1UL && claims.resumeGeneration == 0UL &&
                    String.IsNullOrEmpty(claims.resumeCredentialId);
            return claims.resumeGeneration > 0UL &&
                Guid.TryParseExact(claims.resumeCredentialId, "N", out _);
        }

        public static bool IsPlayerNameValid(string name)
        {
            // Trim strips any whitespace, so names with leading or trailing spaces fail; inner
            // single spaces are allowed by the loop below.
            if (name == null || name.Length < 2 || name.Length > 24 || name != name.Trim()) return false;
            foreach (char c in name) if (!Char.IsLetterOrDigit(c) && c != ' ' && c != '_' && c != '-' && c != '.') return false;
            return true;
        }

        static string Encode(byte[] value) { return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        static byte[] Decode(string value)
        {
            // The explicit alphabet check is needed because Convert.FromBase64String would
            // otherwise also accept '+', '/', '=' and whitespace.
            foreach (char c in value) if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '-' || c == '_')) throw new FormatException("Invalid base64url.");
            var base64 = value.Replace('-', '+').Replace('_', '/');
            // Padding rounds up to a multiple of four; a 43-character signature becomes 44 with
            // one '='. A length that leaves remainder 1 cannot be valid and throws
            // FormatException.
            return Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '='));
        }
    }
}
