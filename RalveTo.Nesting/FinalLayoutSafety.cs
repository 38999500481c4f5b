/*
 * Rechecks every placed part on each used sheet and counts three kinds of defect: parts made of a
 * material the sheet does not accept, parts outside the sheet's boundary or effective rectangle,
 * and overlapping pairs. The counts go into a FinalLayoutSafetyResult, whose IsSafe requires all
 * three to be zero.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// Independent post-placement validator: catches defects introduced by transfer, cloning or engine changes.
public static class FinalLayoutSafety {
    private const double EdgeTolerance = 1e-6;

    public static FinalLayoutSafetyResult Validate(IReadOnlyList<SheetInstance> sheets, NestingSettings settings) {
        int overlaps = 0, edges = 0, materials = 0;
        foreach (var sheet in sheets.Where(s => s.IsUsed)) {
            IReadOnlyList<PlacedPart> parts = sheet.Placed;
            double maximumX = sheet.MinX + sheet.EffectiveWidth;
            double maximumY = sheet.MinY + sheet.EffectiveHeight;
            for (int first = 0; first < parts.Count; first++) {
                var left = parts[first];
                if (!sheet.Accepts(left.Candidate.Part)) materials++;
                // A part counts as one edge defect if the sheet's own boundary test fails or its
                // box leaves the rectangle starting at MinX/MinY by more than 1e-6. For example, a
                // MaxX of 100.0000005 on a width-100 sheet starting at 0 still passes.
                if (!sheet.FitsBoundary(left.Candidate, left.MinX, left.MinY) ||
                    left.MinX < sheet.MinX - EdgeTolerance || left.MinY < sheet.MinY - EdgeTolerance ||
                    left.MaxX > maximumX + EdgeTolerance || left.MaxY > maximumY + EdgeTolerance) edges++;
                // Each unordered pair is tested once, so a clash between two parts adds one, not
                // two. The gap comes from settings.MinGap as resolved by each sheet.
                for (int second = first + 1; second < parts.Count; second++) {
                    if (Collision.Clash(left.Candidate, left.MinX, left.MinY, parts[second], sheet.ResolveGap(settings.MinGap), settings.AllowHoleNesting)) overlaps++;
                }
            }
        }
        return new FinalLayoutSafetyResult(overlaps, edges, materials);
    }
}

/// <summary>Defect counts of one validation; the layout is safe only when all are zero.</summary>
public sealed record FinalLayoutSafetyResult(int CollisionCount, int EdgeViolationCount, int MaterialViolationCount)
{
    public bool IsSafe => CollisionCount == 0 && EdgeViolationCount == 0 && MaterialViolationCount == 0;
}
