using System.Text.RegularExpressions;
namespace Solrito.Core;
public static partial class WordPatterns
{
    // A word of letters with their combining marks, joined by apostrophes or hyphens.
    [GeneratedRegex(@"\p{L}[\p{L}\p{M}]*(?:['’ʼ-]\p{L}[\p{L}\p{M}]*)*")]
    internal static partial Regex Word();
    // A run of letters and digits, joined by apostrophes or hyphens.
    [GeneratedRegex(@"[\p{L}\p{N}]+(?:['’ʼ-][\p{L}\p{N}]+)*")]
    internal static partial Regex Token();
}
