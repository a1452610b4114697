/*
 * Shows the signed-in account's saved results as a filterable list beside a detail pane, or a
 * sign-in prompt when no account is present. The window holds three slots: root for the whole
 * layout from Build, list for the rows from Rows, and detail for Detail or Nothing. Every action
 * (typing, filtering, picking a row, copying, switching the text view) updates a field and then
 * calls Refresh. Refresh recomputes the entries and passes each slot a key string built from the
 * state it shows. Theme and language changes call Invalidate, which empties all three slots before
 * refreshing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Solrito.Core;
using static Solrito.App.Ui;

namespace Solrito.App;

internal sealed class HistoryWindow : Window
{
    readonly AppState state;
    /// <summary>
    /// showOriginal picks the original text over the rewrite in the detail pane, copied switches
    /// the copy button to its done look, and queued keeps at most one state-driven Refresh waiting
    /// on the dispatcher.
    /// </summary>
    bool showOriginal, copied, queued;
    readonly Slot root = new(), list = new(), detail = new();
    /// <summary>
    /// filter holds one of the segment ids "all", "detector" or "humanizer"; selection is the id of
    /// the shown entry and stays empty until Refresh picks one.
    /// </summary>
    string query = "", filter = "all", selection = "";

    public HistoryWindow(AppState state)
    {
        this.state = state;
        FontFamily = Font;
        FontSize = 13;
        UseLayoutRounding = true;
        Width = 880;
        Height = 650;
        MinWidth = 800;
        MinHeight = 420;
        Icon = AppIcon;
        Res(this, BackgroundProperty, "Canvas");
        Content = root;
        // SourceInitialized fires once the native window handle exists, so the caption call runs
        // when there is a handle to style.
        SourceInitialized += (_, _) => Native.Caption(this);
        Theme.Changed += () =>
        {
            Native.Caption(this);
            Invalidate();
        };
        L10n.Changed += Invalidate;
        // Bursts of state changes collapse into one Background-priority Refresh; for example,
        // three Changed events before the dispatcher runs queue a single call. Changes while
        // hidden are skipped, and the IsVisibleChanged handler below catches up when the window is
        // shown.
        state.Changed += () =>
        {
            if (queued || !IsVisible) return;
            queued = true;
            Dispatcher.BeginInvoke(() =>
            {
                queued = false;
                Refresh();
            }, DispatcherPriority.Background);
        };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Refresh();
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close();
        };
        Refresh();
    }

    void Invalidate()
    {
        root.Clear();
        list.Clear();
        detail.Clear();
        Refresh();
    }

    /// <summary>
    /// Signed out yields an empty list. Otherwise the retained history at the current UTC time is
    /// matched against the query and tool. "all" passes null, "detector" maps to Detector, and any
    /// other value maps to Humanizer.
    /// </summary>
    List<HistoryEntry> Entries => state.Account == null ? [] : HistoryArchive.Retained(state.History, DateTimeOffset.UtcNow)
        .Where(e => e.Matches(query, filter == "all" ? null : filter == "detector" ? ToolMode.Detector : ToolMode.Humanizer))
        .ToList();

    void Refresh()
    {
        Title = $"{L10n.Tr("History")} — Solrito";
        // The root key is the account id, or "none" plus the Busy flag when signed out, so
        // "noneFalse" and "noneTrue" differ while a browser sign-in is opening.
        root.Set((state.Account?.Id ?? "none") + (state.Account == null ? state.Busy.ToString() : ""), Build);
        // When signed out, Build returned only the sign-in panel, so list and detail are not
        // filled.
        if (state.Account == null) return;
        var entries = Entries;
        // The current selection is kept if it survives the filters, else the first visible entry
        // is taken. Moving to another entry resets the view toggle and the copied mark.
        var chosen = entries.FirstOrDefault(e => e.Id == selection) ?? entries.FirstOrDefault();
        if (chosen != null && chosen.Id != selection)
        {
            selection = chosen.Id;
            showOriginal = copied = false;
        }
        // The list key covers filter, selection, query and the ordered entry ids, since the rows
        // show all of them.
        list.Set(filter + "|" + selection + "|" + query + "|" + string.Join(',', entries.Select(e => e.Id)), () => Rows(entries));
        // With nothing chosen, the key carries the history count and whether a check is pending
        // or a capture running, the inputs Nothing reads. Otherwise it is the entry id with the
        // view and copied flags.
        detail.Set(chosen == null ? "empty" + state.History.Count + (state.Pending == null) + state.Capturing : chosen.Id + showOriginal + copied, () => chosen == null ? Nothing() : Detail(chosen));
    }

    UIElement Build()
    {
        // The field starts from query, so a rebuilt layout keeps the typed text.
        var search = Id(Named(new TextBox { Text = query }, L10n.Tr("Search history"), false), "HistorySearch");
        search.SetResourceReference(StyleProperty, "Field");
        var hint = Text(L10n.Tr("Search history"), 13, "Muted", null, true);
        // The hint lies over the box as a placeholder; with hit testing off, clicks reach the text
        // box underneath.
        hint.IsHitTestVisible = false;
        Ui.Show(hint, query.Length == 0);
        var box = new Grid();
        box.Children.Add(search);
        box.Children.Add(hint);
        var icon = At(Symbol("\uE721", 14, "Muted"), 0, 0, 8, 0);
        DockPanel.SetDock(icon, Dock.Left);
        var clearBox = new DockPanel();
        clearBox.Children.Add(icon);
        // Clearing sets the text to empty, which raises TextChanged, so the query update goes
        // through the handler below.
        var erase = Ui.Show(Plain(Symbol("\uE711", 10, "Muted"), L10n.Tr("Clear search"), () => search.Text = "", 24, true), query.Length > 0);
        DockPanel.SetDock(erase, Dock.Right);
        clearBox.Children.Add(erase);
        clearBox.Children.Add(box);
        // The hint and clear button are toggled here directly because Build does not run again on
        // each keystroke.
        search.TextChanged += (_, _) =>
        {
            query = search.Text;
            Ui.Show(hint, query.Length == 0);
            Ui.Show(erase, query.Length > 0);
            Refresh();
        };
        var searchBox = Card(clearBox, 0, "Surface", 9, "Line");
        searchBox.Padding = new Thickness(11, 0, 8, 0);
        searchBox.Width = 245;
        searchBox.Height = 38;
        searchBox.IsEnabled = state.Account != null;
        var header = Spread(Row(13, BrandMark(40), Column(4, Text(L10n.Tr("History"), 24, "Ink", FontWeights.SemiBold, true), Muted(L10n.Tr("Your recent checks and rewrites.")))), searchBox);
        var top = Res(Res(new Border { Child = header, Padding = new Thickness(24, 18, 24, 18), BorderThickness = new Thickness(0, 0, 0, 1) }, BackgroundProperty, "Surface"), BorderBrushProperty, "Line");
        var retained = new Border
        {
            Child = Row(7, Symbol("\uE72E", 12, "Muted"), Muted(L10n.Tr("Your last 100 results, encrypted on this Mac for up to 30 days."), 11)),
            Padding = new Thickness(24, 12, 24, 12),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        var bottom = Res(retained, BorderBrushProperty, "Line");
        var panel = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(top);
        panel.Children.Add(bottom);
        if (state.Account == null)
        {
            // The label and enabled state follow Busy, so the button stays disabled while a
            // sign-in is in progress.
            var action = Button(L10n.Tr(state.Busy ? "Opening browser…" : "Sign in with browser"), () => state.Login(), true, "\uE8A7");
            action.IsEnabled = !state.Busy;
            panel.Children.Add(Empty("Sign in to view your history", "History is kept separately for each Solrito account.", "\uE77B", action));
            return panel;
        }
        // The slots outlive the layout, so they leave the old one before the new one takes them.
        if (list.Parent is Border old) old.Child = null;
        (detail.Parent as Panel)?.Children.Remove(detail);
        var details = new Grid();
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        details.ColumnDefinitions.Add(new ColumnDefinition());
        details.Children.Add(Res(Res(new Border { Child = list, BorderThickness = new Thickness(0, 0, 1, 0) }, BackgroundProperty, "Surface"), BorderBrushProperty, "Line"));
        Grid.SetColumn(detail, 1);
        details.Children.Add(detail);
        panel.Children.Add(details);
        // The slots are emptied whenever the layout is built, and the Set calls that follow in
        // Refresh fill them again.
        list.Clear();
        detail.Clear();
        return panel;
    }

    UIElement Rows(List<HistoryEntry> entries)
    {
        var panel = new DockPanel();
        // Changing the filter can hide the selected entry; Refresh then moves the selection to the
        // first match.
        var segmented = At(Segments(L10n.Tr("History filter"), [("all", L10n.Tr("All")), ("detector", L10n.Tr("Detector")), ("humanizer", L10n.Tr("Humanizer"))], filter, id =>
        {
            filter = id;
            Refresh();
        }), 12, 12, 12, 12);
        var results = At(Spread(Text(L10n.Tr("Saved results"), 12, "Muted", FontWeights.SemiBold, true), Muted(L10n.Number(entries.Count))), 18, 0, 18, 10);
        DockPanel.SetDock(segmented, Dock.Top);
        DockPanel.SetDock(results, Dock.Top);
        panel.Children.Add(segmented);
        panel.Children.Add(results);
        var rows = Column(4);
        rows.Margin = new Thickness(10, 0, 10, 12);
        foreach (var entry in entries)
        {
            var selected = entry.Id == selection;
            // Newlines become spaces so the preview wraps as one paragraph, cut at 36 pixels with
            // an ellipsis.
            var preview = Text(entry.Work.Document.Text.Replace('\n', ' '), 13, "Ink", null, true);
            preview.MaxHeight = 36;
            preview.TextTrimming = TextTrimming.CharacterEllipsis;
            preview.VerticalAlignment = VerticalAlignment.Top;
            // The right-hand glyph appears only for unfinished results, with one glyph for
            // "cancelled" and another for every other status.
            var mode = Spread(Row(7, ToolArtwork.Icon(entry.Work.Mode, 15, selected ? "Ink" : "Muted"), Text(L10n.Tr(ToolModes.Title(entry.Work.Mode)), 12, selected ? "Ink" : "Muted", FontWeights.SemiBold, true)), entry.Work.Result.Completed ? null : Symbol(entry.Work.Result.Status == "cancelled" ? "\uE738" : "\uE783", 13, "Muted"));
            // The accessible name is the tool title plus at most the first 60 characters, so a
            // 200-character text contributes 60.
            var row = Plain(Column(8, mode, preview, Muted(entry.SavedAt.LocalDateTime.ToString("d MMM, HH:mm", L10n.Culture), 11)), $"{L10n.Tr(ToolModes.Title(entry.Work.Mode))}: " + (entry.Work.Document.Text.Length > 60 ? entry.Work.Document.Text[..60] : entry.Work.Document.Text), () =>
            {
                selection = entry.Id;
                showOriginal = copied = false;
                Refresh();
            }, 40, false);
            row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            row.Padding = new Thickness(12);
            // Only the first row has no top margin; later rows get 4 on top of the column's own
            // spacing.
            row.Margin = new Thickness(0, rows.Children.Count == 0 ? 0 : 4, 0, 0);
            if (selected) Res(row, BackgroundProperty, "SoftAccent");
            System.Windows.Automation.AutomationProperties.SetItemStatus(row, selected ? "selected" : "");
            rows.Children.Add(Id(row, "HistoryRow"));
        }
        panel.Children.Add(Scroll(rows));
        return panel;
    }

    UIElement Detail(HistoryEntry entry)
    {
        // Rewritten can be null; then only the original is shown and no view toggle is offered.
        var rewritten = entry.Rewritten;
        var document = showOriginal || rewritten == null ? entry.Work.Document : rewritten;
        var editor = new RichEditor(false);
        editor.Load(document, true);
        Named(editor, L10n.Tr(showOriginal || rewritten == null ? "Original" : "Result"), false);
        // Merging Theme.Palette(false) into the border's resources makes the editor inside take
        // its brushes from that palette on the fixed white background, whatever the window theme.
        var textArea = Res(new Border { Child = editor, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Background = Brushes.White, Padding = new Thickness(2) }, BorderBrushProperty, "Line");
        textArea.Resources.MergedDictionaries.Add(Theme.Palette(false));
        var done = entry.Work.Result.Completed;
        var statusMark = Row(6, Symbol(done ? "\uEC61" : entry.Work.Result.Status == "cancelled" ? "\uE738" : "\uE783", 14, done ? "Good" : "Muted"), Text(L10n.Tr(entry.StatusTitle), 11, "Muted", FontWeights.Medium, true));
        // The copy button copies whichever document is on screen. The copied mark lasts until the
        // selection or the view changes.
        var copy = Button(L10n.Tr(copied ? "Copied" : "Copy text"), () =>
        {
            RichBridge.Copy(document);
            copied = true;
            Refresh();
        }, true, copied ? "\uE73E" : "\uE8C8");
        var notices = new List<UIElement>();
        var error = entry.Work.Result.Error;
        if (error != null) notices.Add(Text(L10n.Tr(error), 12, "Danger", null, true));
        // The length notice counts the original text, so a 49-word detector check shows it even
        // when the result is viewed.
        if (entry.Work.Mode == ToolMode.Detector && WordCount.Detector(entry.Work.Document.Text) < 50)
            notices.Add(Muted(L10n.Tr("Add more text — from 50 words the estimate is more reliable."), 11));
        if (entry.Work.Mode == ToolMode.Humanizer && !showOriginal && entry.Work.Result.Metadata?.ReviewFlag is { } reason)
            notices.Add(Notices.Review(reason));
        // Detector assessments always show; humanizer assessments, like review flags, show only on
        // the result view.
        if (entry.Assessment is { } assessment && (entry.Work.Mode == ToolMode.Detector || !showOriginal))
            notices.Add(Notices.Signal(assessment, true));
        // The word count is taken from the shown document, so it changes when the view is toggled.
        notices.Add(Spread(Muted(L10n.Number(WordCount.Detector(document.Text)) + " " + L10n.Tr("words")), copy));
        var top = Column(14, Spread(Column(5, Text(L10n.Tr(ToolModes.Title(entry.Work.Mode)), 20, "Ink", FontWeights.SemiBold, true), Muted(entry.SavedAt.LocalDateTime.ToString("d MMMM yyyy, HH:mm", L10n.Culture))), statusMark), rewritten == null ? null : Segments(L10n.Tr("Text view"), [("o", L10n.Tr("Original")), ("r", L10n.Tr("Result"))], showOriginal ? "o" : "r", id =>
        {
            showOriginal = id == "o";
            copied = false;
            Refresh();
        }));
        var bottom = Column(14, [.. notices]);
        var panel = new DockPanel { Margin = new Thickness(24) };
        top.Margin = new Thickness(0, 0, 0, 14);
        bottom.Margin = new Thickness(0, 14, 0, 0);
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(top);
        panel.Children.Add(bottom);
        // The text area is added last so the DockPanel gives it the space left between the header
        // and the notices.
        panel.Children.Add(textArea);
        return panel;
    }

    UIElement Nothing()
    {
        // An empty history offers a new check instead of a filter reset.
        if (state.History.Count == 0)
        {
            var start = Button(L10n.Tr("New check"), () => state.Choose(ToolMode.Detector), true);
            // The new check is enabled only when no check is pending and no capture is running.
            start.IsEnabled = state.Pending == null && !state.Capturing;
            return Empty("No history yet", "Your next checks and rewrites will appear here.", "\uE81C", start);
        }
        // The search box takes its text from query only in Build, so clearing filters calls
        // Invalidate to rebuild the layout instead of calling Refresh alone.
        return Empty("No matching results", "Try another search or choose a different tool.", "\uE721", Button(L10n.Tr("Clear filters"), () =>
        {
            query = "";
            filter = "all";
            Invalidate();
        }, false));
    }

    /// <summary>
    /// Title and detail are translated here, so callers pass untranslated strings; the icon,
    /// heading, text and action are stacked and centered in the pane.
    /// </summary>
    static UIElement Empty(string title, string detail, string symbol, Button action)
    {
        var description = Text(L10n.Tr(detail), 13, "Muted", null, true);
        description.MaxWidth = 300;
        description.TextAlignment = TextAlignment.Center;
        var heading = Text(L10n.Tr(title), 19, "Ink", FontWeights.SemiBold, true);
        heading.TextAlignment = TextAlignment.Center;
        action.HorizontalAlignment = HorizontalAlignment.Center;
        var panel = Column(13, Symbol(symbol, 34, "Ink"), heading, description, action);
        panel.VerticalAlignment = VerticalAlignment.Center;
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Margin = new Thickness(24);
        return panel;
    }
}
