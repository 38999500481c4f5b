/*
 * Reorders rotation angles in degrees so that angles aligning the part's strongest edges with
 * strong edges around it come first. Edge directions are weighted by their length, reduced with
 * distance from an optional reference point, and weighted four times for hole edges. Horizontal
 * and vertical axes are always included, so the ordering works on an empty sheet. The last two
 * records hold a filler-to-pocket pairing with its cost, and a selection with its total cost and
 * state count.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Orders candidate rotation angles by how well the part's longest edges align with the edges of placed
/// parts, their holes and the stock outline.
/// </summary>
internal static class PocketAngleOrdering
{
    private readonly record struct Direction(double Angle, double Weight);

    internal static IReadOnlyList<double> Ordered(PartShape part, IReadOnlyList<double> shift,
        SheetInstance sheet, Point2D? near = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // With fewer than two angles there is nothing to order, so the same list is returned.
        if (shift.Count < 2) return shift;
        // Only the part's eight heaviest edges are compared, and their weight is not reduced by
        // distance.
        var own = Score(part.Outline, 1, null).OrderByDescending(direction => direction.Weight).Take(8).ToArray();
        var neighbors = new List<Direction>();
        foreach (var placed in sheet.Placed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            neighbors.AddRange(Score(placed.Outline, 1, near));
            foreach (var hole in placed.Holes) neighbors.AddRange(Score(hole.Points, 4, near));
        }
        neighbors.Add(new Direction(0, 1));
        neighbors.Add(new Direction(Math.PI / 2, 1));
        var stock = sheet.Stock?.Geometry;
        // The stock outline is shifted by the sheet origin into the same coordinates as the placed
        // parts.
        if (stock != null) neighbors.AddRange(Score(stock.Outline.Select(p => new Point2D(p.X + sheet.OriginX, p.Y + sheet.OriginY)).ToArray(), 1, near));
        var directions = neighbors.OrderByDescending(direction => direction.Weight).Take(48).ToArray();
        return shift.Select((angle, index) =>
        {
            var alignment = 0d;
            foreach (var o in own)
            foreach (var n in directions)
            {
                // Four squarings raise |cos| to the 16th power, giving 1 for parallel or opposite
                // edges and about 0.78 at 10 degrees.
                var difference = Math.Abs(Math.Cos(o.Angle + angle * Math.PI / 180 - n.Angle));
                difference *= difference;
                difference *= difference;
                difference *= difference;
                difference *= difference;
                // The maximum is kept rather than a sum, so a single strong alignment decides an
                // angle's score.
                alignment = Math.Max(alignment, o.Weight * n.Weight * difference);
            }
            return (Angle: angle, Index: index, Value: alignment);
        }).OrderByDescending(value => value.Value).ThenBy(value => value.Index).Select(value => value.Angle).ToArray();

        IEnumerable<Direction> Score(Point2D[] polygon, double weight, Point2D? reference)
        {
            for (var index = 0; index < polygon.Length; index++)
            {
                var start = polygon[index];
                var end = polygon[(index + 1) % polygon.Length];
                var dx = end.X - start.X;
                var dy = end.Y - start.Y;
                var distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance <= 1e-9) continue;
                var referenceDistance = reference == null ? 0 : Math.Sqrt(Math.Pow((start.X + end.X) / 2 - reference.Value.X, 2)
                    + Math.Pow((start.Y + end.Y) / 2 - reference.Value.Y, 2));
                // The size is at least 1 so the division never uses zero, and an edge midpoint one
                // part-size away halves the edge's weight.
                var size = Math.Max(1, Math.Max(part.Width, part.Height));
                yield return new Direction(Math.Atan2(dy, dx), weight * distance / (1 + referenceDistance / size));
            }
        }
    }
}

/// <summary>
/// One allowed pairing of a filler index with a pocket index, with its cost.
/// </summary>
internal readonly record struct PocketAssignmentEdge(int Filler, int Pocket, decimal Cost);

internal sealed record PocketAssignmentSolution(int[] Selected, decimal Cost, int States);
