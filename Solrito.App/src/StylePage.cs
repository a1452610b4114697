/*
 * Builds the style-profile page as WPF elements from the shared AppState plus the page's own
 * fields: examples, language, pasted text, consent and a notice. Build puts an optional plan card
 * and notice first, then one card per profile and finally the builder form. Redraw bumps a counter
 * that feeds Key, so local edits that leave AppState untouched still produce a new Key. Opened
 * refreshes the profiles and keeps polling while any of them is building. Create checks and sends
 * the examples, then calls Opened so that polling picks up the new building profile.
 */
namespace Solrito.App;

using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Solrito.Core;

sealed partial class StylePage(AppState state)
{
    /// <summary>
    /// Examples kept in insertion order; each Remove button deletes by the position it had when the
    /// list was drawn.
    /// </summary>
    readonly List<(string Name, string Text)> samples = [];
    string language = "en";
    /// <summary>
    /// Shown in the notice card. It holds either a message that is passed through L10n.Tr or an
    /// ApiException message.
    /// </summary>
    string notice = "";
    string pasted = "";
    bool consent;
    /// <summary>
    /// True only while CreateStyle is awaited; together with Building it forms Locked.
    /// </summary>
    bool submitting;
    /// <summary>
    /// Set while the polling loop in Opened runs, so a second Opened call cannot start a second
    /// loop.
    /// </summary>
    bool polling;
    /// <summary>
    /// Changed only by Redraw. It makes Key differ after edits to samples, language or notice,
    /// which Json.Write(state.StylePage) alone would not show.
    /// </summary>
    int version;
    /// <summary>
    /// True when any profile is in the "building" state. Locked then disables the whole builder
    /// form and makes Create return at once.
    /// </summary>
    bool Building => state.StylePage.Any(p => p.State == "building");
    bool Locked => submitting || Building;
    public string Key => version + "|" + state.StyleIncluded + "|" + Json.Write(state.StylePage);

    void Redraw()
    {
        version++;
        // Sets the state's current error to the value it already has. This is the only way shown
        // for the page to ask for a new Build after a local change.
        state.SetError(state.Error);
    }

    [SuppressMessage("Style", "VSTHRD100:Avoid async void methods", Justification = "Top-level event and resume handler.")]
    public async void Opened()
    {
        // The refresh always runs, even when a loop is already running, so reopening the page
        // updates it at once.
        await state.RefreshStylePage();
        if (polling)
        {
            return;
        }
        polling = true;
        try
        {
            // Checked after each refresh, so the loop ends right after the refresh in which no
            // profile is still "building", or once settings are no longer presented.
            while (Building && state.SettingsPresented)
            {
                await Task.Delay(2200);
                await state.RefreshStylePage();
            }
        }
        finally
        {
            // In finally, so the flag is cleared even if a refresh throws and a later Opened can
            // start polling again.
            polling = false;
        }
    }

    public UIElement Build()
    {
        var cards = new List<UIElement>();
        // Shown when the plan lacks the feature; the same flag keeps the Create button disabled in
        // Builder.
        if (!state.StyleIncluded)
        {
            cards.Add(Ui.Card(Ui.Spread(
                Ui.Row(10, Ui.Symbol("\uE946", 16, "Ink"), Wrapped(L10n.Tr("My style is part of the Individual and Professional plans."), 300)),
                Ui.Button(L10n.Tr("See plans"), () => state.OpenSite("/billing"))), 14, "Soft", 12));
        }
        if (notice.Length > 0)
        {
            cards.Add(Ui.Card(Ui.Id(Ui.Text(L10n.Tr(notice), 13, "Ink", wrap: true), "StyleNotice"), 12, "Soft", 10));
        }
        // Profile cards appear in the order of state.StylePage, above the builder form.
        cards.AddRange(state.StylePage.Select(Card));
        cards.Add(Builder());
        return Ui.Column(22, [.. cards]);
    }

