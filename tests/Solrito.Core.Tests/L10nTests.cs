/*
 * Checks each supported language's translations: sample credit, pack, status and pane lines
 * against expected strings in that culture's number and date formats. It also checks that the
 * catalogs hold matching keys and that every translation keeps the {name} markers of its key. The
 * language is process-wide, so the finally block sets it back to English.
 */
using System.Text.RegularExpressions;
using Solrito.Core;

namespace Solrito.Core.Tests;

public class L10nTests
{
    /// <summary>
    /// Collects the {word} markers in sorted order, so a translation may move them but must keep
    /// the same set and count.
    /// </summary>
    static string[] Markers(string line) => Regex.Matches(line, @"\{\w+\}").Select(m => m.Value).Order().ToArray();

    [Fact]
    public void EachLanguageTranslatesCoreAndAppLinesInItsCulture()
    {
        // A welcome pack ending on 5 March 2026, and a run that uses 1,234 of 12,345 credits.
        var pack = new CreditPack { Source = "welcome", ExpiresAt = 1772712000 };
        // The arguments are in the order State, Need, Mine.
        var uses = new CreditCheck(CreditState.Uses, 1234, 12345);
        (string Language, string Uses, string Pack, string Status, string Pane)[] cases =
        [
            ("uk", "Використає 1\u00A0234 з 12\u00A0345 кредитів", "Вітальні кредити · до 5 березня 2026\u202Fр.", "Гуманізуємо ваш текст…", "Мій стиль"),
            ("de", "Verbraucht 1.234 von 12.345 Credits", "Willkommens-Credits · bis 5. März 2026", "Dein Text wird humanisiert…", "Mein Stil"),
            ("pl", "Koszt: 1\u00A0234 z 12\u00A0345 dostępnych kredytów", "Kredyty powitalne · do 5 marca 2026", "Humanizowanie tekstu…", "Mój styl"),
            ("fr", "Utilise 1\u202F234 de vos 12\u202F345 crédits", "Crédits de bienvenue · jusqu’au 5 mars 2026", "Humanisation de votre texte…", "Mon style"),
            ("es", "Usa 1.234 de tus 12.345 créditos", "Créditos de bienvenida · hasta el 5 de marzo de 2026", "Humanizando tu texto…", "Mi estilo"),
        ];
        try
        {
            foreach (var c in cases)
            {
                L10n.Language = c.Language;
                Assert.Equal(c.Uses, CreditWords.Line(uses));
                Assert.Equal(c.Pack, CreditWords.Pack(pack));
                // ActivityTitle gives the English key for the humanizer activity, and Tr then
                // translates it.
                Assert.Equal(c.Status, L10n.Tr(AppState.ActivityTitle(ProcessingActivity.Humanizer)));
                Assert.Equal(c.Pane, L10n.Tr("My style"));
                // A line that speaks of the Mac takes its Windows wording first.
                Assert.Contains("Alt+T", L10n.Tr("Select text, then press Control–Option–T to check it."));
            }
            L10n.Language = "en";
            // In English too, Tr swaps the Mac wording for the Windows shortcut.
            Assert.Equal("Select text, then press Ctrl+Alt+T to check it.", L10n.Tr("Select text, then press Control–Option–T to check it."));
            // Every language holds the same lines, and each translation the markers of its key.
            foreach (var code in L10n.Supported)
            {
                // English is left out when the main catalogs are compared with the Ukrainian keys,
                // while the Windows catalogs are compared with the English ones.
                if (code != "en") Assert.Equal(L10n.Catalog("uk").Keys.Order(), L10n.Catalog(code).Keys.Order());
                Assert.Equal(L10n.WindowsCatalog("en").Keys.Order(), L10n.WindowsCatalog(code).Keys.Order());
                // Checks the markers in both the main and the Windows catalogs.
                foreach (var (key, line) in L10n.Catalog(code).Concat(L10n.WindowsCatalog(code)))
                    Assert.True(Markers(key).SequenceEqual(Markers(line)), $"{code}: {line}");
            }
        }
        finally { L10n.Language = "en"; }
    }
}
