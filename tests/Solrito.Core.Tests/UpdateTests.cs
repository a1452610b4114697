/*
 * Tests the update path against a fake feed. Releases are signed with a key made for the run, and
 * AppUpdate trusts only that key and treats build 100 as the one running. The lookup and the
 * install are each checked for what they accept, what they refuse and what they leave on disk. The
 * install test also holds the job poll loop, to show that an update waits for a running job.
 */
using System.Net;
using System.Security.Cryptography;
using Solrito.Core;

namespace Solrito.Core.Tests;

public class UpdateTests
{
    /// <summary>The release feed and its download server, answering as the test says.</summary>
    sealed class Feed : HttpMessageHandler
    {
        /// <summary>
        /// Until a test sets Answer, every request gets 404.
        /// </summary>
        public Func<HttpRequestMessage, HttpResponseMessage> Answer = _ => new(HttpStatusCode.NotFound);
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(Answer(request));
    }

    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The bytes are random, so the default Release describes exactly these 300,000 bytes by
    /// SHA-256 and length.
    /// </summary>
    static readonly byte[] Installer = RandomNumberGenerator.GetBytes(300_000);

    static string Release(int build, string? sha = null, long? size = null)
    {
        var release = new ReleaseInfo { Version = "2.0.0", Build = build, Url = "https://updates.example/desktop/Solrito-2.0.0.exe", Sha256 = sha ?? Convert.ToHexStringLower(SHA256.HashData(Installer)), Size = size ?? Installer.Length };
        // The signature is made before serialising, so any edit a test makes to the returned JSON
        // comes after it.
        release.Signature = Convert.ToBase64String(Key.SignData(release.SignedBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        return Json.Write(release);
    }

    static HttpResponseMessage Ok(HttpContent content) => new(HttpStatusCode.OK) { Content = content };

    /// <summary>
    /// The public key goes in as base64 SubjectPublicKeyInfo, and 100 is the running build, so
    /// Release(101) is offered and Release(100) is not.
    /// </summary>
    static AppUpdate Updates(Feed feed) => new(AppUpdate.ReleaseFeed, 100, Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()), feed);

    [Fact]
    public async Task LookupOffersOnlyANewerSignedRelease()
    {
        await using var site = await StandIn.Start();
        var feed = new Feed();
        var state = site.App(Updates(feed));
        async Task<UpdateOutcome> Lookup(Func<HttpRequestMessage, HttpResponseMessage> answer)
        {
            feed.Answer = answer;
            await state.CheckForUpdate(manual: true);
            return state.UpdateLookup;
        }
        Assert.Equal(UpdateOutcome.Available, await Lookup(_ => Ok(new StringContent(Release(101)))));
        Assert.Equal(101, state.Update!.Build);
        // No feed, the running build, or a description changed after signing: current.
        Assert.Equal(UpdateOutcome.Current, await Lookup(_ => new(HttpStatusCode.NotFound)));
        Assert.Equal(UpdateOutcome.Current, await Lookup(_ => Ok(new StringContent(Release(100)))));
        // Replacing 2.0.0 changes both the version and the download URL after signing.
        Assert.Equal(UpdateOutcome.Current, await Lookup(_ => Ok(new StringContent(Release(101).Replace("2.0.0", "2.0.1")))));
        // A failing server or network: unreachable.
        Assert.Equal(UpdateOutcome.Unreachable, await Lookup(_ => new(HttpStatusCode.BadGateway)));
        Assert.Equal(UpdateOutcome.Unreachable, await Lookup(_ => throw new HttpRequestException()));
    }

    [Fact]
    public async Task InstallTakesOnlyTheAnnouncedFileAndWaitsForTheJob()
    {
        await using var site = await StandIn.Start();
        var feed = new Feed();
        var state = await site.SignedIn(updates: Updates(feed));
        string? installed = null;
        state.InstallUpdateFile = path => { installed = path; return Task.CompletedTask; };
        var folder = Path.Combine(site.Folder, "updates");
        async Task Install(string release)
        {
            // The feed URI gets the release text, and every other request, the download, gets the
            // installer bytes.
            feed.Answer = request => Ok(request.RequestUri == AppUpdate.ReleaseFeed ? new StringContent(release) : new ByteArrayContent(Installer));
            await state.CheckForUpdate();
            await state.InstallUpdate(folder);
        }
        // Another hash, or more bytes than announced: refused, and nothing is left behind.
        foreach (var release in new[] { Release(101, sha: new string('0', 64)), Release(101, size: Installer.Length - 1) })
        {
            await Install(release);
            Assert.Equal((UpdatePhase.Failed, "The downloaded update did not pass verification and was not installed.", null), (state.UpdatePhase, state.UpdateError, installed));
            // GetFiles throws on a missing folder, so the folder exists yet holds no file.
            Assert.Empty(Directory.GetFiles(folder));
        }
        // Not while a job runs.
        site.Hold();
        state.EditorChanged(new RichDocument(StandIn.Prose));
        await state.Run();
        // The loop is now parked at its first wait, so the job is still running when the install
        // starts.
        await site.Polled();
        await Install(Release(101));
        Assert.Equal((UpdatePhase.Failed, "Finish or stop the current process before updating.", null), (state.UpdatePhase, state.UpdateError, installed));
        site.Release();
        // Done waits for the loop to end, so the next install sees no running job.
        await StandIn.Done(state);

        await Install(Release(101));
        Assert.Equal(UpdatePhase.Installing, state.UpdatePhase);
        // The path handed to InstallUpdateFile holds exactly the downloaded bytes.
        Assert.Equal(Installer, File.ReadAllBytes(installed!));
    }
}
