using Solrito.Core;

namespace Solrito.Core.Tests;

public class HistoryTests
{
    [Fact]
    public async Task HistorySearchFilterRetentionDedupeAndClear()
    {
        await using var site = await StandIn.Start();
        var state = await site.SignedIn();
        var start = site.Now;
        await StandIn.Run(state, ToolMode.Detector, new RichDocument("Notes from the Café by the river, on a quiet morning."));
        site.Now += TimeSpan.FromMinutes(1);
        await StandIn.Run(state, ToolMode.Humanizer, new RichDocument(StandIn.Prose));
        Assert.Equal([ToolMode.Humanizer, ToolMode.Detector], state.History.Select(e => e.Work.Mode));

        // Search ignores case and accents, reads the rewrite too ("Moreover" became "Also"), and the filter keeps one tool.
        ToolMode[] Found(string query, ToolMode? filter = null) => state.History.Where(e => e.Matches(query, filter)).Select(e => e.Work.Mode).ToArray();
        Assert.Equal([ToolMode.Detector], Found("CAFE"));
        Assert.Equal([ToolMode.Humanizer], Found("also"));
        Assert.Empty(Found("cafe", ToolMode.Humanizer));
        Assert.Equal([ToolMode.Humanizer, ToolMode.Detector], Found("  "));

        // The same result recorded again, or kept twice, stays one row with its first time.
        var again = HistoryArchive.Recording(state.History[1].Work, [.. state.History, .. state.History], site.Now.AddHours(1));
        Assert.Equal([site.Now, start], again.Select(e => e.SavedAt));

        // Past thirty days a row is dropped when the work is saved.
        site.Now = start + HistoryArchive.Retention + TimeSpan.FromSeconds(30);
        state.SaveNow();
        Assert.Equal([ToolMode.Humanizer], state.History.Select(e => e.Work.Mode));

        // Cleared work is gone after a restart too.
        state.ClearSavedWork();
        Assert.Equal((0, ""), (state.History.Count, state.Input.Text));
        var after = site.App();
        await after.Restore();
        Assert.Equal((0, "", "writer@example.com"), (after.History.Count, after.Input.Text, after.Account?.Email));
    }
}
