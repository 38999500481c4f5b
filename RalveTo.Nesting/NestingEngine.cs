/*
 * Packs parts onto one sheet in rows, left to right from the bottom-left margin: when a part would
 * pass the right margin, a new row starts above the tallest part so far plus kerf; parts that
 * can't fit are returned as unplaced, and every placement has rotation 0.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

public class NestingEngine
{
    public NestingResult Arrange(Sheet sheet, NestingSettings settings, IReadOnlyList<Part> parts)
    {
        var placements = new List<Placement>();
        var unplaced = new List<Part>();
        double maxX = sheet.Width - settings.ResolvedRightEdgeMargin;
        double maxY = sheet.Height - settings.ResolvedTopEdgeMargin;
        double currentX = settings.ResolvedLeftEdgeMargin;
        double currentY = settings.ResolvedBottomEdgeMargin;
        double rowHeight = 0;

        foreach (var part in parts)
        {
            // A part wider than the usable width can never fit any row, so it is skipped without
            // starting a new row.
            if (settings.ResolvedLeftEdgeMargin + part.Width > maxX)
            {
                unplaced.Add(part);
                continue;
            }

            if (currentX + part.Width > maxX)
            {
                currentX = settings.ResolvedLeftEdgeMargin;
                // Rows of parts 100 and 60 tall with kerf 2 put the next row 102 higher.
                currentY += rowHeight + settings.KerfWidth;
                rowHeight = 0;
            }

            // Skipping here leaves the cursor as it is, so a later, shorter part can still fit the
            // current row.
            if (currentY + part.Height > maxY)
            {
                unplaced.Add(part);
                continue;
            }

            placements.Add(new Placement(part.Id, currentX, currentY, part.Width, part.Height, 0));
            currentX += part.Width + settings.KerfWidth;
            rowHeight = Math.Max(rowHeight, part.Height);
        }

        return new NestingResult(placements, unplaced);
    }
}

/// <summary>Shelf packing outcome: the placed parts and the parts that did not fit.</summary>
public sealed record NestingResult(IReadOnlyList<Placement> Placements, IReadOnlyList<Part> Unplaced);
