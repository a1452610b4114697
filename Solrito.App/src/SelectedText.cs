/*
 * Captures the text selected in another window and later pastes a formatted replacement into that
 * same window. Capture tries UI Automation on a background task first and gives it 1200 ms. If
 * that yields nothing, it sends Ctrl+C and polls the clipboard sequence number until it stops
 * changing, then puts back the earlier clipboard content. Replace brings the source window to the
 * front and captures again. It pastes only if that capture still matches the source, and
 * afterwards restores the clipboard unless something else wrote to it. Both paths stop as soon as
 * the foreground window is no longer the target.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Solrito.Core;

namespace Solrito.App;

internal static partial class SelectedText
{
    /// <summary>
    /// A password field has to be told apart from an empty result, because only a password field
    /// must also block the Ctrl+C fallback.
    /// </summary>
    private enum Found { Nothing, Password }

    // The app that owns the text. The file's description outweighs the process
    // name, and a description too long to be a name is set aside in its favor.
    public static string? ApplicationName(int processId)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);

            try
            {
                var name = process.MainModule?.FileVersionInfo.FileDescription;

                // The description is kept only when its trimmed length is 1 to 39, so a
                // 60-character description falls back to the process name.
                if (name is { } d && d.Trim().Length is > 0 and < 40) return d.Trim();
            }
            catch (System.ComponentModel.Win32Exception) { }

            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // A process that has exited or was never found gives an empty string, not null.
            return "";
        }
    }

    // The selection is taken twice. UI Automation goes first, under a deadline of its
    // own, so programs without an accessibility tree cannot hold it up; a password
    // field found there is never read. Otherwise a simulated Ctrl+C takes it.
    public static async Task<string> Capture(IntPtr window)
    {
        var process = Native.ProcessOf(window);

        // Capturing from this app's own process, or from a zero handle, counts as an empty
        // selection.
        if (process == Environment.ProcessId || window == 0)
            throw SelectionException.Empty;

        var automation = Task.Run(() => FromAutomation(process));

        // When automation is slower than 1200 ms, its task keeps running but its result is
        // ignored.
        if (await Task.WhenAny(automation, Task.Delay(1200)) == automation)
        {
            var (text, found) = await automation;

            if (found == Found.Password) throw SelectionException.Empty;   // never read out or taken away

            // Blank automation text is not returned; it falls through to Ctrl+C.
            if (!string.IsNullOrWhiteSpace(text)) return SelectionException.Validate(text);
        }

        // The hotkey's modifiers may still be held down, and would be
        // sent with Ctrl+C as well.
        for (var held = 0; held < 40 && Native.ModifiersDown; held++)
            await Task.Delay(20);

        // After 40 waits of 20 ms, about 800 ms, modifiers that are still held end the capture.
        if (Native.ModifiersDown) throw SelectionException.Empty;

        if (Native.GetForegroundWindow() != window)
            throw SelectionException.ChangedApplication;

        // The snapshot and the sequence number are both read before the chord, so the copy's own
        // write can be detected and later undone.
        var saved = ClipboardCopy();
        var before = Native.GetClipboardSequenceNumber();

        Native.Chord(Native.VK_C);

        // Forty-five polls of 20 ms give the target about 900 ms to write the clipboard.
        for (var waited = 0; waited < 45; waited++)
        {
            await Task.Delay(20);

            if (Native.GetForegroundWindow() != window)
                throw SelectionException.ChangedApplication;

            var now = Native.GetClipboardSequenceNumber();

            if (now != before)
            {
                // Some applications publish several formats, one after another.
                // Only a stable sequence counts as done.
                for (var extra = 0; extra < 10; extra++)
                {
                    // The loop stops at the first unchanged reading; after ten readings, about 300
                    // ms, the latest value is used anyway.
                    await Task.Delay(30);

                    var repeated = Native.GetClipboardSequenceNumber();

                    if (repeated == now) break;

                    now = repeated;
                }

                string? copied = null;

                // A locked clipboard throws COMException and is retried up to five times, 40 ms
                // apart; if every try fails, null goes to Validate.
                for (var attempt = 0; attempt < 5 && copied is null; attempt++)
                    try
                    {
                        // A copy without text yields an empty string.
                        copied = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "";
                    }
                    catch (COMException)
                    {
                        await Task.Delay(40);
                    }

                // The old content goes back only if nothing has written the clipboard since it
                // settled, so a newer write is not overwritten.
                if (Native.GetClipboardSequenceNumber() == now) Restore(saved);

                return SelectionException.Validate(copied);
            }
        }

        // No clipboard change within the polling window means nothing was copied.
        throw SelectionException.Empty;
    }

    private static (string? Text, Found Found) FromAutomation(int process)
    {
        try
        {
            // The focused element is looked up desktop-wide, so its process is compared with the
            // target's.
            var focused = AutomationElement.FocusedElement;

            if (focused is null || focused.Current.ProcessId != process)
                return (null, Found.Nothing);

            var information = focused.Current;

            if (information.IsPassword)
                return (null, Found.Password);

            if (!focused.TryGetCurrentPattern(TextPattern.Pattern, out var declared))
                return (null, Found.Nothing);

            var ranges = ((TextPattern)declared).GetSelection();

            // Each range is read up to 1000001 characters, and ranges are joined by newlines, so
            // "a" and "b" give "a\nb".
            return (ranges.Length is 0 ? null : string.Join("\n", ranges.Select(r => r.GetText(1000001))), Found.Nothing);
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException
            or COMException or ArgumentException or TimeoutException or UnauthorizedAccessException)
        {
            // Any of these failures counts as nothing found, which leads to the Ctrl+C fallback.
            return (null, Found.Nothing);
        }
    }

    /// <summary>
    /// A snapshot of every format on the clipboard, for Restore; null when it holds nothing or
    /// cannot be read, so Restore then clears it.
    /// </summary>
    private static System.Windows.DataObject? ClipboardCopy()
    {
        try
        {
            if (System.Windows.Clipboard.GetDataObject() is not { } current) return null;
            var copy = new System.Windows.DataObject();
            foreach (var format in current.GetFormats(false))
            {
                // A format that its owner fails to render is left out of the snapshot.
                try { if (current.GetData(format, false) is { } data) copy.SetData(format, data, false); }
                catch (COMException) { }
            }
            return copy.GetFormats(false).Length > 0 ? copy : null;
        }
        catch (COMException) { return null; }
    }

    private static void Restore(System.Windows.DataObject? saved)
    {
        try
        {
            // With no snapshot the clipboard is cleared; passing true keeps the restored data
            // after this app exits.
            if (saved is null) System.Windows.Clipboard.Clear();
            else System.Windows.Clipboard.SetDataObject(saved, true);
        }
        catch (COMException) { }
    }

    public static async Task Replace(SelectionSource source, RichDocument document)
    {
        // Never to another process that later received the same PID.
        if (!Native.IsWindow(source.Window) || Native.ProcessOf(source.Window) != source.ProcessId)
            throw SelectionException.ApplicationClosed;

        if (Native.IsIconic(source.Window))
            Native.ShowWindow(source.Window, Native.SW_RESTORE);

        Native.SetForegroundWindow(source.Window);

        // Activation gets up to 50 waits of 20 ms, about one second.
        for (var waited = 0; waited < 50 && Native.GetForegroundWindow() != source.Window; waited++)
            await Task.Delay(20);

        if (Native.GetForegroundWindow() != source.Window)
            throw SelectionException.ChangedApplication;

        // Some applications commit a selection a few milliseconds after activation.
        await Task.Delay(150);

        string current;

        try
        {
            // Capture restores the clipboard itself, so the snapshot taken after it is the user's
            // content again.
            current = await Capture(source.Window);
        }
        catch (SelectionException ex) when (ex.IsEmpty)
        {
            // Nothing is selected any more, so the original selection is gone.
            throw SelectionException.SelectionChanged;
        }

        if (!source.Matches(current))
            throw SelectionException.SelectionChanged;

        // Focus may have moved during the capture.
        if (Native.GetForegroundWindow() != source.Window)
            throw SelectionException.ChangedApplication;

        var saved = ClipboardCopy();

        try
        {
            System.Windows.Clipboard.SetDataObject(RichBridge.Package(document), true);
        }
        catch (COMException)
        {
            // A failed clipboard write is reported as a changed selection.
            throw SelectionException.SelectionChanged;
        }

        // This number identifies the replacement's own write, which the restore check below
        // compares against.
        var written = Native.GetClipboardSequenceNumber();

        // Held modifiers would be sent with Ctrl+V.
        for (var held = 0; held < 40 && Native.ModifiersDown; held++)
            await Task.Delay(20);

        // Modifiers still held, or focus moved during the wait, end the replacement before the
        // paste; the user's clipboard is put back under the same rule as after a paste. Held
        // modifiers are reported like a failed clipboard write.
        var stopped = Native.ModifiersDown ? SelectionException.SelectionChanged
            : Native.GetForegroundWindow() != source.Window ? SelectionException.ChangedApplication : null;
        if (stopped != null)
        {
            if (Native.GetClipboardSequenceNumber() == written) Restore(saved);
            throw stopped;
        }

        Native.Chord(Native.VK_V);

        // Applications read the clipboard at different speeds. The old content is
        // restored only if nothing else has written the clipboard since.
        await Task.Delay(700);

        // 700 ms after the paste, the clipboard is restored only if the replacement is still the
        // latest write.
        if (Native.GetClipboardSequenceNumber() == written) Restore(saved);
    }
}
