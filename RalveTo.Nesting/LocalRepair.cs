using RalveTo.Core;
using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RalveTo.Nesting;

/// <summary>
/// Bounded local repair for sheets that already contain parts. Before a new sheet
/// is opened, try rebuilding a small trailing window of placed parts together with
/// the candidate that failed to fit.
///
/// A few orderings of the window are tried, every candidate placement draws on a
/// work budget, and a failed repair restores the sheet to its previous state.
/// </summary>
public static class LocalRepair
{
    public const int DefaultLookbackWindow = 6;
    public const int DefaultMaxOrderingsTried = 3;
    public const long DefaultCandidateAttemptBudget = 500_000;

    /// <summary>
    /// A trailing part's regret (the bounding-box area it adds, divided by its
    /// own area) must exceed this before the window is rebuilt from that part.
    /// </summary>
    public const double MinRegretToAttemptRepair = 1.0;

    /// <summary>
    /// Candidate and X/Y come from the repair's success; Candidate is the one from the list that
    /// fitted, and X/Y are where its final placement landed.
    /// </summary>
    public readonly record struct Outcome(SheetInstance Sheet, Candidate? Candidate, double X, double Y);

    /// <summary>
    /// Tries every candidate against every used sheet that accepts the part,
    /// sharing one work budget. The first successful repair is returned; an
    /// exhausted budget ends the search.
    /// </summary>
    public static Outcome? TryAcrossUsedSheets(
        IReadOnlyList<SheetInstance> sheets, PartShape part,
        IReadOnlyList<Candidate> candidates, double gap, double coarseGrid,
        bool holeNesting, double concavity, bool useContactPoints, NestingSettings settings,
        NestingDiagnostics? diagnostics, CancellationToken cancellationToken,
        long maxCandidateAttempts = DefaultCandidateAttemptBudget)
    {
        if (maxCandidateAttempts < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCandidateAttempts));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // One budget covers every sheet and candidate, so the caller's limit caps the whole search
        // rather than each repair.
        var budget = new CoreNestingV2WorkBudget(
            CoreNestingV2WorkUnit.LegacyLocalRepairCandidatePosition, maxCandidateAttempts);
        foreach (var sheet in sheets)
        {
            if (!sheet.IsUsed || !sheet.Accepts(part))
            {
                continue;
            }

            foreach (var candidate in candidates)
            {
                // A candidate bigger than the sheet's usable area can never fit, so it is skipped
                // without touching the budget.
                if (candidate.Width > sheet.EffectiveWidth || candidate.Height > sheet.EffectiveHeight)
                {
                    continue;
                }

                cancellationToken.ThrowIfCancellationRequested();
                var repair = TryAvoidNewSheet(
                    sheet, candidate, gap, coarseGrid, holeNesting, concavity,
                    useContactPoints, settings, diagnostics, cancellationToken,
                    DefaultLookbackWindow, DefaultMaxOrderingsTried,
                    budget);
                if (repair.Success)
                {
                    // The sheet is mutated in place: the caller's advance and
                    // repack paths read IsUsed/Placed/residue exactly as they do
                    // after a successful greedy placement.
                    return new Outcome(sheet, candidate, repair.X, repair.Y);
                }

                // Once the budget refuses a start, every later repair would also be refused, so
                // the search stops instead of running through the remaining pairs.
                if (budget.WasDenied)
                {
                    return null;
                }
            }
        }

