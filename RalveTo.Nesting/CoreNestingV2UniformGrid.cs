using System.Diagnostics;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Lays parts out in one uniform grid, row by row from each sheet's usable corner, at the single
/// angle that fits most cells on the first accepting sheet. With pairing, every second column is
/// turned a further 180 degrees so neighbouring copies form pairs.
/// </summary>
internal static class CoreNestingV2UniformGrid
{
    /// <summary>
    /// Grids the unplaced parts of <paramref name="seed"/> on the sheets of the source. Reserved
    /// stock is materialised as soon as one of its sheets is used.
    /// </summary>
    internal static CoreNestingV2Result Apply(
        CoreNestingV2Result seed,
        CoreNestingV2SheetSource sheetSource,
        NestingSettings settings,
        CancellationToken cancellationToken,
        bool pairingAllowed)
    {
        return Apply(seed, sheetSource, settings, cancellationToken, pairingAllowed, promoteReservedSources: true);
    }

    /// <summary>
    /// Grids every required part of a result that holds one part geometry only, and keeps the grid
    /// when it is strictly better under the constraint policy. Results with optional parts or a
    /// continued layout are returned unchanged.
    /// </summary>
    internal static CoreNestingV2Result TryImproveWithWholeSheetUniformGrid(
        CoreNestingV2Result result,
        CoreNestingV2SheetSource sheetSource,
        NestingSettings settings,
        CancellationToken cancellationToken,
        bool promoteReservedSources)
    {
        // The grid fills cells in queue order, so the parts go in the engine's priority order with
        // each priority group together; the layout order would split groups across sheets.
        var parts = PriorityGroupingEngine.BuildGroupedSequence(result.Sheets
            .SelectMany(sheet => sheet.Placed.Select(placed => placed.Candidate.Part))
            .Concat(result.Unplaced).ToArray(), static _ => 0.0).ToArray();
        if (sheetSource.IsContinuation ||
            parts.Length < 2 ||
            parts.Any(part => part.IsOptional || part.GeometryVersion != parts[0].GeometryVersion))
        {
            return result;
        }

        var watch = Stopwatch.StartNew();
        var grid = Apply(
            result with { Sheets = Array.Empty<SheetInstance>(), Unplaced = parts },
            sheetSource,
            settings,
            cancellationToken,
            pairingAllowed: false,
            promoteReservedSources);
        var accepted = CoreNestingV2ConstraintPolicy.IsStrictlyBetter(grid, result);
        return (accepted ? result with { Sheets = grid.Sheets, Unplaced = grid.Unplaced } : result) with
        {
            UniformGridAttempted = true,
            UniformGridAccepted = accepted,
            UniformGridAngleDegrees = grid.UniformGridAngleDegrees,
            UniformGridElapsed = watch.Elapsed,
            BeforeUniformGridPlacedCount = result.PlacedCount,
            BeforeUniformGridUsedSheetCount = result.UsedSheetCount,
            BeforeUniformGridWasteArea = result.WasteArea,
            BeforeUniformGridRemnantArea = result.LastRecoverableRemnantArea
        };
    }

    private static CoreNestingV2Result Apply(
        CoreNestingV2Result seed,
        CoreNestingV2SheetSource sheetSource,
        NestingSettings settings,
        CancellationToken cancellationToken,
        bool pairingAllowed,
        bool promoteReservedSources)
    {
        var watch = Stopwatch.StartNew();
        var sheets = sheetSource.Create();
        var remaining = new Queue<PartShape>(seed.Unplaced);
        var gap = PolygonNestingEngine.SearchGap(settings);
        var checks = 0;
        var pairs = 0;
        var angle = 0.0;
        if (remaining.Count > 0)
        {
            var first = remaining.Peek();
            var pairing = pairingAllowed && !first.GrainLocked;
            var layoutSheet = sheets.FirstOrDefault(sheet => sheet.Accepts(first));
            angle = layoutSheet is null
                ? 0.0
                : PolygonNestingEngine.AnglesFor(first, settings)
                    .OrderByDescending(option => Capacity(first, option, layoutSheet, gap))
                    .First();
            for (var sheetIndex = 0; sheetIndex < sheets.Count && remaining.Count > 0; sheetIndex++)
            {
                var sheet = sheets[sheetIndex];
                if (!sheet.Accepts(remaining.Peek()))
                {
                    continue;
                }

                var sheetGap = sheet.SearchGap(gap);
                var (cellWidth, cellHeight) = Cell(remaining.Peek(), angle, sheetGap);
                for (var y = sheet.MinY; y + cellHeight - sheetGap <= sheet.MinY + sheet.EffectiveHeight + 1e-7 && remaining.Count > 0; y += cellHeight)
                {
                    var column = 0;
                    for (var x = sheet.MinX; x + cellWidth - sheetGap <= sheet.MinX + sheet.EffectiveWidth + 1e-7 && remaining.Count > 0; x += cellWidth, column++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var part = remaining.Peek();
                        var turned = pairing && column % 2 == 1;
                        var candidate = Candidate.Create(part, turned ? angle + 180.0 : angle);
                        checks++;
                        if (!sheet.Accepts(part) ||
                            x + candidate.Width > sheet.MinX + sheet.EffectiveWidth + 1e-7 ||
                            y + candidate.Height > sheet.MinY + sheet.EffectiveHeight + 1e-7 ||
                            sheet.FirstBlocker(candidate, x, y, gap, settings.AllowHoleNesting) is not null)
                        {
                            continue;
                        }

                        sheet.Add(PlacedPart.Create(candidate, x, y));
                        remaining.Dequeue();
                        if (turned)
                        {
                            pairs++;
                        }
                    }
                }

                // The next sheets of a used stock row are made real whether or not reserved sources
                // are promoted; otherwise the grid never reaches a job's second sheet.
                if (sheet.IsUsed)
                {
                    DeferredSheetStock.Reify(sheets);
                }
            }
        }

        watch.Stop();
        return new CoreNestingV2Result(
            sheets,
            remaining.ToArray(),
            watch.Elapsed,
            watch.Elapsed,
            checks,
            0,
            0,
            seed.CacheProfile)
        {
            WorkloadPolicy = seed.WorkloadPolicy,
            FixedSequenceAttempts = seed.FixedSequenceAttempts,
            Workload = CoreNestingV2WorkloadSnapshot.Create(
                (CoreNestingV2WorkUnit.PlacementCandidateCheck, checks)),
            PairPlacements = pairs,
            UniformGridAngleDegrees = angle
        };
    }

    private static (double Width, double Height) Cell(PartShape part, double angle, double gap)
    {
        var candidate = Candidate.Create(part, angle);
        return (candidate.Width + gap, candidate.Height + gap);
    }

    private static long Capacity(PartShape part, double angle, SheetInstance sheet, double gap)
    {
        var sheetGap = sheet.SearchGap(gap);
        var (width, height) = Cell(part, angle, sheetGap);
        return (long)Math.Floor((sheet.EffectiveWidth + sheetGap) / width) *
            (long)Math.Floor((sheet.EffectiveHeight + sheetGap) / height);
    }
}
