/*
 * A stand-in for the app's site and desktop API: writing-style profiles, one per language. A new
 * set of samples (consent, 3-20 texts of 100 words or more, all in the language named) replaces
 * that language's profile and starts building; every read answers the profiles, then moves a
 * building one to review with a description computed from the samples: average sentence length,
 * how often they use contractions, dashes, semicolons, exclamations, questions and (in Ukrainian)
 * colloquial particles, and quotes of their short sentences. Approval makes it ready.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SolritoServer;

sealed class Guide
{
    public string Language { get; set; } = "";
    public string Revision { get; set; } = Site.Token();
    public int WordCount { get; set; }
    public int SampleCount { get; set; }
    public string State { get; set; } = "building";
    public JsonObject? Profile { get; set; }
    [JsonIgnore] public JsonObject Described = new();
}

static partial class Styles
{
    static readonly string[] Languages = ["en", "uk", "de", "pl", "fr", "es"];

    public static void Map(RouteGroupBuilder api, Desk desk)
    {
        api.MapGet("/style", (string? view) =>
        {
            lock (desk)
            {
                var answer = Site.Answer(new { Included = view == "page" ? desk.Paid : (bool?)null, Profiles = desk.Guides.Values });
                foreach (var guide in desk.Guides.Values.Where(g => g.State == "building")) (guide.State, guide.Profile) = ("review", guide.Described);
                return answer;
            }
        });
        api.MapPost("/style", (HttpContext http, JsonObject body) =>
        {
            var language = Site.Text(body, "language");
            var samples = (body["samples"] as JsonArray ?? []).Select(s => s?.ToString() ?? "").ToList();
            lock (desk)
            {
                if (!desk.Paid) return Site.Refuse(http, 403, "My style is part of the Individual and Professional plans.", true);
                if (body["consent"]?.GetValueKind() != System.Text.Json.JsonValueKind.True) return Site.Refuse(http, 422, "Confirm that these texts are your own writing.");
                if (samples.Count is < 3 or > 20 || !Languages.Contains(language) || samples.Any(s => Jobs.Language(s) != language))
                    return Site.Refuse(http, 422, "Add 3–20 texts in one supported language.");
                if (samples.Any(s => Counted().Count(s) < 100)) return Site.Refuse(http, 422, "At least 100 words per example.");
                desk.Guides[language] = new Guide { Language = language, WordCount = samples.Sum(s => Counted().Count(s)), SampleCount = samples.Count, Described = Describe(samples, language) };
                return Site.Answer(new { });
            }
        });
        api.MapPost("/style/{language}/approve", (HttpContext http, string language, JsonObject body) =>
        {
            lock (desk)
            {
                if (!desk.Guides.TryGetValue(language, out var guide) || guide.Revision != Site.Text(body, "revision")) return Site.Refuse(http, 404, "This style was not found.");
                if (guide.State == "building") return Site.Refuse(http, 409, "This style is still being read.");
                guide.State = "ready";
                return Site.Answer(new { });
            }
        });
        api.MapDelete("/style/{language}", (string language) =>
        {
            lock (desk) desk.Guides.Remove(language);
            return Site.Answer(new { });
        });
    }

    static JsonObject Describe(List<string> samples, string language)
    {
        var sentences = samples.SelectMany(Jobs.Sentences).Where(s => Jobs.Word().IsMatch(s)).ToList();
        var lengths = sentences.Select(s => Jobs.Word().Count(s)).ToList();
        var mean = lengths.Average();
        var spread = Math.Sqrt(lengths.Average(n => (n - mean) * (n - mean))) / mean;
        var facts = new JsonObject { ["sentence_words"] = Math.Round(mean, 1) };
        foreach (var (key, pattern, only) in Marks.Where(m => m.Only == null || m.Only == language))
        {
            var rate = sentences.Sum(s => Regex.Count(s, pattern)) / (double)sentences.Count;
            facts[key] = rate >= 0.3 ? "often" : rate >= 0.1 ? "sometimes" : rate > 0 ? "rarely" : "never";
        }
        return new JsonObject
        {
            ["summary"] = $"{(mean < 12 ? "Short" : mean < 20 ? "Medium-length" : "Long")} sentences of about {mean:0} words.",
            ["traits"] = new JsonObject { ["rhythm"] = spread >= 0.5 ? "Sentence lengths vary a lot." : "Sentences keep an even length." },
            ["facts"] = facts,
            ["evidence"] = new JsonArray(sentences.Where(s => Jobs.Word().Count(s) is >= 6 and <= 20).Take(10).Select(s => (JsonNode)new JsonObject { ["quote"] = s }).ToArray())
        };
    }

    static readonly (string Key, string Pattern, string? Only)[] Marks =
    [
        ("contraction", @"\b\p{L}+['’](?:t|re|s|ll|ve|m|d)\b", "en"), ("dash", " [—–-] |—", null), ("semicolon", ";", null),
        ("exclamation", "!", null), ("question", @"\?", null), ("particle", @"(?i)\b(?:же|ж|ну|от|ось|хіба|адже|бо|таки)\b", "uk")
    ];

    /// <summary>A word as samples are counted: letters and digits, joined by apostrophes or hyphens.</summary>
    [GeneratedRegex(@"[\p{L}\p{N}]+(?:['’ʼ-][\p{L}\p{N}]+)*")] private static partial Regex Counted();
}
