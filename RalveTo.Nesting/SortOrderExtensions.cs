/*
 * Turns a SortOrder into a per-part sort key and a display label; Perimeter and any other unlisted
 * order fall back to width plus height.
 */
namespace RalveTo.Nesting;

/// <summary>Per-part ordering helpers. We expose a key (descending value) so the core can sort big parts first.</summary>
public static class SortOrderExtensions
{
    public static double Key(this SortOrder order, RalveTo.Core.PartShape part)
    {
        double w = part.Width;
        double h = part.Height;
        double value = order switch
        {
            SortOrder.BoundingBoxArea => w * h,
            SortOrder.LongestSide => w > h ? w : h,
            SortOrder.RealArea => part.Area,
            SortOrder.Height => h,
            SortOrder.Width => w,
            SortOrder.Difficulty => Difficulty(part),
            _ => w + h,
        };
        // Negating the value reverses order under an ascending sort: a 10 by 20 part under
        // BoundingBoxArea keys at -200 and comes before a 5 by 5 part at -25.
        return -value;
    }

    /// <summary>
    /// Scales bounding-box area by (2 - Concavity) and by 1.25 when grain-locked; a locked 10 by 20
    /// part with Concavity 0.5 scores 200 × 1.5 × 1.25 = 375.
    /// </summary>
    private static double Difficulty(RalveTo.Core.PartShape part)
    {
        double bb = part.Width * part.Height;
        double concavity = 1.0 + (1.0 - part.Concavity);
        double grain = part.GrainLocked ? 1.25 : 1.0;
        return bb * concavity * grain;
    }

    public static string DisplayName(this SortOrder order) => order switch
    {
        SortOrder.BoundingBoxArea => vj.avp.rQ(),
        SortOrder.LongestSide => vj.avp.rq(),
        SortOrder.RealArea => vj.avp.rR(),
        SortOrder.Height => vj.avp.rr(),
        SortOrder.Width => vj.avp.rS(),
        SortOrder.Perimeter => vj.avp.rs(),
        _ => vj.avp.rT(),
    };
}
