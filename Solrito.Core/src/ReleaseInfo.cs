/*
 * Holds one release description as read from the feed and decides whether to accept it. Validated
 * checks the build, version, hash, size and download address against the feed's own server, then
 * calls SignatureValid, which verifies the signature over SignedBytes with the given public key.
 * AppUpdate runs Validated both when looking up and again before downloading, and afterwards
 * checks the file against Size and Sha256.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Solrito.Core
{
    /// <summary>
    /// Describes one release, before anything is downloaded from it.
    ///
    /// The description is itself checked against the signature before it is trusted:
    /// every field that decides what is downloaded is folded into a fixed string and
    /// verified against a key built into the application.
    /// </summary>
    public sealed partial class ReleaseInfo
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("build")] public int Build { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("signature")] public string Signature { get; set; } = "";
        [JsonPropertyName("notes")][JsonConverter(typeof(Lenient<Dictionary<string, string>>))] public Dictionary<string, string> Notes { get; set; }

        [JsonIgnore]
        public string Note
        {
            get
            {
                string note = null;
                // Tries the current language first and falls back to "en" only when that key is
                // absent. A present but blank entry therefore yields null rather than the English
                // note, and any note over 300 characters is dropped as well.
                if (Notes != null && !Notes.TryGetValue(L10n.Language, out note)) Notes.TryGetValue("en", out note);
                return !string.IsNullOrWhiteSpace(note) && note.Length <= 300 ? note : null;
            }
        }

        [GeneratedRegex("^[0-9]{1,4}(\\.[0-9]{1,4}){1,3}$")] private static partial Regex VersionText();
        /// <summary>
        /// Only lowercase hex is accepted, matching the lowercase form that AppUpdate.Matches
        /// computes, so the ordinal comparison there can succeed.
        /// </summary>
        [GeneratedRegex("^[0-9a-f]{64}$")] private static partial Regex HashText();

        /// <summary>
        /// Exactly these bytes are what the signature covers, in a fixed shape.
        /// </summary>
        public byte[] SignedBytes => Encoding.UTF8.GetBytes($"solrito-windows\n{Version}\n{Build}\n{Url}\n{Sha256}\n{Size}");

        /// <summary>
        /// The key is base64 of a SubjectPublicKeyInfo, and the signature is base64 of a DER
        /// sequence over SignedBytes, hashed with SHA-256. Malformed base64 or key bytes return
        /// false instead of throwing, so bad input reads the same as a bad signature.
        /// </summary>
        public bool SignatureValid(string publicKey)
        {
            try
            {
                using var key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(System.Convert.FromBase64String(publicKey), out _);
                return key.VerifyData(SignedBytes, System.Convert.FromBase64String(Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (System.Exception error) when (error is System.FormatException or CryptographicException) { return false; }
        }

        /// <summary>
        /// This description if it is for a newer build, well formed, served from the
        /// feed's own server and signed with the given key; otherwise null.
        /// </summary>
        public ReleaseInfo Validated(System.Uri feed, int currentBuild, string publicKey)
        {
            // Cheap field checks run first and the signature runs last, each one short-circuiting.
            // With currentBuild 120, Build 121 passes and 120 does not. The URL must share scheme,
            // host and port with the feed and carry no user info, and its path, not counting the
            // query, must end in .exe.
            var valid = Build > currentBuild && Build < 1000000
                        && VersionText().IsMatch(Version)
                        && HashText().IsMatch(Sha256) && Size > 0 && Size <= AppUpdate.MaximumBytes
                        && System.Uri.TryCreate(Url, System.UriKind.Absolute, out var url)
                        && url.Scheme == feed.Scheme && url.Host == feed.Host && url.Port == feed.Port
                        && url.UserInfo.Length == 0 && url.AbsolutePath.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
                        && SignatureValid(publicKey);
            return valid ? this : null;
        }
    }

    /// <summary>
    /// One reason an update could not be done. Every one carries a message fit to show
    /// and log as-is.
    /// </summary>
    public sealed class UpdateException : System.Exception
    {
        public UpdateException(string message) : base(message) { }
    }
}