        return null;
    }

    public readonly record struct Result(bool Success, double X, double Y);

    public static Result TryAvoidNewSheet(
        SheetInstance sheet, Candidate failingCandidate,
        double gap, double coarseGrid, bool holeNesting, double concavity,
        bool useContactPoints, NestingSettings settings, NestingDiagnostics? diagnostics,
        CancellationToken cancellationToken,
        int lookbackWindow = DefaultLookbackWindow, int maxOrderingsTried = DefaultMaxOrderingsTried,
        long maxCandidateAttempts = DefaultCandidateAttemptBudget)
    {
        // The public overload applies the sheet's measurement floor before building its own
        // budget; the private overload applies it again, which leaves the values unchanged only if
        // the floor is idempotent.
        settings = sheet.ApplyCuttingTool(settings);
        gap = sheet.SearchGap(gap);
        if (maxCandidateAttempts < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCandidateAttempts));
        }

        var budget = new CoreNestingV2WorkBudget(
            CoreNestingV2WorkUnit.LegacyLocalRepairCandidatePosition, maxCandidateAttempts);
        return TryAvoidNewSheet(
            sheet, failingCandidate, gap, coarseGrid, holeNesting, concavity,
            useContactPoints, settings, diagnostics, cancellationToken,
            lookbackWindow, maxOrderingsTried, budget);
    }

    private static Result TryAvoidNewSheet(
        SheetInstance sheet, Candidate failingCandidate,
        double gap, double coarseGrid, bool holeNesting, double concavity,
        bool useContactPoints, NestingSettings settings, NestingDiagnostics? diagnostics,
        CancellationToken cancellationToken,
        int lookbackWindow, int maxOrderingsTried, CoreNestingV2WorkBudget budget)
    {
        settings = sheet.ApplyCuttingTool(settings);
        gap = sheet.SearchGap(gap);
        cancellationToken.ThrowIfCancellationRequested();
        if (sheet.Placed.Count == 0)
        {
            // An empty sheet has no trailing window to rebuild.
            return default;
        }

        var windowSize = Math.Min(lookbackWindow, sheet.Placed.Count);
        var suffix = OpenAreaSuffix(sheet, windowSize);
        // Zero means no part in the window had regret above MinRegretToAttemptRepair, so the sheet
        // is left untouched.
        if (suffix <= 0)
        {
            return default;
        }

        var removed = sheet.RemoveTrailing(suffix);
        var baseline = new List<Candidate>(removed.Count + 1);
        foreach (var placed in removed) baseline.Add(placed.Candidate);
        // The failing candidate goes last in the baseline ordering.
        baseline.Add(failingCandidate);

        // The rollback in the finally block counts appended parts from this baseline, after the
        // suffix has been removed.
        var countBeforeAttempts = sheet.Placed.Count;
        var attemptCommitted = false;
        try
        {
            foreach (var ordering in OrderingAttempts(baseline, maxOrderingsTried))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var placed = new List<Candidate>(ordering.Count);
                double failingX = 0, failingY = 0;
                var attemptPlaced = true;
                foreach (var candidate in ordering)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each placement attempt uses one unit; a refusal ends this ordering and,
                    // below, all the remaining orderings.
                    if (!budget.TryStart(1))
                    {
                        attemptPlaced = false;
                        break;
                    }

                    var location = PolygonNestingEngine.FindFirstFit(
                        candidate, sheet, gap, coarseGrid, holeNesting, concavity,
                        useContactPoints, diagnostics, settings.UseNfpCandidateSearch,
                        cancellationToken);
                    if (location is null)
                    {
                        attemptPlaced = false;
                        break;
                    }

                    var part = candidate.Part;
                    var leafSpacing = settings.AdaptiveRefinement
                        ? settings.RefineFloorFor(part.Width, part.Height)
                        : coarseGrid;
                    var levels = settings.AdaptiveRefinement ? settings.MaxRefineLevels : 1;
                    cancellationToken.ThrowIfCancellationRequested();
                    var refined = PlacementSearch.RefineAdaptive(
                        candidate, location.Value.X, location.Value.Y, sheet,
                        gap, coarseGrid, leafSpacing, levels, holeNesting);
                    var finalX = refined.X;
                    var finalY = refined.Y;
                    cancellationToken.ThrowIfCancellationRequested();
                    sheet.Add(PlacedPart.Create(candidate, finalX, finalY));
                    placed.Add(candidate);
                    // The failing candidate is matched by reference, so a structurally equal
                    // candidate that was already on the sheet is not mistaken for it.
                    if (ReferenceEquals(candidate, failingCandidate))
                    {
                        failingX = finalX;
                        failingY = finalY;
                    }
                }

                if (attemptPlaced)
                {
                    // Setting the flag before returning keeps the finally block from undoing a
                    // successful rebuild.
                    attemptCommitted = true;
                    return new Result(true, failingX, failingY);
                }

                // Failure rollback removes this attempt's appended parts before
                // the next ordering is tried.
                sheet.RemoveTrailing(placed.Count);
                if (budget.WasDenied)
                {
                    break;
                }
            }

            return default;
        }
        finally
        {
            // Reached on failure, budget exhaustion, cancellation, or an exception from placement:
            // whatever was appended is removed and the original trailing parts are put back in
            // their earlier order.
            if (!attemptCommitted)
            {
                var appended = sheet.Placed.Count - countBeforeAttempts;
                if (appended > 0)
                {
                    sheet.RemoveTrailing(appended);
                }
                foreach (var placed in removed)
                {
                    sheet.Add(placed);
                }
            }
        }
    }

    /// <summary>
    /// Returns how many trailing parts to remove: from the part in the window
    /// whose bounding-box growth relative to its area is largest, provided it
    /// exceeds MinRegretToAttemptRepair; otherwise 0.
    /// </summary>
    private static int OpenAreaSuffix(SheetInstance sheet, int windowSize)
    {
        var placed = sheet.Placed;
        var keep = placed.Count - windowSize;
        // The envelope of the kept parts is measured from the sheet's minimum corner.
        var accumX = sheet.MinX;
        var accumY = sheet.MinY;
        var maxX = accumX;
        var maxY = accumY;
        // The envelope starts at the sheet corner and grows over the kept prefix, so each window
        // part's regret is measured against everything placed before it.
        for (var i = 0; i < keep; i++)
        {
            if (placed[i].MaxX > maxX) maxX = placed[i].MaxX;
            if (placed[i].MaxY > maxY) maxY = placed[i].MaxY;
        }

        var bestRegret = MinRegretToAttemptRepair;
        var bestIndex = -1;
        for (var i = keep; i < placed.Count; i++)
        {
            var area = placed[i].Area;
            // Example: envelope 100x50 (5000), part 20x30 of area 400 reaching x=120, giving
            // 120x50 = 6000; regret is 1000/400 = 2.5, which exceeds 1.0.
            var closedArea = (maxX - accumX) * (maxY - accumY);
            var newMaxX = Math.Max(maxX, placed[i].MaxX);
            var newMaxY = Math.Max(maxY, placed[i].MaxY);
            var newArea = (newMaxX - accumX) * (newMaxY - accumY);
            // Dividing by at least 1 guards against zero or tiny areas; a part inside the current
            // envelope scores 0.
            var regret = Math.Max(0, newArea - closedArea) / Math.Max(area, 1);
            if (regret > bestRegret)
            {
                bestRegret = regret;
                bestIndex = i;
            }

            maxX = newMaxX;
            maxY = newMaxY;
        }

        // Only the part with the highest regret counts, so everything from it to the end is
        // removed, including later parts with lower regret.
        return bestIndex < 0 ? 0 : placed.Count - bestIndex;
    }

    private static List<List<Candidate>> OrderingAttempts(List<Candidate> baseline, int maxOrderingsTried)
    {
        var attempts = new List<List<Candidate>>(4)
        {
            new(baseline),
            // Largest bounding-box area first.
            baseline.OrderByDescending(c => c.Width * c.Height).ToList(),
            // Difficulty sort key; ties keep the baseline order.
            baseline.OrderBy(c => SortOrder.Difficulty.Key(c.Part)).ToList(),
            // Failing candidate first, then the others in baseline order.
            new List<Candidate>(baseline.Count) { baseline[baseline.Count - 1] }
        };
        // The fourth ordering is finished here because the collection initializer cannot refer to
        // the list it is building.
        attempts[^1].AddRange(baseline.Take(baseline.Count - 1));

        // A limit of 0 or less still tries the baseline ordering; a limit above 4 gives all four.
        return attempts.Count > maxOrderingsTried
            ? attempts.GetRange(0, Math.Max(1, maxOrderingsTried))
            : attempts;
    }
}
