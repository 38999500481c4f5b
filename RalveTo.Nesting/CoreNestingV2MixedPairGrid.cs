/*
 * Tries to shrink a finished layout spread over several sheets. Parts that share a geometry
 * version and cover more than half the total area are grid-packed as pairs onto fewer sheets, then
 * the other parts are moved into those sheets. Apply runs a chain of gates and returns the input
 * untouched while they fail. Once the timer starts, each normal return goes through Finish, which
 * records metrics with a reason string and adds the elapsed time.
 */
using System.Text;
using RalveTo.Core;
namespace RalveTo.Nesting;

/// <summary>
/// Grid release for a repeated pair group placed beside the remaining non-repeated parts.
/// </summary>
internal static class CoreNestingV2MixedPairGrid
{
    /// <summary>
    /// An unset variable gives null, which never equals the fixed string, so the feature stays on
    /// unless the trimmed value matches that string, ignoring case.
    /// </summary>
    internal static bool Enabled =>
        !string.Equals(
            Environment.GetEnvironmentVariable(
                Encoding.ASCII.GetString([75, 92, 89, 3, 9, 11, 12, 75, 92, 21, 22, 23, 26])
            )?.Trim(),
            Encoding.ASCII.GetString([70, 75, 82, 75]),
            StringComparison.OrdinalIgnoreCase
        );

    internal static CoreNestingV2Result Apply(
        CoreNestingV2Result result,
        IReadOnlyList<SheetDefinition> sourceSheets,
        NestingSettings settings,
        CancellationToken cancellationToken
    )
    {
        var current = result;
        // Only fully placed layouts on two or more sheets, with no repeated-set copies and with
        // part pairing on, are worth collapsing.
        if (
            current.Unplaced.Count != 0
            || current.UsedSheetCount <= 1
            || current.RepeatedSetCopies != 0
            || !settings.UsePartPairing
        )
        {
            return current;
        }

        var parts = current
            .Sheets.SelectMany(d => d.Placed)
            .Select(d => d.Candidate.Part)
            .ToArray();
        // Three parts are the least that allow a group of two or more plus at least one other
        // part.
        if (parts.Length < 3)
        {
            return current;
        }

        var first = parts[0];
        // All parts must be mandatory and ungrouped, and match the first part's priority,
        // thickness and material, so they may share any sheet.
        if (parts.Any(b => b.IsOptional || b.PriorityGroup.Length != 0 || b.Priority != first.Priority
                          || b.Thickness != first.Thickness || b.MaterialKey != first.MaterialKey))
        {
            return current;
        }

        var totalArea = parts.Sum(d => d.Area);
        // The group needs two or more members, must not be every part, and must exceed half the
        // area; e.g. areas 4, 4 and 3 with the two 4s alike give 8 > 5.5.
        var repeatedGroup = parts
            .GroupBy(d => d.GeometryVersion)
            .FirstOrDefault(b => b.Count() >= 2 && b.Count() < parts.Length
                                 && b.Sum(d => d.Area) > totalArea / 2);
        if (repeatedGroup is null)
        {
            return current;
        }

        cancellationToken.ThrowIfCancellationRequested();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var repeated = repeatedGroup.ToArray();
        // Reference equality keeps distinct instances with equal values apart. The others are
        // sorted largest first, with an ordinal Id tiebreak for a stable order.
        var members = new HashSet<PartShape>(repeated, ReferenceEqualityComparer.Instance);
        var remaining = parts
            .Where(d => !members.Contains(d))
            .OrderByDescending(d => d.Area)
            .ThenBy(d => d.Id, StringComparer.Ordinal)
            .ToArray();
        // A scratch result holding only the repeated parts, with the current workload policy, is
        // what the uniform grid packs.
        var pairOptions = new CoreNestingV2Result(
            Array.Empty<SheetInstance>(),
            repeated,
            TimeSpan.Zero,
            TimeSpan.Zero,
            0,
            0,
            0,
            new GeometryCacheProfile(
                new GeometryCacheUsage(0, 0),
                new GeometryCacheUsage(0, 0),
                new GeometryCacheUsage(0, 0),
                new GeometryCacheUsage(0, 0)
            )
        )
        {
            WorkloadPolicy = current.WorkloadPolicy,
        };
        var pairCandidate = CoreNestingV2UniformGrid.Apply(
            pairOptions,
            CoreNestingV2SheetSource.Create(sourceSheets, settings),
            settings,
            cancellationToken,
            true
        );
        // The grid must place every repeated part, make at least one pair and use fewer sheets
        // than now, or the original stands.
        if (
            pairCandidate.Unplaced.Count != 0
            || pairCandidate.PairPlacements == 0
            || pairCandidate.UsedSheetCount >= current.UsedSheetCount
        )
        {
            return Finish(current, current, repeated, remaining, watch, "directly-collapsed");
        }

        var usedSheets = pairCandidate
            .Sheets.Where(d => d.IsUsed)
            .OrderByDescending(d => d.Priority)
            .ThenBy(d => d.Index)
            .ToArray();
        // If the used sheets' combined area is below the total part area, allowing 1e-7, the other
        // parts cannot fit, so evacuation is skipped.
        if (usedSheets.Sum(d => d.EffectiveWidth * d.EffectiveHeight) + 1e-7 < totalArea)
        {
            return Finish(current, current, repeated, remaining, watch, "incomplete-area");
        }

        // One part that cannot be moved into the pair sheets abandons the whole attempt.
        foreach (var part in remaining)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (LastSheetRepairEvacuation.Apply(part, usedSheets, settings, cancellationToken))
            {
                continue;
            }
            return Finish(current, current, repeated, remaining, watch, "evacuation-failed");
        }

