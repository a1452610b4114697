/*
 * A stand-in for the app's site and desktop API, for trying the app and for tests; it is not the
 * service. Build makes the web app with the routes the Core calls under /api/desktop/v1 and the
 * browser's sign-in page, which approves at once for the one account the stand-in keeps. Billing
 * answers unpaid: that account's plan has neither the app nor style and no credits, and only
 * MakePaid, called in-process, changes that. Answers are snapshots taken under the Desk's lock, in
 * the API's snake_case JSON; refusals carry a "detail" line.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SolritoServer;

public static class Site
{
    const string Prefix = "/api/desktop/v1";
    const int Lifetime = 3600;
    static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>The stand-in's web app; configure sees the builder first, as tests do to host it in-process.</summary>
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<Desk>();
        configure?.Invoke(builder);
        var app = builder.Build();
        var desk = app.Services.GetRequiredService<Desk>();
        var auth = app.MapGroup(Prefix + "/auth");
        auth.MapPost("/requests", (HttpContext http, JsonObject body) =>
        {
            var (challenge, state) = (Text(body, "code_challenge"), Text(body, "state"));
            if (Text(body, "code_challenge_method") != "S256" || challenge.Length == 0 || state.Length == 0)
                return Refuse(http, 422, "The sign-in request is incomplete.");
            var id = Token();
            lock (desk) desk.Requests[id] = new(challenge, state);
            return Answer(new { AuthorizationUrl = $"{Origin(http)}/desktop/authorize/{id}" });
        });
        // The browser's page: no one to ask here, so it approves at once and hands the code back.
        app.MapGet("/desktop/authorize/{id}", (string id) =>
        {
            lock (desk)
            {
                if (!desk.Requests.TryGetValue(id, out var request) || request.Code != null)
                    return Results.Text("This sign-in link has expired.", statusCode: 404);
                var code = Token();
                desk.Requests[id] = request with { Code = code };
                return Results.Redirect($"solrito://auth/callback?code={code}&state={Uri.EscapeDataString(request.State)}");
            }
        });
        auth.MapPost("/token", (HttpContext http, JsonObject body) =>
        {
            var (code, verifier) = (Text(body, "code"), Text(body, "code_verifier"));
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            lock (desk)
            {
                var id = desk.Requests.FirstOrDefault(r => r.Value.Code == code && code.Length > 0).Key;
                if (id == null || Text(body, "grant_type") != "authorization_code" || desk.Requests[id].Challenge != challenge)
                    return Refuse(http, 400, "Sign-in failed. Try again.");
                desk.Requests.Remove(id);
                var session = new Session();
                desk.Sessions.Add(session);
                return Tokens(session);
            }
        });
        auth.MapPost("/refresh", (HttpContext http, JsonObject body) =>
        {
            lock (desk)
            {
                if (desk.Sessions.FirstOrDefault(s => s.Refresh == Text(body, "refresh_token")) is not { } session)
                    return Refuse(http, 401, "Sign in to Solrito again.");
                (session.Access, session.Refresh, session.Issued) = (Token(), Token(), DateTimeOffset.UtcNow);
                return Tokens(session);
            }
        });
        var api = app.MapGroup(Prefix).AddEndpointFilter(async (context, next) =>
        {
            bool signed;
            lock (desk) signed = Bearer(desk, context.HttpContext) != null;
            return signed ? await next(context) : Refuse(context.HttpContext, 401, "Sign in to Solrito again.");
        });
        api.MapPost("/auth/logout", (HttpContext http) =>
        {
            lock (desk) desk.Sessions.Remove(Bearer(desk, http)!);
            return Answer(new { });
        });
        api.MapGet("/account", (HttpContext http) =>
        {
            lock (desk) return Answer(desk.Account(Origin(http)));
        });
        Jobs.Map(api, desk);
        Styles.Map(api, desk);
        return app;
    }

    /// <summary>
    /// Makes the account paid: the app, style and this many credits for the month. Only a test's own
    /// in-process call does this; no route, setting or variable reaches it.
    /// </summary>
    public static void MakePaid(WebApplication app, int credits)
    {
        var desk = app.Services.GetRequiredService<Desk>();
        lock (desk) (desk.Paid, desk.Allowance, desk.Used) = (true, credits, 0);
    }

    static Session? Bearer(Desk desk, HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return desk.Sessions.FirstOrDefault(s => header == "Bearer " + s.Access && DateTimeOffset.UtcNow - s.Issued < TimeSpan.FromSeconds(Lifetime));
    }

    static IResult Tokens(Session session) => Answer(new { AccessToken = session.Access, RefreshToken = session.Refresh, ExpiresIn = Lifetime, DeviceId = session.Device });

    static string Origin(HttpContext http) => $"{http.Request.Scheme}://{http.Request.Host}";

    internal static IResult Answer(object value) => Results.Json(JsonSerializer.SerializeToNode(value, Options));

    internal static IResult Refuse(HttpContext http, int status, string detail, bool planLimit = false)
    {
        if (planLimit) http.Response.Headers["X-Solrito-Plan-Limit"] = "1";
        return Results.Json(new JsonObject { ["detail"] = detail }, statusCode: status);
    }

    internal static string Text(JsonObject body, string name) => body[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    internal static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
}

/// <summary>A sign-in waiting for the browser, then for its code to be exchanged.</summary>
record SignInRequest(string Challenge, string State, string? Code = null);

/// <summary>One signed-in device; a refresh rotates both tokens.</summary>
sealed class Session
{
    public string Access = Site.Token(), Refresh = Site.Token(), Device = Site.Token();
    public DateTimeOffset Issued = DateTimeOffset.UtcNow;
}

/// <summary>All the stand-in keeps, in memory: the one account, its sessions, jobs and styles.</summary>
sealed class Desk
{
    public readonly Dictionary<string, SignInRequest> Requests = new();
    public readonly List<Session> Sessions = new();
    public readonly Dictionary<string, Job> Jobs = new();
    public readonly Dictionary<string, Guide> Guides = new();
    public bool Paid;
    public int Allowance, Used, ScanWords, Rewrites;
    public int Left => Math.Max(0, Allowance - Used);

    /// <summary>Words a credit pays for: a check reads more words than a rewrite writes.</summary>
    public static int Rate(string kind) => kind == "analyze" ? 100 : 10;

    public object Account(string origin)
    {
        var month = new DateTimeOffset(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1);
        return new
        {
            Id = "acct_1", Email = "writer@example.com", Plan = Paid ? "individual" : "free",
            Limits = new { Period = "month" },
            Usage = new { ScanWords, Rewrites },
            Links = new Dictionary<string, string> { ["billing"] = origin + "/billing" },
            Features = new { App = Paid, Style = Paid },
            Credits = new
            {
                Unlimited = false, Left,
                Month = new { Credits = Allowance, Used, Left, RenewsAt = month.ToUnixTimeSeconds() },
                ByTool = new { Scan = Left, Rewrite = Left },
                Packs = Array.Empty<object>(),
                WordsPerCredit = new Dictionary<string, int> { ["scan"] = Rate("analyze"), ["rewrite"] = Rate("rewrite") }
            }
        };
    }
}
