/*
 * Post-passes that try to empty or shrink the last used sheet of a nesting result.
 * RuinAndRepackSheets moves parts from that sheet onto earlier used sheets.
 * TryConsolidateBottomRightBoundary tries part swaps between the last sheet and up to two sheets
 * before it; each swap goes through TrySwapParts, which then calls RuinAndRepackSheets. Every
 * placement search goes first through FindCachedPlacement, which reuses answers from
 * CompactSearchMemo.Current when that memo is enabled. FindGridPlacement is a fallback raster
 * scan. Both passes edit the sheets returned by CloneSheets and hand them back in a new result
 * built with `with`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static partial class CoreNestingV2PostImprover
{
    /// <summary>
    /// Returns null when there are fewer than two used sheets, when the last one is empty, when
    /// nothing could be moved, or when requireFullEvacuation is set and any part finds no spot.
    /// Otherwise moved parts sit on donor sheets and the last sheet keeps the rest.
    /// </summary>
    private static CoreNestingV2Result? RuinAndRepackSheets(CoreNestingV2Result result, NestingSettings settings, bool requireFullEvacuation, CancellationToken cancellationToken, CoreNestingV2ResolvedWorkloadPolicy workloadPolicy, EvacuationOrder order = EvacuationOrder.LargestWastedFootprintFirst)
    {
        var sheets = CloneSheets(result.Sheets);
        SheetInstance[] lockedSheets = sheets.Where(a => a.IsUsed).OrderBy(a => a.Index).ToArray();
        if (lockedSheets.Length < 2)
            return null;

        SheetInstance lastSheet = lockedSheets[^1];
        SheetInstance[] donorSheets = lockedSheets.Take(lockedSheets.Length - 1).ToArray();
        if (lastSheet.Placed.Count == 0)
            return null;

        PlacedPart[] original = lastSheet.Placed.ToArray();
        // A full evacuation always uses LargestAreaFirst, whatever order is passed. Ties go to the
        // ordinal part Id. For example, areas 80 ("b"), 80 ("a") and 50 give the order "a", "b",
        // then the 50 part.
        int[] evacuationIndices = ((requireFullEvacuation ? EvacuationOrder.LargestAreaFirst : order) == EvacuationOrder.LargestAreaFirst
                ? Enumerable.Range(0, original.Length).OrderByDescending(slot => original[slot].Candidate.Part.Area)
                : Enumerable.Range(0, original.Length).OrderByDescending(slot => WastedFootprint(original[slot])).ThenByDescending(slot => Footprint(original[slot])))
            .ThenBy(slot => original[slot].Candidate.Part.Id, StringComparer.Ordinal)
            .ToArray();
        var moved = new HashSet<int>();
        foreach (var index in evacuationIndices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var part = original[index].Candidate.Part;
            Placement? placement = null;
            // Donors are tried in sheet index order, and the first one that yields a spot wins.
            foreach (var donor in donorSheets)
            {
                placement = FindCachedPlacement(part, donor, settings, cancellationToken, workloadPolicy) ?? FindGridPlacement(part, donor, settings, cancellationToken);
                if (placement is not null)
                    break;
            }

            if (placement is null)
            {
                if (requireFullEvacuation)
                    return null;
                continue;
            }

            // Adding the part to its donor right away makes it an obstacle for the parts evacuated
            // after it.
            placement.Sheet.Add(PlacedPart.Create(placement.Candidate, placement.X, placement.Y));
            // Moved parts are tracked by slot, not by Id, so two copies of the same part are
            // handled separately.
            moved.Add(index);
        }

        if (moved.Count == 0)
            return null;

        // The unmoved parts are gathered on an empty copy and then written back. RemoveTrailing
        // with the full count clears the last sheet, and re-adding keeps the parts' original
        // relative order.
        SheetInstance remaining = CreateEmptyCopy(lastSheet);
        for (int slot = 0; slot < original.Length; slot++)
        {
            if (!moved.Contains(slot))
                remaining.Add(original[slot]);
        }

        lastSheet.RemoveTrailing(lastSheet.Placed.Count);
        foreach (var placed in remaining.Placed)
            lastSheet.Add(placed);

        return result with { Sheets = sheets };
    }

    /// <summary>
    /// Ranks outgoing candidates from the last sheet, one per part Id. For each Id it takes the
    /// instance with the largest width times height, and the lowest slot on a tie. It ranks these
    /// by area times width-to-height ratio and keeps the top three. Eps stands in for a zero
    /// height. For example, area 100 at 20 by 5 scores 400, while area 100 at 10 by 10 scores 100.
    /// </summary>
    private static CoreNestingV2Result? TryConsolidateBottomRightBoundary(CoreNestingV2Result result, NestingSettings settings, CoreNestingV2SearchOptions searchOptions, CoreNestingV2ResolvedWorkloadPolicy workloadPolicy, CancellationToken cancellationToken)
    {
        SheetInstance[] lockedSheets = result.Sheets.Where(a => a.IsUsed).OrderBy(a => a.Index).ToArray();
        if (lockedSheets.Length < 2)
            return null;

        SheetInstance lastSheet = lockedSheets[^1];
        if (lastSheet.Placed.Count == 0)
            return null;

        int[] outgoingSlots = lastSheet.Placed
            .Select((part, index) => (Part: part, Index: index))
            .GroupBy(entry => entry.Part.Candidate.Part.Id, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(entry => entry.Part.Candidate.Part.Width * entry.Part.Candidate.Part.Height)
                .ThenBy(entry => entry.Index)
                .First())
            .OrderByDescending(entry => entry.Part.Candidate.Part.Area * (entry.Part.Candidate.Part.Width / Math.Max(entry.Part.Candidate.Part.Height, Eps)))
            .ThenBy(entry => entry.Part.Candidate.Part.Id, StringComparer.Ordinal)
            .Take(3)
            .Select(entry => entry.Index)
            .ToArray();

        // Donors are the two used sheets just before the last one, nearest first.
        SheetInstance[] donorSheets = lockedSheets.Take(lockedSheets.Length - 1).Reverse().Take(2).ToArray();
        CoreNestingV2Result? best = null;
        foreach (var outgoingSlot in outgoingSlots)
        {
            var outgoingType = BaseName(lastSheet.Placed[outgoingSlot]);
            foreach (SheetInstance donor in donorSheets)
            {
                // At most four incoming parts are tried per donor, one per name and largest first.
                // Parts that share the outgoing part's base name are skipped.
                int[] incomingSlots = donor.Placed.Select((part, index) => (Part: part, Index: index)).Where(entry => !string.Equals(BaseName(entry.Part), outgoingType, StringComparison.Ordinal)).GroupBy(entry => entry.Part.Candidate.Part.Id, StringComparer.Ordinal)
                    .Select(group => group.OrderByDescending(entry => entry.Part.Candidate.Part.Area).ThenBy(entry => entry.Index).First())
                    .OrderByDescending(entry => entry.Part.Candidate.Part.Area).ThenBy(entry => entry.Part.Candidate.Part.Id, StringComparer.Ordinal)
                    .Take(4).Select(entry => entry.Index).ToArray();
                foreach (int incomingSlot in incomingSlots)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    CoreNestingV2Result? candidate = TrySwapParts(result, lastSheet.Index, donor.Index, outgoingSlot, incomingSlot, settings, searchOptions, workloadPolicy, cancellationToken);
                    // A candidate replaces best only when Compare is strictly positive, so on a
                    // tie the earlier swap stays. Every swap starts from the unmodified result,
                    // not from best.
                    if (candidate is null || best is not null && CoreNestingV2Quality.Compare(candidate, best) <= 0)
                        continue;

                    best = candidate;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Returns null if either slot is out of range or either part finds no spot. The incoming part
    /// leaves the donor first, so the outgoing part can use the space it frees. Only the incoming
    /// part gets the grid-scan fallback.
    /// </summary>
    private static CoreNestingV2Result? TrySwapParts(CoreNestingV2Result result, int lastSheetIndex, int donorSheetIndex, int outgoingSlot, int incomingSlot, NestingSettings settings, CoreNestingV2SearchOptions searchOptions, CoreNestingV2ResolvedWorkloadPolicy workloadPolicy, CancellationToken cancellationToken)
    {
        var sheets = CloneSheets(result.Sheets);
        SheetInstance lastSheet = sheets.First(sheet => sheet.Index == lastSheetIndex);
        SheetInstance donorSheet = sheets.First(sheet => sheet.Index == donorSheetIndex);
        if (outgoingSlot >= lastSheet.Placed.Count || incomingSlot >= donorSheet.Placed.Count)
            return null;

        PartShape outgoingPart = lastSheet.Placed[outgoingSlot].Candidate.Part;
        PartShape incomingPart = donorSheet.Placed[incomingSlot].Candidate.Part;
        RemovePlacementAt(donorSheet, incomingSlot);
        Placement? outgoingPlacement = FindCachedPlacement(outgoingPart, donorSheet, settings, cancellationToken, workloadPolicy);
        if (outgoingPlacement is null)
            return null;

        outgoingPlacement.Sheet.Add(PlacedPart.Create(outgoingPlacement.Candidate, outgoingPlacement.X, outgoingPlacement.Y));
        RemovePlacementAt(lastSheet, outgoingSlot);
        Placement? incomingPlacement = FindCachedPlacement(incomingPart, lastSheet, settings, cancellationToken, workloadPolicy) ?? FindGridPlacement(incomingPart, lastSheet, settings, cancellationToken);
        if (incomingPlacement is null)
            return null;

        incomingPlacement.Sheet.Add(PlacedPart.Create(incomingPlacement.Candidate, incomingPlacement.X, incomingPlacement.Y));
        CoreNestingV2Result swapped = result with { Sheets = sheets };
        // The evacuation here is partial; when it moves nothing, the plain swapped result is
        // returned.
        return RuinAndRepackSheets(swapped, settings, false, cancellationToken, workloadPolicy) ?? swapped;
    }

    /// <summary>
    /// Rebuilds the sheet without one slot, keeping the order of the rest. A slot past the end
    /// leaves every part in place.
    /// </summary>
    private static void RemovePlacementAt(SheetInstance sheet, int slot)
    {
        PlacedPart[] kept = sheet.Placed.Where((_, index) => index != slot).ToArray();
        sheet.RemoveTrailing(sheet.Placed.Count);
        foreach (var part in kept)
            sheet.Add(part);
    }

    /// <summary>
    /// For each allowed angle, in ascending order, scans rows from MinY upward and columns left to
    /// right in steps of at least 1. It returns the first position that has no blocker and fits the
    /// sheet boundary. Angles that are too large or have failed before are skipped. An angle whose
    /// whole scan finds nothing is marked failed, so later calls skip it.
    /// </summary>
    private static Placement? FindGridPlacement(PartShape part, SheetInstance sheet, NestingSettings settings, CancellationToken cancellationToken)
    {
        settings = sheet.ApplyCuttingTool(settings);
        if (!sheet.Accepts(part))
            return null;

        double spacing = PolygonNestingEngine.SearchGap(settings);
        double step = Math.Max(1, settings.GridStep);
        foreach (double angle in CoreNestingV2RotationAnalyzer.Analyze(part, settings).AllowedAngles.OrderBy(a => a))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = Candidate.Create(part, angle);
            if (candidate.Width > sheet.EffectiveWidth || candidate.Height > sheet.EffectiveHeight || sheet.HasFailedBefore(candidate.Outline, candidate.Holes, candidate.AngleDegrees))
                continue;

            double minX = sheet.MinX;
            double minY = sheet.MinY;
            double maxX = minX + sheet.EffectiveWidth - candidate.Width;
            double maxY = minY + sheet.EffectiveHeight - candidate.Height;
            // The Eps tolerance lets a candidate exactly as wide or tall as the effective area
            // still get one position.
            if (maxX < minX - Eps || maxY < minY - Eps)
                continue;

            var placed = sheet.Placed;
            var nearby = new List<PlacedPart>(placed.Count);
            CollisionRowSweep? sweep = null;
            int probes = 0;
            try
            {
                for (double y = minY; y <= maxY + Eps; y += step)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Until a sweep exists, each row checks collisions only against parts whose
                    // vertical extent overlaps the row band widened by the spacing on both sides.
                    if (sweep is null)
                    {
                        double rowBottom = y - spacing;
                        double rowTop = y + candidate.Height + spacing;
                        nearby.Clear();
                        for (int index = 0; index < placed.Count; index++)
                        {
                            PlacedPart other = placed[index];
                            if (other.MaxY >= rowBottom && other.MinY <= rowTop)
                                nearby.Add(other);
                        }
                    }
                    else
                    {
                        sweep.BeginRow(y);
                    }

                    for (double x = minX; x <= maxX + Eps; x += step)
                    {
                        probes++;
                        // Once IsBeneficial reports true for the part count and the probes done so
                        // far, the scan switches to a CollisionRowSweep over all placed parts for
                        // the rest of this angle. The finally block disposes it even on
                        // cancellation or an early return.
                        if (sweep is null && CollisionRowSweep.IsBeneficial(placed.Count, probes))
                        {
                            sweep = new CollisionRowSweep(candidate, placed, spacing, settings.AllowHoleNesting);
                            sweep.BeginRow(y);
                        }

                        var blocker = sweep is null ? Collision.FirstBlocker(candidate, x, y, nearby, spacing, settings.AllowHoleNesting) : sweep.FirstBlocker(x);
                        if (blocker is null && sheet.FitsBoundary(candidate, x, y))
                            return new Placement(sheet, candidate, x, y);
                    }
                }
            }
            finally
            {
                sweep?.Dispose();
            }

            sheet.MarkCandidateFailed(candidate.Outline, candidate.Holes, candidate.AngleDegrees);
        }

        return null;
    }

    /// <summary>
    /// Tries up to maximumAttempts compaction orders and returns the first rebuild that uses fewer
    /// sheets than the input. A maximumAttempts of zero or less yields null.
    /// </summary>
    private static CoreNestingV2Result? TryRepackIntoFewerSheets(CoreNestingV2Result result, int[] targetIndices, NestingSettings settings, CoreNestingV2ResolvedWorkloadPolicy workloadPolicy, CancellationToken cancellationToken, int maximumAttempts)
    {
        foreach (IReadOnlyList<PartShape> parts in EnumerateCompactionOrders(result, targetIndices).Take(maximumAttempts))
        {
            cancellationToken.ThrowIfCancellationRequested();
            CoreNestingV2Result? candidate = TryRebuildSelectedSheets(result, targetIndices, parts, settings, cancellationToken, workloadPolicy);
            if (candidate is not null && candidate.UsedSheetCount < result.UsedSheetCount)
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Does the same cached-then-grid lookup as the passes above, but returns only the candidate
    /// and its coordinates.
    /// </summary>
    private static (Candidate Candidate, double X, double Y)? FindPlacementSpot(PartShape part, SheetInstance sheet, NestingSettings settings, CancellationToken cancellationToken, CoreNestingV2ResolvedWorkloadPolicy workloadPolicy)
    {
        Placement? placement = FindCachedPlacement(part, sheet, settings, cancellationToken, workloadPolicy) ?? FindGridPlacement(part, sheet, settings, cancellationToken);
        return placement is null ? null : (placement.Candidate, placement.X, placement.Y);
    }

    /// <summary>
    /// All used sheets, in index order, are searched before any unused sheet, so a part opens a new
    /// sheet only when no used sheet takes it. Only the cached search is used here; there is no
    /// grid fallback.
    /// </summary>
    private static Placement? TryChoosePlacement(PartShape part, IReadOnlyList<SheetInstance> sheets, NestingSettings settings, CancellationToken cancellationToken, CoreNestingV2ResolvedWorkloadPolicy workloadPolicy)
    {
        foreach (SheetInstance lockedSheet in sheets.Where(a => a.IsUsed).OrderBy(a => a.Index))
        {
            Placement? placement = FindCachedPlacement(part, lockedSheet, settings, cancellationToken, workloadPolicy);
            if (placement is not null)
                return placement;
        }

        foreach (SheetInstance openSheet in sheets.Where(a => !a.IsUsed).OrderBy(a => a.Index))
        {
            Placement? placement = FindCachedPlacement(part, openSheet, settings, cancellationToken, workloadPolicy);
            if (placement is not null)
                return placement;
        }

        return null;
    }

    /// <summary>
    /// Without an enabled memo this asks FindPlacements for its single first placement. With a memo
    /// the key is built from the sheet, part, settings and policy, and misses are stored too, so a
    /// repeated failing search returns null at once.
    /// </summary>
    private static Placement? FindCachedPlacement(PartShape part, SheetInstance sheet, NestingSettings settings, CancellationToken cancellationToken, CoreNestingV2ResolvedWorkloadPolicy workloadPolicy)
    {
        var memo = CompactSearchMemo.Current;
        if (memo is null || !memo.IsEnabled)
            return FindPlacements(part, sheet, settings, cancellationToken, 1, false, false, true, MaximumCompactCandidates, null, false, workloadPolicy).FirstOrDefault();

        var key = CompactSearchMemo.Key.Create(sheet, part, settings, workloadPolicy);
        if (memo.TryGet(key, out CompactSearchMemo.Entry cached))
        {
            if (!cached.Found)
                return null;

            var candidate = Candidate.Create(part, cached.Angle);
            // The cached spot is added and at once removed again by RemoveTrailing(1), so the
            // sheet ends with the parts it had. The Placement is then rebuilt from the cached
            // angle and coordinates.
            sheet.Add(PlacedPart.Create(candidate, cached.X, cached.Y));
            sheet.RemoveTrailing(1);
            return new Placement(sheet, candidate, cached.X, cached.Y);
        }

        Placement? placement = FindPlacements(part, sheet, settings, cancellationToken, 1, false, false, true, MaximumCompactCandidates, null, false, workloadPolicy).FirstOrDefault();
        // Only the angle and position are stored; on a hit the candidate is recreated with
        // Candidate.Create.
        memo.Add(key, placement is null ? new CompactSearchMemo.Entry(false, 0, 0, 0) : new CompactSearchMemo.Entry(true, placement.Candidate.AngleDegrees, placement.X, placement.Y));
        return placement;
    }
}