    static TextBlock Wrapped(string text, double width) => Ui.Text(text, 13, "Ink", wrap: true).With(t => t.MaxWidth = width);
    static TextBlock Heading(string key) => Ui.Text(L10n.Tr(key), 11, "Muted", FontWeights.SemiBold, true);

    /// <summary>
    /// Returns null for a null or empty sequence, so callers can skip a section just by adding the
    /// result.
    /// </summary>
    static UIElement? List(string title, IEnumerable<string>? items)
    {
        var values = items?.ToList();
        if (values == null || values.Count == 0)
        {
            return null;
        }
        return Ui.Column(6, new UIElement[] { Heading(title) }.Concat(values.Select(Bullet)).ToArray());
    }

    /// <summary>
    /// The dot is docked left and the text fills the rest, so wrapped lines line up under the text
    /// and not under the dot.
    /// </summary>
    static FrameworkElement Bullet(string text)
    {
        var panel = new DockPanel();
        var dot = Ui.At(Ui.Text("•", 13, "Muted", wrap: true), 0, 0, 8, 0).With(t => t.VerticalAlignment = VerticalAlignment.Top);
        DockPanel.SetDock(dot, Dock.Left);
        panel.Children.Add(dot);
        panel.Children.Add(Ui.Text(text, 13, "Ink", wrap: true));
        return panel;
    }

