using Solrito.Core;

namespace Solrito.Core.Tests;

public class StyleTests
{
    [Fact]
    public async Task StyleIsCreatedReviewedApprovedUsedAndDeleted()
    {
        // The builder's own limits: a full list, a short example, too many characters in all; three texts of 1,200 words are ready, two never.
        string[] three = [StandIn.Sample(0), StandIn.Sample(1), StandIn.Sample(2)];
        // Twenty copies plus the new Sample(3) make 21 texts, one over the limit.
        Assert.Equal("Add 3–20 texts in one supported language.", StyleSamples.Refusal(StandIn.Sample(3), Enumerable.Repeat(three[0], 20).ToList()));
        Assert.Equal("At least 100 words per example.", StyleSamples.Refusal("Too short to tell.", three));
        // Five texts of 10,000 characters already reach 50,000, so adding Sample(3) goes over.
        Assert.Equal("Use up to 50,000 characters in total.", StyleSamples.Refusal(StandIn.Sample(3), Enumerable.Repeat(new string('a', 10_000), 5).ToList()));
        Assert.Null(StyleSamples.Refusal(StandIn.Sample(3), three));
        Assert.Equal((true, false), (StyleSamples.Ready(three), StyleSamples.Ready(three[..2])));

        await using var site = await StandIn.Start();
        var state = await site.SignedIn();
        // The site's refusal reaches the caller.
        Assert.Equal(422, (await Assert.ThrowsAsync<ApiException>(() => state.CreateStyle("en", three, false))).Status);
        await state.CreateStyle("en", three, true);
        await state.RefreshStylePage();
        Assert.Equal(("building", "review"), (state.StylePage.Single().State, state.Profiles.Single().State));
        var profile = state.Profiles.Single();
        Assert.Equal((3, StyleSamples.Words(three)), (profile.SampleCount, profile.WordCount));
        Assert.InRange(profile.Profile.SentenceWords!.Value, 9, 14);
        // Contractions occur in three of the Lines sentences, while the dash, semicolon,
        // exclamation mark and question mark each occur in just one, hence often against
        // sometimes.
        Assert.Equal(["often", "sometimes", "sometimes", "sometimes", "sometimes"], new[] { "contraction", "dash", "semicolon", "exclamation", "question" }.Select(profile.Profile.Level));
        Assert.Contains("I can't resist a good tomato in August!", profile.Profile.Quotes);

        // Not ready yet: asking for it opens the style settings instead.
        state.SetOwnStyle(true);
        Assert.Equal(("", SettingsPane.MyStyle), (state.StyleRevision, state.Pane));
        await state.ApproveStyle(profile);
        await state.RefreshStylePage();
        Assert.Equal("ready", state.StylePage.Single().State);
        state.SetOwnStyle(true);
        // Once the profile is approved, the same call takes its revision instead of opening the
        // settings pane.
        Assert.Equal((profile.Revision, true), (state.StyleRevision, state.UsesOwnStyle));
        // An English style does not fit a Ukrainian translation.
        state.SetTranslation(true, TranslationLanguage.Uk);
        Assert.Equal("", state.StyleRevision);
        state.SetTranslation(false);
        state.SetOwnStyle(true);
        // Own style is turned back on first, so the last check shows that deleting the profile
        // also clears StyleRevision.
        await state.DeleteStyle(profile);
        await state.RefreshProfiles();
        Assert.Equal((0, ""), (state.Profiles.Count, state.StyleRevision));
    }
}
