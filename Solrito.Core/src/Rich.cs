/*
 * The rich text model: a block holds an ordered list of runs plus layout fields, and a run holds
 * text and nullable styles. JSON names are fixed in lower case, and a null field means unset,
 * which the shared options leave out when writing. Append keeps runs merged, so neighbouring runs
 * always differ in style.
 */
using System.Text.Json.Serialization;
namespace Solrito.Core;
/// <summary>A stretch of text with one set of styles over it.</summary>
public sealed class RichRun
{
    public RichRun() { }
    public RichRun(string text) => Text = text;
    /// <summary>
    /// Null and false are different values here: SameStyle does not merge a run with Bold null into
    /// one with Bold false.
    /// </summary>
    [JsonPropertyName("bold")] public bool? Bold { get; set; }
    [JsonPropertyName("italic")] public bool? Italic { get; set; }
    [JsonPropertyName("underline")] public bool? Underline { get; set; }
    [JsonPropertyName("strike")] public bool? Strike { get; set; }
    [JsonPropertyName("color")] public string? Color { get; set; }
    [JsonPropertyName("highlight")] public string? Highlight { get; set; }
    /// <summary>A link for the whole of the run, if there is one.</summary>
    [JsonPropertyName("link")] public string? Link { get; set; }
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    /// <summary>Whether two runs would read the same with nothing in between; how adjacent ones are merged.</summary>
    public bool SameStyle(RichRun other) => Bold == other.Bold && Italic == other.Italic && Underline == other.Underline && Strike == other.Strike && Color == other.Color && Highlight == other.Highlight && Link == other.Link;
}
/// <summary>A paragraph or other block of runs. The type is the tag it is written with: p, h1 to h6, li for a list item, or blockquote.</summary>
public sealed class RichBlock
{
    public RichBlock() { }
    /// <summary>
    /// The array is copied into a new list, but the run objects are the same ones passed in.
    /// </summary>
    public RichBlock(params RichRun[] runs) => Runs = [.. runs];
    /// <summary>The tag the block is kept and written with.</summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "p";
    [JsonPropertyName("runs")] public List<RichRun> Runs { get; set; } = [];
    /// <summary>The kind of list, ul or ol, a list item belongs to.</summary>
    [JsonPropertyName("list")] public string? List { get; set; }
    /// <summary>How deep into lists the item is, zero for the top list.</summary>
    [JsonPropertyName("depth")] public int? Depth { get; set; }
    [JsonPropertyName("indent")] public int? Indent { get; set; }
    [JsonPropertyName("align")] public string? Align { get; set; }
    /// <summary>Adds a run, joining it onto the last with the same styles.</summary>
    public void Append(RichRun run)
    {
        // Empty runs are never added, so a block can hold no empty run.
        if (run.Text.Length == 0)
            return;
        // Merging changes the last run's text in place, so a run appended earlier grows. Example:
        // appending bold "b" after bold "a" leaves one run "ab".
        if (Runs.Count > 0 && Runs[^1].SameStyle(run))
            Runs[^1].Text += run.Text;
        else
            Runs.Add(run);
    }
    /// <summary>The block's text, without any formatting.</summary>
    [JsonIgnore]
    public string Plain => string.Concat(Runs.Select(r => r.Text));
}
