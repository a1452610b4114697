/*
 * Builds the settings window entirely in code: a fixed sidebar of panes, a header and a scrolling
 * body, each held in a keyed Slot. Refresh is the single render path; it builds a key for each
 * slot from every value that slot shows and passes a builder that makes the content. State changes
 * arrive through AppState.Changed and are coalesced into one background Refresh, while theme and
 * language changes clear all slots first. Updates run through a sidebar button or the About pane,
 * with a popover that follows download and install progress until it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Solrito.Core;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Ellipse = System.Windows.Shapes.Ellipse;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Thickness = System.Windows.Thickness;
using UiTextBox = System.Windows.Controls.TextBox;

namespace Solrito.App;

sealed class SettingsWindow : Window
{
    /// <summary>
    /// Shared application state; every pane reads it, and its Changed event drives re-rendering.
    /// </summary>
    private readonly AppState state;
    /// <summary>
    /// Builds the My style pane; it is created with the same state, and its Key takes part in the
    /// body key.
    /// </summary>
    private readonly StylePage style;
    /// <summary>
    /// Kept so Open can return to the top when the user switches panes.
    /// </summary>
    private ScrollViewer scroll;
    /// <summary>
    /// The sidebar, header and body each sit in their own slot, so each can be rebuilt on its own.
    /// </summary>
    private readonly Slot sidebar = new(), header = new(), body = new();
    /// <summary>
    /// Raised after a new global shortcut has been saved to preferences.
    /// </summary>
    public Action ShortcutChanged;
    /// <summary>
    /// True while a background Refresh is waiting, so a burst of state changes costs one rebuild.
    /// </summary>
    private bool queued;
    /// <summary>
    /// The open update popover, if any; ShowUpdate uses it to avoid opening a second one.
    /// </summary>
    private Popup updatePopup;

    public SettingsWindow(AppState state)
    {
        this.state = state;
        style = new(state);
        FontFamily = Ui.Font;
        FontSize = 13;
        UseLayoutRounding = true;
        Width = 840; Height = 720; MinWidth = 780; MinHeight = 420;
        ShowInTaskbar = true;
        Icon = Ui.AppIcon;
        Ui.Res(this, BackgroundProperty, "Canvas");
        SourceInitialized += (_, _) => Native.Caption(this);
        // The theme and language handlers are attached for the window's whole lifetime.
        Theme.Changed += () => { Native.Caption(this); Invalidate(); };
        L10n.Changed += Invalidate;
        state.Changed += Queue;
        // Changes that arrive while the window is hidden are skipped by Queue, so showing the
        // window refreshes once to catch up.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { Refresh(); if (state.Pane == SettingsPane.MyStyle && state.Account != null) style.Opened(); }
        };
        // Escape closes the window, except when a text box has focus, so Escape inside a text
        // field stays with that field.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && e.OriginalSource is not UiTextBox) { e.Handled = true; Close(); }
        };
        Build();
    }

    /// <summary>
    /// Two columns: a 208-wide sidebar and a right side with the header docked on top and the body
    /// filling the rest inside a scroller.
    /// </summary>
    private void Build()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(208) });
        grid.ColumnDefinitions.Add(new());
        grid.Children.Add(Ui.Res(Ui.Res(new Border { Child = sidebar, BorderThickness = new(0, 0, 1, 0) }, Border.BackgroundProperty, "Surface"), Border.BorderBrushProperty, "Line"));
        var right = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        right.Children.Add(header);
        scroll = Ui.Scroll(new Border { Child = body, Padding = new(28) });
        right.Children.Add(scroll);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        Content = grid;
        Refresh();
    }

    /// <summary>
    /// Language is not part of any slot key, so clearing all three slots before Refresh lets
    /// translated text reach content whose key has not changed.
    /// </summary>
    private void Invalidate()
    {
        sidebar.Clear(); header.Clear(); body.Clear(); Refresh();
    }

    /// <summary>
    /// The queued flag is cleared inside the callback before Refresh, so a change raised during
    /// that Refresh can queue one more pass.
    /// </summary>
    private void Queue()
    {
        if (queued || !IsVisible) return;
        queued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { queued = false; Refresh(); });
    }

    /// <summary>
    /// Both this method and showing the window call style.Opened when the pane is My style and
    /// someone is signed in.
    /// </summary>
    public void Open(SettingsPane pane)
    {
        // Only a switch to a different pane scrolls back to the top; reopening the current pane
        // keeps the position.
        if (state.Pane != pane) scroll.ScrollToTop();
        state.Pane = pane;
        Refresh();
        if (pane == SettingsPane.MyStyle && state.Account != null) style.Opened();
    }

    static string PaneName(SettingsPane p) => p switch
    {
        SettingsPane.General => "General",
        SettingsPane.Account => "Account",
        SettingsPane.MyStyle => "My style",
        SettingsPane.Privacy => "Privacy",
        _ => "About",
    };
    static string Symbol(SettingsPane p) => p switch
    {
        SettingsPane.General => "\uE9E9",
        SettingsPane.Account => "\uE77B",
        SettingsPane.MyStyle => "\uE70F",
        SettingsPane.Privacy => "\uE72E",
        _ => "\uE946",
    };
    static string Description(SettingsPane p) => p switch
    {
        SettingsPane.General => "Make Solrito feel at home on your Mac.",
        SettingsPane.Account => "The same account, plan and credits as on the website",
        SettingsPane.MyStyle => "Let your own writing set the tone.",
        SettingsPane.Privacy => "Your permissions and local data, in one place.",
        _ => "A little more clarity, wherever you write.",
    };

    /// <summary>
    /// Each slot key is built from the values its content reads, so a change to any of them gives a
    /// different key.
    /// </summary>
    private void Refresh()
    {
        Title = L10n.Tr("Settings") + " — Solrito";
        // The sidebar key covers the selected pane and the update version and phase, because only
        // those change the nav highlight and the update row.
        sidebar.Set($"{state.Pane}|{state.Update?.Version}{state.UpdatePhase}", Sidebar);
        header.Set(state.Pane.ToString(), () => Ui.At(Ui.Column(7,
            Ui.Text(L10n.Tr(PaneName(state.Pane)), 26, "Ink", FontWeights.SemiBold, wrap: true),
            Ui.Text(L10n.Tr(Description(state.Pane)), 13, "Muted", wrap: true)), 28, 25, 28, 4));
        // The account is serialized so that any change to its fields changes the Account key.
        var account = state.Account == null ? "none" : Json.Write(state.Account);
        // Example key for the Account pane with no error and no request running: "Account||" + the
        // account JSON + "False". The Privacy key uses only the JSON length. "none" gives 4, so
        // signing in or out still changes that key.
        var key = $"{state.Pane}|{state.Error ?? ""}|{state.Pane switch
        {
            SettingsPane.General => Prefs.Current.Theme + Prefs.Current.Hotkey + Prefs.Current.SelectionAction,
            SettingsPane.Account => account + state.Busy,
            SettingsPane.MyStyle => state.Account == null ? "none" + state.Busy : style.Key,
            SettingsPane.Privacy => account.Length + state.Pending?.Key + state.Capturing,
            _ => state.Update?.Version + state.CheckingUpdate + state.UpdateLookup + state.UpdatePhase,
        }}";
        body.Set(key, () =>
        {
            var page = state.Pane switch
            {
                SettingsPane.General => General(),
                SettingsPane.Account => state.Account is { } a ? Account(a) : SignIn(),
                SettingsPane.MyStyle => state.Account == null ? SignIn() : style.Build(),
                SettingsPane.Privacy => Privacy(),
                _ => About(),
            };
            var error = state.Error ?? "";
            // The error row is shown only when state.Error is non-empty, and it appears below
            // every pane.
            return Ui.Column(22, page,
                error.Length == 0 ? null : Ui.Row(8, Ui.Symbol("\uE783", 15, "Danger"), Ui.Text(L10n.Tr(error), 13, "Danger", wrap: true)));
        });
    }

    /// <summary>
    /// Panes are listed in enum order. The selected one is drawn in Ink with semibold text and the
    /// SoftAccent background, and the others in Muted.
    /// </summary>
    private UIElement Sidebar()
    {
        // LastChildFill is off so the bottom-docked link and update row stay at the bottom and are
        // not stretched to fill the space.
        var dock = new DockPanel { LastChildFill = false };
        var brand = Ui.At(Ui.Row(10, Ui.BrandMark(40), Ui.Column(2,
            Ui.Text("Solrito", 14, "Ink", FontWeights.SemiBold, wrap: true),
            Ui.Muted(L10n.Tr("Settings")))), 18, 18, 18, 18);
        DockPanel.SetDock(brand, Dock.Top);
        dock.Children.Add(brand);
        var links = Ui.Column(5);
        links.Margin = new(12, 0, 12, 0);
        foreach (var pane in Enum.GetValues<SettingsPane>())
        {
            var on = pane == state.Pane;
            var button = Ui.Id(Ui.Plain(Ui.Row(11,
                new Border { Width = 23, Child = Ui.Symbol(Symbol(pane), 16, on ? "Ink" : "Muted") },
                Ui.Text(L10n.Tr(PaneName(pane)), 13, on ? "Ink" : "Muted",
                    on ? FontWeights.SemiBold : FontWeights.Medium, wrap: false)), L10n.Tr(PaneName(pane)),
                () => Open(pane), 42), "Pane" + pane);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Padding = new(12, 0, 8, 0);
            // Every button except the first gets 5 of top spacing.
            button.Margin = new(0, links.Children.Count == 0 ? 0 : 5, 0, 0);
            if (on) Ui.Res(button, BackgroundProperty, "SoftAccent");
            links.Children.Add(button);
        }
        DockPanel.SetDock(links, Dock.Top);
        dock.Children.Add(links);
        var site = Ui.At(Ui.Plain(Ui.Row(6, Ui.Muted("solrito.com"), Ui.Symbol("\uE8A7", 11, "Muted")), "solrito.com", () => state.OpenSite("/"), 36), 12, 4, 12, 12);
        site.HorizontalAlignment = HorizontalAlignment.Left;
        site.Padding = new(10, 0, 10, 0);
        // The site link is docked to the bottom before the update row, so it sits at the very
        // bottom and the update row stacks above it.
        DockPanel.SetDock(site, Dock.Bottom);
        dock.Children.Add(site);
        if (state.Update is { } release)
        {
            var row = UpdateButton(release);
            DockPanel.SetDock(row, Dock.Bottom);
            dock.Children.Add(row);
        }
        return dock;
    }

    /// <summary>
    /// While an update is in progress, the icon becomes a spinner and the row is disabled. The
    /// notice dot is always drawn.
    /// </summary>
    private FrameworkElement UpdateButton(ReleaseInfo release)
    {
        var dot = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(Theme.Notice) };
        // The inline action passed here is empty; clicking reaches Install through the Click
        // handler attached below.
        var row = Ui.Id(Ui.Plain(Ui.Spread(Ui.Row(10,
            state.UpdateWorking ? Ui.Spinner(18) : Ui.Symbol("\uE896", 16, "Ink"),
            Ui.Column(2,
                Ui.Text(L10n.Tr("Update Solrito"), 13, "Ink", FontWeights.SemiBold, wrap: false),
                Ui.Muted(L10n.Tr("Version") + " " + release.Version, 12))), dot),
            L10n.Tr("Update Solrito") + ", " + L10n.Tr("Version") + " " + release.Version,
            () => { }, 52), "Update");
        row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        row.Padding = new(12, 6, 12, 6);
        row.Margin = new(12, 0, 12, 0);
        row.IsEnabled = !state.UpdateWorking;
        Ui.Res(row, BackgroundProperty, "Soft");
        row.Click += (_, _) => Install();
        return row;
    }

    /// <summary>
    /// The popover is opened and subscribed to state changes before the install starts, so it sees
    /// the first phase change.
    /// </summary>
    private void Install()
    {
        ShowUpdate();
        state.InstallUpdate(Path.Combine(Prefs.Folder, "updates"));
    }

    /// <summary>
    /// Returns without doing anything if a popover is already open or there is no release to
    /// install.
    /// </summary>
    private void ShowUpdate()
    {
        if (updatePopup?.IsOpen == true || state.Update is not { } release) return;
        var content = new Slot { Width = 270, Margin = new(8) };
        // The content key is the phase plus the error text, so the body is rebuilt only when one
        // of those changes.
        Action show = () => content.Set(state.UpdatePhase + state.UpdateError, () =>
        {
            var children = new List<UIElement>
            {
                Ui.Text(L10n.Tr("Update Solrito") + " · " + release.Version, 13, "Ink", FontWeights.SemiBold, wrap: true),
                release.Note != null ? Ui.Muted(release.Note) : null,
                state.UpdatePhase == UpdatePhase.Failed
                    ? Ui.Column(10,
                        Ui.Text(L10n.Tr(state.UpdateError), 13, "Danger", wrap: true),
                        Right(Ui.Button(L10n.Tr("Try again"), () => state.InstallUpdate(Path.Combine(Prefs.Folder, "updates")), true)))
                    : Ui.Row(10,
                        Ui.Spinner(16), Ui.Text(L10n.Tr(state.UpdatePhase == UpdatePhase.Installing
                            ? "Installing… Solrito will restart." : "Downloading the update…"), 13, "Ink", wrap: true)),
            };
            return Ui.Column(10, children.ToArray());
        });
        show();
        // The handler is removed when the popover closes, so a closed popover no longer rebuilds
        // on state changes.
        state.Changed += show;
        updatePopup = Ui.Popover(sidebar, content, PlacementMode.Right);
        // Places the popover near the bottom of the window: at a height of 720 the offset is 460,
        // and in a window shorter than 260 it is 0.
        updatePopup.VerticalOffset = Math.Max(0, ActualHeight - 260);
        updatePopup.Closed += (_, _) => state.Changed -= show;
        updatePopup.IsOpen = true;
    }

    private static FrameworkElement Right(FrameworkElement e) { e.HorizontalAlignment = HorizontalAlignment.Right; return e; }

    /// <summary>
    /// Translates the title and shows it above the content card; the other panes use it for each
    /// section.
    /// </summary>
    public static FrameworkElement Group(string title, UIElement content) => Ui.Column(9,
        Ui.Text(L10n.Tr(title), 13, "Ink", FontWeights.SemiBold, wrap: true),
        Ui.Card(content));

    /// <summary>
    /// Translates the title and the detail text and places them opposite the control.
    /// </summary>
    private static FrameworkElement Row(string title, string detail, UIElement control) => Ui.Spread(Ui.Column(5,
        Ui.Text(L10n.Tr(title), 14, "Ink", FontWeights.Medium, wrap: true),
        Ui.Muted(L10n.Tr(detail))), control);

    /// <summary>
    /// Each choice is saved to preferences at once. The shortcut and action menus call Refresh
    /// because both values are part of the General key.
    /// </summary>
    private UIElement General()
    {
        var prefs = Prefs.Current;
        var language = Ui.Id(Ui.Menu(L10n.Tr("Interface language"), L10n.Names, L10n.Language, id =>
        {
            // The preference is saved before the live language is switched, so the saved value
            // already matches when the language change takes effect.
            prefs.Language = id; Prefs.Save(); L10n.Language = id;
        }, "\uE774"), "InterfaceLanguage");
        var hotkey = Ui.Menu(L10n.Tr("Global shortcut"),
            new[] { ("t", "Ctrl+Alt+T"), ("space", "Ctrl+Alt+Space") }, prefs.Hotkey, id =>
            {
                // Listeners are told about the shortcut only after it has been saved.
                prefs.Hotkey = id; Prefs.Save(); ShortcutChanged?.Invoke(); Refresh();
            }, iconId: "\uE765");
        var action = Ui.Menu(L10n.Tr("Shortcut action"),
            new[] { ("menu", L10n.Tr("Ask each time")), ("detector", L10n.Tr("AI Detector")), ("humanizer", L10n.Tr("Humanizer")) },
            prefs.SelectionAction, id => { prefs.SelectionAction = id; Prefs.Save(); Refresh(); }, iconId: "\uE7C9");

        return Ui.Column(24,
            Ui.Column(11,
                Ui.Text(L10n.Tr("Appearance"), 13, "Ink", FontWeights.SemiBold, wrap: true),
                Appearance(),
                Ui.Muted(L10n.Tr("The text editor always uses a light background."))),
            Group("Language", Row("Interface language", "Applies to every Solrito window.", language)),
            Group("Controls",
                Ui.Column(0,
                    Row("Global shortcut", "Select text in another app, then press the shortcut to check it.", hotkey),
                    Ui.Divider(16),
                    Row("Shortcut action", "Choose what the shortcut does with the selected text.", action),
                    Ui.Divider(16),
                    Ui.Id(Ui.Switch(L10n.Tr("Launch at login"), L10n.Tr("Keep Solrito ready in the menu bar."), Prefs.LaunchAtLogin, on =>
                    {
                        // Access and I/O failures while changing the login setting become a window
                        // error; any other exception is not caught here.
                        try { Prefs.LaunchAtLogin = on; }
                        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { state.SetError("The request could not be completed."); }
                    }), "LaunchAtLogin"))),
            Group("Accessibility",
                Ui.Switch(L10n.Tr("Reduce animations"), L10n.Tr("System Reduce Motion, Reduce Transparency and contrast settings are respected."), prefs.DisableAnimations,
                    on => { prefs.DisableAnimations = on; Prefs.Save(); })));
    }

    /// <summary>
    /// Builds the System, Light and Dark cards with their small previews; the card that matches the
    /// saved theme is marked as selected.
    /// </summary>
    private UIElement Appearance()
    {
        // The grid's -6 side margins cancel each card's 6 margin, so the outer cards line up with
        // the text above them.
        var cards = new UniformGrid { Rows = 1, Margin = new(-6, 0, -6, 0) };
        foreach (var (value, name) in new[] { ("system", "System"), ("light", "Light"), ("dark", "Dark") })
        {
            var on = Prefs.Current.Theme == value;
            Brush Sheet(bool dark) => new SolidColorBrush(dark ? Theme.Rgb(0x1A1F30) : Theme.Rgb(0xEDF0FA));
            var preview = new Grid { Height = 64 };
            preview.Children.Add(new Border
            {
                CornerRadius = new(7),
                Background = Sheet(value == "dark"),
            });
            // The System preview lays a dark right half, rounded only on its right corners, over
            // the light sheet, so it shows both looks.
            if (value == "system")
            {
                var half = new Grid();
                half.ColumnDefinitions.Add(new());
                half.ColumnDefinitions.Add(new());
                var dark = new Border { CornerRadius = new(0, 7, 7, 0), Background = Sheet(true) };
                Grid.SetColumn(dark, 1);
                half.Children.Add(dark);
                preview.Children.Add(half);
            }
            var letter = value == "dark" ? Colors.White : Theme.Rgb(0x24243D);
            var chrome = new DockPanel { Margin = new(13) };
            var mark = new Border
            {
                Width = 17, CornerRadius = new(3), Background = new SolidColorBrush(Theme.With(letter, 0.8)), Margin = new(0, 0, 5, 0),
            };
            DockPanel.SetDock(mark, Dock.Left);
            chrome.Children.Add(mark);
            chrome.Children.Add(Ui.Column(5,
                new Border { Height = 5, CornerRadius = new(2), Background = new SolidColorBrush(Theme.With(letter, value == "dark" ? 0.7 : 0.35)) },
                new Border
                {
                    Height = 19, CornerRadius = new(2),
                    Background = new SolidColorBrush(value == "dark" ? Theme.With(Colors.White, 0.18) : Colors.White),
                }));
            preview.Children.Add(chrome);
            var button = new Button
            {
                Content = Ui.Column(10, preview, Ui.Spread(Ui.Text(L10n.Tr(name), 12, "Ink", FontWeights.SemiBold, wrap: true), Ui.Symbol(on ? "\uEC61" : "\uECCA", 15, on ? "Ink" : "Muted"))),
                Padding = new(10), Margin = new(6, 0, 6, 0), HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            button.SetResourceReference(StyleProperty, "Plain");
            var card = Ui.Card(button, 0, "Surface");
            card.Margin = new(6, 0, 6, 0);
            button.Margin = new(0);
            // The selected card gets a 2-wide border in the Action color; the others get 1 of
            // padding instead.
            if (on) { card.BorderThickness = new(2); Ui.Res(card, BorderBrushProperty, "Action"); }
            else card.Padding = new(1);
            // Saves the choice, then applies the theme.
            button.Click += (_, _) => { Prefs.Current.Theme = value; Prefs.Save(); Theme.Apply(); };
            Ui.Id(Ui.Named(button, L10n.Tr(name)), "Theme" + name);
            // The selected state is also exposed as the item status for accessibility tools.
            AutomationProperties.SetItemStatus(button, on ? "selected" : "");
            cards.Children.Add(card);
        }
        return cards;
    }

    /// <summary>
    /// The -6 side margins cancel the 6 padding, so the row's text lines up with the content around
    /// it while the hover area reaches past it.
    /// </summary>
    private FrameworkElement Web(string name, string path)
    {
        var row = Ui.Plain(Ui.Spread(Ui.Text(L10n.Tr(name), 13, "Ink", wrap: true), Ui.Symbol("\uE8A7", 12, "Muted")), L10n.Tr(name), () => state.OpenSite(path), 38);
        row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        row.Padding = new(6, 0, 6, 0);
        row.Margin = new(-6, 0, -6, 0);
        return row;
    }

    /// <summary>
    /// While a sign-in is busy, the button shows the opening-browser text and is disabled, and a
    /// Cancel button appears beside it.
    /// </summary>
    private UIElement SignIn()
    {
        var start = Ui.Button(L10n.Tr(state.Busy ? "Opening browser…" : "Sign in with browser"), () => state.Login(), true, "\uE8A7");
        start.IsEnabled = !state.Busy;
        return Ui.At(Ui.Column(16,
            Leading(Ui.Symbol("\uE77B", 38, "Muted")),
            Ui.Text(L10n.Tr("Use your Solrito account, subscription and shared credits in the app."), 13, "Ink", wrap: true),
            Ui.Row(10, start, state.Busy ? Ui.Button(L10n.Tr("Cancel"), state.CancelLogin) : null)), 0, 16, 0, 0);
    }

    static FrameworkElement Leading(FrameworkElement e) { e.HorizontalAlignment = HorizontalAlignment.Left; return e; }

    /// <summary>
    /// Shows the Credits group when the account has credits, otherwise a usage group based on plan
    /// limits. Sign out is disabled while a request is running.
    /// </summary>
    private UIElement Account(Account a)
    {
        // Capitalizes only the first letter: "pro" becomes "Pro", and an empty plan stays empty.
        var plan = a.Plan.Length == 0 ? "" : char.ToUpperInvariant(a.Plan[0]) + a.Plan[1..];
        var signOut = Ui.Id(Ui.Button(L10n.Tr("Sign out"), () => state.Logout(), false), "SignOut");
        signOut.IsEnabled = !state.Busy;
        return Ui.Column(22,
            Ui.Row(14, Ui.Symbol("\uE77B", 36, "Muted"), Ui.Column(3,
                Ui.Selectable(a.Email, 14, "Ink", FontWeights.SemiBold),
                Ui.Text(L10n.Tr(plan), 13, "Muted", wrap: true))),
            a.Credits is { } credits
                ? Group("Credits", Credits(credits))
                : Group("Usage", Ui.Column(0,
                    Usage("Scanned words", a.Usage?.ScanWords ?? 0, a.Limits?.ScanWords),
                    Ui.Divider(14),
                    Usage("Humanizations", a.Usage?.Rewrites ?? 0, a.Limits?.Rewrites),
                    Ui.At(Ui.Muted(L10n.Tr("Your plan and allowance are shared with the website.")), 0, 14, 0, 0))),
            Group("Manage on solrito.com", Ui.Column(0,
                Web("Account", "/account"), Ui.Divider(6),
                Web("Subscription", "/billing"), Ui.Divider(6),
                Web("Devices", "/account/devices"))),
            Ui.Spread(Leading(Ui.Button(L10n.Tr("Refresh"), () => state.RefreshAccount(), false)), signOut));
    }

    private static FrameworkElement Pair(string title, string value) => Ui.Spread(
        Ui.Text(title, 13, "Ink", wrap: true), Ui.Text(value, 13, "Muted", wrap: true));

    /// <summary>
    /// A null limit shows "∞" and no bar. A limit of 0 shows "/ 0" and no bar. 1200 used of 5000
    /// shows "1,200 / 5,000" or the local format, plus a progress bar.
    /// </summary>
    private static UIElement Usage(string title, int used, int? limit) => Ui.Column(9,
        Pair(L10n.Tr(title), L10n.Number(used) + " / " + (limit is { } value ? L10n.Number(value) : "∞")),
        limit is > 0 ? Ui.Progress(used, limit.Value, L10n.Tr(title)) : null);

    /// <summary>
    /// Unlimited accounts get this month's usage and a note. Others get credits left, the monthly
    /// allowance, and any packs. Both show the cost of 100 words for each tool.
    /// </summary>
    private UIElement Credits(Credits c)
    {
        var column = new StackPanel();
        void Add(FrameworkElement e) => column.Children.Add(e);
        if (c.Unlimited)
        {
            if (c.Month?.Used is { } used)
            {
                Add(Pair(L10n.Tr("This month"), L10n.Number(used)));
                Add(Ui.Divider(14));
            }
            Add(Ui.Muted(L10n.Tr("This account has no credit limits. Counted since the start of the month, UTC.")));
        }
        else
        {
            // A missing balance is shown as 0.
            Add(Ui.Spread(Ui.Text(L10n.Tr("Credits left"), 14, "Ink", FontWeights.Medium, wrap: true),
                Ui.Text(L10n.Number(c.Left ?? 0), 22, "Ink", FontWeights.SemiBold, wrap: true)));
            // The Free-plan note appears only when both per-tool amounts are known and the rewrite
            // amount is smaller than the scan amount.
            if (c.ByTool?.Scan is { } scan && c.ByTool.Rewrite is { } rewrite && rewrite < scan)
                Add(Ui.At(Ui.Muted(L10n.Tr("On the Free plan the month’s credits pay for detector checks.")), 0, 6, 0, 0));
            // The monthly section appears only when the month has a credit limit. Missing usage
            // counts as 0, and the bar is drawn only for a limit above 0.
            if (c.Month is { Credits: { } limit } month)
            {
                var used = month.Used ?? 0;
                Add(Ui.Divider(14));
                Add(Pair(L10n.Tr("This month"), L10n.Number(used) + " / " + L10n.Number(limit)));
                if (limit > 0)
                    Add(Ui.At(Ui.Progress(used, limit, L10n.Fill("Used this month: {used} of {limit}",
                        ("used", L10n.Number(used)), ("limit", L10n.Number(limit)))), 0, 9, 0, 0));
                if (month.RenewsAt is { } renews)
                    Add(Ui.At(Ui.Muted(L10n.Fill("Renews on {date}", ("date", L10n.Day(renews)))), 0, 8, 0, 0));
            }
            // A null pack list is treated as empty.
            foreach (var pack in c.Packs ?? new List<CreditPack>())
            {
                Add(Ui.Divider(12));
                Add(Pair(CreditWords.Pack(pack), L10n.Number(pack.Left)));
            }
        }
        Add(Ui.Divider(14));
        Add(Ui.Text(L10n.Tr("Cost of 100 words"), 12, "Muted", FontWeights.SemiBold, wrap: true));
        Add(Ui.At(Pair(L10n.Tr("A check"), CreditWords.Rate(c.Cost(ToolMode.Detector, 100))), 0, 8, 0, 0));
        Add(Ui.At(Pair(L10n.Tr("A rewrite"), CreditWords.Rate(c.Cost(ToolMode.Humanizer, 100))), 0, 6, 0, 0));
        if (!c.Unlimited)
            Add(Ui.At(Right(Ui.Button(L10n.Tr("Add credits"), state.OpenCredits, true, "\uE8A7")), 0, 16, 0, 0));
        return column;
    }

    /// <summary>
    /// Text for each privacy section, plus a button that clears drafts after a confirmation.
    /// </summary>
    private UIElement Privacy()
    {
        // The variable is declared first so the click lambda can pass the button itself to the
        // confirmation as its anchor.
        Button clear = null;
        clear = Ui.Id(Ui.Button(L10n.Tr("Clear saved drafts and history"),
            () => Ui.Confirm(clear, L10n.Tr("Clear saved drafts and history?") + " " + L10n.Tr("This removes this account’s drafts and history from this Mac. Your website history stays available."),
                L10n.Tr("Clear saved drafts and history"), state.ClearSavedWork), false), "ClearSaved");
        // Clearing needs a signed-in account and nothing pending or being captured; these three
        // values also form the Privacy key, so this enabled state follows them.
        clear.IsEnabled = state.Account != null && state.Pending == null && !state.Capturing;
        return Ui.Column(22,
            Group("Selected text", Ui.Column(10,
                Ui.Text(L10n.Tr("Only your explicit selection or pasted text is read."), 13, "Ink", wrap: true),
                Ui.Muted(L10n.Tr("The shortcut reads only the text you selected.")))),
            Group("Screen capture",
                Ui.Text(L10n.Tr("Drag to select an area. Recognition happens on your Mac."), 13, "Ink", wrap: true)),
            Group("Local data", Ui.Column(14,
                Ui.Text(L10n.Tr("Drafts are encrypted on this Mac. Drafts older than 30 days are removed when Solrito opens."), 13, "Muted", wrap: true),
                Leading(clear))),
            Group("Account security", Ui.Column(14,
                Ui.Text(L10n.Tr("Sign-in credentials are stored in macOS Keychain. Manage connected devices on the website."), 13, "Muted", wrap: true),
                Web("Devices", "/account/devices"))));
    }

    /// <summary>
    /// Checking takes priority, then an available release, then the last lookup outcome, and the
    /// default prompt covers every other outcome.
    /// </summary>
    string UpdateStatus => state.CheckingUpdate ? L10n.Tr("Checking for updates…")
        : state.Update is { } release ? L10n.Tr("A new version is available:") + " " + release.Version
        : L10n.Tr(state.UpdateLookup switch
        {
            UpdateOutcome.Current => "Solrito is up to date.",
            UpdateOutcome.Unreachable => "Could not check for updates. Check your connection and try again.",
            _ => "Check whether a newer version is available.",
        });

    /// <summary>
    /// "2.3.0+417" is shown as "2.3.0 (417)". Without the attribute, the fallback shows "1.0.0
    /// (0)".
    /// </summary>
    public static string Version =>
        (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0+0")
            .Replace("+", " (") + ")";

    /// <summary>
    /// Parses the part after the last '+': "2.3.0+417" gives 417. A missing attribute or a part
    /// that is not a number gives 0.
    /// </summary>
    public static int BuildNumber =>
        int.TryParse(Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+').Last(), out var n) ? n : 0;

    private UIElement About()
    {
        // Checking is disabled while a check or an install is running. The Update button appears
        // only when a release is known and no install is running.
        var check = Ui.Id(Ui.Button(L10n.Tr("Check for updates"), () => state.CheckForUpdate(true)), "CheckUpdates");
        check.IsEnabled = !state.CheckingUpdate && !state.UpdateWorking;
        var update = state.Update != null && !state.UpdateWorking ? Ui.Button(L10n.Tr("Update Solrito"), Install, true) : null;
        var notices = Ui.Plain(
            Ui.Spread(Ui.Text(L10n.Tr("Licenses and acknowledgements"), 13, "Ink", wrap: true), Ui.Symbol("\uE8A7", 12, "Muted")),
            L10n.Tr("Licenses and acknowledgements"),
            () =>
            {
                try
                {
                    // Opens the notices file through the shell. A missing file or one the shell
                    // cannot open is ignored, so the click does nothing.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        Path.Combine(AppContext.BaseDirectory, "THIRD_PARTY_NOTICES.txt")) { UseShellExecute = true });
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException) { }
            }, 38);
        notices.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        notices.Padding = new(6, 0, 6, 0);
        notices.Margin = new(-6, 0, -6, 0);
        return Ui.Column(20,
            Ui.Row(16, Ui.BrandMark(64), Ui.Column(6,
                Ui.Text("Solrito", 20, "Ink", FontWeights.SemiBold, wrap: true),
                Ui.Text(L10n.Tr("Version") + " " + Version, 13, "Muted", wrap: true))),
            Ui.Text(L10n.Tr("Your words. A little more clarity."), 18, "Ink", wrap: true),
            Group("Updates", Ui.Column(14,
                Ui.Column(5,
                    Ui.Id(Ui.Text(UpdateStatus, 14, "Ink", FontWeights.Medium, wrap: true), "UpdateStatus"),
                    state.Update?.Note != null ? Ui.Text(state.Update.Note, 13, "Ink", wrap: true) : null,
                    Ui.Muted(L10n.Tr("Solrito checks for updates when it opens and every few hours."))),
                Ui.Row(10, update, check, state.CheckingUpdate ? Ui.Spinner(16) : null))),
            Group("Resources", Ui.Column(0, Web("Website", "/"), Ui.Divider(6), notices)));
    }
}
