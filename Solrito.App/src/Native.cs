/*
 * The Win32 calls the windows need and WPF does not offer: the global hotkey, placing windows in
 * device pixels, monitors with their work areas and DPI scale, the foreground window and its
 * process, the clipboard's sequence number, a Ctrl chord sent as input, and the title bar's colour
 * and corners through DWM.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Solrito.App;

internal static class Native
{
    public const int WM_HOTKEY = 0x0312;
    public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;
    public const ushort VK_SPACE = 0x20, VK_C = 0x43, VK_T = 0x54, VK_V = 0x56;
    public const uint SWP_NOSIZE = 0x1, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
    public const int SW_RESTORE = 9;
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    private const ushort VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    private const uint INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 2;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWCP_ROUND = 2, DWMWCP_ROUNDSMALL = 3;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    // A keyboard INPUT. The union sits at the pointer's alignment, and the two trailing fields pad
    // it to the size of its largest member, MOUSEINPUT, which SendInput checks.
    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public KEYBDINPUT ki; public uint pad1, pad2; }

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT point, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")]
    public static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int command);
    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int size);

    /// <summary>The window's handle, created first if the window has none yet.</summary>
    public static IntPtr Handle(Window window) => new WindowInteropHelper(window).EnsureHandle();

    public static RECT WindowRect(Window window)
    {
        GetWindowRect(Handle(window), out var rect);
        return rect;
    }

    public static int ProcessOf(IntPtr window)
    {
        GetWindowThreadProcessId(window, out var process);
        return (int)process;
    }

    public static IntPtr MonitorAt(double x, double y) =>
        MonitorFromPoint(new POINT { X = (int)x, Y = (int)y }, MONITOR_DEFAULTTONEAREST);

    public static IntPtr MonitorAtPointer()
    {
        GetCursorPos(out var point);
        return MonitorFromPoint(point, MONITOR_DEFAULTTONEAREST);
    }

    /// <summary>
    /// The monitor's whole rectangle and work area in device pixels, and its scale: 1 at 96 DPI,
    /// 1.5 at 144.
    /// </summary>
    public static (RECT Bounds, RECT Work, double Scale) MonitorOf(IntPtr monitor)
    {
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(monitor, ref info);
        return (info.rcMonitor, info.rcWork, GetDpiForMonitor(monitor, 0, out var dpi, out _) == 0 ? dpi / 96.0 : 1);
    }

    /// <summary>True while Ctrl, Alt, Shift or a Windows key is held down.</summary>
    public static bool ModifiersDown =>
        new[] { VK_CONTROL, VK_MENU, VK_SHIFT, VK_LWIN, VK_RWIN }.Any(key => (GetAsyncKeyState(key) & 0x8000) != 0);

    /// <summary>Presses and releases Ctrl with the key, as Ctrl+C or Ctrl+V.</summary>
    public static void Chord(ushort key)
    {
        INPUT Key(ushort vk, uint flags) => new() { type = INPUT_KEYBOARD, ki = new() { wVk = vk, dwFlags = flags } };
        var inputs = new[] { Key(VK_CONTROL, 0), Key(key, 0), Key(key, KEYEVENTF_KEYUP), Key(VK_CONTROL, KEYEVENTF_KEYUP) };
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    /// <summary>Gives the window's title bar the dark or light colours of the current theme.</summary>
    public static void Caption(Window window)
    {
        int dark = Theme.Dark ? 1 : 0;
        DwmSetWindowAttribute(Handle(window), DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
    }

    /// <summary>Asks Windows 11 to round the window's corners, with the small radius when small.</summary>
    public static void RoundCorners(Window window, bool small)
    {
        int corner = small ? DWMWCP_ROUNDSMALL : DWMWCP_ROUND;
        DwmSetWindowAttribute(Handle(window), DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));
    }
}
