/*
 * Runs the tray app's window layer. It keeps a toolbar, a lazily built editor, settings and
 * history panels, a task tip and a tray icon placed and in step with AppState. Most state events
 * end in Resize or one of the Present paths, and these position panels relative to the toolbar's
 * current rectangle on its monitor. A hidden window receives the global hotkey, and
 * CheckSelectedText reads the foreground app's selection, asks for an action and hands it to
 * AppState to run. Quit sets quitting first, so the Closing handlers that normally cancel closes
 * and only hide windows let them go through.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Solrito.Core;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Solrito.App;

internal sealed class Shell
{
    public readonly AppState State;
    public readonly Toolbar Toolbar;
    public readonly TaskTip Tip;
    private Window welcome;
    private readonly System.Windows.Forms.NotifyIcon tray;
    private readonly HwndSource messages;
    /// <summary>
    /// hidden marks an explicit hide to tray, completionUnread marks a finished task the user has
    /// not opened, confirmingStop holds back tips while the stop dialog is up, selecting blocks
    /// re-entry into CheckSelectedText, and placed stays false until the toolbar first gets a
    /// position.
    /// </summary>
    private bool hidden, completionUnread, confirmingStop, selecting, quitting, placed, accountShown;
    private const int HotkeyId = 0x5450;
    private const int WM_EXITSIZEMOVE = 0x0232;

    public EditorWindow Editor { get; private set; }
    public SettingsWindow Settings { get; private set; }
    public HistoryWindow History { get; private set; }

    public Shell(AppState state)
    {
        State = state;
        // Selected shows a tool as active while its panel is expanded or a task is pending.
        // Hovering shows the running-task tip only for the pending task's own tool and only while
        // the editor is not focused.
        Toolbar = new Toolbar(state)
        {
            HideToTray = HideToTray, Settings = ToggleSettings, History = ToggleHistory, Tool = ToggleTool, Moved = Moved,
            Selected = mode => State.Mode == mode && (State.Expanded || State.Pending != null),
            Hovered = mode => { if (State.Pending?.Mode == mode && Editor?.IsActive != true) RunningTip(); }
        };
        Tip = new TaskTip(state) { Open = OpenTask, RequestStop = ConfirmStop };
        state.Resize += Resize;
        state.ShowSettings += () => ShowSettings();
        state.WillShowEditor += () =>
        {
            Tip.Hide(); Settings?.Hide(); State.SettingsPresented = false; HideHistory();
        };
        // The 250 ms delay lets window changes triggered by the same event settle before
        // RunningTip checks whether a tip may show.
        state.TaskTip += () => After(250, RunningTip);
        state.Finished += TaskFinished;
        state.CaptureStarting += () =>
        {
            HideHistory(); Toolbar.Hide(); Editor?.Hide(); Settings?.Hide(); State.SettingsPresented = false; Tip.Hide();
        };
        state.CaptureEnded += Show;
        state.CaptureScreen = ScreenCapture.Capture;
        state.Recognize = ScreenCapture.Recognize;
        state.ReplaceSelection = SelectedText.Replace;
        state.CopyDocument = RichBridge.Copy;
        // Launches the downloaded file with these arguments and quits at once, so the installer
        // runs while this process shuts down.
        state.InstallUpdateFile = file => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, "/S /RELAUNCH") { UseShellExecute = false }); Quit(); return Task.CompletedTask; };
        // Tray updates are posted to the UI dispatcher at Background priority, so a change raised
        // while other work runs on the dispatcher touches the NotifyIcon only after that work.
        state.Changed += () => Application.Current.Dispatcher.BeginInvoke(UpdateTray, DispatcherPriority.Background);
        DocumentFile.RtfReader = RichBridge.ReadRtf;

        using Stream icon = typeof(Shell).Assembly.GetManifestResourceStream("Solrito.ico");
        tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(icon, System.Windows.Forms.SystemInformation.SmallIconSize),
            Text = "Solrito", Visible = true
        };
        tray.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) Toggle(); };
        LocalizeTray();
        L10n.Changed += LocalizeTray;
        // A zero-size hidden window whose only purpose is to own the global hotkey and receive
        // WM_HOTKEY.
        messages = new HwndSource(new HwndSourceParameters("Solrito messages")
            { Width = 0, Height = 0, WindowStyle = 0, ParentWindow = new IntPtr(-3) });
        messages.AddHook((IntPtr _, int message, IntPtr wp, IntPtr _, ref bool handled) =>
        {
            // Other hotkey ids are ignored. The check runs fire-and-forget, and CheckSelectedText
            // catches its own selection failures.
            if (message == Native.WM_HOTKEY && wp.ToInt32() == HotkeyId) { handled = true; _ = CheckSelectedText(); }
            return 0;
        });
        RegisterHotkey();
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += (_, _) =>
            Application.Current?.Dispatcher.BeginInvoke(ScreenChanged);
        Application.Current.Activated += (_, _) => Returned();
    }

    /// <summary>
    /// A one-shot timer: it stops itself on the first tick, so the action runs once on the
    /// dispatcher thread.
    /// </summary>
    private static void After(int milliseconds, Action action)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        timer.Start();
    }

    /// <summary>
    /// Deletes leftover installers, shows either the toolbar or the first-run welcome, and starts
    /// restoring saved state without waiting for it. It then checks for updates every
    /// AppUpdate.Interval until quitting, and only after that awaits the restore.
    /// </summary>
    public async void Start()
    {
        CleanUpdates();
        if (Prefs.Current.Welcomed) Show();
        else ShowWelcome();
        var restore = State.Restore();
        while (!quitting)
        {
            await State.CheckForUpdate(false);
            await Task.Delay(AppUpdate.Interval);
        }
        await restore;
    }

    private static void CleanUpdates()
    {
        try
        {
            var folder = System.IO.Path.Combine(Prefs.Folder, "updates");
            if (!System.IO.Directory.Exists(folder)) return;
            // Only files matching the installer pattern are removed. IO and permission errors are
            // swallowed, so a locked file never blocks startup.
            foreach (var file in System.IO.Directory.GetFiles(folder, "Solrito-update-*.exe")) System.IO.File.Delete(file);
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException) { }
    }

    private async void Returned()
    {
        // Runs whenever the app is activated. Without an app plan the account is refreshed and the
        // layout recomputed, because the panel size depends on the plan. Otherwise a refresh
        // happens only when there is an account, no task is pending and credits may have changed.
        if (!State.AppIncluded) { await State.RefreshAccount(); Resize(); }
        else if (State.Account != null && State.Pending == null && State.CreditsMayHaveChanged)
            await State.RefreshAccount();
    }

    // ---- Placement ----
    private (PanelRect bounds, double scale) Screen()
    {
        // Before the first placement the monitor under the pointer is used. After that it is the
        // monitor nearest the toolbar, so attached panels follow the toolbar between displays. The
        // whole monitor rectangle is returned, not the work area.
        var (rect, work, scale) = Native.MonitorOf(placed
            ? Native.MonitorFromWindow(Native.Handle(Toolbar), Native.MONITOR_DEFAULTTONEAREST)
            : Native.MonitorAtPointer());
        return (new PanelRect(rect.Left, rect.Top, rect.Width, rect.Height), scale);
    }

    private PanelRect Bar()
    {
        var r = Native.WindowRect(Toolbar);
        return new PanelRect(r.Left, r.Top, r.Width, r.Height);
    }

    private void PlaceToolbar()
    {
        var (screen, scale) = Screen();
        // By default the toolbar's bottom-right corner sits 16 device pixels per unit of scale
        // inside the monitor's bottom-right corner.
        double anchorX = screen.Right - 16 * scale, anchorY = screen.Bottom - 16 * scale;
        if (Prefs.Current.Anchor is { Length: 2 } saved)
        {
            // The saved anchor is the toolbar's bottom-right corner, written by Moved. A point 20
            // pixels inside it must fall within that monitor's work area, or the default is kept.
            // This drops anchors left behind on a monitor that was removed or rearranged.
            var remembered = Native.MonitorAt(saved[0] - 20, saved[1] - 20);
            var (rect, work, rememberedScale) = Native.MonitorOf(remembered);
            if (saved[0] - 20 >= work.Left && saved[0] - 20 <= work.Right && saved[1] - 20 >= work.Top && saved[1] - 20 <= work.Bottom)
            {
                screen = new PanelRect(rect.Left, rect.Top, rect.Width, rect.Height);
                scale = rememberedScale;
                anchorX = saved[0];
                anchorY = saved[1];
            }
        }
        // Toolbar size in device pixels is rounded. At scale 1.5 this gives 394.2×1.5=591.3 → 591
        // by 43.2×1.5=64.8 → 65.
        var bar = PanelPlacement.Toolbar(anchorX, anchorY,
            Math.Round(394.2 * scale), Math.Round(43.2 * scale), screen, scale);
        Move(Toolbar, bar, true);
        placed = true;
    }

    private static void Move(Window w, PanelRect r, bool topmost = false)
    {
        // The position is applied in two passes. A value of -1 makes the window topmost, while 0
        // together with SWP_NOZORDER leaves its z-order untouched, and the window is never
        // activated.
        for (int pass = 0; pass < 2; pass++)
            Native.SetWindowPos(Native.Handle(w), topmost ? -1 : 0,
                (int)Math.Round(r.Left), (int)Math.Round(r.Top), (int)Math.Round(r.Width), (int)Math.Round(r.Height),
                Native.SWP_NOACTIVATE | (topmost ? 0 : Native.SWP_NOZORDER));
    }

    private void Moved()
    {
        var bar = Bar();
        // Stores the bottom-right corner, which is the same point PlaceToolbar reads back as the
        // anchor.
        Prefs.Current.Anchor = new[] { bar.Right, bar.Bottom };
        Prefs.Save();
        PositionAttached();
    }

    private void ScreenChanged()
    {
        // Before first placement there is nothing to move. After a display change the saved anchor
        // is validated again and every open panel is reattached.
        if (!placed) return;
        PlaceToolbar();
        PositionAttached();
    }

    public void Show()
    {
        hidden = false;
        if (State.Expanded) Tip.Hide();
        // On the first show the toolbar's handle is obtained and the toolbar placed before it
        // becomes visible. PlaceToolbar runs again after Show so the position also applies to the
        // shown window.
        if (!placed) { Native.Handle(Toolbar); PlaceToolbar(); }
        if (!Toolbar.IsVisible) Toolbar.Show();
        PlaceToolbar();
        Resize();
    }

    public void Toggle()
    {
        // While the welcome window is open it takes priority. After that an unread result opens
        // its task instead of only raising windows.
        if (welcome != null) { welcome.Activate(); return; }
        if (completionUnread) { OpenTask(); return; }
        Show();
        BringForward();
    }

    private void BringForward()
    {
        if (State.SettingsPresented) { Settings?.Activate(); return; }
        if (State.HistoryPresented) { History?.Activate(); return; }
        if (State.Expanded) PresentEditor();
    }

    private void Resize()
    {
        // While hidden to tray, only an expanded editor brings the layout back; everything else
        // stays down.
        if (!placed || (hidden && !State.Expanded)) return;
        if (State.Expanded) PresentEditor();
        else if (Editor?.IsVisible == true) Editor.Hide();
        Toolbar.Queue();
    }

    private void PositionEditor()
    {
        if (Editor == null) return;
        var (screen, scale) = Screen();
        // The editor is 620 scaled pixels tall when an account with the app plan is shown and 370
        // otherwise. accountShown records which one was used so PresentEditor repositions only
        // when this changes.
        accountShown = State.Account != null && State.AppIncluded;
        Move(Editor, Solrito.Core.PanelPlacement.Attached(Bar(), EditorWindow.FullWidth * scale, (accountShown ? EditorWindow.FullHeight : EditorWindow.ShortHeight) * scale, screen, scale));
    }

    private void PositionAttached()
    {
        if (Editor?.IsVisible == true) PositionEditor();
        if (State.SettingsPresented && Settings != null) Attach(Settings, Prefs.Current.SettingsSize, 840, 720);
        if (State.HistoryPresented && History != null) Attach(History, Prefs.Current.HistorySize, 880, 650);
    }

    private void Attach(Window w, double[] saved, double width, double height)
    {
        var (screen, scale) = Screen();
        // A saved size is used only when it is within 780–4000 wide and 400–4000 tall. Otherwise
        // the given defaults apply. Sizes are stored unscaled and multiplied by scale here.
        if (saved != null && saved.Length == 2 && saved[0] >= 780 && saved[0] <= 4000 && saved[1] >= 400 && saved[1] <= 4000)
            (width, height) = (saved[0], saved[1]);
        var r = Solrito.Core.PanelPlacement.Attached(Bar(), width * scale, height * scale, screen, scale);
        // The minimum size never exceeds the placed size. If placement shrinks a panel to 700
        // pixels at scale 1, MinWidth becomes 700 rather than 780.
        w.MinWidth = Math.Min(780, r.Width / scale);
        w.MinHeight = Math.Min(400, r.Height / scale);
        Move(w, r);
    }

    private void PresentEditor()
    {
        hidden = false;
        completionUnread = false;
        // The editor is created on first use and then reused. Closing it collapses the state
        // instead of destroying the window, unless the app is quitting.
        if (Editor == null)
        {
            Editor = new EditorWindow(State)
            {
                OpenFile = OpenFile, RequestStop = ConfirmStop, ExportFile = ExportFile,
                OpenSettings = () => ShowSettings(), PlanChecked = Resize
            };
            Editor.Closing += (_, e) => { if (!quitting) { e.Cancel = true; State.Collapse(); } };
        }
        bool first = !Editor.IsVisible;
        if (!Toolbar.IsVisible) { Toolbar.Show(); PlaceToolbar(); }
        // The editor is repositioned before Show and again after it, so the first appearance has
        // the right size once the window exists.
        if (first || accountShown != (State.Account != null && State.AppIncluded)) PositionEditor();
        Tip.Hide();
        if (first)
        {
            Editor.Show();
            PositionEditor();
            Ui.FadeIn(Editor);
        }
        Editor.Activate();
        // Focus is requested at Input priority so it lands after activation has been processed.
        if (first) Editor.Dispatcher.BeginInvoke(Editor.FocusText, DispatcherPriority.Input);
        UpdateTray();
    }

    public void ToggleTool(ToolMode mode)
    {
        // A second press on the active tool collapses its panel. If the panel is visible but
        // behind other windows, the press brings it forward instead.
        if (State.Expanded && State.Mode == mode && Editor?.IsVisible == true)
        {
            if (Editor.IsActive) State.Collapse();
            else PresentEditor();
        }
        else State.Choose(mode);
    }

    // Settings and History are two levels of ONE easel: either present replaces, never stacks.
    public void ShowSettings()
    {
        // Settings is built once. Keep turns its close into a hide and saves its size when a
        // resize ends.
        if (Settings == null)
        {
            Settings = new SettingsWindow(State) { ShortcutChanged = RegisterHotkey };
            Keep(Settings, () => State.SettingsPresented = false, size => Prefs.Current.SettingsSize = size);
        }
        Tip.Hide(); HideHistory();
        hidden = false;
        // History, the editor and the tip are cleared before SettingsPresented is set, so only one
        // panel is attached at a time.
        State.Expanded = false;
        Editor?.Hide();
        State.SettingsPresented = true;
        if (!Toolbar.IsVisible) Toolbar.Show();
        Present(Settings, Prefs.Current.SettingsSize, 840, 720);
    }

    public void ToggleSettings()
    {
        // The toggle hides settings only when they are visible and focused. Otherwise it shows or
        // raises them.
        if (State.SettingsPresented && Settings?.IsVisible == true && Settings.IsActive)
        { Settings.Hide(); State.SettingsPresented = false; Toolbar.Queue(); }
        else ShowSettings();
    }

    public void ShowHistory()
    {
        if (History == null)
        {
            History = new HistoryWindow(State);
            Keep(History, () => State.HistoryPresented = false, size => Prefs.Current.HistorySize = size);
        }
        Tip.Hide();
        hidden = false;
        Settings?.Hide(); State.SettingsPresented = false;
        State.Expanded = false;
        Editor?.Hide();
        State.HistoryPresented = true;
        if (!Toolbar.IsVisible) Toolbar.Show();
        Present(History, Prefs.Current.HistorySize, 880, 650);
    }

    public void ToggleHistory()
    {
        // History needs the app plan. Without it a plan notice is shown instead.
        if (!State.AppIncluded) { State.ShowPlanNotice(); return; }
        if (State.HistoryPresented && History?.IsVisible == true && History.IsActive)
        { HideHistory(); Toolbar.Queue(); }
        else ShowHistory();
    }

    private void HideHistory()
    {
        History?.Hide();
        State.HistoryPresented = false;
    }

    private void Present(Window w, double[] size, double width, double height)
    {
        // A newly shown window is attached before and after Show, then faded in. A minimized one
        // is restored so Activate makes it visible.
        bool first = !w.IsVisible;
        Attach(w, size, width, height);
        if (first) { w.Show(); Attach(w, size, width, height); Ui.FadeIn(w); }
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
        Toolbar.Queue();
    }

    private void Keep(Window w, Action closed, Action<double[]> size)
    {
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Closing += (_, e) =>
        {
            // During quit the close goes ahead. Otherwise it becomes a hide that clears the
            // panel's presented flag and, unless hidden to tray, brings back the running-task tip.
            if (quitting) return;
            e.Cancel = true;
            w.Hide();
            closed();
            Toolbar.Queue();
            if (!hidden) State_TaskTip();
        };
        w.SourceInitialized += (_, _) => HwndSource.FromHwnd(Native.Handle(w)).AddHook((IntPtr _, int message, IntPtr _, IntPtr _, ref bool _) =>
        {
            // WM_EXITSIZEMOVE arrives when a drag or resize ends. The size is saved only in the
            // normal window state, so maximized sizes are never stored.
            if (message == WM_EXITSIZEMOVE && w.WindowState == WindowState.Normal)
            { size(new[] { w.ActualWidth, w.ActualHeight }); Prefs.Save(); }
            return 0;
        });
    }

    private void State_TaskTip()
    {
        After(250, RunningTip);
    }

    public void HideToTray()
    {
        hidden = true;
        // Every panel is hidden and its flag cleared, then state is saved right away.
        Tip.Hide(); HideHistory(); Settings?.Hide(); State.SettingsPresented = false;
        Editor?.Hide(); State.Expanded = false; Toolbar.Hide();
        State.SaveNow();
    }

    private void RunningTip()
    {
        // The tip shows only for a pending task while the toolbar is visible, the editor is not
        // focused, neither settings nor history is visible and no stop dialog is open.
        if (State.Pending == null || Editor?.IsActive == true ||
            !Toolbar.IsVisible ||
            Settings?.IsVisible == true || History?.IsVisible == true || confirmingStop)
            return;
        ToolbarTip(State.Pending.Mode);
    }

    private void ToolbarTip(ToolMode mode)
    {
        Tip.Draw();
        Tip.Show();
        Tip.UpdateLayout();
        var (screen, scale) = Screen();
        var bar = Bar();
        // The tip is laid out first so ActualHeight is known. Its width is fixed at 260 scaled
        // pixels.
        double width = 260 * scale, height = Tip.ActualHeight * scale;
        double piece = ToolbarMetrics.ToolCenter(mode == ToolMode.Humanizer ? 1 : 0) * ToolbarMetrics.Scale;
        // The tip is centered on the tool's position, then clamped 8 scaled pixels inside the
        // monitor's edges. The outer Max means the left edge wins on a very narrow screen.
        double left = Math.Max(screen.Left + 8 * scale, Math.Min(bar.Left + piece * scale - width / 2, screen.Right - width - 8 * scale));
        double top = bar.Top - height - 6 * scale;
        // The tip goes 6 pixels above the toolbar, or below it when above would pass the monitor's
        // top. For example, with bar.Top=50 and a height of 90, top would be -46, so it flips to
        // bar.Bottom+6.
        if (top < screen.Top) top = bar.Bottom + 6 * scale;
        Native.SetWindowPos(Native.Handle(Tip), -1, (int)left, (int)top, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    private void TrayTip()
    {
        Tip.Draw();
        Tip.Show();
        Tip.UpdateLayout();
        // With the toolbar hidden, the tip anchors to the bottom-right corner of the monitor
        // containing point (0,0).
        var (screen, _, scale) = Native.MonitorOf(Native.MonitorAt(0, 0));
        Native.SetWindowPos(Native.Handle(Tip), -1, (int)(screen.Right - 276 * scale), (int)(screen.Bottom - (Tip.ActualHeight + 16) * scale), 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    private void TaskFinished(FinishedWork work)
    {
        // The result stays marked unread, and the tray shows its title, until the user opens it.
        completionUnread = true;
        UpdateTray();
        if (confirmingStop) return;
        if (hidden || !Toolbar.IsVisible) { TrayTip(); return; }
        // If the user is already looking at this tool's editor, the result counts as seen at once
        // and no tip is shown.
        if (Editor is { IsActive: true } && Editor.IsVisible && State.Mode == work.Mode)
        { completionUnread = false; Tip.Hide(); UpdateTray(); return; }
        ToolbarTip(work.Mode);
    }

    private void OpenTask()
    {
        Tip.Hide(); Settings?.Hide(); State.SettingsPresented = false;
        hidden = false; completionUnread = false;
        // A pending task reopens its tool. Otherwise the last finished work is loaded.
        if (State.Pending != null) State.Choose(State.Pending.Mode);
        else State.OpenFinishedWork();
        Show();
        UpdateTray();
    }

    // ---- Tray ----
    private void UpdateTray()
    {
        // The current activity takes precedence. The finished task's title shows only while it is
        // unread.
        string task = State.Activity != null
            ? AppState.ActivityTitle(State.Activity)
            : (completionUnread && State.FinishedWork != null ? State.FinishedWork.Title : null);
        string text = $"Solrito{(task == null ? "" : " — " + L10n.Tr(task))}";
        // Tray tooltip text is clipped to 120 characters.
        tray.Text = text.Length > 120 ? text[..120] : text;
    }

    private void LocalizeTray()
    {
        // The menu is rebuilt from scratch on every language change so its labels are translated
        // again.
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(L10n.Tr("Show Solrito"), null, (_, _) => Toggle());
        menu.Items.Add(L10n.Tr("Settings"), null, (_, _) => ShowSettings());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add(L10n.Tr("Quit Solrito"), null, (_, _) => Quit());
        tray.ContextMenuStrip = menu;
    }

    public void ConfirmStop()
    {
        // The pending task's key is captured before the modal dialog. Only that same task is
        // cancelled afterwards, so a task that finished or was replaced while the dialog was open
        // is left alone.
        string key = State.Pending?.Key;
        if (key == null || confirmingStop) return;
        confirmingStop = true; Tip.Hide();
        bool stop = Dialog(L10n.Tr("Stop the current process?"),
            L10n.Tr("Your text will stay in the editor. This process will be cancelled."),
            L10n.Tr("Keep working"), L10n.Tr("Stop process"));
        confirmingStop = false;
        if (stop && State.Pending?.Key == key) State.Cancel();
        else if (State.Pending == null && State.FinishedWork != null) TaskFinished(State.FinishedWork);
    }

    private bool Dialog(string title, string message, string keep, string act)
    {
        var dialog = Ui.Window("Solrito");
        dialog.WindowStyle = WindowStyle.None; dialog.ResizeMode = ResizeMode.NoResize;
        dialog.SizeToContent = SizeToContent.Height; dialog.Width = 400;
        dialog.ShowInTaskbar = false; dialog.Topmost = true;
        Ui.Res(dialog, Control.BackgroundProperty, "Surface");
        bool result = false;
        // Keep is both the default and the cancel button, so Enter and Escape keep the task.
        // result becomes true only through the stop button.
        var cancel = Ui.Id(Ui.Button(keep, dialog.Close, true), "KeepWorking");
        cancel.IsDefault = true; cancel.IsCancel = true;
        var stop = Ui.Id(Ui.Button(act, () => { result = true; dialog.Close(); }), "ConfirmStop");
        var buttons = Ui.Row(10, stop, cancel);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        dialog.Content = Ui.Res(new Border
        {
            Padding = new Thickness(24), BorderThickness = new Thickness(1),
            Child = Ui.Column(12, Ui.Text(title, 16, "Ink", FontWeights.SemiBold, true),
                Ui.Text(message, 13, "Muted", wrap: true), Ui.At(buttons, top: 8))
        }, Border.BorderBrushProperty, "Line");
        dialog.SourceInitialized += (_, _) => Native.RoundCorners(dialog, false);
        // The dialog is centered on the editor when the editor is visible, and on the screen
        // otherwise.
        if (Editor?.IsVisible == true) { dialog.Owner = Editor; dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        return result;
    }

    // The window stays mounted and its content alone is rebuilt on a theme flip — no visible
    // close/reopen.
    private void ShowWelcome()
    {
        welcome = Ui.Window("Solrito");
        welcome.Width = 640; welcome.SizeToContent = SizeToContent.Height;
        welcome.ResizeMode = ResizeMode.NoResize; welcome.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Ui.Res(welcome, Control.BackgroundProperty, "Canvas");
        welcome.SourceInitialized += (_, _) => Native.Caption(welcome);
        var content = new Slot();
        welcome.Content = content;
        bool started = false;
        // The content is rebuilt through the slot, keyed on language plus theme. It runs again on
        // a language pick and on every theme change.
        void Render() => content.Set(L10n.Language + Theme.Dark, () =>
        {
                var start = Ui.Id(Ui.Button(L10n.Tr("Start using Solrito"), () =>
                {
                    started = true; Prefs.Current.Welcomed = true; Prefs.Save(); welcome.Close();
                }, true), "StartUsing");
                start.IsDefault = true;
                var language = Ui.Menu(L10n.Tr("Interface language"), L10n.Names, L10n.Language, id =>
                {
                    Prefs.Current.Language = id; Prefs.Save(); L10n.Language = id; Render();
                }, "\uE774");
                return new Border
                {
                    Padding = new Thickness(36), Child = Ui.Column(19,
                        Ui.Spread(Ui.Row(12, Ui.BrandMark(38), Ui.Text("Solrito", 20, "Ink", FontWeights.SemiBold)), language),
                        Ui.At(Ui.Text(L10n.Tr("Welcome to Solrito"), 28, "Ink", FontWeights.SemiBold), top: 8),
                        Ui.Text(L10n.Tr("Solrito is ready to use."), 15, "Muted"),
                        Ui.Column(15,
                            WelcomeFeature(Ui.Symbol("\uE765", 16, "Ink"), "Select text, then press Control–Option–T to check it."),
                            WelcomeFeature(Ui.Symbol("\uE77B", 16, "Ink"), "Use your Solrito account, subscription and shared credits in the app."),
                            WelcomeFeature(ToolArtwork.Capture(16), "Capture text, review it, then run Detector or Humanizer.")),
                        Ui.At(Ui.Spread(Ui.Muted(L10n.Tr("Screen images stay on this Mac. Recognized text is sent only when you run a tool.")), start), top: 14))
                };
            });
        Render();
        Theme.Changed += Render;
        // The theme subscription is removed so the closed window is not rebuilt again. Closing
        // without Start leaves Welcomed unset, so the welcome returns on the next launch.
        welcome.Closed += (_, _) =>
        {
            Theme.Changed -= Render;
            welcome = null;
            if (quitting) return;
            // After Start, a user with no account gets the editor expanded.
            if (started && State.Account == null) State.Expanded = true;
            Show();
        };
        welcome.Show(); welcome.Activate();
    }

    internal static UIElement WelcomeFeature(UIElement icon, string key)
    {
        var panel = new DockPanel();
        var frame = new Border { Child = icon, Width = 30 };
        DockPanel.SetDock(frame, Dock.Left);
        panel.Children.Add(frame);
        panel.Children.Add(Ui.Text(L10n.Tr(key), 14, "Ink"));
        return panel;
    }

    private void OpenFile()
    {
        // Importing is blocked without an account or while a task runs. The filter joins every
        // supported extension as "*.ext" separated by semicolons.
        if (State.Account == null || State.Pending != null) return;
        var picker = new Microsoft.Win32.OpenFileDialog { Filter = "Solrito|" + string.Join(';', DocumentFile.Extensions.Select(e => "*." + e)) };
        if (picker.ShowDialog(Editor) == true) State.ImportFile(picker.FileName);
    }

    private void ExportFile(ExportFormat format)
    {
        // Any format other than Word exports as PDF.
        var (name, extension) = format == ExportFormat.Docx ? ("Word", "docx") : ("PDF", "pdf");
        var saver = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "Solrito." + extension, Filter = $"{name}|*.{extension}", DefaultExt = extension,
            AddExtension = true, OverwritePrompt = true
        };
        if (saver.ShowDialog(Editor) == true) State.Export(format, saver.FileName);
    }

    // ---- Global selection Check ----
    public void RegisterHotkey()
    {
        // The old registration is removed first, so a shortcut change in Settings replaces the
        // key. The modifiers are Control plus Alt without auto-repeat, with Space when the
        // preference is "space" and T otherwise.
        Native.UnregisterHotKey(messages.Handle, HotkeyId);
        bool registered = Native.RegisterHotKey(messages.Handle, HotkeyId,
            Native.MOD_CONTROL | Native.MOD_ALT | Native.MOD_NOREPEAT, Prefs.Current.Hotkey == "space" ? Native.VK_SPACE : Native.VK_T);
        if (!registered) State.SetError("The global shortcut is already in use. Choose another in Settings.");
    }

    public async Task CheckSelectedText()
    {
        // A check already in progress swallows further hotkey presses.
        if (selecting) return;
        var window = Native.GetForegroundWindow();
        // When no window is focused, or the focused window belongs to this app, the hotkey acts
        // like a tray click.
        if (window == IntPtr.Zero || Native.ProcessOf(window) == Environment.ProcessId) { Toggle(); return; }
        // While a task, capture or other work is busy, the app is only brought forward, and a new
        // selection is never started.
        if (State.Pending != null || State.Busy || State.Capturing)
        {
            if (State.Pending != null) State.Choose(State.Pending.Mode);
            Show();
            return;
        }
        if (State.Account == null || !State.AppIncluded) { State.Expanded = true; Show(); return; }

        selecting = true;
        try
        {
            string text = await SelectedText.Capture(window);
            // A saved action preference skips the menu. Dismissing the menu returns focus to the
            // source window.
            var action = SelectionActions.Preference(Prefs.Current.SelectionAction) ?? await ChooseAction();
            if (action == null) { Native.SetForegroundWindow(window); return; }
            // The source window and its process are recorded so the result can later replace the
            // original selection there.
            int processId = Native.ProcessOf(window);
            var source = new SelectionSource(window, processId, SelectedText.ApplicationName(processId), text);
            // If the state refuses the import, nothing is shown or run.
            if (!State.ImportSelection(text, action.Value, source)) return;
            Show();
            await State.Run();
        }
        catch (SelectionException e) { State.Expanded = true; Show(); State.Handle(e); }
        finally { selecting = false; }
    }

    private Task<SelectionAction?> ChooseAction()
    {
        var done = new TaskCompletionSource<SelectionAction?>();
        // A 1×1 transparent topmost window at the cursor owns the menu and takes the foreground,
        // so the menu opens there and closes when focus moves away.
        var holder = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            Width = 1, Height = 1, ShowInTaskbar = false, Topmost = true, Title = "Solrito"
        };
        SelectionAction? chosen = null;
        var menu = new ContextMenu { Placement = PlacementMode.MousePoint, FontFamily = Ui.Font };
        void Add(string title, SelectionAction action, bool icon)
        {
            var item = new MenuItem
            {
                Header = title,
                Icon = icon ? ToolArtwork.Icon(SelectionActions.Mode(action), 16, "Ink") : null
            };
            item.Click += (_, _) => chosen = action;
            AutomationProperties.SetAutomationId(item, "Action" + action);
            menu.Items.Add(item);
        }
        Add(L10n.Tr("Analyze"), SelectionAction.Detect, true);
        Add(L10n.Tr("Humanize"), SelectionAction.Humanize, true);
        menu.Items.Add(new Separator { Margin = new Thickness(8, 4, 8, 4), Background = (System.Windows.Media.Brush)Application.Current.Resources["Line"] });
        Add($"{L10n.Tr("Humanize")} → English", SelectionAction.TranslateEn, false);
        Add($"{L10n.Tr("Humanize")} → Українська", SelectionAction.TranslateUk, false);
        // Closing is posted at Background priority so a clicked item's handler has recorded its
        // choice before the result is set. No click leaves chosen null.
        menu.Closed += (_, _) => holder.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { holder.Close(); done.TrySetResult(chosen); });
        holder.Deactivated += (_, _) => menu.IsOpen = false;
        // Steps run in a fixed order: read the cursor, show the holder, move it topmost to the
        // cursor, take the foreground, then open the menu placed on the holder.
        Native.GetCursorPos(out var point);
        holder.Show();
        Native.SetWindowPos(Native.Handle(holder), -1, point.X, point.Y, 1, 1, 0);
        holder.Activate();
        Native.SetForegroundWindow(Native.Handle(holder));
        holder.ContextMenu = menu;
        menu.PlacementTarget = holder;
        menu.IsOpen = true;
        return done.Task;
    }

    public void Received(string message)
    {
        if (message == "quit") { Quit(); return; }
        // A "solrito:" URL that the state accepts raises the relevant panel. Any other message,
        // including an unaccepted URL, toggles the app.
        if (message.StartsWith("solrito:", StringComparison.OrdinalIgnoreCase) &&
            Uri.TryCreate(message, UriKind.Absolute, out Uri url) && State.HandleUrl(url))
        {
            Show();
            BringForward();
            return;
        }
        Toggle();
    }

    public void Quit()
    {
        // quitting is set before anything else so Closing handlers let windows close. The tray
        // icon is hidden and disposed so it leaves the tray before shutdown.
        quitting = true;
        State.SaveNow();
        Native.UnregisterHotKey(messages.Handle, HotkeyId);
        tray.Visible = false;
        tray.Dispose();
        Application.Current.Shutdown();
    }
}
