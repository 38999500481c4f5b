/*
 * Ranks a proposed part box by how much usable free rectangle it leaves on a sheet. For each of
 * the four corners, the constructor mirrors every placed part's box into distances from that
 * corner. It sorts them by y then x and sweeps them into a staircase of rectangles anchored at the
 * corner. Get then carves the proposed box out of each rectangle and returns the largest remaining
 * area whose sides are both at least 200.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Splits an open sheet into free rectangles growing from its four corners
/// and bounded by the parts already placed.  The rectangle overlap here is
/// advisory and O(regions * placed).
/// </summary>
internal sealed class PlacementFreeSpaceRanking
{
    internal const int RegionsPerAxis = 4;

    internal const int MaximumFinalists = 16;

    private readonly List<Rectangle> _rectangles = [];

    internal PlacementFreeSpaceRanking(SheetInstance sheet)
    {
        double width = sheet.EffectiveWidth;
        double height = sheet.EffectiveHeight;
        foreach (bool right in new[] { false, true })
        {
            foreach (bool top in new[] { false, true })
            {
                // For a right or top corner, the distance is measured from the far sheet edge to
                // the part's max side, and it is clamped to 0..width or 0..height.
                var ordered = sheet.Placed
                    .Select(placed => (
                        x: Math.Clamp(right
                            ? sheet.MinX + width - placed.MaxX
                            : placed.MinX - sheet.MinX, 0, width),
                        y: Math.Clamp(top
                            ? sheet.MinY + height - placed.MaxY
                            : placed.MinY - sheet.MinY, 0, height)))
                    .OrderBy(static point => point.y)
                    .ThenBy(static point => point.x);
                // With width 1000 and height 800, a single part at local (300, 200) gives a strip
                // 1000×200 below the part. Boundary then becomes 300, and the final Add yields a
                // column 300×800.
                double boundary = width;
                foreach (var point in ordered)
                {
                    Add(boundary, point.y);
                    boundary = Math.Min(boundary, point.x);
                }
                Add(boundary, height);

                void Add(double boundaryX, double boundaryY)
                {
                    // Parts touching the corner give y or x of 0, and these produce empty
                    // rectangles that are skipped.
                    if (boundaryX <= 0 || boundaryY <= 0)
                        return;
                    // Converts the corner-local size back to sheet coordinates by anchoring it at
                    // the right or top edge when mirrored.
                    _rectangles.Add(new Rectangle(
                        right ? sheet.MinX + width - boundaryX : sheet.MinX,
                        top ? sheet.MinY + height - boundaryY : sheet.MinY,
                        boundaryX, boundaryY));
                }
            }
        }
    }

    internal double Get(double x, double y, double width, double height)
    {
        double best = 0;
        foreach (var rectangle in _rectangles)
        {
            // A box that misses this rectangle leaves all of it free.
            if (x >= rectangle.X + rectangle.Width || x + width <= rectangle.X ||
                y >= rectangle.Y + rectangle.Height || y + height <= rectangle.Y)
            {
                Consider(rectangle.Width, rectangle.Height);
                continue;
            }

            // The four leftover strips lie left of, right of, below and above the box. Each keeps
            // the rectangle's full other dimension.
            Consider(Math.Max(0, x - rectangle.X), rectangle.Height);
            Consider(Math.Max(0, rectangle.X + rectangle.Width - x - width),
                     rectangle.Height);
            Consider(rectangle.Width, Math.Max(0, y - rectangle.Y));
            Consider(rectangle.Width, Math.Max(0, rectangle.Y + rectangle.Height - y - height));
        }
        return best;

        void Consider(double candidateWidth, double candidateHeight)
        {
            // If no strip reaches 200 on both sides, Get returns 0.
            if (candidateWidth >= 200 && candidateHeight >= 200)
                best = Math.Max(best, candidateWidth * candidateHeight);
        }
    }

    private readonly record struct Rectangle(double X, double Y,
                                             double Width, double Height);
}
