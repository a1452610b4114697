/*
 * Keeps the user's preferences in a JSON file in the app's folder under the local application
 * data, read once at first use; a missing or unreadable file gives the defaults. Launching at login
 * is not stored there but in the user's Run key, which names this exe.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using Solrito.Core;

namespace Solrito.App;

internal sealed class Prefs
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solrito");
    private static readonly string Stored = Path.Combine(Folder, "preferences.json");
    public static Prefs Current { get; } = Load();

    /// <summary>"system", "light" or "dark".</summary>
    public string Theme { get; set; } = "system";
    /// <summary>Null until the user picks one, so the system's language applies.</summary>
    public string Language { get; set; }
    /// <summary>"t" or "space", with Ctrl+Alt.</summary>
    public string Hotkey { get; set; } = "t";
    /// <summary>"menu", "detector" or "humanizer".</summary>
    public string SelectionAction { get; set; } = "menu";
    public bool Welcomed { get; set; }
    /// <summary>The toolbar's bottom-right corner in device pixels.</summary>
    public double[] Anchor { get; set; }
    public double[] SettingsSize { get; set; }
    public double[] HistorySize { get; set; }
    public bool DisableAnimations { get; set; }

    private static Prefs Load()
    {
        try { return Json.Read<Prefs>(File.ReadAllText(Stored)) ?? new Prefs(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return new Prefs(); }
    }

    public static void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Stored, Json.Write(Current));
    }

    /// <summary>On while the Run key's Solrito value starts this exe.</summary>
    public static bool LaunchAtLogin
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return string.Equals(run?.GetValue("Solrito") as string, $"\"{Environment.ProcessPath}\"", StringComparison.OrdinalIgnoreCase);
        }
        set
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) run.SetValue("Solrito", $"\"{Environment.ProcessPath}\"");
            else run.DeleteValue("Solrito", false);
        }
    }
}
