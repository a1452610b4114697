/*
 * Describes the JSON shapes of style profiles: a list of per-language profiles, each with its
 * build state, error and an optional description of the writer's style. Most nested fields are
 * read through the Lenient converter. The description adds computed helpers that are kept out of
 * serialization: merged quotes, a numeric sentence length and frequency levels read from the
 * open-keyed facts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solrito.Core;

public sealed class StyleQuote
{
    [JsonPropertyName("quote")]
    [JsonConverter(typeof(Lenient<string>))]
    public string Quote { get; set; }
}

public sealed class StyleDescription
{
    [JsonPropertyName("summary")]
    [JsonConverter(typeof(Lenient<string>))]
    public string Summary { get; set; }

    [JsonPropertyName("traits")]
    [JsonConverter(typeof(Lenient<Dictionary<string, string>>))]
    public Dictionary<string, string> Traits { get; set; }

    [JsonPropertyName("habits")]
    [JsonConverter(typeof(Lenient<List<string>>))]
    public List<string> Habits { get; set; }

    [JsonPropertyName("avoid")]
    [JsonConverter(typeof(Lenient<List<string>>))]
    public List<string> Avoid { get; set; }

    [JsonPropertyName("cautions")]
    [JsonConverter(typeof(Lenient<List<string>>))]
    public List<string> Cautions { get; set; }

    /// <summary>Generator constants. Open-keyed: numbers and enum words.</summary>
    [JsonPropertyName("facts")]
    [JsonConverter(typeof(Lenient<Dictionary<string, JsonElement>>))]
    public Dictionary<string, JsonElement> Facts { get; set; }

    [JsonPropertyName("evidence")]
    [JsonConverter(typeof(Lenient<List<StyleQuote>>))]
    public List<StyleQuote> Evidence { get; set; }

    [JsonPropertyName("exemplars")]
    [JsonConverter(typeof(Lenient<List<StyleQuote>>))]
    public List<StyleQuote> Exemplars { get; set; }

    /// <summary>
    /// Evidence quotes come first, then exemplars; a null list counts as empty, and null or empty
    /// quote strings and repeated quotes are dropped.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> Quotes =>
        (Evidence ?? new List<StyleQuote>()).Concat(Exemplars ?? new List<StyleQuote>())
            .Select(q => q.Quote).Where(q => !string.IsNullOrEmpty(q)).Distinct().ToList();

    /// <summary>
    /// Only a JSON number counts, so a fact stored as the string "18" yields null rather than 18.
    /// </summary>
    [JsonIgnore]
    public double? SentenceWords =>
        Facts is not null && Facts.TryGetValue("sentence_words", out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble()
            : null;

    /// <summary>
    /// Matches the four words exactly and case-sensitively: "often" passes, while "Often", a number
    /// or a missing key all yield null.
    /// </summary>
    public string Level(string key) =>
        Facts is not null && Facts.TryGetValue(key, out var v) &&
        v.ValueKind == JsonValueKind.String && v.GetString() is "often" or "sometimes" or "rarely" or "never"
            ? v.GetString()
            : null;
}

public sealed class StyleProfile
{
    [JsonPropertyName("language")]
    public string Language { get; set; } = "";

    [JsonPropertyName("revision")]
    public string Revision { get; set; } = "";

    [JsonPropertyName("word_count")]
    public int WordCount { get; set; }

    [JsonPropertyName("sample_count")]
    public int SampleCount { get; set; }

    [JsonPropertyName("state")]
    public string State { get; set; } = "";

    [JsonPropertyName("error")]
    [JsonConverter(typeof(Lenient<string>))]
    public string Error { get; set; }

    [JsonPropertyName("profile")]
    [JsonConverter(typeof(Lenient<StyleDescription>))]
    public StyleDescription Profile { get; set; }
}

public sealed class StyleList
{
    /// <summary>
    /// Nullable so an absent value stays distinct from false.
    /// </summary>
    [JsonPropertyName("included")]
    [JsonConverter(typeof(Lenient<bool?>))]
    public bool? Included { get; set; }

    [JsonPropertyName("profiles")]
    public List<StyleProfile> Profiles { get; set; } = new();
}
