/*
 * Maps an assessment's 0..1 score to a level: 0 when there is no valid score, -1 when the text was
 * too short or experimental, otherwise one of five bands named by Names.
 */
using System;

namespace Solrito.Core;

public static class SignalBand
{
    public const int Short = -1;

    /// <returns>-1 too little text (instrument off, fewer than 50 words); 0 none to show; 1..5 level.</returns>
    public static int Level(Assessment a) =>
        a?.Score is not (>= 0 and <= 1) ? 0 : IsShort(a) ? Short : Band(a.Score, a.Label);

    public static string Name(int level) => level == Short
        ? "Too little text to judge"
        : level is >= 1 and <= 5
            ? Names[level - 1]
            : "Not assessed";

    /// <summary>Too little text to judge: the instrument is off, or the run held fewer than 50 words.</summary>
    public static bool IsShort(Assessment a)
        => a is not null && (a.Experimental == true || a.WordCount is < 50);

    /// <summary>5 levels across 0..1, split around the verdict line.</summary>
    public static int Band(double? score, string label, double line = 0.5)
    {
        double value = score ?? double.NaN;
        if (!double.IsFinite(value)) return 0;

        // A verdict line outside the open range 0..1 falls back to 0.5.
        double mark = line is > 0 and < 1 ? line : 0.5;
        double clamped = Math.Clamp(value, 0, 1);
        return clamped < mark / 2 ? 1
            : clamped < mark || (!string.IsNullOrEmpty(label) && label != "AI signal") ? 2
            : clamped < mark + (1 - mark) / 2 ? 3
            : clamped < mark + (1 - mark) * 0.8 ? 4
            : 5;
    }

    public static readonly string[] Names =
    {
        "Human-written", "Mostly human", "Mixed: human and AI", "Mostly AI", "AI-generated"
    };
}
