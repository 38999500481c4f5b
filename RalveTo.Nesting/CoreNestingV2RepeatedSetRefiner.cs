/*
 * Tries to replace a nesting result for a batch of equal-quantity, distinct parts with one
 * repeated layout: one copy of each part is nested onto a single sheet, and that layout is
 * replayed once per copy. IsCandidate gates the attempt by part count, quantities and how closely
 * one set's area fills a sheet. Apply then runs the production pipeline on a one-each set and
 * checks the single sheet with ValidateSheets and HasNoOverlap. It replays the captured pattern
 * and keeps the replay only when the quality check accepts it over the original. Timing and search
 * counters from the extra run are added whether or not the replay wins.
 */
using System.Diagnostics;
using Clipper2Lib;
using RalveTo.Core;
using static RalveTo.Nesting.PatternBatchResearch;

namespace RalveTo.Nesting;

internal static class CoreNestingV2RepeatedSetRefiner
{
    /// <summary>
    /// Setting this variable to "0" disables the refinement when Apply gets no explicit enabled
    /// flag; any other value, or no variable, leaves it on.
    /// </summary>
    internal const string EnvironmentVariable = "VECTONEST_REPEATED_SET_REFINEMENT";

    internal static bool IsCandidate(
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings)
    {
        // Requires 2 to 16 parts that all share one quantity of at least 2, at most 600 pieces in
        // total, and pairwise distinct outlines. The outline-to-index map in Apply depends on the
        // outlines being distinct. The shared quantity may not exceed the first sheet's usable
        // instances.
        if (parts.Count < 2 || parts.Count > 16 || parts[0].Quantity < 2 ||
            parts.Any(part => part.Quantity != parts[0].Quantity) ||
            parts.Sum(part => (long)part.Quantity) > 600 ||
            PatternBatchResearch.UnsupportedReason(parts, sheets, settings) is null ||
            parts.Select(part => part.Outline).Distinct().Count() != parts.Count ||
            parts[0].Quantity > Math.Min(sheets[0].Quantity, settings.MaxSheetInstances))
        {
            return false;
        }

        // One set must cover between 90% and 100% of the first sheet's area; for example, a 1000
        // by 500 sheet accepts set areas from 450000 to 500000.
        var setArea = parts.Sum(part => part.Area);
        var sheetArea = sheets[0].Width * sheets[0].Height;
        return double.IsFinite(setArea) && sheetArea > 0d &&
               setArea >= .9 * sheetArea && setArea <= sheetArea;
    }

