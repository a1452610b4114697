/*
 * The two result notices shared by the editor and History. Signal shows an assessment as its
 * SignalBand level: the band's name and a five-step meter, or only the name when the text was too
 * short or has no score. Review lists what the model flagged for checking in a rewrite and, where
 * the caller can run the tool again, offers that.
 */
using System.Windows;
using System.Windows.Controls;
using Solrito.Core;

namespace Solrito.App;

static class Notices
{
    /// <summary>
    /// result tells whose score it is: a result's (a rewrite, or a saved result in History) or the
    /// text in the field.
    /// </summary>
    public static UIElement Signal(Assessment assessment, bool result)
    {
        var level = SignalBand.Level(assessment);
        var heading = L10n.Tr(result ? "AI signal of this result" : "AI signal of your text");
        var band = L10n.Tr(SignalBand.Name(level));
        // Steps up to the level take the Action colour and the rest stay Off.
        var meter = level < 1 ? null : Ui.Row(3, Enumerable.Range(1, 5).Select(i => (UIElement)Ui.Res(
            new Border { Width = 16, Height = 6, CornerRadius = new(3) }, Border.BackgroundProperty, i <= level ? "Action" : "Off")).ToArray());
        var card = Ui.Card(Ui.Spread(Ui.Column(3, Ui.Muted(heading, 12), Ui.Text(band, 14, "Ink", FontWeights.SemiBold, true)), meter), 12, "Soft", 10);
        return Ui.Id(Ui.Named(card, heading + ": " + band, false), "Signal");
    }

    /// <summary>
    /// Without again the notice has no button, as in History where the result is only read.
    /// </summary>
    public static UIElement Review(ReviewFlag flag, Action? again = null)
    {
        var lines = new List<UIElement>
        {
            Ui.Text(L10n.Tr("Check the result before you use it"), 13, "Ink", FontWeights.SemiBold, true),
            Ui.Muted(L10n.Tr("The rewrite may have changed facts, figures or names."), 12),
        };
        lines.AddRange(flag.Issues.Select(issue => Ui.Text("• " + L10n.Tr(issue), 13, "Ink", wrap: true)));
        if (again != null) lines.Add(Ui.At(Ui.Button(L10n.Tr("Humanize again"), again), top: 4).With(b => b.HorizontalAlignment = HorizontalAlignment.Left));
        // The symbol is docked so wrapped lines stay clear of it.
        var icon = Ui.At(Ui.Symbol("\uE7BA", 16, "Ink"), 0, 0, 10, 0).With(s => s.VerticalAlignment = VerticalAlignment.Top);
        var panel = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        panel.Children.Add(icon);
        panel.Children.Add(Ui.Column(4, [.. lines]));
        return Ui.Id(Ui.Card(panel, 12, "Soft", 10), "ReviewFlag");
    }
}
