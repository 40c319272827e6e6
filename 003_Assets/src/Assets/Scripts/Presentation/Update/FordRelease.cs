using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using UnityEngine;
using UnityEngine.Networking;

namespace Actor.Presentation
{
    /// <summary>
    /// The released Windows client on the update server: its version document (version.json) and the release archive.
    /// The server is FORD_UPDATE_SERVER when set (http://127.0.0.1:PORT here), else the production one, whose certificate must
    /// come from the pinned root (FordProductionCertificate).
    /// </summary>
    internal static class FordRelease
    {
        /// <summary>The name the downloaded archive is saved under.</summary>
        internal const string File = "release.zip";
        /// <summary>
        /// Compared with the offered version through System.Version.Parse, so it must keep that
        /// format.
        /// </summary>
        internal const string Version = "0.13.0";
        internal const string Platform = "windows-x64";
        private const string ProductionServer = "https://updates.ford-village.example";

        internal sealed class Package
        {
            /// <summary>True when the release on the server is newer than this client: an update to install.</summary>
            internal bool Available;
            internal string Url;
            internal long Bytes;
            internal string Sha256;
        }

        [Serializable]
        private sealed class VersionDocument
        {
            public string version, platform, url, sha256;
            public long bytes;
        }

        /// <summary>
        /// Trailing slashes are trimmed, so Server + "/" + name carries a single slash.
        /// </summary>
        internal static string Server =>
            Environment.GetEnvironmentVariable("FORD_UPDATE_SERVER") is { Length: > 0 } server ? server.TrimEnd('/') : ProductionServer;

        /// <summary>A document of the update server; over https its certificate must come from the pinned root (the document
        /// names the archive and its digest, so the archive needs no pin of its own).</summary>
        internal static UnityWebRequest Json(string name)
        {
            var request = new UnityWebRequest(Server + "/" + name) { downloadHandler = new DownloadHandlerBuffer(), timeout = 30 };
            // Only https requests get the pinned root. An http server gets no certificate handler.
            if (request.url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) request.certificateHandler = new PinnedRoot();
            return request;
        }

        internal sealed class PinnedRoot : CertificateHandler
        {
            protected override bool ValidateCertificate(byte[] certificateData)
            {
                using (var root = X509Certificate2.CreateFromPem(FordProductionCertificate.CaPem))
                using (var server = new X509Certificate2(certificateData))
                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // Revocation is not checked, and an unknown authority is allowed so the root
                    // need not be installed. Acceptance then rests on the byte comparison below.
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                    chain.ChainPolicy.ExtraStore.Add(root);
                    // The last chain element is the top of the chain. It must equal the pinned
                    // root byte for byte.
                    return chain.Build(server) && chain.ChainElements[chain.ChainElements.Count - 1].Certificate.RawData.SequenceEqual(root.RawData);
                }
            }
        }

        /// <summary>The package the version document offers for this platform, or null when the document is not valid.</summary>
        internal static Package ParseVersion(string text)
        {
            VersionDocument document;
            try { document = JsonUtility.FromJson<VersionDocument>(text ?? ""); }
            catch (ArgumentException) { return null; }
            // Rejects a wrong platform, an unparsable version, a non-positive size, a digest that
            // is not 64 hex characters, or a url that is not http(s). A relative url resolves
            // against the server.
            if (document == null || document.platform != Platform || !System.Version.TryParse(document.version, out var offered) ||
                document.bytes <= 0 || document.sha256 == null || document.sha256.Length != 64 || !IsHex(document.sha256) ||
                !Uri.TryCreate(new Uri(Server + "/"), document.url ?? "", out Uri url) || (url.Scheme != "https" && url.Scheme != "http"))
                return null;
            Debug.Log($"Update server offers {document.version}; this client is {Version}.");
            return new Package
            {
                Available = offered > System.Version.Parse(Version),
                Url = url.AbsoluteUri,
                Bytes = document.bytes,
                Sha256 = document.sha256.ToLowerInvariant()
            };
        }

        private static bool IsHex(string text)
        {
            foreach (char c in text) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        /// <summary>Checks the downloaded archive against the package: its size, its SHA-256, and that it holds the client under <paramref name="root"/>/.</summary>
        internal static void CheckArchive(string file, Package package, string root)
        {
            var info = new FileInfo(file);
            // Size is checked first, so a wrong-sized file is never hashed.
            if (info.Length != package.Bytes) throw Refused("Размер загрузки не совпадает с объявленным.");
            using (var stream = info.OpenRead())
            using (var sha = SHA256.Create())
                if (!string.Equals(Convert.ToHexString(sha.ComputeHash(stream)), package.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw Refused("Контрольная сумма загрузки не совпадает.");
            using (var archive = ZipFile.OpenRead(file))
            {
                if (archive.Entries.Count == 0) throw Refused("Архив обновления пуст.");
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Backslashes are normalised, so Windows-style entry names face the same
                    // checks.
                    string name = entry.FullName.Replace('\\', '/');
                    // Every entry must sit under root/. Names containing ../ or rooted paths
                    // refuse the whole archive.
                    if (!name.StartsWith(root + "/", StringComparison.Ordinal) || name.Contains("../") || Path.IsPathRooted(name))
                        throw Refused("Архив обновления устроен неверно.");
                }
            }
        }

        /// <summary>
        /// Logs the reason and returns the exception for the caller to throw. FordGameUpdate shows
        /// its message.
        /// </summary>
        private static InvalidDataException Refused(string reason)
        {
            Debug.LogWarning("Update refused: " + reason);
            return new InvalidDataException(reason);
        }
    }
}
