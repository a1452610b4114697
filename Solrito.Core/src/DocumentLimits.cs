/*
 * Fixed caps on a document's blocks, runs and characters.
 */
namespace Solrito.Core;

/// <summary>Size limits for a document.</summary>
public static class DocumentLimits
{
    public const int Blocks = 400;
    public const int Runs = 2048;
    public const int Characters = 24000;
}
