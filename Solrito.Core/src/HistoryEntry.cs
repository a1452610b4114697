/*
 * Wraps each finished work as a timestamped history row and keeps the archive bounded. Rows derive
 * an id, status text, the kept rewrite and a valid score from the stored result, and match
 * searches against both source and rewrite. Recording prepends a new terminal result, then
 * Retained drops non-terminal and expired rows, sorts newest first, removes repeated ids and keeps
 * at most 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Solrito.Core;

/// <summary>One row of History. Carries what the result view shows.</summary>
public sealed class HistoryEntry
{
    public FinishedWork Work { get; set; } = new();
    public DateTimeOffset SavedAt { get; set; }

    /// <summary>
    /// Mode plus result id, so one result id under the two modes gives two distinct rows.
    /// </summary>
    [JsonIgnore]
    public string Id => Work.Mode + ":" + Work.Result.Id;

    [JsonIgnore]
    public string StatusTitle => Work.Result.Status switch
    {
        "completed" => "Complete",
        "cancelled" => "Cancelled",
        _ => "Processing failed"
    };

    /// <summary>The humanized replacement the result view would open with, if one was kept.</summary>
    [JsonIgnore]
    public RichDocument Rewritten
    {
        get
        {
            if (Work.Mode != ToolMode.Humanizer || !Work.Result.Completed) return null;
            var draft = Work.Result.BestDraft;
            // Prefers the best draft's own document, then a document built from its text, then one
            // from the plain output; null when neither exists.
            return draft != null ? draft.Document ?? new RichDocument(draft.Text)
                : !string.IsNullOrEmpty(Work.Result.Output) ? new RichDocument(Work.Result.Output) : null;
        }
    }

    /// <summary>The result's own saved AI score, where a run produced one.</summary>
    [JsonIgnore]
    public Assessment Assessment
    {
        get
        {
            if (!Work.Result.Completed) return null;
            // A humanizer run reports its best draft's score, not the submitted text's; any score
            // outside 0..1 yields null.
            var a = Work.Mode == ToolMode.Humanizer && Work.Result.BestDraft is { } draft
                ? draft.Analysis
                : Work.Result.Analysis;
            return a is { Score: >= 0 and <= 1 } ? a : null;
        }
    }

    public bool Matches(string query, ToolMode? filter)
    {
        if (filter is { } mode && mode != Work.Mode) return false;
        query = query.Trim();
        // After trimming, an empty or whitespace query matches every row that passes the mode
        // filter.
        if (query.Length == 0) return true;
        if (Contains(Work.Document.Text, query)) return true;
        var rewritten = Rewritten;
        return rewritten is not null && Contains(rewritten.Text, query);
    }

    /// <summary>
    /// Culture-aware search ignoring case and nonspacing marks, so "cafe" finds "Café".
    /// </summary>
    private static bool Contains(string text, string query) =>
        System.Globalization.CultureInfo.CurrentCulture.CompareInfo.IndexOf(
            text, query, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0;
}

/// <summary>What the past-works list keeps, and the cap that bounds it.</summary>
public static class HistoryArchive
{
    public const int Limit = 100;
    public static readonly TimeSpan Retention = TimeSpan.FromDays(30);

    /// <summary>Retained entries, newest first, deduplicated by id.</summary>
    /// <remarks>Dedupes by <see cref="HistoryEntry.Id"/> before the limit, so keeping two copies of one result can never fill the list with duplicates and silently evict real entries. <see cref="StringComparer.Ordinal"/> is stable across runtimes and locales.</remarks>
    public static List<HistoryEntry> Retained(IEnumerable<HistoryEntry> entries, DateTimeOffset now)
        => entries
            .Where(e => e.Work.Result.Terminal && e.SavedAt >= now - Retention)
            .OrderByDescending(e => e.SavedAt)
            .ThenBy(e => e.Id, StringComparer.Ordinal)
            .DistinctBy(e => e.Id)
            .Take(Limit)
            .ToList();

    /// <summary>The archive after recording one finished work, deduplicated and capped.</summary>
    public static List<HistoryEntry> Recording(FinishedWork work, IReadOnlyCollection<HistoryEntry> entries, DateTimeOffset now)
    {
        var entry = new HistoryEntry { Work = work, SavedAt = now };
        // A result whose id is already stored is not re-added, so the older row keeps its original
        // SavedAt; non-terminal work still passes through Retained, which prunes expired rows.
        var existing = work.Result.Terminal && !entries.Any(e => e.Id == entry.Id)
            ? new[] { entry }.Concat(entries).ToArray()
            : entries;
        return Retained(existing, now);
    }
}
