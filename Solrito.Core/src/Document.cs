/*
 * Holds a formatted document as blocks of runs and converts it to and from plain text by splitting
 * and joining on blank lines. SameAs and Copy both go through a serialize step, and Validated
 * checks the whole-document and per-block limits in one pass, throwing if any check fails.
 * Alongside it sit three ways of counting words, the Humanizer word limits per language, and
 * mappings from tool modes and languages to their codes and titles.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Solrito.Core;

public sealed partial class RichDocument
{
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("blocks")] public List<RichBlock> Blocks { get; set; } = new();

    public RichDocument() { }
    public RichDocument(string text)
    {
        // Splits only on the exact "\n\n" sequence, so a single newline stays inside a block, and
        // empty text still gives one block. Text joins with the same separator but then trims, so
        // leading or trailing whitespace does not survive a round trip.
        Blocks = text.Split("\n\n").Select(t => new RichBlock(new RichRun(t))).ToList();
    }

    public RichDocument(IEnumerable<RichBlock> blocks) => Blocks = blocks.ToList();

    [JsonIgnore] public string Text => string.Join("\n\n", Blocks.Select(b => b.Plain)).Trim();
    [JsonIgnore] public bool IsEmpty => Text.Length == 0;
    /// <summary>
    /// Compares serialized output, so two documents match only if every serialized field matches,
    /// not just the visible text.
    /// </summary>
    public bool SameAs(RichDocument? other) => 
        other != null && Json.Write(this) == Json.Write(other);

    public RichDocument Copy()
    {
        // The copy is parsed from serialized output, so it shares no object references with this
        // instance.
        return Json.Read<RichDocument>(Json.Write(this));
    }

    [GeneratedRegex("^#[0-9a-fA-F]{6}$")] private static partial Regex Hex();
    /// <summary>
    /// A link passes only if it is at most 2048 characters, contains no control characters or
    /// spaces (every code below 33), and parses as an absolute URI with an http, https or mailto
    /// scheme.
    /// </summary>
    public static bool IsAllowedLink(string link) =>
        link.Length <= 2048 && !link.Any(c => c < 33) &&
        Uri.TryCreate(link, UriKind.Absolute, out var uri) &&
        (uri.Scheme == "https" || uri.Scheme == "http" || uri.Scheme == "mailto");
    public static bool IsHexColor(string color) => Hex().IsMatch(color);

    static readonly HashSet<string> Types = new() { "p", "blockquote", "li", "h1", "h2", "h3", "h4", "h5", "h6" };

    public RichDocument Validated()
    {
        // Whole-document limits are checked first: version 1, 1–400 blocks, at most 2048 runs in
        // total, and at most 24,000 characters of run text. The loop below stops at the first
        // block that fails.
        bool valid = Version == 1 && Blocks.Count is >= 1 and <= DocumentLimits.Blocks &&
            Blocks.Sum(b => b.Runs.Count) <= DocumentLimits.Runs &&
            Blocks.Sum(b => b.Runs.Sum(r => r.Text.Length)) <= DocumentLimits.Characters;
        foreach (var block in Blocks)
        {
            if (!valid) break;
            // A missing Depth, Indent or Align is replaced with an in-range default, so absent
            // fields pass. Only "li" blocks need List to be "ul" or "ol". Run colors must be "#"
            // plus six hex digits.
            valid = Types.Contains(block.Type) && block.Runs.Count is >= 1 and <= 256 &&
                (block.Depth ?? 0) is >= 0 and <= 5 && (block.Indent ?? 0) is >= 0 and <= 240 &&
                (block.Align ?? "left") is "left" or "right" or "center" or "justify" &&
                (block.Type != "li" || (block.List ?? "") is "ul" or "ol") &&
                block.Runs.All(r => (r.Color == null || IsHexColor(r.Color)) &&
                    (r.Highlight == null || IsHexColor(r.Highlight)) &&
                    (r.Link == null || IsAllowedLink(r.Link)));
        }
        // Whichever rule failed, the same exception is thrown, with the same message.
        if (!valid) throw new ContractException();
        return this;
    }
}

public sealed class ContractException() : Exception("This formatted text is too long.");

public static class HumanizerLimits
{
    public const int Minimum = 50;
    public const string Message = "Humanizer accepts 50–2,000 words in English and up to 1,000 in other languages.";
    /// <summary>
    /// "auto" gets the English limit. For example, 1500 words is accepted for "en" or "auto" but
    /// rejected for "uk".
    /// </summary>
    public static int Maximum(string language) => language is "en" or "auto" ? 2000 : 1000;
    public static bool Accepts(int words, string language) => words >= Minimum && words <= Maximum(language);
}

public static partial class WordCount
{
    /// <summary>
    /// A word starts with a letter, may carry combining marks, and may be joined to more letters by
    /// an apostrophe or hyphen. So "don't" and "well-known" each count as one word, and a bare
    /// number like "123" counts as none.
    /// </summary>
    [GeneratedRegex(@"\p{L}[\p{L}\p{M}]*(?:['’ʼ-]\p{L}[\p{L}\p{M}]*)*")] private static partial Regex DetectorWord();
    [GeneratedRegex(@"[\p{L}\p{N}]+(?:['’ʼ-][\p{L}\p{N}]+)*")] private static partial Regex StyleWord();
    public static int Detector(string text) => DetectorWord().Count(text);
    /// <summary>
    /// Splits on any whitespace, so a free-standing punctuation mark counts as a word: "hello ,
    /// world" gives 3.
    /// </summary>
    public static int Humanizer(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
    /// <summary>
    /// Unlike Detector, this count includes digits, so "123" counts as one word.
    /// </summary>
    public static int Style(string text) => StyleWord().Count(text);
    /// <summary>
    /// Every mode other than Detector uses the whitespace count.
    /// </summary>
    public static int For(ToolMode mode, string text) => mode == ToolMode.Detector ? Detector(text) : Humanizer(text);
}

public static class ToolModes
{
    public static string Endpoint(this ToolMode mode) => mode == ToolMode.Detector ? "analyze" : "rewrite";
    public static string Title(this ToolMode mode) => mode == ToolMode.Detector ? "AI Detector" : "Humanizer";
    /// <summary>
    /// Every language other than En maps to "uk".
    /// </summary>
    public static string Code(this TranslationLanguage language) => language == TranslationLanguage.En ? "en" : "uk";
    public static string Title(this TranslationLanguage language) => language == TranslationLanguage.En ? "English" : "Українська";
    public static TranslationLanguage? Parse(string code) => code == "en" ? TranslationLanguage.En : code == "uk" ? TranslationLanguage.Uk : null;
}
