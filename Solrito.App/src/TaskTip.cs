/*
 * The small window the host shows above the toolbar, or over the tray, for the pending task or the
 * one that just finished: its tool, what it is doing or how it ended, and buttons to open it or
 * stop it. The host calls Draw before each show and places it; while it is visible, state changes
 * merge into one Draw, which rebuilds the content only when what it shows changes. A running task
 * keeps the same height as its status moves, so the placed tip never grows over the toolbar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Solrito.Core;

namespace Solrito.App;

internal sealed class TaskTip : Window
{
    private readonly AppState state;
    private readonly Slot body = new();
    private bool queued;

    /// <summary>
    /// Set by the host: Open brings up the task's tool, RequestStop asks before cancelling.
    /// </summary>
    public Action? Open, RequestStop;

    public TaskTip(AppState state)
    {
        this.state = state;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; ShowActivated = false; Topmost = true;
        Width = 260;
        SizeToContent = SizeToContent.Height;
        FontFamily = Ui.Font;
        FontSize = 13;
        UseLayoutRounding = true;
        Title = "Solrito";
        Ui.Res(this, BackgroundProperty, "Surface");
        Content = Ui.Res(new Border { Child = body, Padding = new(14), BorderThickness = new(1) }, Border.BorderBrushProperty, "Line");
        SourceInitialized += (_, _) => Native.RoundCorners(this, false);
        state.Changed += () =>
        {
            if (queued || !IsVisible) return;
            queued = true;
            Dispatcher.BeginInvoke(() => { queued = false; Draw(); }, DispatcherPriority.Background);
        };
    }

    public void Draw()
    {
        var pending = state.Pending;
        var work = state.FinishedWork;
        // Measured progress counts only when the result belongs to the pending job.
        var progress = pending != null && state.Result?.Id == pending.Id ? state.Result.Progress : null;
        var key = pending != null
            ? string.Join('|', "run", pending.Key, state.Busy, state.Activity, state.Status, state.Error, progress, L10n.Language)
            : work != null ? string.Join('|', "done", work.Mode, work.Result.Id, work.Result.Status, L10n.Language) : null;
        body.Set(key, () =>
        {
            var mode = pending?.Mode ?? work!.Mode;
            var close = Ui.Plain(Ui.Symbol("\uE711", 10, "Muted"), L10n.Tr("Close"), Hide, 24, true);
            var open = Ui.Id(Ui.Button(L10n.Tr("Open"), () => Open?.Invoke(), true), "OpenTask");
            var head = Ui.Spread(Ui.Row(8, ToolArtwork.Icon(mode, 16, "Ink"), Ui.Text(L10n.Tr(mode.Title()), 13, "Ink", FontWeights.SemiBold, false)), close);
            if (pending == null)
            {
                open.HorizontalAlignment = HorizontalAlignment.Right;
                return Ui.Column(10, head, Ui.Text(L10n.Tr(work!.Title), 13, "Ink"),
                    work.Result.Error is { } failure ? Ui.Text(L10n.Tr(failure), 12, "Danger") : null,
                    Ui.At(open, top: 4));
            }
            // Running: one line for the activity and one for the status or error, trimmed so the
            // height holds, and a bar whose room is kept until the job reports progress.
            var status = Ui.Text(L10n.Tr(state.Error ?? state.Status), 12, state.Error != null ? "Danger" : "Muted", null, false);
            status.TextTrimming = TextTrimming.CharacterEllipsis;
            var bar = Ui.Progress(progress ?? 0, 100, L10n.Tr("Processing…"));
            bar.Visibility = progress == null ? Visibility.Hidden : Visibility.Visible;
            var stop = Ui.Id(Ui.Button(L10n.Tr("Stop process"), () => RequestStop?.Invoke()), "StopTask");
            stop.IsEnabled = state.Status != "Cancelling…";
            var buttons = Ui.Row(8, stop, open);
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            return Ui.Column(10, head,
                Ui.Row(8, state.Busy ? Ui.Spinner(14, "Ink") : null, Ui.Text(L10n.Tr(AppState.ActivityTitle(state.Activity)), 13, "Ink", null, false)),
                status, bar, Ui.At(buttons, top: 4));
        });
    }
}
