using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Logging;
using Solrito.Core;
using SolritoServer;

namespace Solrito.Core.Tests;

/// <summary>Secrets kept in memory, where the App keeps them protected on disk.</summary>
sealed class MemorySecrets : ISecretStore
{
    readonly Dictionary<string, byte[]> items = new();
    public byte[] Read(string name) => items.GetValueOrDefault(name);
    public void Write(string name, byte[] data) => items[name] = data;
    public void Delete(string name) => items.Remove(name);
}

/// <summary>
/// The server stand-in hosted in-process, with the Core joined to it as the App joins it: ApiClient,
/// EncryptedStore, AppUpdate and AppState, on a clock the test moves and with no wait between polls
/// unless a test holds the poll loop.
/// </summary>
sealed class StandIn : IAsyncDisposable
{
    public const string Prose = "In 2023, our team of 12 people answered 4,500 letters from readers. Moreover, we utilize a simple method in order to reply within two days, and we do not skip anyone. It is not a perfect system, but it is ours. Furthermore, numerous readers wrote back to thank us, and that is why we keep going every week. Additionally, the letters teach us more than any survey could.";
    static readonly string[] Lines =
    [
        "I walk to the market most mornings, and I buy whatever looks fresh that day.", "Why would anyone plan a whole week of meals in advance?",
        "The baker knows my name; he saves me the darker loaves on Fridays.", "Rain doesn't stop me — it just makes the long walk quieter.",
        "Some days I cook for friends, and some days I eat standing at the counter.", "I can't resist a good tomato in August!",
        "My notebook is full of recipes I'll never get around to trying.", "Honestly, the best dinners are the ones that nobody planned at all."
    ];

    public readonly WebApplication Server;
    public readonly MemorySecrets Secrets = new();
    /// <summary>Every test's files, removed when the test run ends, after any late save.</summary>
    static readonly string Root = Directory.CreateTempSubdirectory("solrito-tests-").FullName;
    public readonly string Folder = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
    public DateTimeOffset Now = DateTimeOffset.UtcNow;
    public Func<TimeSpan, CancellationToken, Task> Delay = (_, _) => Task.CompletedTask;
    /// <summary>How long a test waits for the app before it fails rather than hangs.</summary>
    static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);
    readonly SemaphoreSlim polled = new(0), released = new(0);
    TaskCompletionSource<Uri> opened = new(TaskCreationOptions.RunContinuationsAsynchronously);

    static StandIn() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };

    StandIn(WebApplication server) => Server = server;

    public static async Task<StandIn> Start()
    {
        var server = Site.Build([], builder => { builder.WebHost.UseTestServer(); builder.Logging.ClearProviders(); });
        await server.StartAsync();
        return new(server);
    }

    /// <summary>About 480 words of one writer's English, a different order for each n.</summary>
    public static string Sample(int n) => string.Join(" ", Enumerable.Range(n, 40).Select(i => Lines[i % Lines.Length]));

    public HttpMessageHandler Handler => Server.GetTestServer().CreateHandler();

    public AppState App(AppUpdate? updates = null, HttpMessageHandler? handler = null) =>
        new(new ApiClient(Secrets, handler ?? Handler, () => Now), new EncryptedStore(Path.Combine(Folder, "drafts"), Secrets),
            uri => opened.TrySetResult(uri), updates, () => Now, (span, stop) => Delay(span, stop));

    /// <summary>The page the app opened in the browser.</summary>
    public async Task<Uri> Page()
    {
        var page = await opened.Task.WaitAsync(Limit);
        opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
        return page;
    }

    /// <summary>Signs in through the browser: the stand-in's page redirects, and the app gets the callback.</summary>
    public async Task SignIn(AppState state)
    {
        var login = state.Login();
        var redirect = await Server.GetTestClient().GetAsync(await Page());
        Assert.True(state.HandleUrl(redirect.Headers.Location!));
        await login;
    }

    /// <summary>A signed-in app; paid with this many credits unless null.</summary>
    public async Task<AppState> SignedIn(int? credits = 1000, AppUpdate? updates = null, HttpMessageHandler? handler = null)
    {
        if (credits is { } count) Site.MakePaid(Server, count);
        var state = App(updates, handler);
        await SignIn(state);
        return state;
    }

    public static async Task Run(AppState state, ToolMode mode, RichDocument document)
    {
        state.Choose(mode);
        state.EditorChanged(document);
        await state.Run();
        await Done(state);
    }

    /// <summary>The job's poll loop has ended.</summary>
    public static Task Done(AppState state) => state.Polling.WaitAsync(Limit);

    /// <summary>Creates an English style from three samples, reads it into review and approves it.</summary>
    public static async Task<StyleProfile> ReadyStyle(AppState state)
    {
        await state.CreateStyle("en", [Sample(0), Sample(1), Sample(2)], true);
        await state.RefreshStylePage();
        await state.ApproveStyle(state.Profiles.Single());
        await state.RefreshProfiles();
        return state.Profiles.Single();
    }

    /// <summary>The poll loop stops at its next wait: Polled completes once it is there, Release lets it go on without waits.</summary>
    public void Hold() => Delay = async (_, stop) => { polled.Release(); await released.WaitAsync(stop); };
    public async Task Polled() => Assert.True(await polled.WaitAsync(Limit));
    public void Release()
    {
        Delay = (_, _) => Task.CompletedTask;
        released.Release();
    }

    public string File(string name, byte[] data)
    {
        var path = Path.Combine(Folder, name);
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }

    public ValueTask DisposeAsync() => Server.DisposeAsync();
}
