/*
 * Enforces limits on the writing samples a style is built from. Refusal checks, in order, a full
 * list, fewer than 100 words in the new text and a combined length over 50,000 characters,
 * returning the first message that applies.
 */
using System.Collections.Generic;
using System.Linq;

namespace Solrito.Core;

/// <summary>Sample limits. Fewer than three texts are never ready.</summary>
public static class StyleSamples
{
    public const int MinimumWords = 1200;
    public const int MinimumSampleWords = 100;
    public const int MinimumCount = 3;
    public const int MaximumCount = 20;
    public const int MaximumCharacters = 50000;

    /// <summary>Why a sample must not be added, or null when it may be.</summary>
    public static string Refusal(string text, IReadOnlyCollection<string> samples)
        => samples.Count >= MaximumCount ? "Add 3–20 texts in one supported language."
            : WordCount.Style(text) < MinimumSampleWords ? "At least 100 words per example."
            : samples.Sum(s => s.Length) + text.Length > MaximumCharacters ? "Use up to 50,000 characters in total."
            : null;

    public static int Words(IEnumerable<string> samples) => samples.Sum(WordCount.Style);

    /// <summary>
    /// Both counts must hold: three 300-word samples total only 900 words and are not ready.
    /// </summary>
    public static bool Ready(IReadOnlyCollection<string> samples)
        => samples.Count >= MinimumCount && Words(samples) >= MinimumWords;
}
