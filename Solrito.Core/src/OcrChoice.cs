/*
 * Picks one reading among several recognition results for the same scan.
 */
using System.Collections.Generic;
using System.Linq;

namespace Solrito.Core;

public static class OcrChoice
{
    private static bool Cyrillic(char c) => c is >= (char)0x0400 and <= (char)0x04FF;

    /// <summary>Script-aware: prefer a mostly Cyrillic reading, then one without Cyrillic, then the one with most letters.</summary>
    public static string Best(IReadOnlyList<string> texts)
    {
        foreach (var text in texts)
        {
            int letters = text.Count(char.IsLetter);
            // The first reading whose Cyrillic letters make up at least 40% of its letters wins,
            // e.g. 40 of 100; Cyrillic here means U+0400–U+04FF.
            if (letters > 0 && text.Count(Cyrillic) >= letters * 0.4) return text;
        }
        // An empty list gives the empty string.
        return texts.Where(t => t.Count(char.IsLetter) > 0 && t.Count(Cyrillic) == 0)
                .MaxBy(t => t.Count(char.IsLetter))
                   ?? texts.MaxBy(t => t.Count(char.IsLetter))
                   ?? "";
    }
}
