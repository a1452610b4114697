/*
 * Checks how a credit balance turns a tool and a word count into a credit state and the English
 * line shown for it, and how per-tool balances and rates fall back. Balance builds a limited
 * account with fixed rates, so each case can be traced by hand.
 */
using Solrito.Core;

// L10n and the PDF font settings are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solrito.Core.Tests;

public class CreditsTests
{
    /// <summary>
    /// Builds a limited balance at 100 words a credit for scan and 10 for rewrite. The cases below
    /// show that the detector reads Scan and the humanizer reads Rewrite.
    /// </summary>
    static Credits Balance(int? scan, int? rewrite = null) => new() { ByTool = new() { Scan = scan, Rewrite = rewrite }, WordsPerCredit = new() { ["scan"] = 100, ["rewrite"] = 10 } };

    [Fact]
    public void CheckPicksEachStateAndItsLine()
    {
        // The language is process-wide, so it is set first for the English lines asserted below.
        L10n.Language = "en";
        // Unlimited wins even for 500 words, and it gives no line to show.
        var unlimited = new Credits { Unlimited = true }.Check(ToolMode.Detector, 500);
        Assert.Equal(CreditState.Unlimited, unlimited.State);
        Assert.Null(CreditWords.Line(unlimited));

        // Zero words need no credits, so the state is Left with Need 0, and it reports the balance
        // of 7.
        var left = Balance(7).Check(ToolMode.Detector, 0);
        Assert.Equal((CreditState.Left, 0, 7), (left.State, left.Need, left.Mine));
        Assert.Equal("Credits left: 7", CreditWords.Line(left));

        // 250 words at 100 a credit round up to 3.
        var uses = Balance(3).Check(ToolMode.Detector, 250);
        Assert.Equal(CreditState.Uses, uses.State);
        Assert.False(uses.Short);
        Assert.Equal("Uses 3 of your 3 credits", CreditWords.Line(uses));

        // The humanizer reads its own balance and rate: 45 words at 10 a credit need 5.
        var needs = Balance(100, 4).Check(ToolMode.Humanizer, 45);
        Assert.Equal(CreditState.Needs, needs.State);
        Assert.True(needs.Short);
        Assert.Equal("Needs 5 credits, you have 4", CreditWords.Line(needs));

        // With a zero balance, even zero words give NoneLeft and count as short, unlike the Left
        // case above.
        var none = Balance(0).Check(ToolMode.Detector, 0);
        Assert.Equal(CreditState.NoneLeft, none.State);
        Assert.True(none.Short);
        Assert.Equal("You have no credits left for this.", CreditWords.Line(none));
    }

    [Fact]
    public void ToolBalanceFallsBackToOverallAndRateToDefault()
    {
        // Only the overall Left is set, so the humanizer's balance falls back to it. With no
        // WordsPerCredit given, the rates fall back to 10 and 100.
        var credits = new Credits { Left = 12_345 };
        Assert.Equal(12_345, credits.LeftFor(ToolMode.Humanizer));
        Assert.Equal(10, credits.RateFor(ToolMode.Humanizer));
        Assert.Equal(100, credits.RateFor(ToolMode.Detector));
        // A Credits with nothing set checks as Unlimited.
        Assert.Equal(CreditState.Unlimited, new Credits().Check(ToolMode.Detector, 10).State);
    }
}
