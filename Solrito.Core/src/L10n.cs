/*
 * Keeps the interface language for the whole process and looks up lines in two JSON catalogues
 * embedded in the assembly, keyed by language code and then by line. Both load once, when the
 * class is first used, and a missing resource throws at that point. Tr, Fill, Number and Day all
 * read the current language, so changing Language changes their output, and Changed fires whenever
 * it takes a new value.
 */
using System.Globalization;
using System.Text.Json;
namespace Solrito.Core;
/// <summary>The interface language, with its translated lines, numbers and dates.</summary>
public static class L10n
{
    /// <summary>
    /// Resolve accepts only these codes; Names lists each language by its own name in its own
    /// display order.
    /// </summary>
    public static string[] Supported = ["en", "uk", "de", "pl", "fr", "es"];
    public static (string Id, string Name)[] Names = [("en", "English"), ("uk", "Українська"), ("pl", "Polski"), ("de", "Deutsch"), ("fr", "Français"), ("es", "Español")];
    static Dictionary<string, Dictionary<string, string>> Load(string name) { using var stream = typeof(L10n).Assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException(name); return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!; }
    static Dictionary<string, Dictionary<string, string>> Catalogs = Load("Localizations.json");
    // Lines for the Windows app, which take precedence over the shared catalogue.
    static Dictionary<string, Dictionary<string, string>> Windows = Load("Localizations.Windows.json");
    /// <summary>
    /// Taken from the system interface culture. Example: "de-AT" becomes "de", and "ja-JP" becomes
    /// "en".
    /// </summary>
    static string language = Resolve(CultureInfo.CurrentUICulture.Name);
    public static event Action? Changed;
    /// <summary>The language the interface is shown in, one of <see cref="Supported"/>, at first the one the system asks for.</summary>
    public static string Language
    {
        get => language;
        // The value is resolved first, so "fr_CA" stores "fr"; Changed fires only when the
        // resolved language differs from the current one.
        set { var next = Resolve(value); if (next == language) return; language = next; Changed?.Invoke(); }
    }
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(language);
    /// <summary>The supported language for a culture name: its language part without the region, or English when that language is not supported.</summary>
    public static string Resolve(string identifier)
    {
        // Only the part before the first hyphen counts. Example: "pt-BR" gives "pt", which is not
        // supported, so the result is "en"; null also gives "en".
        var language = (identifier ?? "").Replace('_', '-').ToLowerInvariant().Split('-')[0];
        return Supported.Contains(language) ? language : "en";
    }
    /// <summary>A line of the interface in the language in use, or the key itself when it has no translation.</summary>
    public static string Tr(string key) => Windows.TryGetValue(language, out var windows) && windows.TryGetValue(key, out var line) || Catalogs.TryGetValue(language, out var catalogue) && catalogue.TryGetValue(key, out line) ? line : key;
    /// <summary>The translated line with each `{name}` marker replaced by its value.</summary>
    public static string Fill(string key, params (string Name, string Value)[] values) => values.Aggregate(Tr(key), (text, v) => text.Replace("{" + v.Name + "}", v.Value));
    /// <summary>
    /// Grouped by the current culture with no decimals. Example: 12345 reads "12,345" in English
    /// and "12.345" in German.
    /// </summary>
    public static string Number(long value) => value.ToString("N0", Culture);
    /// <summary>
    /// The value is seconds since the Unix epoch and is shown in UTC, so the day does not shift
    /// with the machine's time zone.
    /// </summary>
    public static string Day(long unix)
    {
        var date = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
        // the long date without the day of the week; a closing dot, as in Ukrainian "р.", stays
        var pattern = Culture.DateTimeFormat.LongDatePattern.Replace("dddd", "").TrimStart(' ', ',', '.').TrimEnd();
        // Example: the en-US pattern "dddd, MMMM d, yyyy" becomes "MMMM d, yyyy"; the final trim
        // removes separators left at the ends of the result.
        return date.ToString(pattern, Culture).Trim(' ', ',');
    }
    /// <summary>
    /// A code that is not in the catalogue throws KeyNotFoundException.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Catalog(string code) => Catalogs[code];
    public static IReadOnlyDictionary<string, string> WindowsCatalog(string code) => Windows[code];
}