    internal static CoreNestingV2Result Apply(
        CoreNestingV2Result original,
        IReadOnlyList<PartShape> parts,
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings,
        CancellationToken cancellationToken,
        bool allowRotatedCandidates,
        NestingPerformanceMode mode,
        bool? enabled = null)
    {
        if (!(enabled ?? !string.Equals(
                Environment.GetEnvironmentVariable(EnvironmentVariable), "0",
                StringComparison.OrdinalIgnoreCase)) || !IsCandidate(parts, sheets, settings))
        {
            return original;
        }

        var copies = parts[0].Quantity;
        // There is nothing to gain when every required part is already placed on no more sheets
        // than there are copies, which is the sheet count the repeated layout would use.
        if (original.UnplacedRequiredCount == 0 && original.UsedSheetCount <= copies)
        {
            return original;
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var _ = NestingWorkContext.Phase("repeated-set");
        var sw = Stopwatch.StartNew();
        // Nests one copy of each part; the resulting pattern is usable only when it fits entirely
        // on one sheet.
        var ordinary = CoreNestingV2ProductionPipeline.Run(
            parts.Select(part => part.With(1)).ToArray(), sheets, settings, cancellationToken,
            allowRotatedCandidates, true, mode);
        var result = original;
        if (ordinary.Result.UsedSheetCount == 1 && ordinary.Result.Unplaced.Count == 0 &&
            ordinary.Result.PlacedCount == parts.Count)
        {
            // Maps each outline to its part index for validation and pattern capture; because
            // outlines are distinct, ToDictionary sees no duplicate keys.
            var counts = parts.Select((part, index) => (part.Outline, index)).ToDictionary(
                item => item.Outline, item => item.index);
            PatternBatchResearch.ValidateSheets(
                ordinary.Result.Sheets, counts, parts.Select(_ => 1).ToArray(), settings, false,
                useTargetedRotationRescue: ordinary.SearchOptions.UseTargetedRotationRescue);
            var sheet = ordinary.Result.Sheets.Single(item => item.IsUsed);
            if (HasNoOverlap(sheet))
            {
                var pattern = PatternBatchResearch.CapturePattern(sheet, counts, parts.Count);
                // Replays the captured one-set pattern once per copy, limited to the sheet
                // instances available.
                var pack = PatternBatchResearch.ReplayRuns(
                    [new Run([pattern], copies)], parts.ToArray(), sheets[0], settings,
                    Math.Min(sheets[0].Quantity, settings.MaxSheetInstances), cancellationToken);
                // Validates the replayed sheets against the full required quantities rather than
                // one of each.
                PatternBatchResearch.ValidateSheets(
                    pack, counts, parts.Select(part => part.Quantity).ToArray(), settings, false,
                    useTargetedRotationRescue: ordinary.SearchOptions.UseTargetedRotationRescue);
                var candidateResult = original with
                {
                    Sheets = pack, Unplaced = Array.Empty<PartShape>(),
                    UseVerifiedRemnantMetrics = true, RepeatedSetCopies = copies,
                    WinningSequenceName = $"repeated-set-{copies}:{ordinary.Result.WinningSequenceName}"
                };
                // The replay replaces the original only when the quality check accepts it;
                // otherwise result stays as the original.
                if (CoreNestingV2Quality.IsAcceptablePostImprovement(candidateResult, original))
                {
                    result = candidateResult;
                    NestingRunProtection.CaptureActive(pack, "repeated-set", true);
                }
            }
        }

        sw.Stop();
        // The extra pipeline run's time and counters are added even when the candidate was
        // rejected, because that work was still spent.
        return result with
        {
            TotalElapsed = original.TotalElapsed + sw.Elapsed,
            EngineElapsed = original.EngineElapsed + sw.Elapsed,
            RepeatedSetRefinementElapsed = sw.Elapsed,
            SequencesTried = original.SequencesTried + ordinary.Result.SequencesTried,
            CandidateChecks = original.CandidateChecks + ordinary.Result.CandidateChecks,
            NfpSearches = original.NfpSearches + ordinary.Result.NfpSearches,
            NfpHits = original.NfpHits + ordinary.Result.NfpHits,
            Workload = original.Workload.Add(ordinary.Result.Workload)
        };
    }

    private static bool HasNoOverlap(SheetInstance sheet)
    {
        // For each placed part, builds its outline and holes shifted from part-local to
        // sheet-local coordinates, using the part's MinX and MinY and the sheet origin.
        var paths = sheet.Placed.Select(part => new PathsD(
            new[] { part.Candidate.Outline }.Concat(
                        part.Candidate.Holes.Select(hole => hole.Points)).Select(
                points => new PathD(points.Select(
                    p => new PointD(
                        p.X + part.MinX - sheet.OriginX,
                        p.Y + part.MinY - sheet.OriginY)))))).ToArray();
        for (var a = 0; a < paths.Length; a++)
        {
            for (var b = a + 1; b < paths.Length; b++)
            {
                // Under EvenOdd a hole removes its area, so a part lying inside another part's
                // hole does not intersect it. Any pair sharing more than 1e-6 area, computed at 6
                // decimal places, counts as an overlap.
                if (Math.Abs(Clipper.Area(Clipper.Intersect(
                        paths[a], paths[b], FillRule.EvenOdd, 6))) > 1e-6)
                {
                    return false;
                }
            }
        }

        return true;
    }
}