    UIElement Card(StyleProfile p)
    {
        // Any state other than the three named ones, including error states, gets the "needs
        // attention" title.
        var title = p.State switch
        {
            "ready" => "Ready to use",
            "review" => "Review your style",
            "building" => "Reading your examples",
            _ => "Analysis needs attention",
        };
        var tag = Ui.Res(new Border { Child = Ui.Text(p.Language.ToUpperInvariant(), 11, "Ink", FontWeights.Bold, true), Padding = new Thickness(8, 4, 8, 4), CornerRadius = new CornerRadius(6) }, Border.BackgroundProperty, "SoftAccent");
        var children = new List<UIElement>
        {
            Ui.Spread(Ui.Row(10, tag, Ui.Text(L10n.Tr(title), 14, "Ink", FontWeights.SemiBold, true)),
                Ui.Muted(L10n.Number(p.WordCount) + " " + L10n.Tr("words") + " · " + p.SampleCount + " " + L10n.Tr("examples"), 12)),
        };
        if (p.State == "building")
        {
            children.Add(Ui.Row(10, Ui.Spinner(16, "Ink"), Ui.Text(L10n.Tr("Looking for repeated habits in your writing…"), 13, "Ink", wrap: true)));
        }
        if (p.Error is { } error)
        {
            children.Add(Ui.Text(L10n.Tr(error), 13, "Danger", wrap: true));
        }
        if (p.Profile is { } guide)
        {
            if (guide.Summary is { } summary)
            {
                children.Add(Ui.Selectable(summary, 16, "Ink", FontWeights.SemiBold));
            }
            // Only the four known trait keys are shown, in this fixed order; other keys are
            // ignored. index counts only the traits found, so a missing key leaves no gap. With
            // tone and vocabulary present and rhythm missing, tone goes to row 0, column 0 and
            // vocabulary to row 0, column 2.
            if (guide.Traits is { Count: > 0 } traits)
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                var index = 0;
                foreach (var (key, label) in new[] { ("tone", "Tone & distance"), ("rhythm", "Rhythm"), ("vocabulary", "Word choice"), ("structure", "Structure") })
                {
                    if (traits.TryGetValue(key, out var value))
                    {
                        // A new auto-height row starts at every even index, so each row holds two
                        // traits.
                        if (index % 2 == 0)
                        {
                            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        }
                        // Blocks from index 2 onward get a 14-pixel top margin that separates the
                        // second row from the first.
                        var block = Ui.At(Ui.Column(4, Heading(label), Ui.Text(value, 13, "Ink", wrap: true)), 0, index < 2 ? 0 : 14, 0, 0);
                        // Maps index 0 to column 0 and index 1 to column 2, skipping the 16-pixel
                        // gutter in column 1.
                        Grid.SetColumn(block, (index % 2) * 2);
                        Grid.SetRow(block, index / 2);
                        grid.Children.Add(block);
                        index++;
                    }
                }
                children.Add(grid);
            }
            // List may return null here when the sequence is empty. The builder form passes null
            // the same way for an empty sample list.
            children.Add(List("Your recurring habits", guide.Habits)!);
            children.Add(List("Keep out of your writing", guide.Avoid)!);
            if (guide.Cautions is { Count: > 0 })
            {
                children.Add(Ui.Muted(string.Join(' ', guide.Cautions), 12));
            }
            // Facts filters by the profile's own language, not the language picked in the builder.
            children.Add(List("Counted in your examples", Facts(guide, p.Language))!);
            if (guide.Quotes.Count > 0)
            {
                // The excerpts start hidden, and the toggle below flips their visibility on each
                // click.
                var quotes = Ui.Show(Ui.At(Ui.Column(8, guide.Quotes.Select(q => Ui.Res(new Border { Child = Italic(q), Padding = new Thickness(10, 0, 0, 0), BorderThickness = new Thickness(2, 0, 0, 0) }, Border.BorderBrushProperty, "Line")).ToArray()), 0, 8, 0, 0), false);
                var toggle = Ui.Plain(Ui.Row(8, Ui.Text(L10n.Tr("What we noticed in your examples"), 13, "Ink", FontWeights.Medium, true), Ui.Symbol("\uE70D", 10, "Ink")), L10n.Tr("What we noticed in your examples"), () => Ui.Show(quotes, quotes.Visibility != Visibility.Visible), 38);
                toggle.HorizontalAlignment = HorizontalAlignment.Left;
                toggle.Padding = new Thickness(8, 0, 8, 0);
                // The negative margin cancels the left padding, so the label lines up with the
                // card's edge while the click area stays wider.
                toggle.Margin = new Thickness(-8, 0, 0, 0);
                children.Add(Ui.Column(0, toggle, quotes));
            }
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        if (p.Profile != null)
        {
            // Approval is offered only in "review", and "ready" opens the rewrite tool. Other
            // states get no primary action, only Delete.
            var action = p.State == "review" ? Ui.Id(Ui.Button(L10n.Tr("This sounds like me"), () => Do(() => state.ApproveStyle(p), "Your style is ready. Select it in the Humanizer."), true), "ApproveStyle")
                : p.State == "ready" ? Ui.Button(L10n.Tr("Open Humanizer"), () => state.Choose(ToolMode.Humanizer), true) : null;
            if (action != null)
            {
                actions.Children.Add(action);
            }
        }
        // Declared before it is assigned so that the click lambda can pass the button itself to
        // Ui.Confirm.
        Button? delete = null;
        delete = Ui.Button(L10n.Tr("Delete this style"), () => Ui.Confirm(delete!, L10n.Tr("Delete this style guide and its evidence excerpts?"), L10n.Tr("Delete this style"), () => Do(() => state.DeleteStyle(p), "Style deleted.")), false);
        children.Add(Ui.Spread(actions, delete));
        return Ui.Card(Ui.Column(14, [.. children]), 18, "Surface", 12, "Line");
    }

    static TextBlock Italic(string text) => Ui.Text(text, 13, "Ink", wrap: true).With(t => t.FontStyle = FontStyles.Italic);

    static IEnumerable<string> Facts(StyleDescription guide, string language)
    {
        if (guide.SentenceWords is { } words)
        {
            // The "0.#" format keeps at most one decimal: 14.0 shows as "14" and 17.46 as "17.5".
            yield return L10n.Fill("Average sentence: {count} words", ("count", words.ToString("0.#", L10n.Culture)));
        }
        // An empty language code means the fact is shown for every profile. A code such as "en" or
        // "uk" shows it only when it equals the profile's Language.
        foreach (var (key, label, code) in new[] { ("contraction", "Contractions", "en"), ("dash", "Dashes", ""), ("semicolon", "Semicolons", ""), ("exclamation", "Exclamation marks", ""), ("question", "Questions", ""), ("particle", "Colloquial particles", "uk") })
        {
            // A key with no level is skipped.
            if (guide.Level(key) is { } level && (code.Length == 0 || code == language))
            {
                yield return L10n.Tr(label) + ": " + L10n.Tr(level);
            }
        }
    }

