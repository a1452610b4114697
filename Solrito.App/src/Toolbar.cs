/*
 * The floating bar that stays above other windows: Detector, Humanizer, screen capture, History,
 * Settings and Hide to tray, laid out from ToolbarMetrics. A press never activates the bar, so the
 * host can still tell whether a panel had the focus when one of its tools was pressed. The bar is
 * dragged from any spot between the tools and then reports Moved. State changes and the host's
 * Queue calls merge into one Refresh, which rebuilds the tools only when what they show changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Solrito.Core;

namespace Solrito.App;

internal sealed class Toolbar : Window
{
    private const int WM_MOUSEACTIVATE = 0x0021, MA_NOACTIVATE = 3;
    private readonly AppState state;
    private readonly Slot tools = new();
    /// <summary>
    /// True while a Refresh is posted to the dispatcher, so a burst of changes costs one.
    /// </summary>
    private bool queued;

    /// <summary>
    /// Callbacks supplied by the host; an unset one makes its tool do nothing. Selected tells
    /// whether a tool shows as active, and Hovered runs as the pointer enters a tool.
    /// </summary>
    public Action? HideToTray, Settings, History, Moved;
    public Action<ToolMode>? Tool, Hovered;
    public Func<ToolMode, bool>? Selected;

    public Toolbar(AppState state)
    {
        this.state = state;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false; ShowActivated = false; Topmost = true;
        Width = ToolbarMetrics.Width * ToolbarMetrics.Scale; Height = ToolbarMetrics.Height * ToolbarMetrics.Scale;
        FontFamily = Ui.Font;
        FontSize = 12;
        UseLayoutRounding = true;
        Title = "Solrito";
        // A pill: the corner radius is half the bar's height.
        Content = Ui.Res(Ui.Res(new Border
        {
            Child = tools, CornerRadius = new(Height / 2), BorderThickness = new(1),
            Padding = new(ToolbarMetrics.Inset * ToolbarMetrics.Scale - 1)
        }, Border.BackgroundProperty, "Surface"), Border.BorderBrushProperty, "Line");
        SourceInitialized += (_, _) => HwndSource.FromHwnd(Native.Handle(this)).AddHook((IntPtr _, int message, IntPtr _, IntPtr _, ref bool handled) =>
        {
            if (message != WM_MOUSEACTIVATE) return 0;
            handled = true;
            return MA_NOACTIVATE;
        });
        // Buttons take their own presses, so only the spots between tools start a drag. A press
        // that leaves the bar where it was is not a move.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            var (left, top) = (Left, Top);
            try { DragMove(); } catch (InvalidOperationException) { return; }
            if (Left != left || Top != top) Moved?.Invoke();
        };
        state.Changed += Queue;
        // Labels are translated when the tools are built, so a language change rebuilds them.
        L10n.Changed += () => { tools.Clear(); Refresh(); };
        Refresh();
    }

    public void Queue()
    {
        if (queued) return;
        queued = true;
        Dispatcher.BeginInvoke(() => { queued = false; Refresh(); }, DispatcherPriority.Normal);
    }

    private void Refresh()
    {
        bool detector = Selected?.Invoke(ToolMode.Detector) == true, humanizer = Selected?.Invoke(ToolMode.Humanizer) == true;
        // While a task is pending only its own tool can open. Capture is offered where
        // AppState.Capture would act: a signed-in account with nothing pending or capturing, or a
        // plan without the app, which gets the plan notice.
        var pending = state.Pending?.Mode;
        var capture = state.Account != null && pending == null && !state.Capturing || !state.AppIncluded;
        tools.Set(string.Join('|', detector, humanizer, pending, capture, state.HistoryPresented, state.SettingsPresented), () =>
        {
            Button Mode(int index, ToolMode mode, string label, bool active)
            {
                var button = Item(index, ToolArtwork.Icon(mode, 16, "Ink"), label, L10n.Tr(mode.Title()), () => Tool?.Invoke(mode), active, mode.ToString());
                button.IsEnabled = pending == null || pending == mode;
                button.MouseEnter += (_, _) => Hovered?.Invoke(mode);
                return button;
            }
            var shot = Item(2, ToolArtwork.Capture(16), "Capture", L10n.Tr("Capture"), () => state.Capture(), false, "Capture");
            shot.IsEnabled = capture;
            var rule = Ui.Res(new Border { Width = 1, Height = 16, Margin = new((ToolbarMetrics.Rule * ToolbarMetrics.Scale - 1) / 2, 0, (ToolbarMetrics.Rule * ToolbarMetrics.Scale - 1) / 2, 0) },
                Border.BackgroundProperty, "Line");
            return Ui.Row(0, Mode(0, ToolMode.Detector, "Detector", detector), Mode(1, ToolMode.Humanizer, "Humanizer", humanizer), shot, rule,
                Item(3, Ui.Symbol("\uE81C", 15), null, L10n.Tr("History"), () => History?.Invoke(), state.HistoryPresented, "History"),
                Item(4, Ui.Symbol("\uE713", 15), null, L10n.Tr("Settings"), () => Settings?.Invoke(), state.SettingsPresented, "Settings"),
                Item(5, Ui.Symbol("\uE921", 15), null, L10n.Tr("Hide to tray"), () => HideToTray?.Invoke(), false, "HideToTray"));
        });
    }

    /// <summary>
    /// One tool, as wide as ToolbarMetrics gives tool index. A label, when given, is translated
    /// and follows the icon; the name is the tooltip and accessible name, and an active tool takes
    /// the accent background.
    /// </summary>
    private static Button Item(int index, UIElement icon, string? label, string name, Action action, bool active, string id)
    {
        var button = Ui.Id(Ui.Plain(label == null ? icon : Ui.Row(6, icon, Ui.Text(L10n.Tr(label), 12, "Ink", FontWeights.Medium, false)), name, action,
            (ToolbarMetrics.Height - 2 * ToolbarMetrics.Inset) * ToolbarMetrics.Scale, true), id);
        button.Width = ToolbarMetrics.Tools[index] * ToolbarMetrics.Scale;
        // A focusable button would take the focus, and so the activation, from the open panel.
        button.Focusable = false;
        if (active) Ui.Res(button, BackgroundProperty, "SoftAccent");
        return button;
    }
}
