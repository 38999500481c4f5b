/*
 * Decides whether a straight cut with a tool of the given diameter comes within half that diameter
 * of a placed part's outline or hole edges, or runs through the part's material. Edge distances
 * are checked first; the inside-point test then catches segments lying in material far from every
 * edge.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>True if the segment from (startX, startY) to (endX, endY) is too close to a placed part for a tool of the given diameter.</summary>
public static class CutLineCollision
{
    public static bool Clashes(double startX, double startY, double endX, double endY, double toolDiameter, PlacedPart part)
    {
        // Diameters below 0.01 count as 0.01; a 6-unit tool gives radius 3 and a required squared
        // distance of 9.
        var radius = Math.Max(0.01, toolDiameter) / 2.0;
        var required = radius * radius;

        if (SegmentTooCloseToPolygon(startX, startY, endX, endY, part.Outline, required))
        {
            return true;
        }

        foreach (var hole in part.Holes)
        {
            if (SegmentTooCloseToPolygon(startX, startY, endX, endY, hole.Points, required))
            {
                return true;
            }
        }

        // Only the start, end and midpoint are sampled.
        return PointInside(startX, startY, part) || PointInside(endX, endY, part) || PointInside((startX + endX) / 2.0, (startY + endY) / 2.0, part);
    }

    private static bool SegmentTooCloseToPolygon(double ax, double ay, double bx, double by, Point2D[] poly, double required)
    {
        for (var i = 0; i < poly.Length; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Length];
            // The comparison is strict with a 1e-9 allowance, so a segment exactly 3 from an edge
            // under a 6-unit tool does not clash. The modulo index closes the polygon with its
            // last-to-first edge.
            if (GeometryMath.SegmentSegmentDistanceSquared(ax, ay, bx, by, a.X, a.Y, b.X, b.Y) < required - 1e-9)
            {
                return true;
            }
        }

        return false;
    }

    private static bool PointInside(double x, double y, PlacedPart part)
    {
        // A point inside a hole lies outside the material.
        if (!GeometryMath.PointInPolygon(x, y, part.Outline))
        {
            return false;
        }

        foreach (var hole in part.Holes)
        {
            if (GeometryMath.PointInPolygon(x, y, hole.Points))
            {
                return false;
            }
        }

        return true;
    }
}
