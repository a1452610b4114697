/*
 * Finds and fetches a newer signed installer. Lookup reads the feed under a short time limit and
 * hands the parsed description to ReleaseInfo.Validated with this instance's feed, build and key.
 * Download repeats that validation, streams the file to a fresh path in the folder, and keeps it
 * only if Matches confirms its size and hash. Both share one HttpClient built in the constructor.
 * Every download failure deletes the partial file and surfaces as UpdateException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Solrito.Core
{
    /// <summary>
    /// The update channel, and every guarantee that turns a download into something
    /// that is allowed to run.
    /// </summary>
    public sealed class AppUpdate
    {
        /// <summary>
        /// This is 300 MiB, or 314,572,800 bytes, and Validated rejects any announced Size above
        /// it.
        /// </summary>
        public const long MaximumBytes = 300L * 1024 * 1024;
        public static readonly TimeSpan Interval = TimeSpan.FromHours(6);
        public static readonly Uri ReleaseFeed = new("https://updates.example/desktop/windows-latest.json");

        /// <summary>
        /// The public half of the key its releases are signed with. Built in rather
        /// than read from the feed: a verification that reads its own key from its own
        /// source has verified nothing, whatever it checks afterwards.
        /// </summary>
        public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7P4K8GQBIceqhHqc+MBbelcA9G+VA7zUJMCPtat8G7+I59KpddPUVjrk8C06j4CR+vucWYO2ksuUZtSRSKvQcQ==";

        private readonly HttpClient http;
        private readonly Uri feed;
        private readonly int currentBuild;
        private readonly string publicKey;

        /// <summary>
        /// The cookie and redirect settings below apply only to the default handler; a handler
        /// passed in is used with its own settings. With redirects off, a 3xx answer reaches the
        /// status checks in Lookup and Download as a plain non-OK status.
        /// </summary>
        public AppUpdate(Uri feed, int currentBuild, string publicKey, HttpMessageHandler handler = null)
        {
            this.feed = feed;
            this.currentBuild = currentBuild;
            this.publicKey = publicKey;
            // No cookies and no silent redirects: the address must answer itself,
            // so that its answer can be trusted to be what was asked for.
            http = new HttpClient(handler ?? new SocketsHttpHandler
            {
                UseCookies = false,
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.All
            }) { Timeout = TimeSpan.FromMinutes(15) };
        }

        /// <summary>
        /// A missing feed, or a description that does not validate, reads as current;
        /// any other failure to get an answer reads as unreachable.
        /// </summary>
        public async Task<(UpdateOutcome outcome, ReleaseInfo release)> Lookup()
        {
            try
            {
                // One 30-second budget covers both sending the request and reading the body. When
                // it expires, the call throws TaskCanceledException, which reads as unreachable.
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                using var request = new HttpRequestMessage(HttpMethod.Get, feed);
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                using var response = await http.SendAsync(request, limit.Token);
                // Only 404 counts as no release. Every other non-OK status, redirects included,
                // reads as unreachable.
                if (response.StatusCode == HttpStatusCode.NotFound) return (UpdateOutcome.Current, null);
                // A missing Content-Length counts as 0 and passes this check, so the length of the
                // text actually read is checked again below.
                if (response.StatusCode != HttpStatusCode.OK || (response.Content.Headers.ContentLength ?? 0) > 16384)
                    return (UpdateOutcome.Unreachable, null);
                var raw = await response.Content.ReadAsStringAsync(limit.Token);
                if (raw.Length > 16384) return (UpdateOutcome.Unreachable, null);
                var version = Json.Read<ReleaseInfo>(raw);
                if (version == null) return (UpdateOutcome.Unreachable, null);
                var valid = version.Validated(feed, currentBuild, publicKey);
                // A description that parses but fails validation, such as an older build or a bad
                // signature, reports Current rather than an error.
                return valid != null ? (UpdateOutcome.Available, valid) : (UpdateOutcome.Current, null);
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or IOException)
            { return (UpdateOutcome.Unreachable, null); }
        }

        /// <summary>
        /// Reads only exactly what was announced, and only the servers the announcement
        /// itself names. Anything beyond it is not the build that was offered.
        /// </summary>
        public async Task<string> Download(ReleaseInfo release, string folder)
        {
            // Validates again so that a release passed in from any source is held to this
            // instance's feed, build and key before a single byte is fetched.
            if (release.Validated(feed, currentBuild, publicKey) == null)
                throw new UpdateException("The downloaded update did not pass verification and was not installed.");
            Directory.CreateDirectory(folder);
            // A GUID in N format adds 32 hex digits, so repeated downloads into the same folder do
            // not share a file name.
            var path = Path.Combine(folder, "Solrito-update-" + System.Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed below rather than buffered whole.
                using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new UpdateException("The update could not be downloaded. Check your connection and try again.");
                await using (var source = await response.Content.ReadAsStreamAsync())
                await using (var target = File.Create(path))
                {
                    var buffer = new byte[128 * 1024];
                    long total = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        total += read;
                        // Stops as soon as the running count passes Size, before the surplus is
                        // written. With Size 1000, chunks of 800 and 300 reach 1100 and throw
                        // without writing the second chunk. A body that is too short leaves the
                        // loop normally and fails in Matches instead.
                        if (total > release.Size) throw new UpdateException("The downloaded update did not pass verification and was not installed.");
                        await target.WriteAsync(buffer.AsMemory(0, read));
                    }
                }
                // This runs after the using blocks have closed the file. File.Create opened it
                // without sharing, so OpenRead inside Matches would fail while it was still open.
                if (!Matches(path, release)) throw new UpdateException("The downloaded update did not pass verification and was not installed.");
                return path;
            }
            catch (Exception error) when (error is HttpRequestException or IOException or TaskCanceledException)
            {
                // An IOException thrown by Matches also lands here, so any failure after the file
                // exists removes it before a user-facing message is thrown.
                TryDelete(path);
                throw new UpdateException("The update could not be downloaded. Check your connection and try again.");
            }
            catch (UpdateException) { TryDelete(path); throw; }
        }

        public static bool Matches(string path, ReleaseInfo release)
        {
            using var file = File.OpenRead(path);
            // Length is compared first and short-circuits, so a file of the wrong size is never
            // hashed.
            return file.Length == release.Size && Convert.ToHexStringLower(SHA256.HashData(file)) == release.Sha256;
        }

        private static void TryDelete(string path)
        {
            // Only IOException is swallowed, so a failed cleanup does not replace the message
            // already being thrown.
            try { File.Delete(path); } catch (IOException) { }
        }
    }
}
