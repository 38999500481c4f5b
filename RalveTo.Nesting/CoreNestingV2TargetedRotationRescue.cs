/*
 * Tries to empty the last used sheet of a nesting result by moving its parts, one at a time, onto
 * earlier used sheets at rotation angles the main engine did not try. For each move, TryImprove
 * looks at every part on the last sheet, every earlier sheet and every rescue angle, and keeps the
 * best proposal that passes the layout checks and the quality gate. TryImproveSequence calls it
 * again and again, passing the latest result each time. Across those calls it shares a placement
 * cache and a per-sheet count of accepted moves, and that count is part of each cache key. Apply
 * wraps the whole sequence and copies its timings and counters into the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RalveTo.Core;

namespace RalveTo.Nesting;

public static class CoreNestingV2TargetedRotationRescue
{
    /// <summary>
    /// Tolerance for the free-area test and for comparing the part's bounding box with the sheet,
    /// so rounding noise cannot reject a part that fits exactly.
    /// </summary>
    private const double Eps = 1e-7;
    /// <summary>
    /// Offsets added to each engine angle. When two offsets land on the same angle within the
    /// symmetry cycle, the one that comes first in this order is kept.
    /// </summary>
    private static readonly double[] RescueOffsets = [15, -15, 30, -30, 45, -45];

    /// <summary>
    /// Runs an unbounded sequence and adds the time it took to both TotalElapsed and EngineElapsed.
    /// The Before* fields are taken from the untouched baseline, so callers can compare results
    /// even when no move was accepted.
    /// </summary>
    internal static CoreNestingV2Result Apply(
        CoreNestingV2Result baseline,
        NestingSettings settings,
        CancellationToken cancellationToken = default)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        TargetedRotationRescueSequenceOutcome outcome = TryImproveSequence(
            baseline, settings, cancellationToken: cancellationToken);
        stopwatch.Stop();

        return outcome.Result with
        {
            TotalElapsed = outcome.Result.TotalElapsed + stopwatch.Elapsed,
            EngineElapsed = outcome.Result.EngineElapsed + stopwatch.Elapsed,
            TargetedRotationRescueAttempted = true,
            TargetedRotationRescueAccepted = outcome.Improved,
            TargetedRotationRescueEmptiedSourceSheet = outcome.EmptiedSourceSheet,
            TargetedRotationRescueElapsed = stopwatch.Elapsed,
            TargetedRotationRescueMoves = outcome.Moves,
            TargetedRotationRescuePlacementRequests = outcome.PlacementAttempts,
            TargetedRotationRescuePlacementSearches = outcome.PlacementSearches,
            TargetedRotationRescueCacheHits = outcome.PlacementCacheHits,
            BeforeTargetedRotationRescueUsedSheetCount = baseline.UsedSheetCount,
            BeforeTargetedRotationRescueWasteArea = baseline.WasteArea,
            BeforeTargetedRotationRescueRemnantArea = baseline.LastRecoverableRemnantArea
        };
    }

    /// <summary>
    /// Makes one best-move search with a fresh cache and every sheet at revision zero, so nothing
    /// from an earlier call affects the result.
    /// </summary>
    public static TargetedRotationRescueOutcome TryImprove(
        CoreNestingV2Result baseline,
        NestingSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(baseline);

        var usageBySheet = baseline.Sheets.ToDictionary(sheet => sheet.Index, _ => 0);
        var placementCache = new Dictionary<PlacementCacheKey, CachedPlacement>();
        return TryImprove(baseline, settings, usageBySheet, placementCache, cancellationToken);
    }

    /// <summary>
    /// Finds the single best move from the highest-index used sheet onto any lower-index used
    /// sheet. Result is the best proposal that passes the acceptability gate, or the baseline if
    /// none does. The best safe proposal is also reported separately, whether it was accepted or
    /// not.
    /// </summary>
    private static TargetedRotationRescueOutcome TryImprove(
        CoreNestingV2Result baseline,
        NestingSettings settings,
        IReadOnlyDictionary<int, int> usageBySheet,
        Dictionary<PlacementCacheKey, CachedPlacement> placementCache,
        CancellationToken cancellationToken)
    {
        SheetInstance[] usedSheets = baseline.Sheets
            .Where(sheet => sheet.IsUsed)
            .OrderBy(sheet => sheet.Index)
            .ToArray();
        // A move needs both a source sheet and at least one other sheet to receive the part.
        if (usedSheets.Length < 2)
            return TargetedRotationRescueOutcome.NoCandidate(baseline);

        SheetInstance source = usedSheets[^1];
        SheetInstance[] targets = usedSheets[..^1];
        CoreNestingV2Result? bestProposal = null;
        CoreNestingV2Result? bestObservedResult = null;
        TargetedRotationMove? bestObservedMove = null;
        TargetedRotationMove? bestObservedProposalMove = null;
        int partsExamined = 0;
        int placementAttempts = 0;
        int placementSearches = 0;
        int placementCacheHits = 0;
        int feasiblePlacements = 0;

        // Larger parts are tried first; id and then original position break ties, so the order is
        // fixed. partIndex keeps the part's position in source.Placed from before sorting, because
        // WithoutPart removes by that position.
        foreach ((PlacedPart rawPart, int partIndex) in source.Placed
            .Select((part, index) => (part, index))
            .OrderByDescending(item => item.part.Area)
            .ThenBy(item => item.part.Candidate.Part.Id, StringComparer.Ordinal)
            .ThenBy(item => item.index)
            .ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An empty list means the part may not rotate, so it is skipped and not counted as
            // examined.
            IReadOnlyList<double> angles = RescueAnglesFor(rawPart.Candidate.Part, settings);
            if (angles.Count == 0)
                continue;

            partsExamined++;
            Candidate baseCandidate = rawPart.Candidate;
            SheetInstance sourceWithoutPart = WithoutPart(source, partIndex);

            foreach (SheetInstance target in targets)
            {
                // Cheap area pre-check: free area plus Eps must cover the part. For example, a 100
                // sheet with 70 placed leaves 30, which rejects a part of area 31 before any
                // geometry search.
                if (!target.Accepts(baseCandidate.Part) ||
                    target.Area - target.PlacedArea + Eps < rawPart.Area)
                {
                    continue;
                }

                long geometryVersion = baseCandidate.Part.GeometryVersion;
                long thicknessBits = BitConverter.DoubleToInt64Bits(baseCandidate.Part.Thickness);
                string material = baseCandidate.Part.MaterialKey;
                foreach (double angle in angles)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    placementAttempts++;
                    Candidate candidate = Candidate.Create(baseCandidate.Part, angle);
                    // The key holds no part id, so parts with the same geometry version, thickness
                    // bits and material share an entry at a given sheet, revision and angle. The
                    // revision comes from usageBySheet, which changes only between calls, when a
                    // move lands on that sheet.
                    var cacheKey = new PlacementCacheKey(
                        target.Index,
                        usageBySheet[target.Index],
                        geometryVersion,
                        thicknessBits,
                        material,
                        NormalizedAngleMicrodegrees(angle));
                    (double X, double Y)? placement;
                    if (placementCache.TryGetValue(cacheKey, out CachedPlacement cached))
                    {
                        placementCacheHits++;
                        // Failed searches are cached as well, so an angle that did not fit is not
                        // searched again while the sheet is unchanged.
                        placement = cached.Found ? (cached.X, cached.Y) : null;
                    }
                    else
                    {
                        placementSearches++;
                        placement = TryFindPlacement(candidate, target, settings, cancellationToken);
                        placementCache[cacheKey] = placement is { } value
                            ? new CachedPlacement(true, value.X, value.Y)
                            : new CachedPlacement(false, 0, 0);
                    }

                    if (placement is not { } resolvedPlacement)
                        continue;

                    // Adding to a clone leaves the baseline sheet, and any other proposal built
                    // from it, untouched.
                    SheetInstance destination = CloneSheet(target);
                    destination.Add(PlacedPart.Create(
                        candidate,
                        resolvedPlacement.X,
                        resolvedPlacement.Y));

                    CoreNestingV2Result proposal = WithSheets(
                        baseline,
                        source,
                        sourceWithoutPart,
                        destination);
                    // The multiset of part signatures on the sheets plus the unplaced parts must
                    // match the baseline, so the move neither lost nor duplicated a part.
                    if (!HaveSameFinalLayout(proposal, baseline))
                        continue;
                    if (!FinalLayoutSafety.Validate(proposal.Sheets, settings).IsSafe)
                        continue;

                    feasiblePlacements++;
                    int observedComparison = CoreNestingV2Quality.Compare(proposal, baseline);
                    var observedMove = new TargetedRotationMove(
                        rawPart.Candidate.Part.Id,
                        source.Index + 1,
                        target.Index + 1,
                        rawPart.Candidate.AngleDegrees,
                        angle,
                        resolvedPlacement.X,
                        resolvedPlacement.Y,
                        baseline.UsedSheetCount,
                        proposal.UsedSheetCount,
                        baseline.LastRecoverableRemnantArea,
                        proposal.LastRecoverableRemnantArea,
                        observedComparison);
                    // The best safe proposal is tracked here before the acceptability gate, so a
                    // failed rescue can still report its closest candidate.
                    if (bestObservedResult is null ||
                        CoreNestingV2Quality.Compare(proposal, bestObservedResult) > 0)
                    {
                        bestObservedResult = proposal;
                        bestObservedProposalMove = observedMove;
                    }

                    // Only proposals that pass the quality gate against the baseline can become
                    // the result. Among those, a later proposal replaces the current best only
                    // when Compare ranks it strictly higher, so ties keep the first one found.
                    if (!CoreNestingV2Quality.IsAcceptablePostImprovement(proposal, baseline))
                        continue;

                    if (bestProposal is null ||
                        CoreNestingV2Quality.Compare(proposal, bestProposal) > 0)
                    {
                        bestProposal = proposal;
                        bestObservedMove = observedMove;
                    }
                }
            }
        }

        return new TargetedRotationRescueOutcome(
            bestProposal ?? baseline,
            bestObservedResult,
            bestObservedMove,
            bestObservedProposalMove,
            partsExamined,
            placementAttempts,
            placementSearches,
            placementCacheHits,
            feasiblePlacements);
    }

    /// <summary>
    /// Applies up to <paramref name="maximumMoves"/> consecutive targeted moves
    /// from the last used sheet onto earlier sheets. The order is deterministic.
    /// </summary>
    public static TargetedRotationRescueSequenceOutcome TryImproveSequence(
        CoreNestingV2Result baseline,
        NestingSettings settings,
        int maximumMoves = int.MaxValue,
        CancellationToken cancellationToken = default)
    {
        // maximumMoves 0 is allowed and returns the baseline unchanged.
        ArgumentNullException.ThrowIfNull(baseline);
        if (maximumMoves < 0)
            throw new ArgumentOutOfRangeException(nameof(maximumMoves));

        // Fixed once at the start: the sequence keeps draining this sheet, identified by Index,
        // even as the result is rebuilt.
        SheetInstance? originalSource = baseline.Sheets
            .Where(sheet => sheet.IsUsed)
            .OrderBy(sheet => sheet.Index)
            .LastOrDefault();
        if (originalSource is null || baseline.UsedSheetCount < 2 || maximumMoves == 0)
            return TargetedRotationRescueSequenceOutcome.Unimproved(baseline, originalSource?.Index);

        CoreNestingV2Result current = baseline;
        var moves = new List<TargetedRotationMove>();
        CoreNestingV2Result? bestObservedResult = null;
        TargetedRotationMove? bestObservedMove = null;
        int partsExamined = 0;
        int placementAttempts = 0;
        int placementSearches = 0;
        int placementCacheHits = 0;
        int feasiblePlacements = 0;
        Dictionary<int, int> usageBySheet = baseline.Sheets.ToDictionary(
            sheet => sheet.Index,
            _ => 0);
        // Placement memoization covering a whole sequence, keyed by target sheet,
        // its revision (the number of moves accepted into it), part geometry and
        // angle. Only the resolved coordinate is stored on success.
        var placementCache = new Dictionary<PlacementCacheKey, CachedPlacement>();

        // Each pass accepts at most one move. For example, with maximumMoves 3, two accepted moves
        // followed by a failed third attempt end the loop with two moves, and the failed attempt
        // supplies the best-observed fields.
        while (moves.Count < maximumMoves)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SheetInstance? source = current.Sheets.FirstOrDefault(sheet =>
                sheet.Index == originalSource.Index);
            // Stops once the source sheet is no longer used, which means every part has been moved
            // off it.
            if (source is null || !source.IsUsed)
                break;

            TargetedRotationRescueOutcome attempt = TryImprove(
                current, settings, usageBySheet, placementCache, cancellationToken);
            partsExamined += attempt.PartsExamined;
            placementAttempts += attempt.PlacementAttempts;
            placementSearches += attempt.PlacementSearches;
            placementCacheHits += attempt.PlacementCacheHits;
            feasiblePlacements += attempt.FeasiblePlacements;
            // Best-observed data is recorded only from the attempt that fails. A sequence that
            // ends on the move limit or on an emptied source leaves it null.
            if (!attempt.Improved || attempt.AcceptedMove is null)
            {
                bestObservedResult = attempt.BestObservedProposal;
                bestObservedMove = attempt.BestObservedMove;
                break;
            }

            moves.Add(attempt.AcceptedMove);
            // Move sheet numbers are one-based (Index + 1), so subtracting 1 gives the dictionary
            // key. Raising the revision makes later lookups for that sheet miss the entries cached
            // before this part landed on it.
            usageBySheet[attempt.AcceptedMove.TargetSheetNumber - 1]++;
            current = attempt.Result;
        }

        bool emptiedSourceSheet = !current.Sheets.First(sheet =>
            sheet.Index == originalSource.Index).IsUsed;
        return new TargetedRotationRescueSequenceOutcome(
            current,
            bestObservedResult,
            bestObservedMove,
            moves,
            originalSource.Index + 1,
            emptiedSourceSheet,
            partsExamined,
            placementAttempts,
            placementSearches,
            placementCacheHits,
            feasiblePlacements);
    }

    /// <summary>
    /// Returns rotation angles to try, sorted and within [0, 360). Engine angles themselves appear
    /// only when import alignment adds them. Otherwise the list holds angles offset ±15, ±30 and
    /// ±45 degrees from each engine angle.
    /// </summary>
    public static IReadOnlyList<double> RescueAnglesFor(
        PartShape part,
        NestingSettings settings)
    {
        // No angles are produced when rotation steps are off, when grain locks the orientation, or
        // when the symmetry makes every rotation look the same.
        if (settings.AngleStepDegrees <= 0.0 ||
            part.GrainLocked ||
            part.Symmetry.IsFullyRotational)
        {
            return [];
        }

        double cycle = settings.UseSymmetryReduction
            ? part.Symmetry.DistinctSpanDegrees
            : 360.0;
        if (cycle <= 0.0)
            return [];

        CoreNestingV2RotationAnalysis analysis =
            CoreNestingV2RotationAnalyzer.Analyze(part, settings);
        // Duplicates are removed using the angle reduced into the symmetry cycle, while the stored
        // value stays in [0, 360). For example, with a cycle of 180, 345 reduces to 165, so a
        // later 165 is dropped.
        var seen = new HashSet<long>();
        var angles = new List<double>();

        // The import alignment angle and its three quarter-turns come first, so if an offset angle
        // lands on the same cycle position, the aligned angle is the one kept.
        if (analysis.UsesImportAlignment)
        {
            for (int step = 0; step < 4; step++)
            {
                double angle = Normalize360(
                    analysis.ImportAlignmentAngleDegrees + step * 90.0);
                if (seen.Add(NormalizedAngleMicrodegrees(
                    NormalizeForCycle(angle, cycle))))
                {
                    angles.Add(angle);
                }
            }
        }

        // Engine angles are sorted first, so which angle wins a duplicate does not depend on the
        // order AnglesFor returns them in.
        foreach (double baseline in PolygonNestingEngine.AnglesFor(part, settings)
            .OrderBy(angle => angle))
        {
            foreach (double offset in RescueOffsets)
            {
                double angle = Normalize360(baseline + offset);
                if (seen.Add(NormalizedAngleMicrodegrees(
                    NormalizeForCycle(angle, cycle))))
                {
                    angles.Add(angle);
                }
            }
        }

        return angles.OrderBy(angle => angle).ToArray();
    }

    /// <summary>
    /// Tries three placement searches in turn, each run only if the one before found nothing:
    /// no-fit-polygon, then contact points, then grid. Any position found must then pass a blocker
    /// check at the same clearance before it is returned.
    /// </summary>
    private static (double X, double Y)? TryFindPlacement(
        Candidate candidate,
        SheetInstance sheet,
        NestingSettings settings,
        CancellationToken cancellationToken)
    {
        // The sheet's cutting tool changes the settings, which sets both the clearance and the
        // grid step used below.
        settings = sheet.ApplyCuttingTool(settings);
        // A candidate whose rotated box is larger than the usable sheet area can never fit, so the
        // searches are skipped.
        if (candidate.Width > sheet.EffectiveWidth + Eps ||
            candidate.Height > sheet.EffectiveHeight + Eps)
        {
            return null;
        }

        double clearance = PolygonNestingEngine.SearchGap(settings);
        (double X, double Y)? placement = NfpPlacementSearch.Search(
            candidate,
            sheet,
            clearance,
            settings.AllowHoleNesting,
            true,
            cancellationToken,
            null);
        placement ??= PlacementSearch.SearchByContactPoints(
            candidate,
            sheet,
            clearance,
            settings.AllowHoleNesting,
            settings.ConcavityThreshold,
            cancellationToken,
            null);
        placement ??= PlacementSearch.Search(
            candidate,
            sheet,
            clearance,
            settings.GridStep,
            settings.AllowHoleNesting,
            settings.ConcavityThreshold,
            cancellationToken,
            null,
            settings.UseExactGridSearch,
            true);

        if (placement is null)
            return null;

        return sheet.FirstBlocker(
                candidate,
                placement.Value.X,
                placement.Value.Y,
                clearance,
                settings.AllowHoleNesting) is null
            ? placement
            : null;
    }

    /// <summary>
    /// Both sheets are found by Index rather than by list position. Only the list is copied, so
    /// sheets that were not replaced are the same objects as in the baseline.
    /// </summary>
    private static CoreNestingV2Result WithSheets(
        CoreNestingV2Result baseline,
        SheetInstance source,
        SheetInstance sourceWithoutPart,
        SheetInstance destination)
    {
        var sheets = new List<SheetInstance>(baseline.Sheets);
        int sourcePosition = sheets.FindIndex(sheet => sheet.Index == source.Index);
        int destinationPosition = sheets.FindIndex(
            sheet => sheet.Index == destination.Index);
        sheets[sourcePosition] = sourceWithoutPart;
        sheets[destinationPosition] = destination;
        return baseline with { Sheets = sheets };
    }

    /// <summary>
    /// Parts are re-added in their original order, so positions in Placed stay the same in the
    /// copy.
    /// </summary>
    private static SheetInstance CloneSheet(SheetInstance sheet)
    {
        SheetInstance clone = EmptyCopy(sheet);
        foreach (PlacedPart part in sheet.Placed)
            clone.Add(part);
        return clone;
    }

    /// <summary>
    /// placedIndex is a position in sheet.Placed. Every other part keeps its relative order.
    /// </summary>
    private static SheetInstance WithoutPart(SheetInstance sheet, int placedIndex)
    {
        SheetInstance clone = EmptyCopy(sheet);
        for (int i = 0; i < sheet.Placed.Count; i++)
        {
            if (i == placedIndex)
                continue;
            PlacedPart part = sheet.Placed[i];
            clone.Add(part);
        }
        return clone;
    }

    private static SheetInstance EmptyCopy(SheetInstance sheet) =>
        DeferredSheetStock.Clone(sheet);

    private static bool HaveSameFinalLayout(
        CoreNestingV2Result left,
        CoreNestingV2Result right)
    {
        // Both sequences are sorted by ordinal comparison, so which sheet a part sits on does not
        // matter, but the count of each signature does.
        return FinalLayoutSignatures(left).SequenceEqual(FinalLayoutSignatures(right));
    }

    private static IEnumerable<string> FinalLayoutSignatures(CoreNestingV2Result result)
    {
        return result.Sheets
            .SelectMany(sheet => sheet.Placed)
            .Select(part => OperationSignature(part.Candidate.Part))
            .Concat(result.Unplaced.Select(OperationSignature))
            .OrderBy(value => value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Thickness is written as its raw bits, so the signature is exact and does not depend on
    /// culture formatting or rounding.
    /// </summary>
    private static string OperationSignature(PartShape part) =>
        $"{part.Id}|{part.GeometryVersion}|{BitConverter.DoubleToInt64Bits(part.Thickness)}|{part.MaterialKey}";

    private static double Normalize360(double angleDegrees)
    {
        // In C# the % operator keeps the sign of the left operand, so -15 % 360 gives -15, and
        // adding 360 turns it into 345.
        double normalized = angleDegrees % 360.0;
        return normalized < 0.0 ? normalized + 360.0 : normalized;
    }

    private static double NormalizeForCycle(double angleDegrees, double cycle)
    {
        // Reduces into [0, cycle): for example, 345 with a cycle of 90 gives 75.
        double normalized = Normalize360(angleDegrees) % cycle;
        return normalized < 0.0 ? normalized + cycle : normalized;
    }

    /// <summary>
    /// Rounds to whole microdegrees so that angles differing only by float noise produce the same
    /// key.
    /// </summary>
    private static long NormalizedAngleMicrodegrees(double angleDegrees) =>
        (long)Math.Round(angleDegrees * 1_000_000.0);

    /// <summary>
    /// The value keys the placement cache. SheetRevision is the number of moves accepted onto that
    /// sheet during the current sequence.
    /// </summary>
    private readonly record struct PlacementCacheKey(
        int SheetIndex,
        int SheetRevision,
        long GeometryVersion,
        long ThicknessBits,
        string MaterialKey,
        long Angle);

    /// <summary>
    /// When Found is false, X and Y are 0 and are not used.
    /// </summary>
    private readonly record struct CachedPlacement(bool Found, double X, double Y);
}
