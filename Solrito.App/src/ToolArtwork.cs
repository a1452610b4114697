/*
 * Draws the tools' own marks as line art on a 16-unit grid, scaled to the size asked for: a lens
 * with a pulse for the Detector, a pen for the Humanizer and a corner frame around a letter for
 * screen capture. The stroke is a palette key, so the marks follow the theme like text does.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Shapes = System.Windows.Shapes;
using Solrito.Core;

namespace Solrito.App;

static class ToolArtwork
{
    static readonly Geometry Lens = Geometry.Parse("M11.5,7 A4.5,4.5 0 1 1 2.5,7 A4.5,4.5 0 1 1 11.5,7 Z M10.3,10.3 L14,14 M4.5,7 H5.8 L6.8,5.2 L8,8.8 L9,7 H9.5");
    static readonly Geometry Pen = Geometry.Parse("M2.5,13.5 L3.2,10.6 L10.8,3 L13,5.2 L5.4,12.8 Z M9.3,4.5 L11.5,6.7 M9,13.5 H13.5");
    static readonly Geometry Frame = Geometry.Parse("M2,5.5 V3.5 A1.5,1.5 0 0 1 3.5,2 H5.5 M10.5,2 H12.5 A1.5,1.5 0 0 1 14,3.5 V5.5 M14,10.5 V12.5 A1.5,1.5 0 0 1 12.5,14 H10.5 M5.5,14 H3.5 A1.5,1.5 0 0 1 2,12.5 V10.5 M5.5,5.5 H10.5 M8,5.5 V10.5");

    /// <summary>
    /// The mark of a tool, size pixels square, stroked with the brush under the key.
    /// </summary>
    public static UIElement Icon(ToolMode mode, double size, string brush) => Draw(mode == ToolMode.Detector ? Lens : Pen, size, brush);

    public static UIElement Capture(double size) => Draw(Frame, size, "Ink");

    static UIElement Draw(Geometry data, double size, string brush)
    {
        // A fixed 16 by 16 box keeps every mark on the same grid whatever its own bounds.
        var path = new Shapes.Path
        {
            Data = data, Width = 16, Height = 16, StrokeThickness = 1.4,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
        };
        path.SetResourceReference(Shapes.Shape.StrokeProperty, brush);
        return new Viewbox { Width = size, Height = size, Child = path };
    }
}
