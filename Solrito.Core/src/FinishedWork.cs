/*
 * Bundles a finished job's result, source document, language and tool mode into one record that
 * both the result view and History restore, with a status-based heading kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace Solrito.Core;

/// <summary>What the result view shows. History restores the same record.</summary>
public sealed class FinishedWork
{
    public string Language { get; set; } = "auto";
    public JobResult Result { get; set; } = new();
    public RichDocument Document { get; set; } = new();

    /// <summary>
    /// No default is set, so an unset mode is Detector and Title reports a text check.
    /// </summary>
    public ToolMode Mode { get; set; }

    /// <summary>History row title: how the entry ended.</summary>
    [JsonIgnore]
    public string Title => Result.Status == "cancelled"
        ? "Process stopped"
        : Result.Status == "failed"
            ? "Processing failed"
            : Mode == ToolMode.Detector
                ? "Text check complete"
                : "Humanization complete";
}
