/*
 * Picks one straight cut that frees the unused strip to the right of or above the used extent plus
 * clearance, or null when neither strip reaches the minimum width.
 */
namespace RalveTo.Nesting;

public readonly record struct RemnantCut(
    RemnantCutOrientation Orientation,
    double StartX,
    double StartY,
    double EndX,
    double EndY,
    double RemnantWidth,
    double RemnantHeight)
{
    public double RemnantArea => RemnantWidth * RemnantHeight;
}

public static class RemnantCutCalculator
{
    public const double DefaultMinimumStripWidth = 200.0;

    // Guillotine-only: the only uncut rectangles are right and top. Choose the
    // orientation that leaves the larger qualifying rectangle; ties are vertical.
    public static RemnantCut? Calculate(
        double sheetMinX, double sheetMinY, double sheetWidth, double sheetHeight,
        bool hasParts, double usedMaxX, double usedMaxY, double clearance = 0.0,
        double minimumStripWidth = DefaultMinimumStripWidth)
    {
        if (!hasParts || sheetWidth <= 0.0 || sheetHeight <= 0.0) return null;
        double sheetMaxX = sheetMinX + sheetWidth;
        double sheetMaxY = sheetMinY + sheetHeight;
        // Negative clearance counts as zero, and the cut is clamped to the sheet edge.
        double cutX = Math.Min(sheetMaxX, usedMaxX + Math.Max(0.0, clearance));
        double cutY = Math.Min(sheetMaxY, usedMaxY + Math.Max(0.0, clearance));
        double rightWidth = Math.Max(0.0, sheetMaxX - cutX);
        double topHeight = Math.Max(0.0, sheetMaxY - cutY);
        var right = new RemnantCut(RemnantCutOrientation.Vertical, cutX, sheetMinY,
            cutX, sheetMaxY, rightWidth, sheetHeight);
        var top = new RemnantCut(RemnantCutOrientation.Horizontal, sheetMinX, cutY,
            sheetMaxX, cutY, sheetWidth, topHeight);
        bool rightQualifies = right.RemnantWidth >= minimumStripWidth;
        bool topQualifies = top.RemnantHeight >= minimumStripWidth;
        if (!rightQualifies && !topQualifies) return null;
        // Right wins on an equal or larger area; e.g. a 1000 by 500 sheet used to 700 by 300 gives
        // right 150000 and top 200000, so top is chosen.
        var chosen = rightQualifies && (!topQualifies || right.RemnantArea >= top.RemnantArea) ? right : top;
        // A zero-sized remnant can only qualify when the minimum is zero or less, and it is
        // dropped here.
        return chosen.RemnantWidth > 0.0 && chosen.RemnantHeight > 0.0 ? chosen : null;
    }
}
