/*
 * The toolbar's layout in design units, which Scale turns into device-independent units: the bar
 * is 876 by 96, so 394.2 by 43.2 on screen. The six tools sit in a row inside the inset, in the
 * order Detector, Humanizer, Capture, History, Settings, Hide to tray, with a divider between
 * Capture and History. ToolCenter lets the host centre a tip on a tool.
 */
namespace Solrito.App;

internal static class ToolbarMetrics
{
    public const double Scale = 0.45, Width = 876, Height = 96, Inset = 10, Rule = 36;
    public static readonly double[] Tools = [220, 220, 200, 60, 60, 60];

    /// <summary>
    /// The horizontal centre of tool i from the bar's left edge, in design units; for example the
    /// Humanizer's is 10 + 220 + 110 = 340.
    /// </summary>
    public static double ToolCenter(int i) => Inset + Tools.Take(i).Sum() + (i > 2 ? Rule : 0) + Tools[i] / 2;
}
