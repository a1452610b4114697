/*
 * Computes floating-panel and toolbar rectangles in content coordinates, keeping both inside the
 * work surface minus a scaled gap. Attached picks a side of the toolbar and right-aligns the panel
 * with it; Toolbar ends the toolbar at an anchor point.
 */
using System;

namespace Solrito.Core;

/// <summary>A work surface in content coordinates, with its edges.</summary>
public readonly record struct PanelRect(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;

    /// <summary>Whether r fits, with half a unit of slack for float error at the edges.</summary>
    public bool Contains(PanelRect r) =>
        r.Left >= Left - 0.5 && r.Top >= Top - 0.5 && r.Right <= Right + 0.5 && r.Bottom <= Bottom + 0.5;
}

/// <summary>Where a floating panel opens: beside the toolbar when it fits, on the other side only when it does not.</summary>
/// <remarks>
/// One gap between toolbar and panel, a second one between panel and the work surface. A panel that does not
/// fit is clamped to the surface, so nothing it holds can be cut off.
/// </remarks>
public static class PanelPlacement
{
    /// <param name="scale">The reader's zoom, so the gaps scale with it.</param>
    public static PanelRect Attached(PanelRect toolbar, double width, double height, PanelRect work, double scale = 1)
    {
        double gap = 16 * scale, align = 8 * scale;
        double safeLeft = work.Left + gap, safeTop = work.Top + gap;
        double safeRight = work.Right - gap, safeBottom = work.Bottom - gap;

        double upPlace = toolbar.Top - align, downPlace = toolbar.Bottom + align;
        double upSpace = Math.Max(0, upPlace - safeTop);
        double downSpace = Math.Max(0, safeBottom - downPlace);
        // Above wins when the panel fits there; otherwise below, unless below is too small as well
        // and up has at least as much room. With up 200 and down 300, a height of 250 goes below,
        // and 400 also goes below, shrunk to 300.
        bool above = height <= upSpace || (height > downSpace && upSpace >= downSpace);

        // Clamped to the surface, so a panel never opens larger than the space beside the toolbar.
        double panelWidth = Math.Min(width, Math.Max(1, safeRight - safeLeft));
        double panelHeight = Math.Min(height, Math.Max(1, above ? upSpace : downSpace));
        // The right edge lines up with the toolbar's, shifted left to stay inside the right gap,
        // then right again if it would pass the left gap.
        double left = Math.Max(safeLeft, Math.Min(toolbar.Right - panelWidth, safeRight - panelWidth));

        return new PanelRect(left, above ? upPlace - panelHeight : downPlace, panelWidth, panelHeight);
    }

    /// <summary>
    /// Where the toolbar goes: ending at the anchor, clamped inside the work surface with a gap on every edge.
    /// </summary>
    public static PanelRect Toolbar(double anchorX, double anchorY, double width, double height, PanelRect work, double scale = 1)
    {
        double gap = 16 * scale;
        // Math.Max keeps Clamp's minimum no larger than its maximum when the toolbar is wider than
        // the surface minus gaps, pinning it to the left gap instead of throwing.
        double left = Math.Clamp(anchorX - width, work.Left + gap, Math.Max(work.Left + gap, work.Right - gap - width));
        double top = Math.Clamp(anchorY - height, work.Top + gap, Math.Max(work.Top + gap, work.Bottom - gap - height));
        return new PanelRect(left, top, width, height);
    }
}