    /// <summary>
    /// The whole form is rebuilt on every Build. Controls write their values back to pasted and
    /// consent, so those values survive the next Redraw.
    /// </summary>
    UIElement Builder()
    {
        var paste = Ui.Id(Ui.Named(new TextBox { Text = pasted, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 96, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, L10n.Tr("Or paste one text")), "StylePaste");
        paste.SetResourceReference(FrameworkElement.StyleProperty, "Field");
        paste.VerticalContentAlignment = VerticalAlignment.Top;
        // The hint lies over the text box in the same grid cell. Turning off hit testing lets
        // clicks pass through to the box.
        var hint = Ui.Text(L10n.Tr("Only your own writing, in the selected language…"), 14, "Muted", wrap: true).With(t => { t.VerticalAlignment = VerticalAlignment.Top; t.IsHitTestVisible = false; });
        Ui.Show(hint, pasted.Length == 0);
        // Updates pasted and the hint without a Redraw, so typing never rebuilds the form or loses
        // focus.
        paste.TextChanged += (_, _) =>
        {
            pasted = paste.Text;
            Ui.Show(hint, pasted.Length == 0);
        };
        var pasteField = new Grid();
        pasteField.Children.Add(paste);
        pasteField.Children.Add(hint);
        var pasteBorder = new Border
        {
            Child = pasteField,
            Padding = new Thickness(9, 7, 9, 7),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
        };
        // Resource lookups inside this border find the merged palette before the page's own
        // resources.
        pasteBorder.Resources.MergedDictionaries.Add(Theme.Palette(false));
        Ui.Res(pasteBorder, Border.BorderBrushProperty, "Line");
        var upload = Ui.Plain(
            Ui.Row(12, Ui.Symbol("\uE8E5", 20, "Ink"), Ui.Column(3, Ui.Text(L10n.Tr("Upload your writing"), 13, "Ink", FontWeights.SemiBold, true), Ui.Muted(L10n.Tr("TXT or Markdown · multiple files"), 12))), L10n.Tr("Upload your writing"), ChooseFiles, 60);
        upload.HorizontalContentAlignment = HorizontalAlignment.Left;
        upload.Padding = new Thickness(14, 0, 14, 0);
        Ui.Res(upload, Control.BackgroundProperty, "Soft");
        upload.AllowDrop = true;
        // Only file lists are accepted. Any other drop is still marked handled and ignored.
        upload.Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                AddFiles(paths);
            }
            e.Handled = true;
        };
        // Only added examples count toward the word total; text still in the paste box does not.
        var loaded = samples.Select(s => s.Text).ToList();
        var list = new StackPanel();
        for (var i = 0; i < samples.Count; i++)
        {
            // A per-iteration copy, so each Remove lambda captures its own position and not the
            // shared loop variable.
            var index = i;
            if (i > 0)
            {
                list.Children.Add(Ui.Divider(2));
            }
            list.Children.Add(Ui.Spread(Ui.Text(samples[i].Name, 13, "Ink"),
                Ui.Muted(L10n.Number(WordCount.Style(samples[i].Text)) + " " + L10n.Tr("words"), 12),
                Ui.Plain(Ui.Symbol("\uE711", 11), L10n.Tr("Remove example") + " " + (i + 1), () => { samples.RemoveAt(index); Redraw(); }, 32, true)));
        }
        var agree = Ui.Id(new CheckBox { IsChecked = consent, Content = Ui.Text(L10n.Tr("These are my texts. I agree to send them to the AI provider configured by Solrito to create my private style guide."), 13, "Ink", wrap: true) }, "StyleConsent");
        agree.SetResourceReference(FrameworkElement.StyleProperty, "Check");
        var create = Ui.Id(Ui.Button(L10n.Tr("Create my style"), () => Create(), true), "CreateStyle");
        // Enabled only with both consent and the plan feature. The Click handler below re-checks
        // the same condition without a Redraw.
        create.IsEnabled = consent && state.StyleIncluded;
        agree.Click += (_, _) =>
        {
            consent = agree.IsChecked == true;
            create.IsEnabled = consent && state.StyleIncluded;
        };
        var words = StyleSamples.Words(loaded);
        // The 1,200-word threshold appears again in the progress bar and in the notice set by
        // Create.
        var total = new System.Windows.Documents.Run(L10n.Number(StyleSamples.MinimumWords) + "  ") { FontSize = 22, FontWeight = FontWeights.SemiBold };
        var progressCount = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        progressCount.Inlines.Add(total);
        progressCount.Inlines.Add(L10n.Tr("words to start, across at least 3 texts"));
        Ui.Res(progressCount, TextBlock.ForegroundProperty, "Ink");
        var privacy = Ui.Plain(Ui.Text(L10n.Tr("Privacy policy"), 12, "Ink", FontWeights.Medium, true), L10n.Tr("Privacy policy"), () => state.OpenSite("/privacy"), 30);
        privacy.HorizontalAlignment = HorizontalAlignment.Left;
        privacy.Padding = new Thickness(8, 0, 8, 0);
        privacy.Margin = new Thickness(-8, 0, 0, 0);
        var intro = new DockPanel();
        var introImage = Ui.Res(new Border { Child = Ui.Symbol("\uE70F", 20, "Ink"), Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top }, Border.BackgroundProperty, "SoftAccent");
        DockPanel.SetDock(introImage, Dock.Left);
        intro.Children.Add(introImage);
        intro.Children.Add(Ui.Column(6, Ui.Text(L10n.Tr("Start with your words."), 17, "Ink", FontWeights.SemiBold, true), Ui.Text(L10n.Tr("Add emails, articles or posts you wrote yourself. Remove quoted replies, signatures and other people’s writing."), 13, "Ink", wrap: true)));
        var storage = Ui.Muted(L10n.Tr("Up to 3 analyses a day. A new set replaces the previous profile in that language."), 12).With(t => t.MaxWidth = 300);
        var layout = Ui.Column(14,
            intro,
            progressCount,
            Ui.Muted(L10n.Tr("Aim for 3,000 words from different days and topics. More text helps reveal repeated habits; it does not guarantee an exact match."), 12),
            Ui.Muted(L10n.Tr("Examples are used to create a private style guide, not to train a shared model."), 12),
            Ui.Divider(),
            Ui.Spread(Ui.Text(L10n.Tr("Writing language"), 13, "Ink", FontWeights.Medium, true), Ui.LanguageMenu(language, id => { language = id; Redraw(); }, compact: false, label: "Writing language")),
            upload,
            Ui.Text(L10n.Tr("Or paste one text"), 13, "Ink", FontWeights.Medium, true),
            pasteBorder,
            Ui.Spread(Ui.Muted(L10n.Tr("At least 100 words per example."), 12), Ui.Id(Ui.Button(L10n.Tr("Add example"), () => { AddPasted(); Redraw(); }), "AddExample")),
            samples.Count > 0 ? list : null,
            Ui.Column(6, Ui.Spread(Ui.Muted(L10n.Number(words) + " / " + L10n.Number(StyleSamples.MinimumWords) + " " + L10n.Tr("words"), 12), Ui.Muted(samples.Count + " / " + StyleSamples.MinimumCount + " " + L10n.Tr("examples"), 12)), Ui.Progress(words, StyleSamples.MinimumWords, L10n.Tr("Example word count"))),
            agree,
            Ui.Column(4, Ui.Muted(L10n.Tr("Raw examples are encrypted during analysis and removed when it finishes. Your style guide and up to ten short sentences from your examples remain until you delete them; they are sent to the AI provider with rewrites that use this style."), 12), privacy),
            Ui.Row(12, create, storage));
        // The whole form is disabled while a request is being sent or any profile is still
        // building.
        layout.IsEnabled = !Locked;
        return Ui.Card(layout, 18, "Surface", 12, "Line");
    }

    /// <summary>
    /// Trims the text and asks StyleSamples.Refusal about it together with all earlier example
    /// texts. A non-null refusal becomes the notice and nothing is added. The return value tells
    /// whether the example was added.
    /// </summary>
    bool Add(string text, string name)
    {
        var value = text.Trim();
        var previous = new List<string>();
        previous.AddRange(samples.Select(s => s.Text));
        var refuse = StyleSamples.Refusal(value, previous);
        if (refuse != null)
        {
            notice = refuse;
            return false;
        }
        samples.Add((name, value));
        return true;
    }

    bool AddPasted()
    {
        notice = "";
        // Names are numbered from the current count: with two examples the next is "Pasted text
        // 3", so after a removal the numbers can repeat.
        if (!Add(pasted, L10n.Tr("Pasted text") + " " + (samples.Count + 1)))
        {
            return false;
        }
        // Cleared only on success, so refused text stays in the box for editing.
        pasted = "";
        return true;
    }

    void ChooseFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = "TXT, Markdown|*.txt;*.md" };
        if (dialog.ShowDialog() == true)
        {
            AddFiles(dialog.FileNames);
        }
    }

    /// <summary>
    /// Adds each TXT or Markdown file under its file name and skips other kinds. A refusal from Add,
    /// or a file that cannot be read, becomes the notice while the other files are still added.
    /// </summary>
    void AddFiles(string[] paths)
    {
        notice = "";
        foreach (var path in paths.Where(p => DocumentFile.Kind(p) is "txt" or "text" or "md" or "markdown"))
        {
            try
            {
                Add(DocumentFile.Normalized(File.ReadAllText(path)), Path.GetFileName(path));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                notice = DocumentFileException.Unreadable.Message;
            }
        }
        Redraw();
    }

    async Task Create()
    {
        // Guards against a second submit while one is running or a profile is building.
        if (Locked)
        {
            return;
        }
        notice = "";
        // Leftover pasted text is added automatically. If it is refused, Create stops and shows
        // that refusal.
        if (pasted.Trim().Length > 0 && !AddPasted())
        {
            Redraw();
            return;
        }
        var loaded = samples.Select(s => s.Text).ToList();
        // With too few words or examples, the request is never sent and only the notice changes.
        if (!StyleSamples.Ready(loaded))
        {
            notice = "Add at least 1,200 words across 3 texts, with 100 words or more in each.";
            Redraw();
            return;
        }
        // Set and redrawn before the await, so the form is disabled for the whole request.
        submitting = true;
        Redraw();
        try
        {
            await state.CreateStyle(language, loaded, consent);
            // Examples and consent are cleared only after success; after a failure they stay for a
            // retry.
            samples.Clear();
            consent = false;
        }
        catch (Exception error)
        {
            notice = error is ApiException ? error.Message : "The request could not be completed.";
        }
        // Reached after success and after a caught failure alike.
        submitting = false;
        Redraw();
        // Not awaited. It refreshes the profiles and starts polling for the newly building one.
        Opened();
    }

    /// <summary>
    /// Runs one profile action, sets the notice to the done message or the error text, then
    /// redraws. The refresh after Redraw runs on failure as well, so the cards show the profiles as
    /// fetched afresh.
    /// </summary>
    async Task Do(Func<Task> work, string done)
    {
        try
        {
            await work();
            notice = done;
        }
        catch (Exception error)
        {
            notice = error is ApiException ? error.Message : "The request could not be completed.";
        }
        Redraw();
        await state.RefreshStylePage();
    }
}
