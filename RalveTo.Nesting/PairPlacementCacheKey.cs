/*
 * Builds a value key that identifies one pair placement query from two candidates, a pair template
 * and search settings. Record-struct equality compares every field, and the outline and hole
 * arrays are compared by reference, so two keys match only when they share the same array
 * instances.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal readonly record struct PairPlacementCacheKey(
    long GeometryVersionA,
    Point2D[] OutlineA,
    Hole[] HolesA,
    double AngleA,
    long GeometryVersionB,
    Point2D[] OutlineB,
    Hole[] HolesB,
    double AngleB,
    double OffsetAX,
    double OffsetAY,
    double OffsetBX,
    double OffsetBY,
    double CombinedWidth,
    double CombinedHeight,
    double Gap,
    double CoarseGrid,
    bool HoleNesting)
{
    /// <summary>
    /// Takes each candidate's part geometry version, outline, holes and angle, then the template's
    /// offsets and combined size, so changing any of them gives a different key.
    /// </summary>
    public static PairPlacementCacheKey Create(
        Candidate a,
        Candidate b,
        PartPairTemplate template,
        double gap,
        double coarseGrid,
        bool holeNesting) => new(
            a.Part.GeometryVersion,
            a.Outline,
            a.Holes,
            a.AngleDegrees,
            b.Part.GeometryVersion,
            b.Outline,
            b.Holes,
            b.AngleDegrees,
            template.OffsetAX,
            template.OffsetAY,
            template.OffsetBX,
            template.OffsetBY,
            template.CombinedWidth,
            template.CombinedHeight,
            gap,
            coarseGrid,
            holeNesting);
}
