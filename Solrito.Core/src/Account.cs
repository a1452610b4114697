/*
 * Maps the server's snake_case JSON for the account, plan limits, usage, credits, job results and
 * sign-in tokens, and marks many fields with Lenient converters. Credits works out a per-tool
 * balance and a rounded-up word cost, then combines them in Check to classify whether a job is
 * affordable. JobResult reports whether a job has finished and picks one draft from its
 * alternatives. TokenSet decides when a token counts as expired, and PendingJob holds a queued
 * request along with its document, mode and languages.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solrito.Core;

public sealed class Limits
{
    [JsonPropertyName("scan_words")] public int? ScanWords { get; set; }
    [JsonPropertyName("rewrites")] public int? Rewrites { get; set; }
    [JsonPropertyName("period")] public string Period { get; set; } = "";
}
public sealed class Usage
{
    [JsonPropertyName("scan_words")] public int ScanWords { get; set; }
    [JsonPropertyName("rewrites")] public int Rewrites { get; set; }
}

public sealed class AccountFeatures
{
    [JsonPropertyName("app"), JsonConverter(typeof(Lenient<bool?>))] public bool? App { get; set; }
    [JsonPropertyName("style"), JsonConverter(typeof(Lenient<bool?>))] public bool? Style { get; set; }
}

public sealed class Account
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("plan")] public string Plan { get; set; } = "";
    [JsonPropertyName("account_type"), JsonConverter(typeof(Lenient<string>))] public string? AccountType { get; set; }
    [JsonPropertyName("limits"), JsonConverter(typeof(Lenient<Limits?>))] public Limits? Limits { get; set; }
    [JsonPropertyName("usage"), JsonConverter(typeof(Lenient<Usage?>))] public Usage? Usage { get; set; }
    [JsonPropertyName("links"), JsonConverter(typeof(Lenient<Dictionary<string, string>?>))] public Dictionary<string, string>? Links { get; set; }
    [JsonPropertyName("features"), JsonConverter(typeof(Lenient<AccountFeatures?>))] public AccountFeatures? Features { get; set; }
    [JsonPropertyName("credits"), JsonConverter(typeof(Lenient<Credits?>))] public Credits? Credits { get; set; }
    /// <summary>
    /// When the features object or its app flag is missing, the account is treated as including the
    /// app.
    /// </summary>
    [JsonIgnore] public bool IncludesApp => Features?.App ?? true;
}
public sealed class CreditMonth
{
    [JsonPropertyName("credits")] public int? Credits { get; set; }
    [JsonPropertyName("used")] public int? Used { get; set; }
    [JsonPropertyName("left")] public int? Left { get; set; }
    [JsonPropertyName("renews_at")] public long? RenewsAt { get; set; }
}
public sealed class CreditPack
{
    [JsonPropertyName("credits")] public int Credits { get; set; }
    [JsonPropertyName("left")] public int Left { get; set; }
    [JsonPropertyName("expires_at")] public long? ExpiresAt { get; set; }
    [JsonPropertyName("source")] public string Source { get; set; } = "";
}
public sealed class CreditTools
{
    [JsonPropertyName("scan"), JsonConverter(typeof(Lenient<int?>))] public int? Scan { get; set; }
    [JsonPropertyName("rewrite"), JsonConverter(typeof(Lenient<int?>))] public int? Rewrite { get; set; }
}

public sealed class Credits
{
    [JsonPropertyName("unlimited"), JsonConverter(typeof(Lenient<bool>))] public bool Unlimited { get; set; }
    [JsonPropertyName("left"), JsonConverter(typeof(Lenient<int?>))] public int? Left { get; set; }
    [JsonPropertyName("month"), JsonConverter(typeof(Lenient<CreditMonth?>))] public CreditMonth? Month { get; set; }
    [JsonPropertyName("by_tool"), JsonConverter(typeof(Lenient<CreditTools?>))] public CreditTools? ByTool { get; set; }
    [JsonPropertyName("packs"), JsonConverter(typeof(Lenient<List<CreditPack>>))] public List<CreditPack>? Packs { get; set; }
    [JsonPropertyName("words_per_credit"), JsonConverter(typeof(Lenient<Dictionary<string, int>?>))] public Dictionary<string, int>? WordsPerCredit { get; set; }

    /// <summary>
    /// Unlimited gives null. Otherwise the tool-specific balance is used, falling back to the
    /// overall Left when that value is missing. If both are missing the result is also null, which
    /// Check treats as Unlimited.
    /// </summary>
    public int? LeftFor(ToolMode mode) => Unlimited ? null : (mode == ToolMode.Detector ? ByTool?.Scan : ByTool?.Rewrite) ?? Left;
    public int RateFor(ToolMode mode)
    {
        var value = 0;
        // value stays 0 if the dictionary is null (the call is skipped) or the key is absent
        // (TryGetValue sets the out value to 0).
        WordsPerCredit?.TryGetValue(mode == ToolMode.Detector ? "scan" : "rewrite", out value);
        // A missing or non-positive rate falls back to 100 words per credit for scanning and 10
        // for rewriting.
        return value > 0 ? value : mode == ToolMode.Detector ? 100 : 10;
    }
    /// <summary>
    /// Rounds up, with the rate clamped to at least 1. For example, 250 words at 100 per credit
    /// gives (250+99)/100 = 3, while zero or negative words cost 0.
    /// </summary>
    public static int Cost(int words, int wordsPerCredit) => words > 0 ? (words + Math.Max(1, wordsPerCredit) - 1) / Math.Max(1, wordsPerCredit) : 0;
    public int Cost(ToolMode mode, int words) => Cost(words, RateFor(mode));
    public CreditCheck Check(ToolMode mode, int words)
    {
        var left = LeftFor(mode); if (left == null) return new(CreditState.Unlimited, 0, 0);
        var need = this.Cost(mode, words); var mine = left.Value;
        // This check comes before the zero-need case, so an empty text with no balance still
        // reports NoneLeft.
        if (mine <= 0) return new(CreditState.NoneLeft, need, mine);
        if (need <= 0) return new(CreditState.Left, 0, mine);
        // For example, rewriting 45 words at 10 per credit needs 5 credits; with 4 left the result
        // is Needs, with 5 it is Uses.
        return new(need <= mine ? CreditState.Uses : CreditState.Needs, need, mine);
    }
}
public readonly record struct CreditCheck(CreditState State, int Need, int Mine)
{ public bool Short => State is CreditState.NoneLeft or CreditState.Needs; }
public sealed class Assessment
{
    [JsonPropertyName("score")] public double? Score { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("language")] public string? Language { get; set; }
    [JsonPropertyName("word_count")] public int? WordCount { get; set; }
    [JsonPropertyName("short_text")] public bool? ShortText { get; set; }
    [JsonPropertyName("experimental")] public bool? Experimental { get; set; }
}
public sealed class Draft
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("document")] public RichDocument? Document { get; set; }
    [JsonPropertyName("analysis")] public Assessment? Analysis { get; set; }
}
public sealed class Timing { [JsonPropertyName("generation_seconds")] public double? GenerationSeconds { get; set; } }

[JsonConverter(typeof(ReviewFlagConverter))]
public sealed class ReviewFlag { public List<string> Issues { get; set; } = new(); public int Parts { get; set; } = 1; }
public sealed class ReviewFlagConverter : JsonConverter<ReviewFlag>
{
    public override ReviewFlag Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // Parsing the whole value moves the reader past it even when the shape is not the one
        // expected, which keeps the rest of the JSON readable.
        using var document = JsonDocument.ParseValue(ref reader);
        var result = new ReviewFlag();
        // Anything that is not an object gives an empty issue list and Parts of 1.
        if (document.RootElement.ValueKind != JsonValueKind.Object) return result;
        // Issues are taken only if every element is a string, so one non-string element drops the
        // whole list. At most the first 24 are kept.
        if (document.RootElement.TryGetProperty("issues", out var issues) && issues.ValueKind == JsonValueKind.Array &&
            issues.EnumerateArray().All(i => i.ValueKind == JsonValueKind.String))
            result.Issues = issues.EnumerateArray().Select(i => i.GetString()).Take(24).ToList()!;
        // Parts stays 1 unless the number fits in an Int32.
        if (document.RootElement.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Number &&
            parts.TryGetInt32(out var count)) result.Parts = count;
        return result;
    }
    public override void Write(Utf8JsonWriter writer, ReviewFlag value, JsonSerializerOptions options)
    {
        // Writes the same object shape that Read accepts, so a written flag reads back with the
        // same values.
        writer.WriteStartObject(); writer.WritePropertyName("issues"); JsonSerializer.Serialize(writer, value.Issues, options); writer.WriteNumber("parts", value.Parts); writer.WriteEndObject();
    }
}
public sealed class JobMetadata
{
    [JsonPropertyName("alternatives")] public List<Draft>? Alternatives { get; set; }
    [JsonPropertyName("timing"), JsonConverter(typeof(Lenient<Timing?>))] public Timing? Timing { get; set; }
    [JsonPropertyName("language"), JsonConverter(typeof(Lenient<string?>))] public string? Language { get; set; }
    [JsonPropertyName("translation_target"), JsonConverter(typeof(Lenient<string?>))] public string? TranslationTarget { get; set; }
    [JsonPropertyName("review_flag")] public ReviewFlag? ReviewFlag { get; set; }
}
public sealed class JobResult
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("error"), JsonConverter(typeof(Lenient<string?>))] public string? Error { get; set; }
    [JsonPropertyName("output"), JsonConverter(typeof(Lenient<string?>))] public string? Output { get; set; }
    [JsonPropertyName("score"), JsonConverter(typeof(Lenient<double?>))] public double? Score { get; set; }
    [JsonPropertyName("analysis"), JsonConverter(typeof(Lenient<Assessment?>))] public Assessment? Analysis { get; set; }
    [JsonPropertyName("metadata"), JsonConverter(typeof(Lenient<JobMetadata?>))] public JobMetadata? Metadata { get; set; }
    [JsonPropertyName("progress"), JsonConverter(typeof(Lenient<double?>))] public double? Progress { get; set; }
    [JsonPropertyName("stage"), JsonConverter(typeof(Lenient<string?>))] public string? Stage { get; set; }
    /// <summary>
    /// Any other status, including an empty one, counts as still in progress.
    /// </summary>
    [JsonIgnore] public bool Terminal => Status is "completed" or "failed" or "cancelled";
    [JsonIgnore] public bool Completed => Status == "completed";

    [JsonIgnore] public Draft? BestDraft
    {
        get
        {
            // Drafts whose text is blank or only whitespace are never chosen.
            var items = (Metadata?.Alternatives ?? []).Where(d => d.Text.Trim().Length > 0).ToList();
            // Only scores that are finite and between 0 and 1 count. Among those, the lowest score
            // wins, and MinBy keeps the first draft on a tie.
            var scored = items.Where(d => d.Analysis?.Score is { } s && double.IsFinite(s) && s is >= 0 and <= 1).ToList();
            // With no usable score, the draft whose text exactly matches Output is chosen, then
            // the first non-blank draft, and null if there are none.
            return scored.Count > 0 ? scored.MinBy(d => d.Analysis!.Score!.Value) :
                items.FirstOrDefault(d => d.Text == Output) ?? items.FirstOrDefault();
        }
    }
}
public sealed class TokenSet
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("received_at")] public DateTimeOffset? ReceivedAt { get; set; }
    /// <summary>
    /// A missing ReceivedAt counts as expired. Otherwise the token expires 30 seconds early: with
    /// ExpiresIn 3600 it is expired once more than 3570 seconds have passed.
    /// </summary>
    public bool Expired(DateTimeOffset now) => ReceivedAt is not { } received || (now - received).TotalSeconds > ExpiresIn - 30;
}
public sealed class PendingJob
{
    /// <summary>
    /// Each instance gets a fresh GUID, so a job has a Key even while Id is still null.
    /// </summary>
    public string Key { get; set; } = Guid.NewGuid().ToString();
    public string? Id { get; set; }
    public RichDocument Document { get; set; } = new();
    public ToolMode Mode { get; set; }
    public string? StyleRevision { get; set; }
    /// <summary>
    /// Defaults to "auto", which HumanizerLimits gives the English word limit.
    /// </summary>
    public string Language { get; set; } = "auto";
    public TranslationLanguage? TranslationTarget { get; set; }
    public string AccountId { get; set; } = "";
}
