/*
 * A stand-in for the app's site and desktop API: detector (analyze) and humanizer (rewrite) jobs.
 * A job is refused without the app (403), for too few or too many words (422) and when the
 * balance is short of its cost (402), and charged once per Idempotency-Key. Every read answers the
 * job, then moves it one step: queued, processing, completed; a cancel answers cancelling and the
 * next poll cancelled. Results are computed from the text: the score from how even its sentence
 * lengths and how narrow its vocabulary are; the drafts are plain rewrites of each run (plainer
 * words, contractions as the chosen style has them, long sentences broken), each scored, with the
 * figures to check flagged. It is no model and does not translate.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SolritoServer;

sealed class Job
{
    public string Id = Site.Token(), Key = "", Kind = "", Status = "queued";
    public JsonObject Body = new();
    public Guide? Style;
    public DateTimeOffset Created = DateTimeOffset.UtcNow;
    JsonObject? outcome;

    public JsonObject Answer()
    {
        var answer = outcome?.DeepClone().AsObject() ?? new JsonObject();
        answer["id"] = Id;
        answer["status"] = Status;
        if (Status == "processing")
        {
            answer["progress"] = 50;
            if (Body["translation_target"] != null) answer["stage"] = "Translating your text";
        }
        return answer;
    }

    /// <summary>The job as it stands, then one step on.</summary>
    public JsonObject Step()
    {
        var answer = Answer();
        Status = Status switch { "queued" => "processing", "processing" => "completed", "cancelling" => "cancelled", _ => Status };
        if (Status == "completed") outcome ??= Jobs.Result(this);
        return answer;
    }
}

static partial class Jobs
{
    public static void Map(RouteGroupBuilder api, Desk desk)
    {
        foreach (var kind in new[] { "analyze", "rewrite" })
        {
            api.MapPost("/" + kind, (HttpContext http, JsonObject body) =>
            {
                lock (desk) return Submit(desk, http, kind, body);
            });
            api.MapGet($"/{kind}/{{id}}", (HttpContext http, string id) =>
            {
                lock (desk) return desk.Jobs.TryGetValue(id, out var job) && job.Kind == kind ? Site.Answer(job.Step()) : Site.Refuse(http, 404, "This job was not found.");
            });
            api.MapDelete($"/{kind}/{{id}}", (HttpContext http, string id) =>
            {
                lock (desk)
                {
                    if (!desk.Jobs.TryGetValue(id, out var job) || job.Kind != kind) return Site.Refuse(http, 404, "This job was not found.");
                    if (job.Status is "queued" or "processing") job.Status = "cancelling";
                    return Site.Answer(job.Step());
                }
            });
        }
    }

    static IResult Submit(Desk desk, HttpContext http, string kind, JsonObject body)
    {
        var key = http.Request.Headers["Idempotency-Key"].ToString();
        if (key.Length > 0 && desk.Jobs.Values.FirstOrDefault(j => j.Key == key && j.Kind == kind) is { } same) return Site.Answer(same.Answer());
        if (!desk.Paid) return Site.Refuse(http, 403, "Your plan doesn’t include the Solrito app.", true);
        var (text, language) = (Site.Text(body, "text"), Site.Text(body, "language"));
        var detector = kind == "analyze";
        var words = detector ? Word().Count(text) : text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        if (detector ? words < 5 : words < 50 || words > (language is "en" or "auto" or "" ? 2000 : 1000))
            return Site.Refuse(http, 422, detector ? "Add at least 5 words containing letters." : "Humanizer accepts 50–2,000 words in English and up to 1,000 in other languages.");
        var cost = (words + Desk.Rate(kind) - 1) / Desk.Rate(kind);
        if (cost > desk.Left) return Site.Refuse(http, 402, "Not enough credits for this text.", true);
        desk.Used += cost;
        if (detector) desk.ScanWords += words; else desk.Rewrites++;
        var revision = Site.Text(body, "style_revision");
        var job = new Job { Key = key, Kind = kind, Body = body, Style = desk.Guides.Values.FirstOrDefault(g => g.Revision == revision && g.State == "ready") };
        desk.Jobs[job.Id] = job;
        return Site.Answer(job.Answer());
    }

    public static JsonObject Result(Job job)
    {
        var text = Site.Text(job.Body, "text");
        var language = Site.Text(job.Body, "language") is { Length: > 0 } asked && asked != "auto" ? asked : Language(text);
        var metadata = new JsonObject
        {
            ["timing"] = new JsonObject { ["generation_seconds"] = Math.Round((DateTimeOffset.UtcNow - job.Created).TotalSeconds, 1) },
            ["language"] = language
        };
        if (job.Kind == "analyze")
        {
            var analysis = Assess(text, language);
            return new JsonObject { ["score"] = analysis["score"]!.DeepClone(), ["analysis"] = analysis, ["metadata"] = metadata };
        }
        var document = job.Body["document"] as JsonObject ?? new JsonObject
        {
            ["version"] = 1,
            ["blocks"] = new JsonArray(text.Split("\n\n").Select(t => (JsonNode)new JsonObject { ["type"] = "p", ["runs"] = new JsonArray(new JsonObject { ["text"] = t }) }).ToArray())
        };
        // A style whose writer rarely contracts gets its contractions spelt out instead.
        var contract = job.Style?.Profile?["facts"]?["contraction"]?.ToString() is not ("rarely" or "never");
        var drafts = Enumerable.Range(0, 3).Select(step =>
        {
            var draft = document.DeepClone().AsObject();
            var blocks = (draft["blocks"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            foreach (var run in blocks.SelectMany(b => (b["runs"] as JsonArray ?? []).OfType<JsonObject>()))
                run["text"] = Rewrite(Site.Text(run, "text"), step, contract);
            var written = string.Join("\n\n", blocks.Select(b => string.Concat((b["runs"] as JsonArray ?? []).OfType<JsonObject>().Select(r => Site.Text(r, "text"))))).Trim();
            return new JsonObject { ["id"] = $"{job.Id}-{step + 1}", ["text"] = written, ["document"] = draft, ["analysis"] = Assess(written, language) };
        }).ToList();
        var best = drafts.MinBy(d => (double)d["analysis"]!["score"]!)!;
        metadata["alternatives"] = new JsonArray(drafts.ToArray<JsonNode>());
        if (job.Body["translation_target"] is { } target) metadata["translation_target"] = target.DeepClone();
        var figures = Figure().Matches(text).Select(m => (JsonNode)m.Value).DistinctBy(f => f.ToString()).ToArray();
        if (figures.Length > 0) metadata["review_flag"] = new JsonObject { ["issues"] = new JsonArray(figures), ["parts"] = 1 };
        return new JsonObject { ["output"] = best["text"]!.DeepClone(), ["metadata"] = metadata };
    }

    static JsonObject Assess(string text, string language)
    {
        var words = Word().Matches(text).Select(m => m.Value.ToLowerInvariant()).ToList();
        var lengths = Sentences(text).Select(s => Word().Count(s)).Where(n => n > 0).DefaultIfEmpty(0).ToList();
        var mean = lengths.Average();
        var spread = mean > 0 ? Math.Sqrt(lengths.Average(n => (n - mean) * (n - mean))) / mean : 0;
        var variety = words.Count > 0 ? (double)words.Distinct().Count() / words.Count : 0;
        // Even sentence lengths and a narrow vocabulary read as machine-written.
        var score = Math.Round(Math.Clamp(1.2 - spread - variety, 0, 1), 2);
        return new JsonObject
        {
            ["score"] = score, ["label"] = score >= 0.5 ? "AI signal" : "Human signal", ["language"] = language,
            ["word_count"] = words.Count, ["short_text"] = words.Count < 50
        };
    }

    /// <summary>Step 0 only plainer words, step 1 contractions too, step 2 also breaks sentences at "and" or "but".</summary>
    static string Rewrite(string text, int step, bool contract)
    {
        text = Swap(text, Plainer);
        if (step > 0) text = Swap(text, contract ? Contracted : Contracted.Select(p => (p.To, p.From)).ToArray());
        return step > 1 ? Regex.Replace(text, @", (and|but|so|але|і|та) (\p{L})", m => $". {Upper(m.Groups[1].Value)} {m.Groups[2].Value}") : text;
    }

    static string Swap(string text, (string From, string To)[] pairs) => pairs.Aggregate(text, (t, p) =>
        Regex.Replace(t, $@"\b{p.From}\b", m => char.IsUpper(m.Value[0]) ? Upper(p.To) : p.To, RegexOptions.IgnoreCase));

    static string Upper(string word) => char.ToUpperInvariant(word[0]) + word[1..];

    static readonly (string From, string To)[] Plainer =
        [("utilize", "use"), ("utilizes", "uses"), ("moreover", "also"), ("furthermore", "also"), ("additionally", "also"),
         ("in order to", "to"), ("numerous", "many"), ("therefore", "so"), ("however", "but"), ("commence", "start")];

    static readonly (string From, string To)[] Contracted =
        [("do not", "don't"), ("does not", "doesn't"), ("is not", "isn't"), ("are not", "aren't"), ("cannot", "can't"),
         ("will not", "won't"), ("it is", "it's"), ("that is", "that's"), ("we are", "we're"), ("they are", "they're")];

    internal static IEnumerable<string> Sentences(string text) => Regex.Split(text.Trim(), @"(?<=[.!?…])\s+").Where(s => s.Length > 0);

    /// <summary>Ukrainian when most words are Cyrillic, else the Latin-script language whose common words appear most.</summary>
    internal static string Language(string text)
    {
        var words = Word().Matches(text.ToLowerInvariant()).Select(m => m.Value).ToList();
        if (words.Count(w => w[0] is >= 'а' and <= 'я' or 'і' or 'ї' or 'є' or 'ґ') * 2 > words.Count) return "uk";
        return Common.MaxBy(c => words.Count(c.Value.Contains)).Key;
    }

    static readonly Dictionary<string, HashSet<string>> Common = new()
    {
        ["en"] = ["the", "and", "is", "of", "to"], ["de"] = ["der", "die", "und", "ist", "nicht"], ["pl"] = ["się", "nie", "jest", "że", "na"],
        ["fr"] = ["le", "la", "et", "les", "est"], ["es"] = ["el", "y", "los", "que", "por"]
    };

    /// <summary>A word as the detector counts it: letters, joined by apostrophes or hyphens.</summary>
    [GeneratedRegex(@"\p{L}[\p{L}\p{M}]*(?:['’ʼ-]\p{L}[\p{L}\p{M}]*)*")] internal static partial Regex Word();
    [GeneratedRegex(@"\d+(?:[.,:]\d+)*%?")] private static partial Regex Figure();
}
