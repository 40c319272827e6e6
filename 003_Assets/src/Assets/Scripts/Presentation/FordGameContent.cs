/*
 * Holds presentation content constants: a PEM root certificate paired with its SHA-256 hash in
 * hex, and the FordItem enum of goods a character can carry.
 */
namespace Actor.Presentation
{
    /// <summary>Pinned root certificate and its SHA-256 hash.</summary>
    internal static class FordProductionCertificate
    {
        /// <summary>
        /// This is 64 uppercase hex characters, the length of a 32-byte SHA-256 digest.
        /// </summary>
        internal const string Sha256 = "B5380EAA26FDEA3E2FB0BE8B610D235FCCFEACC9D06A4939F7E6CD09A5224CB0";
        /// <summary>
        /// This is a verbatim string, so the PEM lines keep their line breaks and the value ends
        /// with a newline after the END line. The lines must stay unindented, because leading
        /// spaces would become part of the value.
        /// </summary>
        internal const string CaPem = @"-----BEGIN CERTIFICATE-----
MIIEODCCAqCgAwIBAgIUMuTd8elxJ437T7vtPTeDWfurKxUwDQYJKoZIhvcNAQEL
BQAwIjEgMB4GA1UEAwwXRm9yZCByb29tcyBuZXR3b3JrIHJvb3QwHhcNMjYxMjAy
MDIwNjQ1WhcNMzYxMTI5MDIwNjQ1WjAiMSAwHgYDVQQDDBdGb3JkIHJvb21zIG5l
dHdvcmsgcm9vdDCCAaIwDQYJKoZIhvcNAQEBBQADggGPADCCAYoCggGBALj6J9Ky
2Cg2SmgpNrlvgXaRQJ/dyY5O2MhvT1jlAUKgSlkuSnIfM5gNImqregjdvGbD9QxW
KPbao9bqYWzVmBAGwCFaIsomEndVtkv4Oee6XrI6sgfOaAzZgxgln9Pm9dConyfW
AIqTN9pI0McOrFMVK+iZf7vEXRSti0sG49F3GZMY/J1PX6lBE4RLMlX2hKetK6Bl
aV2SON+kx1iVcGzw3fGgfpDz11tROxj+V5eW+I+QF6bYDQi3w4VTDcjvtWV9mxOd
+XL4qVSx6VW2g8Lc5Wl3m4V2dhTT3dVois+Xf4RknQNRguttHpR8wDE2GoxD/ISR
8LcB5a6g2571TCv8pxKd0BtT+lCqbINWQnlRs2i1rm722OkddGVQej4+jgy5Rb2Y
gJ4y/91yVRMe+nFE2hUgXAzc5lEGxqTtJ5DosiBCSaWe/jcQXYbeS/I8SM8z+VhA
FybMIMCbodaaPWefHVLQYCHhqLPQxSGJYSFesscxu/L9Ph9PQaM/hZl5SwIDAQAB
o2YwZDAdBgNVHQ4EFgQUp8TiZiwjKs/60jJgdBMRzT/Ph1owHwYDVR0jBBgwFoAU
p8TiZiwjKs/60jJgdBMRzT/Ph1owEgYDVR0TAQH/BAgwBgEB/wIBADAOBgNVHQ8B
Af8EBAMCAQYwDQYJKoZIhvcNAQELBQADggGBAEFNZHHpFqt+mEjXk5TIGZ+c1flE
jpe+4fHnUosfgtOORY/dD9xiHr9arXJ3biq7Y8bGdc41FlVv3DpVGp32zZ2kpWfS
mEHk12gABMJRRpLLboLRIDseDf60OdNl3jWJCN2GCY7uky38zGTfbXg4fbPC20RO
HKxGwwxZWAW2DKKPGhkh1CYuHTRMVushLWcOhSZU6F6HWiny2tOJNpm03v8+7I6d
aOXHDtE8j+ZiduoYLQLCqOZvoCgFaIBWqp6JUFR75GvdsXrrAvAjQqQ9PKqHGRSn
3yN0ePhx4HQF2v9dc+kisGe7/YVH0pW6mEox4eeJ6tDXF4iaiprOS4y7LqffnFBc
ztVcrWeaGRZLqJOx9XqyqJlYg+zXLL0BOTP7qHdb3O+73PmN3UKIGp3ODH1t9K5w
hE/GFDOZNTs0t0r5e6NYaB8P0hwJFWzRMJ3mGLt5nDm3dh4vT73ryKhd4v+h0A2S
2qzlzpfPRKk6Og9vw1tbjBi/PgPjp/2VgWQvmA==
-----END CERTIFICATE-----
";
    }

    /// <summary>A carried good; <see cref="None"/> means no carried goods.</summary>
    public enum FordItem
    {
        /// <summary>
        /// As value 0, None is also what an unset FordItem field holds.
        /// </summary>
        None,
        /// <summary>
        /// Values are implicit, from Oil 1 through MirrorCharm 16, so inserting or reordering
        /// members renumbers every one after it.
        /// </summary>
        Oil,
        Bread,
        Bandage,
        Flour,
        Crossbow,
        Bolt,
        Snare,
        WispSalt,
        Resin,
        Cloth,
        Copper,
        Glass,
        SilverDust,
        SunPowder,
        AshSeal,
        MirrorCharm,
    }
}
