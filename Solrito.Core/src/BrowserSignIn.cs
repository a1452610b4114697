/*
 * Runs a browser sign-in with a one-time code and a PKCE-style S256 challenge. SignIn asks the API
 * for an authorization URL and checks that URL against ApiClient.Base. It opens the URL in the
 * browser and then waits up to ten minutes on a shared completion source. The app's URL handler
 * passes the callback to Handle, which completes that wait. The code and verifier are then
 * exchanged for tokens, which ApiClient.Store keeps.
 */
using System.Collections.Specialized;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Web;

namespace Solrito.Core;

public sealed class BrowserSignIn(ApiClient api, Action<Uri> openBrowser, string deviceName = "Solrito for Windows")
{
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);
    private sealed class Flow { [JsonPropertyName("authorization_url")] public string AuthorizationUrl { get; set; } = ""; }
    private ApiClient client = api; private Action<Uri> launchBrowser = openBrowser; private string device = deviceName; private TaskCompletionSource<Uri>? waiting;
    private static string Random() => Url(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Produces base64url without padding, as used for both the random values and the SHA-256
    /// challenge.
    /// </summary>
    private static string Url(byte[] data) => Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    public static bool IsCallback(Uri uri) => uri.Scheme == "solrito" && uri.Host == "auth" && uri.AbsolutePath == "/callback";
    /// <summary>
    /// Returns false when no sign-in is waiting or the wait was already completed, so a repeated
    /// callback is ignored.
    /// </summary>
    public bool Handle(Uri uri) => IsCallback(uri) && (waiting?.TrySetResult(uri) ?? false);
    public void Cancel() => waiting?.TrySetException(new ApiException(0, "Sign-in cancelled."));
    public async Task SignIn()
    {
        // Faults any earlier wait so that only the newest SignIn can receive a callback.
        Cancel();
        var verifier = Random(); var state = Random();
        var challenge = Url(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
        var flow = await client.Request<Flow>("/auth/requests", HttpMethod.Post, new JsonObject { ["code_challenge"] = challenge, ["code_challenge_method"] = "S256", ["state"] = state, ["device_name"] = device }, authenticated: false);
        if(!Uri.TryCreate(flow.AuthorizationUrl, UriKind.Absolute, out var authUrl) || authUrl.Scheme != ApiClient.Base.Scheme || authUrl.Host != ApiClient.Base.Host || authUrl.Port != ApiClient.Base.Port || !authUrl.AbsolutePath.StartsWith("/desktop/authorize/", StringComparison.Ordinal)) throw new ApiException(0, "Invalid sign-in response.");
        // Asynchronous continuations keep the caller of Handle from running the rest of SignIn
        // inline.
        var mine = waiting = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Uri callback;
        try { launchBrowser(authUrl); callback = await mine.Task.WaitAsync(Timeout); }
        catch(TimeoutException) { throw new ApiException(0, "Sign-in cancelled."); }
        finally { if(waiting == mine) waiting = null; }
        NameValueCollection q = HttpUtility.ParseQueryString(callback.Query);
        // Requires exactly one state value matching the sent one, compared in constant time, and
        // exactly one code.
        if(q.GetValues("state") is not [var cs] || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(cs), Encoding.UTF8.GetBytes(state)) || q.GetValues("code") is not [var code]) throw new ApiException(401, "Sign-in cancelled.");
        client.Store(await client.Request<TokenSet>("/auth/token", HttpMethod.Post, new JsonObject { ["grant_type"] = "authorization_code", ["code"] = code, ["code_verifier"] = verifier }, authenticated: false));
    }
}