        // Placement counters this layout does not produce are zeroed and diagnostics cleared, so
        // the stats describe the grid layout.
        var polished = current with
        {
            Sheets = pairCandidate.Sheets,
            WinningSequenceName = "RepeatedPairMixedGrid",
            NewSheetSelections = pairCandidate.NewSheetSelections,
            PairPlacements = pairCandidate.PairPlacements,
            FourPartPairPlacements = 0,
            HolePlacements = 0,
            ConcavityPlacements = 0,
            AdaptivePairPlacements = 0,
            AdaptiveAnglePlacements = 0,
            NewSheetRepairUsedByWinner = false,
            FourPartLayoutAccepted = false,
            PlacementDiagnostics = null,
        };
        // IEEERemainder folds angle differences into about ±180, so allowed 270 against placed −90
        // gives 360, remainder 0, and passes.
        var safe = polished.UsedSheetCount < current.UsedSheetCount
                   && SheetRuinRepack.SameInventory(current.Sheets, polished.Sheets)
                   && polished.Sheets.SelectMany(d => d.Placed).All(
                       p => CoreNestingV2RotationAnalyzer.Analyze(p.Candidate.Part, settings).AllowedAngles.Any(
                           a => Math.Abs(Math.IEEERemainder(a - p.Candidate.AngleDegrees, 360)) < 1e-7))
                   && CoreNestingV2ConstraintPolicy.CanApplyBalancing(current, polished)
                   && FinalLayoutSafety.Validate(polished.Sheets, settings).IsSafe;
        return Finish(safe ? polished : current, current, repeated, remaining, watch, safe ? "accepted" : "candidate-unsafe");
    }

    private static CoreNestingV2Result Finish(
        CoreNestingV2Result result,
        CoreNestingV2Result current,
        PartShape[] repeated,
        PartShape[] remaining,
        System.Diagnostics.Stopwatch watch,
        string reason
    )
    {
        // Times are added to current's totals, which polished also copied, so an accepted result
        // is not counted twice.
        watch.Stop();
        return result with
        {
            MixedPairGrid = new MixedPairGridMetrics(
                !ReferenceEquals(result, current),
                repeated.Length,
                remaining.Length,
                current.UsedSheetCount,
                result.UsedSheetCount,
                watch.Elapsed.TotalSeconds,
                reason
            ),
            TotalElapsed = current.TotalElapsed + watch.Elapsed,
            EngineElapsed = current.EngineElapsed + watch.Elapsed,
            PostImprovementElapsed = current.PostImprovementElapsed + watch.Elapsed,
        };
    }
}
