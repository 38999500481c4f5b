/*
 * Groups shapes into runs by union-find and also estimates an outline's major-axis angle. Two
 * shapes join when neither is flagged separate, their keys match, and their boxes touch once grown
 * by reach. Runs come back as index arrays ordered by their lowest index. Find resolves and
 * shortens paths in the owner array that Group builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveTo.Core;

public static class LabelRuns
{
    public static IReadOnlyList<int[]> Group(
        IReadOnlyList<BBox> extents, IReadOnlyList<int> keys,
        IReadOnlyList<bool> separate, double reach)
    {
        // The three lists are parallel per shape, so a length mismatch throws before any indexing.
        if (extents.Count != keys.Count || extents.Count != separate.Count)
        {
            throw new ArgumentException("Label run input lengths do not match.");
        }
        int shapeCount = extents.Count;
        int[] owner = new int[shapeCount];
        for (int i = 0; i < shapeCount; i++)
        {
            owner[i] = i;
        }

        for (int i = 0; i < shapeCount; i++)
        {
            if (separate[i])
            {
                continue;
            }
            BBox first = extents[i];
            for (int j = i + 1; j < shapeCount; j++)
            {
                if (separate[j] || keys[i] != keys[j])
                {
                    continue;
                }
                BBox second = extents[j];
                // Boxes touch unless one side lies more than reach beyond the other's opposite
                // side; with reach 2, X ranges 0–5 and 7–9 join because 7 − 2 = 5 is not greater
                // than 5.
                if (!(first.MinX - reach > second.MaxX)
                    && !(second.MinX - reach > first.MaxX)
                    && !(first.MinY - reach > second.MaxY)
                    && !(second.MinY - reach > first.MaxY))
                {
                    int a = Find(i, ref owner), b = Find(j, ref owner);
                    if (a != b)
                    {
                        owner[a] = b;
                    }
                }
            }
        }

        var components = new Dictionary<int, List<int>>(shapeCount);
        for (int i = 0; i < shapeCount; i++)
        {
            int root = Find(i, ref owner);
            if (!components.TryGetValue(root, out var members))
            {
                components[root] = members = new List<int>();
            }
            members.Add(i);
        }
        // Members are added in ascending index order, so m[0] is each run's smallest index; a
        // separate shape stays as a single-element run.
        return components.Values.Select(m => m.ToArray()).OrderBy(m => m[0]).ToArray();
    }

    public static double MajorAxisDegrees(IReadOnlyList<Point2D> outline)
    {
        if (outline.Count < 3)
        {
            return 0.0;
        }
        double meanX = 0, meanY = 0;
        foreach (var point in outline)
        {
            meanX += point.X;
            meanY += point.Y;
        }
        meanX /= outline.Count;
        meanY /= outline.Count;
        double xx = 0, yy = 0, xy = 0;
        foreach (var point in outline)
        {
            double dx = point.X - meanX, dy = point.Y - meanY;
            xx += dx * dx;
            yy += dy * dy;
            xy += dx * dy;
        }
        // When the spread is equal in all directions there is no major axis, so 0 is returned.
        if (Math.Abs(xy) < 1.0e-9 && Math.Abs(xx - yy) < 1.0e-9)
        {
            return 0.0;
        }
        // Atan2 of the second moments gives twice the axis angle, hence the 0.5 factor.
        double degrees = 0.5 * Math.Atan2(2.0 * xy, xx - yy) * 180.0 / Math.PI;
        // Folds the angle into (-90, 90].
        while (degrees <= -90.0)
        {
            degrees += 180.0;
        }
        while (degrees > 90.0)
        {
            degrees -= 180.0;
        }
        return degrees;
    }

    // Disjoint-set representatives use stable subscript order, so the component
    // discovery order is deterministic without another public graph type.
    private static int Find(int value, ref int[] owner)
    {
        while (owner[value] != value)
        {
            // Points each visited node at its grandparent, which shortens later lookups.
            owner[value] = owner[owner[value]];
            value = owner[value];
        }
        return value;
    }
}
