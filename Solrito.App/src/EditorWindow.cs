/*
 * Hosts the app's single frameless window and chooses one of four screens from the shared
 * AppState: sign-in, plan upsell, capture review or the editing tool. State changes arrive through
 * state.Changed, and Queue merges them into one Refresh posted to the dispatcher. Refresh gives
 * root the key and builder of the chosen screen, then calls that screen's own refresh closure to
 * update its controls in place. The three RichEditor instances live as long as the window and move
 * between layouts, so Detach must run before any layout re-parents them. Language and theme
 * changes tear the layout down through Rebuild, and commands the window cannot carry out itself go
 * out through public Action fields.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Solrito.Core;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using Shapes = System.Windows.Shapes;
namespace Solrito.App;

// The main window: signed out, subscription, capture review, or the tool.
// The Humanizer options sit in the actions row. Copy is an icon only on purpose.
internal sealed class EditorWindow : Window
{
    public const double FullHeight = 620;
    public const double ShortHeight = 370;
    public const double FullWidth = 680;
    private readonly AppState state;
    /// <summary>
    /// Created once in the constructor and reused by every Editor build. detector and humanizer
    /// hold the user's input per mode, and draft shows the rewritten document.
    /// </summary>
    private readonly RichEditor detector, humanizer, draft;
    private readonly Slot root = new();
    /// <summary>
    /// Updater for the screen currently built. Each screen builder assigns it, and Refresh clears
    /// it before building and invokes it afterwards, so controls change without a rebuild.
    /// </summary>
    private Action? refresh;
    /// <summary>
    /// Last document loaded into draft. Edit compares against it so the draft is reloaded only when
    /// the rewrite changes.
    /// </summary>
    private RichDocument? shownDraft;
    /// <summary>
    /// Replaced on every Editor build, and Options anchors its popover to whichever instance is
    /// current.
    /// </summary>
    private Slot actions = new();

    /// <summary>
    /// Callbacks supplied by the host. Each is null-checked where it is called, so an unset one
    /// makes its button or shortcut do nothing.
    /// </summary>
    public Action? OpenFile, RequestStop;
    public Action<ExportFormat>? ExportFile;
    /// <summary>
    /// Last options popover opened, kept so Refresh can close it when the screen, mode or job state
    /// no longer fits it.
    /// </summary>
    private Popup? optionsMenu;
    /// <summary>
    /// True while a Refresh is already posted to the dispatcher, which lets Queue merge bursts of
    /// state changes into one.
    /// </summary>
    private bool queued;

    public EditorWindow(AppState state)
    {
        // The editors must exist before the event wiring below refers to them. The constructor
        // argument is true for the two input editors and false for the draft.
        detector = new(true); humanizer = new(true); draft = new(false);
        this.state = state;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        Width = FullWidth; Height = FullHeight;
        FontFamily = Ui.Font;
        FontSize = 13;
        UseLayoutRounding = true;
        Title = "Solrito";
        Icon = Ui.AppIcon;
        AllowDrop = true;
        Ui.Res<EditorWindow>(this, Control.BackgroundProperty, "Canvas");
        Content = Ui.Res<Border>(new Border { Child = root, Padding = new(20), BorderThickness = new(1) },
            Border.BorderBrushProperty, "Line");
        // RoundCorners needs the native window handle, which exists once SourceInitialized fires.
        SourceInitialized += (_, _) => Native.RoundCorners(this, false);
        // A frameless window cannot be dragged by the OS caption, so hand the
        // gesture to it. Only the top strip drags, so buttons keep their clicks.
        MouseLeftButtonDown += (_, e) =>
        {
            // The 64-pixel strip covers the title row. DragMove throws InvalidOperationException
            // when the left button is no longer down, and that is swallowed so a quick click
            // simply does nothing.
            if (e.ButtonState == MouseButtonState.Pressed && e.GetPosition(this).Y < 64)
                try { DragMove(); } catch (InvalidOperationException) { }
        };
        // Window-level shortcuts are preview-phase so nothing a text box does
        // later can swallow the keys.
        PreviewKeyDown += Keys;
        // Dropping a document is the obvious way to use the tool.
        DragOver += (_, e) =>
        {
            // Only file drops are accepted, so text or other dragged data shows the no-drop
            // cursor.
            e.Effects = CanDrop(e) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            // Several files may be dropped at once, but only the first path is imported, and an
            // empty array is ignored.
            if (CanDrop(e) && e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
                state.ImportFile(paths[0]);
        };
        // What the user types is theirs alone. It never comes from the model.
        (RichEditor, ToolMode)[] editors = [(detector, ToolMode.Detector), (humanizer, ToolMode.Humanizer)];
        foreach (var (editor, mode) in editors)
        {
            editor.FileDrop = state.ImportFile;
            editor.Edited += d =>
            {
                // Edits are forwarded only from the editor of the active mode and only while no
                // job is pending. Changes in the hidden editor or during a run therefore never
                // reach state.Input.
                if (state.Mode == mode && state.Pending == null) state.EditorChanged(d);
            };
        }
        // Automation identity never changes with language: names may.
        Ui.Id(detector, "DetectorText");
        Ui.Id(humanizer, "HumanizerText");
        Ui.Id(draft, "RewrittenText");
        // Replaced input goes only to the editor of the current mode, with the reset flag passed
        // through to Load.
        state.InputReplaced += reset => Current.Load(state.Input, reset);
        state.UndoReset += () =>
        {
            // After an undo reset both editors are reloaded: the active mode's editor gets the
            // input and the other is emptied, so switching modes never shows stale text.
            detector.Load(state.Mode == ToolMode.Detector ? state.Input : new RichDocument(""), true);
            humanizer.Load(state.Mode == ToolMode.Humanizer ? state.Input : new RichDocument(""), true);
        };
        // Every state change goes through Queue instead of refreshing directly.
        state.Changed += Queue;
        Current.Load(state.Input, true);
        // Labels are translated, and the page palette merged, when each screen is built, so
        // language and theme changes need a full rebuild.
        L10n.Changed += Rebuild;
        Theme.Changed += Rebuild;
        // Showing the window again refreshes it at once instead of waiting for the next state
        // change.
        IsVisibleChanged += (_, _) => { if (IsVisible) Refresh(); };
        Refresh();
    }

    // The text of whichever tool is on screen.
    private RichEditor Current => state.Mode != ToolMode.Detector ? humanizer : detector;
    private static bool CanDrop(DragEventArgs e) => e.Data.GetDataPresent(DataFormats.FileDrop);

    // Called when the app already has the document: leave the caret ready for
    // typing.
    public void FocusText()
    {
        // Focus is given only under the same conditions Refresh uses to choose the editor screen.
        if (state.Account != null && state.AppIncluded && state.CaptureReview == null) Current.Focus();
    }

    private void Queue()
    {
        // Calls made while a post is pending return early. The flag is cleared before Refresh
        // runs, so a change raised during that refresh posts a new one. For example, five Changed
        // events raised in one handler produce a single Refresh.
        if (queued) return;
        queued = true;
        Dispatcher.BeginInvoke(new Action(() => { queued = false; Refresh(); }),
            System.Windows.Threading.DispatcherPriority.Normal);
    }

    private void Rebuild()
    {
        // Editors are unhooked from their old panels first, then root is emptied so Refresh builds
        // the current screen from scratch.
        Detach();
        root.Clear();
        Refresh();
    }

    private void Detach()
    {
        // A WPF element can have only one parent, so the long-lived editors must leave their old
        // panel before Editor adds them to a new grid.
        foreach (var editor in new[] { detector, humanizer, draft })
            if (editor.Parent is Panel p) p.Children.Remove(editor);
    }

    private void Keys(object sender, KeyEventArgs e)
    {
        // Escape backs out of a capture review when one is shown and otherwise collapses the
        // window. The key is consumed in both cases.
        if (e.Key == Key.Escape)
        {
            if (state.CaptureReview != null) state.CancelCaptureReview(); else state.Collapse();
            e.Handled = true;
            return;
        }
        // Keys press anywhere in the window, not only with a field focused.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Enter)
        {
            // The modifier test is exact, so Ctrl+Shift+Enter does not match. In capture review
            // the shortcut recognizes the capture; otherwise it runs the tool only when CanRun
            // allows, but the key is consumed either way.
            e.Handled = true;
            if (state.CaptureReview != null) state.RecognizeCapture();
            else if (state.CanRun) state.Run();
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.O)
        {
            e.Handled = true;
            OpenFile?.Invoke();
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.OemComma)
        {
            e.Handled = true;
            // Like Ctrl+O, Ctrl+comma does nothing when the host left its callback unset.
            OpenSettings?.Invoke();
        }
    }

    /// <summary>
    /// PlanChecked fires only after the plan screen's Check again has awaited RefreshAccount.
    /// </summary>
    public Action? OpenSettings, PlanChecked;

    public void Refresh()
    {
        Title = "Solrito — " + L10n.Tr(state.Mode.Title());
        // Screens are chosen in priority order. No account gives login, an account without the app
        // entitlement gives plan, a pending capture review gives capture, and only after all of
        // these comes the editor.
        var screen = state.Account == null ? "login" : !state.AppIncluded ? "plan"
            : state.CaptureReview != null ? "capture" : "editor";
        // Leaving the editor detaches the editors so the layout about to be replaced no longer
        // holds them.
        if (screen != "editor") Detach();
        // The menu belongs to the screen that created it.
        if (optionsMenu is { IsOpen: true } && (screen != "editor" || state.Mode != ToolMode.Humanizer || state.Pending != null))
            optionsMenu.IsOpen = false;
        // The review object's identity hash goes into the key, so two different capture reviews
        // never share a screen key.
        if (screen == "capture") screen += ":" + RuntimeHelpers.GetHashCode(state.CaptureReview!);
        root.Set(screen, () =>
        {
            // Cleared before building so a screen without an updater, such as Plan, does not keep
            // the previous screen's updater.
            refresh = null;
            return screen switch
            {
                "login" => Login(),
                "plan" => Plan(),
                "editor" => Editor(),
                _ => Capture(),
            };
        });
        // Runs the current screen's updater on every Refresh, whether or not the screen was just
        // built.
        refresh?.Invoke();
    }

    // Sign in or create an account through the browser.
    private UIElement Login()
    {
        var error = Ui.Text("", 13, "Danger");
        var button = Ui.Id(Ui.Button(L10n.Tr("Sign in with browser"), () => state.Login(), true, "\uE8A7"), "SignIn");
        var cancel = Ui.Button(L10n.Tr("Cancel"), state.CancelLogin);
        // Reflects Busy and Error. While busy, the sign-in button is disabled and relabelled and
        // Cancel appears; the error line is translated and shown only when an error is set.
        refresh = () =>
        {
            error.Text = state.Error is { } m ? L10n.Tr(m) : "";
            Ui.Show(error, state.Error != null);
            button.IsEnabled = !state.Busy;
            Ui.Show(cancel, state.Busy);
            button.Content = Ui.Row(8, Ui.Symbol("\uE8A7", 14), new TextBlock { Text = L10n.Tr(state.Busy ? "Opening browser…" : "Sign in with browser") });
        };
        var body = Ui.Column(16, Brand(), Ui.Text(L10n.Tr("Your words. A little more clarity."), 18, "Ink"),
            Ui.Text(L10n.Tr("Use your Solrito account, subscription and shared credits in the app."), 13, "Muted"),
            error, Ui.Row(10, button, cancel),
            Ui.Text(L10n.Tr("Continue with Google, Apple or your email in the browser."), 13, "Muted"),
            Ui.Muted(L10n.Tr("Account and subscription settings stay on solrito.com."), 12));
        body.VerticalAlignment = VerticalAlignment.Center;
        return body;
    }

    // The calm confirmation of the blue mark, not a Windows logo stretched wide.
    private static UIElement Brand() => Ui.Row(10, Ui.BrandMark(36), Ui.Text("Solrito", 24, "Ink", FontWeights.SemiBold));

    // Signed in, but the plan has no Solrito app entitlement.
    private UIElement Plan()
    {
        // The plan screen sets no updater. Check again awaits RefreshAccount and then calls
        // PlanChecked, and the resulting state change picks the next screen.
        var body = Ui.Column(16, Brand(), Ui.Text(L10n.Tr("Your plan doesn’t include the Solrito app."), 18, "Ink"),
            Ui.Text(L10n.Tr("The Solrito app is part of the Individual and Professional plans.") + " " +
                L10n.Tr("Upgrade your plan to use AI Detector, Humanizer, screen capture and history on your Mac."),
                13, "Muted"),
            Ui.Row(10, Ui.Button(L10n.Tr("Upgrade plan"), state.OpenBilling, true, "\uE8A7"),
                Ui.Button(L10n.Tr("Check again"), async () => { await state.RefreshAccount(); PlanChecked?.Invoke(); })),
            Ui.Muted(L10n.Tr("Account and subscription settings stay on solrito.com."), 12));
        body.VerticalAlignment = VerticalAlignment.Center;
        return body;
    }

    // What the capture reader understood, shown to be checked. Nothing here is
    // recognized until the user presses Recognize: a wrong guess about what is
    // on a screen is not a risk anyone asked to take silently.
    private UIElement Capture()
    {
        // DownOnly keeps a small capture at its own size while shrinking a large one to fit the
        // card.
        var image = Ui.Named(new Image { Source = Ui.Decode(state.CaptureReview), Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly }, L10n.Tr("Captured area"));
        var progress = new Slot();
        var error = Ui.At(Ui.Text("", 13, "Danger"), 0, 12);
        var cancel = Ui.Button(L10n.Tr("Cancel"), state.CancelCaptureReview);
        var recognize = Ui.Id(Ui.Button(L10n.Tr("Recognize"), () => state.RecognizeCapture(), true), "Recognize");
        var layout = new Grid();
        // Rows for header, image and buttons, with the image row taking all remaining height.
        foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            layout.RowDefinitions.Add(new RowDefinition { Height = height });
        layout.Children.Add(Ui.Column(8,
            Ui.Text(L10n.Tr("Captured area"), 18, "Ink", FontWeights.SemiBold),
            Ui.Text(L10n.Tr("Review the image, then recognize its text on your Mac."), 13, "Muted")));
        var card = Ui.At(Ui.Card(image, 12, "Surface", 12, "Line"), 0, 16);
        Grid.SetRow(card, 1);
        layout.Children.Add(card);
        var buttons = Ui.Column(0, progress, error,
            Ui.At(Ui.Spread(Ui.Muted(L10n.Tr("Recognition happens on your Mac."), 12), cancel, recognize), 0, 16));
        Grid.SetRow(buttons, 2);
        layout.Children.Add(buttons);
        refresh = () =>
        {
            // The spinner row exists only while Recognizing. Both buttons are disabled meanwhile,
            // so the review can be neither cancelled nor resubmitted mid-run.
            progress.Set(state.Recognizing ? "on" : null, () => Ui.At(Ui.Row(10, Ui.Spinner(16, "Ink"), Ui.Text(L10n.Tr("Recognizing text…"), 13, "Ink")), 0, 12));
            error.Text = state.Error is { } m ? L10n.Tr(m) : "";
            Ui.Show(error, state.Error != null);
            cancel.IsEnabled = recognize.IsEnabled = !state.Recognizing;
        };
        return layout;
    }

    // Three scenes, switched on state: write, work, compare. They replace one
    // another rather than coexisting, so the eye is never asked to read two at
    // once. The draft is the document — no frame, no tabs.
    private UIElement Editor()
    {
        // The editors may still sit in an earlier editor layout, so they are detached before being
        // added below.
        Detach();
        var title = Ui.Text("", 18, "Ink", FontWeights.SemiBold);
        var language = new Slot();
        var view = new Slot();
        var flag = new Slot();
        var preview = new Slot();
        var hint = new Slot();
        // Reassigned so the options popover anchors to this build's row.
        actions = new Slot();
        var inline = new Slot();
        var credits = new Slot();
        var signal = new Slot();
        var error = new Slot();
        var replace = new Slot();
        var page = new Grid();
        page.Resources.MergedDictionaries.Add(Theme.Palette(false));
        var writing = new DockPanel();
        // The note over an empty field; it never takes the clicks meant for it.
        var placeholder = Ui.At(Ui.Text(L10n.Tr("Paste or write your text…"), 14, "Muted"), 15, 10);
        placeholder.IsHitTestVisible = false;
        placeholder.VerticalAlignment = VerticalAlignment.Top;
        // One quiet row: history and formatting on the left, the count in the
        // middle, file commands on the right.
        var undo = Tool("\uE7A7", "Undo", () => Current.Undo());
        var redo = Tool("\uE7A6", "Redo", () => Current.Redo());
        var bold = Tool("\uE8DD", "Bold", () => Format(EditingCommands.ToggleBold));
        var italic = Tool("\uE8DB", "Italic", () => Format(EditingCommands.ToggleItalic));
        var underline = Tool("\uE8DC", "Underline", () => Format(EditingCommands.ToggleUnderline));
        var words = Ui.Id(Ui.Muted("", 12), "WordCount");
        var open = Tool("\uE8E5", "Open file", () => OpenFile?.Invoke());
        var clear = Tool("\uE75C", "Clear", () => state.ClearText());
        var bar = Ui.Spread(Ui.Row(4, undo, redo, Line(), bold, italic, underline),
            words, Line(), Ui.Row(4, open, clear));
        var frame = Ui.Res<Border>(new Border
        {
            Child = bar,
            Padding = new Thickness(10, 4, 10, 4),
            Background = new SolidColorBrush(Theme.Rgb(0xF6F6F6)),
            BorderThickness = new(0, 0, 0, 1),
        }, Border.BorderBrushProperty, "Line");
        DockPanel.SetDock(frame, Dock.Top);
        writing.Children.Add(frame);
        // Both input editors share one cell with the placeholder drawn over them, and Edit shows
        // only the active mode's editor.
        var scribes = new Grid();
        scribes.Children.Add(detector);
        scribes.Children.Add(humanizer);
        scribes.Children.Add(placeholder);
        writing.Children.Add(scribes);
        page.Children.Add(writing);
        // The writing panel, draft and overlay share the page's single cell, and the visibility
        // set in Edit decides which one is seen.
        page.Children.Add(draft);
        var overlay = new Slot();
        page.Children.Add(overlay);
        var pages = Ui.Res<Border>(new Border { Child = page, CornerRadius = new(12), BorderThickness = new(1), Background = Brushes.White },
            Border.BorderBrushProperty, "Line");
        // The page is clipped to the card's rounded corners.
        page.SizeChanged += (_, _) => page.Clip = new RectangleGeometry(
            new Rect(0, 0, page.ActualWidth, page.ActualHeight), 11, 11);

        var body = new Grid();
        // Rows are appended in call order. Each element takes the next row index and the given top
        // margin, except the first, which gets none. Only the star row, the page card, gets a
        // minimum height of 120 pixels.
        void Row(FrameworkElement e, bool star = false, double top = 10)
        {
            e.Margin = new Thickness(0, body.Children.Count == 0 ? 0 : top, 0, 0);
            body.RowDefinitions.Add(new RowDefinition { Height = star ? new GridLength(1, GridUnitType.Star)
                : GridLength.Auto, MinHeight = star ? 120 : 0 });
            Grid.SetRow(e, body.Children.Count);
            body.Children.Add(e);
        }
        Row(Ui.Spread(title, language));
        Row(view);
        Row(flag);
        Row(preview);
        Row(hint);
        Row(pages, true);
        Row(inline);
        Row(credits);
        Row(signal);
        Row(error);
        Row(replace);
        // The actions row sits 14 pixels below the row above it, instead of the default 10.
        Row(actions, false, 14);
        void Edit()
        {
            var idle = state.Pending == null;
            // Without a rewrite the original is always shown, whatever ShowOriginal says.
            var showOriginal = state.ShowOriginal || !state.HasRewrite;
            // Humanize jobs dim the page under a step overlay, while detect jobs get the inline
            // card instead.
            var humanizing = state.Busy && state.Pending?.Mode == ToolMode.Humanizer;
            title.Text = L10n.Tr(state.Mode.Title());
            // The key includes idle, so the language menu is rebuilt, enabled or disabled, each
            // time a job starts or ends.
            language.Set(state.Language + idle, () =>
            {
                var menu = Ui.LanguageMenu(state.Language, state.SetLanguage, true, "Text language");
                menu.IsEnabled = idle;
                return menu;
            });
            // The Original/Result switch exists only once a rewrite exists, and its key follows
            // which side is shown.
            view.Set(state.HasRewrite ? "v" + showOriginal : null, () => Ui.Segments(L10n.Tr("Text view"),
                new[] { ("o", L10n.Tr("Original")), ("r", L10n.Tr("Result")) }, state.ShowOriginal ? "o" : "r", id => state.SetShowOriginal(id == "o")));
            // The review notice is keyed by result id and issue count. Its action reruns the tool
            // only when nothing is pending or busy.
            flag.Set(state.ReviewFlag == null ? null : "f" + state.Result!.Id + state.ReviewFlag.Issues.Count, () => Notices.Review(state.ReviewFlag, () =>
            {
                if (state.Pending == null && !state.Busy) state.Run();
            }));
            // One line that holds the image and says what happened to it.
            preview.Set(state.CapturePreview == null ? null : "p" + RuntimeHelpers.GetHashCode(state.CapturePreview), () =>
            {
                var thumb = Ui.Named(new Border
                {
                    CornerRadius = new(6),
                    ClipToBounds = true,
                    Child = new Image { Source = Ui.Decode(state.CapturePreview), MaxWidth = 95, MaxHeight = 54 },
                }, L10n.Tr("Captured area"));
                var note = Ui.At(Ui.Muted(L10n.Tr("Recognized locally. Review and correct the text before running a tool."), 12), 12);
                var strip = new DockPanel();
                DockPanel.SetDock(thumb, Dock.Left);
                strip.Children.Add(thumb);
                strip.Children.Add(note);
                return Ui.Spread(strip,
                    Ui.Plain(Ui.Symbol("\uE711", 11), L10n.Tr("Hide preview"), state.HidePreview, 32, true));
            });
            var count = state.WordCountNow;
            // The hint appears in Detect mode for 1 to 49 words; 0 words, or 50 and more, hide it.
            hint.Set(state.Mode == ToolMode.Detector && count > 0 && count < 50 ? "h" : null, () =>
                Ui.Row(7, Ui.Symbol("\uE946", 13, "Muted"),
                    Ui.Muted(L10n.Tr("Add more text — from 50 words the estimate is more reliable."), 12)));
            Ui.Show(detector, state.Mode == ToolMode.Detector);
            Ui.Show(humanizer, state.Mode == ToolMode.Humanizer);
            Ui.Show(writing, showOriginal);
            Ui.Show(draft, !showOriginal);
            if (!showOriginal)
            {
                var text = state.RewrittenDocument;
                // SameAs stops the draft from being reloaded on every refresh. It loads only when
                // the rewritten document differs from the one last shown.
                if (!text.SameAs(shownDraft)) { shownDraft = text; draft.Load(text, true); }
            }
            // The input stays locked for the whole time a job is pending.
            Current.IsReadOnly = !idle;
            // Automation identity never changes with language: names may.
            AutomationProperties.SetName(Current, L10n.Tr("Text to review"));
            AutomationProperties.SetName(draft, L10n.Tr("Rewritten draft"));
            // The note is drawn only while the field is idle and empty. A field
            // that is read-only or already holds text has no empty space to mark,
            // so a screen reader never announces a name over document text.
            Ui.Show(placeholder, state.Input.IsEmpty && idle);
            words.Text = L10n.Number(count) + " " + L10n.Tr("words");
            // Undo, redo, formatting, open and clear are all disabled while a job is pending, and
            // clear also needs text to remove.
            undo.IsEnabled = idle && Current.CanUndo;
            redo.IsEnabled = idle && Current.CanRedo;
            bold.IsEnabled = italic.IsEnabled = underline.IsEnabled = open.IsEnabled = idle;
            clear.IsEnabled = idle && !state.Input.IsEmpty;
            // The document stays on screen while the model works, but it steps
            // back: what is being worked out is not a second blank document.
            writing.Opacity = humanizing ? 0.16 : 1;
            writing.IsHitTestVisible = idle;
            // The overlay key holds status, job id and reported progress, so the step list is
            // rebuilt whenever any of them moves.
            overlay.Set(humanizing ? "o" + state.Status + state.Pending!.Id + state.Result?.Progress : null,
                () => Progress());
            // Detect jobs show a card with the activity title and status instead of dimming the
            // page, and the card is keyed by status.
            inline.Set(state.Busy && state.Pending?.Mode == ToolMode.Detector ? "i" + state.Status : null, () =>
                Ui.Card(Ui.Spread(
                    Ui.Row(12, Ui.Spinner(18, "Ink"), Ui.Column(3,
                        Ui.Text(L10n.Tr(AppState.ActivityTitle(state.Activity)), 13, "Ink", FontWeights.SemiBold),
                        Ui.Muted(L10n.Tr(state.Status), 12))),
                    EditorWindow.Narrow(Ui.Muted(L10n.Tr("You can hide this window. Processing will continue."), 12), 210)),
                    12, "Soft", 10));
            // The credit line shows only when idle with the original on screen. A short balance
            // colours it as danger and adds an Add credits button.
            var check = idle && showOriginal ? state.CreditCheck : null;
            var line = check is { } credit ? CreditWords.Line(credit) : null;
            credits.Set(line == null ? null : "c" + line, () =>
                Ui.Spread(Ui.Id(Ui.Text(line!, 12, check!.Value.Short ? "Danger" : "Muted"), "Credits"),
                    check!.Value.Short ? AddCredits() : null));
            // The analysis shown is chosen this way. With no rewrite it is the job's own analysis;
            // with a rewrite in result view it is the best draft's; in original view there is
            // none. Nothing is chosen until the job is idle and completed.
            var result = idle && state.Result?.Completed == true
                ? !state.HasRewrite ? state.Result.Analysis : !state.ShowOriginal ? state.BestDraft?.Analysis : null
                : null;
            var seconds = idle ? state.Result?.Metadata?.Timing?.GenerationSeconds : null;
            // The signal is hidden only when there is no analysis and the rewrite is not on
            // screen, so a shown rewrite without analysis gets the not-assessed note. Seconds
            // print with one decimal in invariant culture, so 3.46 becomes 3.5 s.
            signal.Set(result == null && (!state.HasRewrite || state.ShowOriginal) ? null : string.Concat(
                "s", state.Result!.Id, state.HasRewrite, result?.Score, seconds), () =>
                Ui.Column(8, result == null ? Ui.Muted(L10n.Tr("This draft has not been assessed."), 12) : Notices.Signal(result, state.HasRewrite),
                    seconds is { } value ? Ui.Muted(L10n.Tr("Generation and checks") + ": " + value.ToString("F1",
                        System.Globalization.CultureInfo.InvariantCulture) + " s", 12) : null));
            // An error is shown unless it is a credit refusal while the credit check already
            // reports a shortfall. In any other case a refusal carries its own Add credits button.
            var failed = state.Error != null && (!state.CreditRefusal || state.CreditCheck is not { Short: true });
            error.Set(failed ? "e" + state.Error + state.CreditRefusal : null, () =>
                Ui.Spread(Ui.Id(Ui.Selectable(L10n.Tr(state.Error!), 13, "Danger"), "Error"),
                    state.CreditRefusal ? AddCredits() : null));
            // The exact selection the result writes back into, when one is held.
            var source = state.ReplaceableSelection;
            // Keyed by application name, so the button label follows the app that holds the
            // selection.
            replace.Set(source == null ? null : "r" + source.ApplicationName, () =>
            {
                var button = Ui.Id(Ui.Button(L10n.Tr("Replace in") + " " + source!.ApplicationName, () => state.ReplaceInSource()), "Replace");
                button.ToolTip = L10n.Tr("Paste the result over the selected text.");
                button.MaxWidth = 300;
                return Ui.Spread(Ui.Muted(L10n.Tr("Your selection is still in the other app."), 12), button);
            });
            var hasText = !state.DisplayedDocument.IsEmpty;
            // Every value Actions reads is joined into the key, for example Detect|True|False|….
            // Status counts only when not busy, matching the label Actions shows.
            actions.Set(string.Join('|', state.Mode, idle, state.Busy, state.Capturing, hasText,
                state.HasRewrite, state.CanRun, state.Busy ? "" : state.Status, state.Status == "Cancelling…",
                state.UsesOwnStyle, state.TranslationEnabled), () => Actions());
        }
        // Edit becomes the screen's updater, and Refresh calls it right after this build and on
        // every later refresh.
        refresh = Edit;
        return body;
    }


    /// <summary>
    /// Caps an element's width and returns the element, so it can be used inside a layout
    /// expression.
    /// </summary>
    private static FrameworkElement Narrow(FrameworkElement e, double width) { e.MaxWidth = width; return e; }

    /// <summary>
    /// A 1 by 16 pixel vertical rule that separates toolbar groups.
    /// </summary>
    private static Border Line() => Ui.Res<Border>(new Border { Width = 1, Height = 16, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center }, Border.BackgroundProperty, "Line");

    // ToolTip doubles as the accessible name, so every icon button announces.
    private static Button Tool(string symbol, string name, Action action)
     => Ui.Id(Ui.Plain(Ui.Symbol(symbol, 15), L10n.Tr(name), action, 30, true), name.Replace(" ", ""));

    // Word toggles: focus returns to the document, then the command acts on the
    // current selection or the next typed text.
    private void Format(RoutedUICommand command)
    {
        // Focus comes first so the editor, not the toolbar button, holds the selection. Execute is
        // then given the editor as its target explicitly.
        Current.Focus();
        command.Execute(null, Current);
    }

    private Button AddCredits()
    {
        // Builds a new button on every call, since the credit row and the error row may each show
        // one.
        var button = Ui.Button(L10n.Tr("Add credits"), state.OpenCredits, false, "\uE8A7");
        button.ToolTip = "solrito.com/billing#credits";
        return button;
    }

    // The model's own pipeline, made visible: what it is doing now and what is
    // already done, never a single label that leaves the wait unexplained
    // (WCAG 4.1.3).
    private UIElement Progress()
    {
        // Adds one row per step from HumanizationStep.Steps: a spinner for the active step, a
        // check glyph for completed ones and a dashed circle for those still waiting.
        var steps = Ui.Column(17);
        foreach (var step in HumanizationStep.Steps(state.Pending, state.Result))
        {
            var glyph = step.State switch
            {
                WorkStepState.Active => (UIElement)Ui.Spinner(20, "Ink"),
                WorkStepState.Complete => Ui.Symbol("\uEC61", 20, "Good"),
                _ => Ui.Res<Shapes.Ellipse>(new Shapes.Ellipse { Width = 18, Height = 18,
                        StrokeDashArray = new DoubleCollection { 2, 2 }, StrokeThickness = 1.5 },
                    Shapes.Shape.StrokeProperty, "Off")!,
            };
            // A fixed cell, so the titles stay put as the glyph changes.
            var row = Ui.Row(12, new Border { Child = glyph, Width = 24, Height = 24 },
                Ui.Text(L10n.Tr(step.Title), 13, step.State == WorkStepState.Waiting ? "Muted" : "Ink",
                    step.State == WorkStepState.Active ? FontWeights.SemiBold : FontWeights.Normal));
            // The first row has no top margin and each later row gets 17 pixels.
            row.Margin = new Thickness(0, steps.Children.Count == 0 ? 0 : 17, 0, 0);
            // The accessible name joins title and state, such as Title: Processing…, so a screen
            // reader hears progress without the glyph.
            steps.Children.Add(Ui.Named(row,
                L10n.Tr(step.Title) + ": " + L10n.Tr(step.State == WorkStepState.Complete ? "Complete"
                    : step.State == WorkStepState.Active ? "Processing…" : "Waiting")));
        }
        // The determinate bar shows only when the model reported measured
        // progress for this job.
        var determinate = state.Result?.Id == state.Pending?.Id;
        // The bar reads Result.Progress against a maximum of 100. It is left out when Result
        // belongs to another job or reports no progress.
        var body = Ui.Column(20, Ui.Column(7, Ui.Text(L10n.Tr("Humanizing your text…"), 19, "Ink", FontWeights.SemiBold),
                Ui.Muted(L10n.Tr(state.Status), 12)), steps,
            determinate && state.Result?.Progress is { } progress
                ? Ui.Progress(progress, 100, L10n.Tr("Processing…")) : null,
            Ui.Muted(L10n.Tr("You can hide this window. Processing will continue."), 12));
        body.MaxWidth = 360;
        body.VerticalAlignment = VerticalAlignment.Center;
        body.HorizontalAlignment = HorizontalAlignment.Center;
        // A translucent panel laid over the dimmed page inside the overlay slot.
        return new Border { Child = body, Padding = new(24), Background =
            new SolidColorBrush(Theme.With(Colors.White, 0.88)) };
    }

    // Options sit on the left of the actions row; the status fills the rest.
    private UIElement Actions()
    {
        var idle = state.Pending == null;
        var detect = state.Mode == ToolMode.Detector;
        // LastChildFill lets the status text take whatever width the options button leaves.
        var left = new DockPanel { LastChildFill = true };
        // Options exist only in Humanize mode. While a job is pending they are disabled, not
        // hidden.
        if (!detect)
        {
            var options = Options();
            options.IsEnabled = idle;
            options.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(options, Dock.Left);
            left.Children.Add(options);
        }
        // The label is empty while busy. Long text is trimmed to 34 pixels of height, with the
        // full text kept in the tooltip.
        var status = Ui.Id(Ui.Muted(!state.Busy && state.Status.Length > 0 ? L10n.Tr(state.Status) : "", 12), "Status");
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        status.MaxHeight = 34;
        if (status.Text.Length > 0) status.ToolTip = status.Text;
        left.Children.Add(status);
        var right = new List<UIElement>();
        // Copy appears only in Humanize mode, once a rewrite exists.
        if (!detect && state.HasRewrite) right.Add(Ui.Id(Ui.IconButton("\uE8C8", L10n.Tr("Copy result"), state.CopyResult, false), "CopyResult"));
        if (idle && !state.DisplayedDocument.IsEmpty) right.Add(Export());
        // A pending job that is not busy also offers Retry next to Stop. Stop is disabled once the
        // status reads Cancelling…, so it cannot be pressed twice.
        if (!idle)
        {
            if (!state.Busy) right.Add(Ui.Button(L10n.Tr("Retry"), () => state.Run(), true));
            var stop = Ui.Id(Ui.Button(L10n.Tr("Stop process"), () => RequestStop?.Invoke()), "Stop");
            stop.IsEnabled = state.Status != "Cancelling…";
            right.Add(stop);
        }
        else
        {
            // The other mode may produce meaningfully different results, so it
            // is offered here for the displayed document.
            var otherTool = Ui.Id(Ui.Button(L10n.Tr(detect ? "Humanize" : "Analyze"), () =>
                state.RunDisplayed(detect ? ToolMode.Humanizer : ToolMode.Detector)), "Other");
            // Running the other tool also needs displayed text and no capture in progress.
            otherTool.IsEnabled = !state.Busy && !state.Capturing && !state.DisplayedDocument.IsEmpty;
            var run = Ui.Id(Ui.Button(L10n.Tr(detect ? "Analyze" : state.HasRewrite ? "Humanize again" : "Humanize"), () => state.Run(), true), "Run");
            run.IsEnabled = state.CanRun;
            run.ToolTip = "Ctrl+Enter";
            right.Add(otherTool);
            right.Add(run);
        }
        return Ui.Spread(left, right.ToArray());
    }

    // The whole document, in a format picked from the menu.
    private Button Export()
    {
        // Declared first so the click handler can anchor the popover to the button that owns it.
        Button? trigger = null;
        trigger = Ui.IconButton("\uE72D", L10n.Tr("Export"), () =>
        {
            var menu = Ui.Column(2, Ui.At(Ui.Muted(L10n.Tr("Export"), 11), 10, 6, 10, 6));
            // The popover and its rows are built again on each click. Picking a format closes the
            // popover before invoking ExportFile.
            var popup = Ui.Popover(trigger!, menu, PlacementMode.Bottom);
            menu.Width = 180;
            foreach (var (format, label) in new[] { (ExportFormat.Docx, "Word (.docx)"), (ExportFormat.Pdf, "PDF") })
                menu.Children.Add(Ui.MenuRow(label, false, () =>
                {
                    popup.IsOpen = false;
                    ExportFile?.Invoke(format);
                }));
            Ui.Toggle(popup);
        }, false);
        return Ui.Id(trigger, "Export");
    }

    // The humanizer builds its instruction from settings, so the options live
    // on the screen where the behaviour is exercised: own writing styles and
    // a translation target.
    private Button Options()
    {
        // Either option being on turns on the dot and the On item status.
        var on = state.UsesOwnStyle || state.TranslationEnabled;
        // Status dot: shown while an option is live.
        var dot = Ui.Show(Ui.Res<Shapes.Ellipse>(new Shapes.Ellipse { Width = 5, Height = 5, VerticalAlignment = VerticalAlignment.Center },
            Shapes.Shape.FillProperty, "Action")!, on);
        Button? trigger = null;
        trigger = Ui.Button(L10n.Tr("Option"), () =>
        {
            Slot content = new();
            // Anchored to the whole actions row and opening above it.
            var menu = Ui.Popover(actions, content, PlacementMode.Top);
            var languages = false;
            // Gives each Build call a new key, 0 then 1 and so on, so the panel is rebuilt after
            // every toggle with the new checked states.
            var version = 0;
            void Build()
            {
                content.Set((version++).ToString(), () =>
                {
                    var panel = Ui.Column(4);
                    panel.Width = 236;
                    panel.Children.Add(Check(L10n.Tr("Use my style"), state.UsesOwnStyle, () =>
                    {
                        // With no style ready, the menu closes as the setting flips.
                        if (!state.UsesOwnStyle && state.ReadyStyles.Count == 0)
                            menu.IsOpen = false;
                        // Toggling passes null as the style revision, and Build then redraws the
                        // panel.
                        state.SetOwnStyle(!state.UsesOwnStyle, null);
                        Build();
                    }));
                    // Each writing style, selectable when more than one is ready.
                    if (state.UsesOwnStyle && state.ReadyStyles.Count > 1)
                        foreach (var p in state.ReadyStyles)
                            panel.Children.Add(Ui.At(Ui.MenuRow(p.Language == "uk" ? "Українська" : "English", p.Revision == state.StyleRevision, () =>
                                    { state.SetOwnStyle(true, p.Revision); Build(); }), 24));
                    panel.Children.Add(Ui.Divider(3));
                    panel.Children.Add(Check(L10n.Tr("Translate"), state.TranslationEnabled,
                        () => { state.SetTranslation(!state.TranslationEnabled, null); Build(); }));
                    var selected = Ui.Spread(Ui.Column(2,
                            Ui.Muted(L10n.Tr("Translation language"), 11),
                            Ui.Text(L10n.Tr(state.TranslationTarget.Title()), 13, "Ink", FontWeights.Medium)),
                        Ui.Symbol("\uE76C", 10, "Muted"));
                    // The picker flips languages, which decides whether the language submenu is
                    // added beside the panel.
                    var pick = Ui.Plain(selected, L10n.Tr("Translation language"), () => { languages = !languages; Build(); }, 48, false);
                    pick.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    pick.Padding = new Thickness(10, 4, 10, 4);
                    panel.Children.Add(pick);
                    if (!languages) return panel;
                    // The submenu opens to the right, flush against the panel.
                    var choices = Ui.Column(2, Ui.At(Ui.Muted(L10n.Tr("Translation language"), 11), 10, 6, 10, 6));
                    choices.Width = 180;
                    choices.Margin = new Thickness(8, 0, 0, 0);
                    foreach (var target in Enum.GetValues<TranslationLanguage>())
                        choices.Children.Add(Ui.MenuRow(L10n.Tr(target.Title()), state.TranslationTarget == target, () =>
                        {
                            // Picking a target also turns translation on and closes the submenu.
                            state.SetTranslation(true, target);
                            languages = false;
                            Build();
                        }));
                    return Ui.Row(0, panel, choices);
                });
            }
            Build();
            // Closing the menu refreshes the row underneath it.
            menu.Closed += (_, _) => Queue();
            // Stored so Refresh can close it when the screen changes, the mode leaves Humanize or
            // a job starts.
            optionsMenu = menu;
            Ui.Toggle(menu);
        }, false);
        trigger.Content = Ui.Row(8, new TextBlock { Text = L10n.Tr("Option") }, dot, Ui.Symbol("\uE70E", 10));
        // The item status tells assistive technology whether any option is on.
        AutomationProperties.SetItemStatus(trigger, L10n.Tr(on ? "On" : "Off"));
        return Ui.Id(Ui.Named(trigger, L10n.Tr("Humanizer options"), false), "Options");
    }


    // A toggle row with a checkbox.
    private static Button Check(string title, bool on, Action action)
    {
        // A checked box takes the Action colour for border and fill and shows a glyph, while an
        // unchecked one keeps a Muted border with no fill.
        var box = Ui.Res<Border>(new Border
        {
            Width = 20, Height = 20, CornerRadius = new(5), BorderThickness = new(1.5)
        }, Border.BorderBrushProperty, on ? "Action" : "Muted")!;
        box.Child = on ? Ui.Symbol("\uE73E", 12, "OnAction") : null;
        if (on)
            Ui.Res<Border>(box, Border.BackgroundProperty, "Action");
        var row = Ui.Plain(Ui.Row(10, box, Ui.Text(title, 13, "Ink", FontWeights.Medium)), title, action, 40, false);
        row.HorizontalContentAlignment = HorizontalAlignment.Left;
        row.Padding = new Thickness(10, 0, 10, 0);
        AutomationProperties.SetItemStatus(row, L10n.Tr(on ? "On" : "Off"));
        return row;
    }
}
