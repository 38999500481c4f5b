/*
 * Supports an improvement pass over a finished nesting result. It can move one placed part from
 * its sheet to another sheet, search a sheet for a compact spot for a shape, and rebuild sheets
 * and results without changing the inputs. It also measures the clearance between parts, subtracts
 * two snapshots of operation timings, and builds distinct part orderings for recompaction.
 * RepositionPart drives a move: it trims the source sheet, tries each other sheet in index order,
 * asks FindCompactPosition for a spot on a copy of that sheet, and returns a new result with both
 * sheets swapped in. Result copies use `with` over a newly built sheet list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static partial class CoreNestingV2PostImprover
{
    /// <summary>
    /// Returns null when the sheet number is unknown, the placement index is out of range, or no
    /// other sheet can take the part. The search is first-fit: the lowest-indexed sheet that
    /// accepts the part and yields a position wins, even if a later sheet would give a better spot.
    /// </summary>
    private static CoreNestingV2Result? RepositionPart(
        CoreNestingV2Result result,
        int sourceSheetNumber,
        int placementIndex,
        NestingSettings settings,
        CancellationToken cancellationToken,
        CoreNestingV2ResolvedWorkloadPolicy workloadPolicy)
    {
        var source = result.Sheets.FirstOrDefault(sheet => sheet.Index == sourceSheetNumber);
        if (source == null || placementIndex < 0 || placementIndex >= source.Placed.Count)
        {
            return null;
        }

        var part = source.Placed[placementIndex];
        // The trimmed source is built once, before the loop, and reused for whichever target
        // succeeds.
        var trimmedSource = WithoutPlacement(source, placementIndex);
        foreach (var originalTarget in result.Sheets
                     .Where(sheet => sheet.Index != sourceSheetNumber)
                     .OrderBy(sheet => sheet.Index))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!originalTarget.Accepts(part.Candidate.Part))
            {
                continue;
            }

            // The search and the Add happen on the copy from CloneSheet, so a target that fails
            // leaves originalTarget as it was.
            var trimmedTarget = CloneSheet(originalTarget);
            var placement = FindCompactPosition(
                part.Candidate.Part,
                trimmedTarget,
                settings,
                cancellationToken,
                workloadPolicy);
            if (placement == null)
            {
                continue;
            }

            // placement.Candidate carries the rotation that FindCompactPosition chose, not the
            // part's original angle.
            trimmedTarget.Add(PlacedPart.Create(
                placement.Candidate,
                placement.X,
                placement.Y));
            var sheets = new List<SheetInstance>(result.Sheets);
            var sourceIndex = sheets.FindIndex(sheet => sheet.Index == sourceSheetNumber);
            var targetIndex = sheets.FindIndex(sheet => sheet.Index == originalTarget.Index);
            if (sourceIndex < 0 || targetIndex < 0)
            {
                return null;
            }

            sheets[sourceIndex] = trimmedSource;
            sheets[targetIndex] = trimmedTarget;
            // Only Sheets changes in the copied result; every other member of the record is
            // carried over as is.
            return result with { Sheets = sheets };
        }

        return null;
    }

    /// <summary>
    /// Works in two stages. First it gathers candidates from Positions for every allowed angle and
    /// keeps only those inside the sheet and free of blockers. If none survive, it falls back to
    /// PlacementSearch.Search, trying angles in ascending order and stopping at the first angle
    /// that yields coordinates. Returns null if both stages find nothing.
    /// </summary>
    private static Placement? FindCompactPosition(
        PartShape shape,
        SheetInstance target,
        NestingSettings settings,
        CancellationToken cancellationToken,
        CoreNestingV2ResolvedWorkloadPolicy workloadPolicy)
    {
        // From here on, spacing, rotations and collision checks use the sheet's tool-adjusted
        // settings, not the caller's.
        settings = target.ApplyCuttingTool(settings);
        if (!target.Accepts(shape))
        {
            return null;
        }

        var spacing = PolygonNestingEngine.SearchGap(settings);
        var compact = new List<CompactPlacement>();
        foreach (var angle in CoreNestingV2RotationAnalyzer
                     .Analyze(shape, settings)
                     .AllowedAngles
                     .OrderBy(angle => angle))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = Candidate.Create(shape, angle);
            // Rotations whose bounding size exceeds the usable sheet are skipped before any
            // positions are generated. For example, a candidate 600 wide on a sheet with 500
            // effective width is skipped. The fallback loop below does not apply this size filter.
            if (candidate.Width > target.EffectiveWidth ||
                candidate.Height > target.EffectiveHeight)
            {
                continue;
            }

            foreach (var coordinates in Positions(
                         candidate,
                         target,
                         spacing,
                         settings,
                         cancellationToken,
                         preferSelfNesting: true,
                         maximumCompactCandidates: MaximumCompactCandidates,
                         workloadPolicy: workloadPolicy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsCandidatePositionInsideSheet(candidate, coordinates.X, coordinates.Y, target))
                {
                    continue;
                }

                var collision = target.FirstBlocker(candidate, coordinates.X, coordinates.Y, spacing, settings.AllowHoleNesting);
                if (collision != null)
                {
                    continue;
                }

                compact.Add(CompactPlacement.Create(
                    target,
                    candidate,
                    coordinates.X,
                    coordinates.Y));
            }
        }

        // The fallback is used only when the compact stage found nothing. Because it breaks at the
        // first hit, it contributes at most one entry.
        if (compact.Count == 0)
        {
            foreach (var angle in CoreNestingV2RotationAnalyzer
                         .Analyze(shape, settings)
                         .AllowedAngles
                         .OrderBy(angle => angle))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var candidate = Candidate.Create(shape, angle);
                var coordinates = PlacementSearch.Search(
                    candidate,
                    target,
                    spacing,
                    settings.GridStep,
                    settings.AllowHoleNesting,
                    settings.ConcavityThreshold,
                    cancellationToken,
                    null,
                    settings.UseExactGridSearch,
                    true);
                if (coordinates == null)
                {
                    continue;
                }

                compact.Add(CompactPlacement.Create(
                    target,
                    candidate,
                    coordinates.Value.X,
                    coordinates.Value.Y));
                break;
            }
        }

        // Prefers the highest AreaRatio. Ties go to more contact, then a smaller largest extent,
        // then a larger smallest extent, then more free area. Lowest Y and then lowest X settle
        // any remaining tie, so the choice is deterministic.
        var best = compact
            .OrderByDescending(value => value.AreaRatio)
            .ThenByDescending(value => value.ContactRatio)
            .ThenBy(value => value.MaximumExtent)
            .ThenByDescending(value => value.MinimumExtent)
            .ThenByDescending(value => value.FreeAreaRatio)
            .ThenBy(value => value.Y)
            .ThenBy(value => value.X)
            .FirstOrDefault();
        return best == null
            ? null
            : new Placement(target, best.Candidate, best.X, best.Y);
    }

    /// <summary>
    /// Keeps the remaining parts in their original order. An index outside the range drops nothing
    /// and yields a full copy.
    /// </summary>
    private static SheetInstance WithoutPlacement(
        SheetInstance source,
        int placementIndex)
    {
        var sheet = CreateEmptyCopy(source);
        for (var index = 0; index < source.Placed.Count; index++)
        {
            if (index == placementIndex)
            {
                continue;
            }

            var placed = source.Placed[index];
            sheet.Add(placed);
        }

        return sheet;
    }

    /// <summary>
    /// If no sheet has the given number, the list is left unchanged, but a new result is still
    /// returned.
    /// </summary>
    private static CoreNestingV2Result WithSheet(
        CoreNestingV2Result result,
        int sheetNumber,
        SheetInstance replacement)
    {
        var sheets = new List<SheetInstance>(result.Sheets);
        var index = sheets.FindIndex(sheet => sheet.Index == sheetNumber);
        if (index >= 0)
        {
            sheets[index] = replacement;
        }

        return result with { Sheets = sheets };
    }

    /// <summary>
    /// Treats both lists as cumulative counters and returns the growth per operation. For example,
    /// after = 12 calls and 300 ms, before = 10 calls and 250 ms, giving 2 calls and 50 ms.
    /// Operations with no new calls and no new time are dropped. Operations present only in before
    /// are ignored. A null list on either side yields an empty list.
    /// </summary>
    private static IReadOnlyList<EngineOperationTiming> DifferenceOperationTimings(
        IReadOnlyList<EngineOperationTiming>? before,
        IReadOnlyList<EngineOperationTiming>? after)
    {
        if (before == null || after == null)
        {
            return Array.Empty<EngineOperationTiming>();
        }

        var result = new List<EngineOperationTiming>(after.Count);
        foreach (var afterTiming in after)
        {
            var beforeTiming = before.FirstOrDefault(candidate =>
                candidate.Operation == afterTiming.Operation);
            var calls = afterTiming.Calls - beforeTiming.Calls;
            var elapsed = afterTiming.Elapsed - beforeTiming.Elapsed;
            if (calls > 0 || elapsed > TimeSpan.Zero)
            {
                result.Add(new EngineOperationTiming(
                    afterTiming.Operation,
                    calls,
                    elapsed));
            }
        }

        return result;
    }

    /// <summary>
    /// Measures the gap between axis-aligned bounding boxes. On an axis where the boxes overlap,
    /// the gap counts as 0. For example, a part with MaxX 100 and a neighbor with MinX 130,
    /// overlapping in Y, gives dx 30, dy 0, distance 30. A diagonal gap with dx 3 and dy 4 gives 5.
    /// </summary>
    private static double DistanceToNeighbor(
        SheetInstance sheet,
        int placementIndex)
    {
        var part = sheet.Placed[placementIndex];
        var minimum = double.PositiveInfinity;
        for (var index = 0; index < sheet.Placed.Count; index++)
        {
            if (index == placementIndex)
            {
                continue;
            }

            var neighbor = sheet.Placed[index];
            var dx = Math.Max(
                0,
                Math.Max(neighbor.MinX - part.MaxX, part.MinX - neighbor.MaxX));
            var dy = Math.Max(
                0,
                Math.Max(neighbor.MinY - part.MaxY, part.MinY - neighbor.MaxY));
            minimum = Math.Min(minimum, Math.Sqrt(dx * dx + dy * dy));
        }

        // A sheet holding only this part has no neighbor and reports 0 rather than infinity.
        return double.IsPositiveInfinity(minimum) ? 0 : minimum;
    }

    /// <summary>
    /// Pools all parts from the selected sheets and proposes eight orderings: three grouped ones,
    /// five sorted ones, plus the current layout order. Orders with the same Id sequence are
    /// dropped. The result is lazy and shares one seen set, so a second enumeration yields nothing;
    /// materialize it before reusing it.
    /// </summary>
    private static IEnumerable<IReadOnlyList<PartShape>> EnumerateCompactionOrders(
        CoreNestingV2Result current,
        IReadOnlyCollection<int> selectedSheetIndexes)
    {
        // Matched on the sheet Index.
        var placed = current.Sheets
            .Where(sheet => selectedSheetIndexes.Contains(sheet.Index))
            .SelectMany(sheet => sheet.Placed)
            .ToArray();
        var parts = placed
            .Select(value => value.Candidate.Part)
            .ToArray();
        if (parts.Length == 0)
        {
            return Array.Empty<IReadOnlyList<PartShape>>();
        }

        // The three grouped orders are keyed by the group's total area, its part count, and its
        // largest part area.
        var orders = new List<PartShape[]>
        {
            CreateGroupedCompactionOrder(parts, group => group.Sum(part => part.Area)),
            CreateGroupedCompactionOrder(parts, group => group.Count()),
            CreateGroupedCompactionOrder(parts, group => group.Max(part => part.Area))
        };

        // The ordinal Id tie-break keeps each order stable across runs when areas are equal.
        orders.Add(parts
            .OrderByDescending(part => part.Area)
            .ThenBy(part => part.Id, StringComparer.Ordinal)
            .ToArray());
        orders.Add(parts
            .OrderByDescending(part => part.Width * part.Height)
            .ThenByDescending(part => part.Area)
            .ThenBy(part => part.Id, StringComparer.Ordinal)
            .ToArray());
        orders.Add(parts
            .OrderByDescending(LongestSide)
            .ThenByDescending(part =>
                Math.Min(part.Width, part.Height))
            .ThenBy(part => part.Id, StringComparer.Ordinal)
            .ToArray());
        orders.Add(parts
            .OrderBy(part =>
                Math.Min(part.Width, part.Height))
            .ThenBy(part => part.Id, StringComparer.Ordinal)
            .ToArray());
        // Follows where parts currently sit, ordered by MinY and then MinX, so recompaction can
        // replay the present layout.
        orders.Add(placed
            .OrderBy(value => value.MinY)
            .ThenBy(value => value.MinX)
            .Select(value => value.Candidate.Part)
            .ToArray());

        // Orders are compared by their Ids joined with "|". The first occurrence is kept and later
        // identical sequences are skipped.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return orders.Where(order =>
            seen.Add(string.Join("|", order.Select(part => part.Id))));
    }
}
