/*
 * Decides whether moving a just-chosen part to a slightly less compact spot would leave room for
 * the next same-priority part, which cannot be placed when the chosen part stays put. Evaluate
 * picks that next part and gets alternative positions for the chosen part from NfpPlacementSearch.
 * For the original position and each alternative, it rebuilds a copy of the sheet and tries every
 * allowed angle of the next part. All searches draw on one shared candidate-position budget
 * through CanStartCandidatePosition. Once that budget is exhausted, Evaluate falls back to the
 * original position.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Evaluates the selected part together with at most one supported next part from the same priority.
/// </summary>
internal static class CoreNestingV2PlacementLookahead
{
    internal const int MaximumNextParts = 8;
    internal const int MaximumAlternatives = 2;
    internal const int MaximumNextAngles = 4;
    /// <summary>
    /// Shared cap on candidate positions across all searches of one Evaluate call; reaching it sets
    /// budgetReached.
    /// </summary>
    internal const int MaximumCandidatePositions = 6144;
    private const double Eps = 1e-6;
    /// <summary>
    /// An alternative position may raise Score by at most 3 percent over the chosen position.
    /// </summary>
    private const double MaximumCompactnessIncrease = 0.03;

    /// <summary>
    /// Attempts counts sheet rebuilds and CandidatePositions counts budget grants. NextPartWitness
    /// is the placement that proves the next part fits at Position.
    /// </summary>
    internal sealed record Outcome(
        (double X, double Y) Position,
        int Attempts,
        int CandidatePositions,
        bool Improved,
        bool BudgetReached,
        string? NextPartId,
        PlacedPart? NextPartWitness);

    internal static Outcome Evaluate(SheetInstance sheet, Candidate chosenCandidate, double chosenX, double chosenY,
        IReadOnlyList<PartShape> prioritySourceParts, NestingSettings settings,
        CancellationToken cancellationToken = default, Func<bool>? tryStartCandidatePosition = null)
    {
        // The sheet's cutting tool adjusts the settings before the gap is derived from them.
        settings = sheet.ApplyCuttingTool(settings);
        cancellationToken.ThrowIfCancellationRequested();
        var attempts = 0;
        var positions = 0;
        var budgetReached = false;
        PartShape? next = null;
        (double X, double Y) original = (chosenX, chosenY);
        if (!Supported(chosenCandidate.Part) || !sheet.Accepts(chosenCandidate.Part))
            return CreateOutcome(original);
        // Only the leading run of parts sharing the chosen part's priority is scanned. An
        // unsupported part ends the scan, while parts the sheet rejects or parts with plain
        // geometry are skipped.
        foreach (var candidate in prioritySourceParts.Take(MaximumNextParts))
        {
            if (candidate.Priority != chosenCandidate.Part.Priority)
                break;
            if (!Supported(candidate))
                break;
            if (!sheet.Accepts(candidate) || !HasAdvancedGeometry(candidate))
                continue;
            next = candidate;
            break;
        }
        if (next is null)
            return CreateOutcome(original);

        var gap = PolygonNestingEngine.SearchGap(settings);
        // The chosen position must lie inside the usable area and be unblocked. This check also
        // spends one unit of the position budget.
        if (!IsInside(chosenCandidate, chosenX, chosenY)
            || CanStartCandidatePosition() is not true
            || sheet.FirstBlocker(chosenCandidate, chosenX, chosenY, gap, settings.AllowHoleNesting) is not null)
            return CreateOutcome(original);

        var nfp = NfpPlacementSearch.SearchWithMetrics(chosenCandidate, sheet, gap, settings.AllowHoleNesting, true,
            cancellationToken, CanStartCandidatePosition, false, true, false);
        if (budgetReached)
            return CreateOutcome(original);
        var originalScore = Score(chosenX, chosenY);
        // Alternatives farthest from the chosen position by Manhattan distance come first, then
        // lower Score, then x and y for a stable order. For example, an original score of 270
        // admits alternatives scoring up to 278.1.
        var alternatives = nfp.CompactAlternatives
            .Where(p => Math.Abs(p.Item1 - chosenX) > Eps || Math.Abs(p.Item2 - chosenY) > Eps)
            .Where(p => Score(p.Item1, p.Item2) <= originalScore * (1 + MaximumCompactnessIncrease) + Eps)
            .OrderByDescending(p => Math.Abs(p.Item1 - chosenX) + Math.Abs(p.Item2 - chosenY))
            .ThenBy(p => Score(p.Item1, p.Item2))
            .ThenBy(static p => p.Item1)
            .ThenBy(static p => p.Item2)
            .Take(MaximumAlternatives)
            .ToArray();
        if (alternatives.Length == 0)
            return CreateOutcome(original);

        var nextCandidates = CoreNestingV2RotationAnalyzer.Analyze(next, settings).AllowedAngles
            .Take(MaximumNextAngles).Select(angle => Candidate.Create(next, angle)).ToArray();
        // If the next part already fits beside the chosen part at its original position, nothing
        // is moved and Improved stays false.
        if (ConstructionExists(original) is not null || budgetReached)
            return CreateOutcome(original);
        foreach (var alternative in alternatives)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var witness = ConstructionExists(alternative);
            if (budgetReached)
                return CreateOutcome(original);
            if (witness is not null)
                return CreateOutcome(alternative, witness);
        }
        return CreateOutcome(original);

        bool Supported(PartShape part) => !part.IsOptional &&
                                          part.ToleranceCopyKind == ToleranceCopyKind.None &&
                                          string.IsNullOrWhiteSpace(part.PriorityGroup);

        // The used width counts double. Example: with MinX and MinY at 0, UsedMaxX 100, UsedMaxY
        // 50, and a 20 by 10 part at (90, 0), the score is 110*2 + 50 = 270.
        double Score(double x, double y) => (Math.Max(sheet.UsedMaxX, x + chosenCandidate.Width) - sheet.MinX) * 2 +
                                            Math.Max(sheet.UsedMaxY, y + chosenCandidate.Height) - sheet.MinY;

        // Returns a placement of the next part beside the chosen part at the given position, or
        // null when no angle fits or the budget runs out.
        PlacedPart? ConstructionExists((double X, double Y) position)
        {
            attempts++;
            // Trial placements go onto this fresh copy with the same dimensions, margins and tool
            // settings rather than onto sheet.
            var candidateSheet = SheetInstance.CreateSingle(sheet.Width, sheet.Height, sheet.MarginLeft,
                sheet.MarginRight, sheet.MarginBottom, sheet.MarginTop, sheet.Thickness, sheet.Index,
                sheet.OriginX, sheet.OriginY, sheet.Priority, sheet.Material, sheet.Stock,
                sheet.CuttingToolDiameter, sheet.CuttingGap);
            foreach (var part in sheet.Placed) candidateSheet.Add(part);
            candidateSheet.Add(PlacedPart.Create(chosenCandidate, position.X, position.Y));
            foreach (var nextCandidate in nextCandidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var placement = NfpPlacementSearch.SearchWithMetrics(nextCandidate, candidateSheet, gap,
                    settings.AllowHoleNesting, true, cancellationToken, CanStartCandidatePosition,
                    false, false, false);
                if (budgetReached)
                    return null;
                // The first angle that yields a position wins, so later angles are not tried.
                if (placement.Position is { } p)
                    return PlacedPart.Create(nextCandidate, p.X, p.Y);
            }
            return null;
        }

        bool IsInside(Candidate c, double x, double y) => x >= sheet.MinX - Eps && y >= sheet.MinY - Eps &&
                                                          x + c.Width <= sheet.MinX + sheet.EffectiveWidth + Eps &&
                                                          y + c.Height <= sheet.MinY + sheet.EffectiveHeight + Eps;

        // Once budgetReached is set it stays set, so every later request fails at once. The
        // external callback is consulted only while the local count is below
        // MaximumCandidatePositions.
        bool CanStartCandidatePosition()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (budgetReached)
                return false;
            if (positions >= MaximumCandidatePositions ||
                tryStartCandidatePosition is not null && !tryStartCandidatePosition())
            {
                budgetReached = true;
                return false;
            }
            positions++;
            return true;
        }

        // Improved is true exactly when a witness is supplied.
        Outcome CreateOutcome((double X, double Y) position, PlacedPart? witness = null) =>
            new(position, attempts, positions, witness is not null, budgetReached, next?.Id, witness);
    }

    /// <summary>
    /// Geometry counts as advanced with holes, concavity below 0.97, or an aspect ratio of at least
    /// 2. Eps keeps a zero-sized side from causing a division by zero. Example: a 40 by 10 part has
    /// ratio 4 and qualifies.
    /// </summary>
    internal static bool HasAdvancedGeometry(PartShape part) => part.Holes.Length != 0 || part.Concavity < 0.97 ||
                                                                Math.Max(part.Width, part.Height) / Math.Max(Eps, Math.Min(part.Width, part.Height)) >= 2;
}
