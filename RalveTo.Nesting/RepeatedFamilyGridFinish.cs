/*
 * Rebuilds a finished multi-sheet result by grouping identical parts into families, taking a
 * filled sheet of each family as a template, and copying that template's slot positions onto fresh
 * identical sheets. Apply first returns the input unchanged when it does not qualify: unplaced
 * parts, one sheet, repeated set copies, more than 600 parts, optional or prioritised parts, more
 * than 16 families, single-part families, or stock that is shaped or not uniform. Each family is
 * split into full-sheet plans and at most one tail plan. Each placement is rechecked for rotation,
 * bounds, boundary and collision. An optional tail-transfer pass may then adjust the result. Every
 * return after work begins goes through Fail, which adds timing and counters, and the new layout
 * is kept only if the final checks pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Recovery for already-accepted repeated mixed families.
/// Every retained result is independently verified.
/// </summary>
internal static class RepeatedFamilyGridFinish
{
    internal const string EnvironmentVariable = "PSLNEST_REPEATED_FAMILY_GRIDS";
    internal const string TailTransferEnvironmentVariable = "PSLNEST_REPEATED_FAMILY_TAIL_TRANSFERS";
    /// <summary>
    /// Used by AreSignificantlyDistinct: with bottom 100 and top 50, the distinct area must exceed
    /// 0.8*100 + 0.8*50 = 120.
    /// </summary>
    private const double MinimumDistinctRatio = 0.8;
    /// <summary>
    /// Read from the environment on every access; the pass stays on unless the variable matches,
    /// ignoring case, the string from vj.avp.O(), so an unset variable never matches a non-null
    /// string.
    /// </summary>
    internal static bool Enabled => !string.Equals(Environment.GetEnvironmentVariable(EnvironmentVariable), vj.avp.O(), StringComparison.OrdinalIgnoreCase);
    internal static bool TailTransfersEnabled => !string.Equals(Environment.GetEnvironmentVariable(TailTransferEnvironmentVariable), vj.avp.O(), StringComparison.OrdinalIgnoreCase);

    internal static CoreNestingV2Result Apply(
        CoreNestingV2Result current,
        IReadOnlyList<SheetDefinition> sheets,
        NestingSettings settings,
        CancellationToken cancellationToken)
    {
        if (!Enabled || current.Unplaced.Count != 0 || current.UsedSheetCount <= 1 || current.RepeatedSetCopies > 0)
        {
            return current;
        }

        var parts = current.Sheets.SelectMany(sheet => sheet.Placed)
            .Select(placed => placed.Candidate.Part)
            .ToArray();
        // The first part's priority is the shared reference value; on an empty array Any returns
        // false, so parts[0] is never read.
        if (parts.Length > 600 || parts.Any(part => part.IsOptional || part.PriorityGroup.Length != 0 || part.Priority != parts[0].Priority))
        {
            return current;
        }
        // Parts fall into one family only when all six key fields are equal, because the tuple
        // compares by value.
        var families = parts.GroupBy(part => (
            part.GeometryVersion,
            part.GrainLocked,
            part.AuthorizedExtraRotationDegrees,
            part.Priority,
            part.Thickness,
            part.MaterialKey)).ToArray();
        if (families.Length > 16 || families.Any(group => group.Count() < 2))
        {
            return current;
        }

        // These fresh models become the output sheets, because placements are added to them
        // directly; the uniform-size and margin check lets one template fit any of them.
        var uniformModels = CoreNestingV2SheetSource.Create(sheets, settings).Create();
        if (uniformModels.Count == 0 || uniformModels.Any(sheet => sheet.Stock?.Geometry != null))
        {
            return current;
        }
        var model = uniformModels[0];
        if (uniformModels.Any(candidate => candidate.Width != model.Width || candidate.Height != model.Height
            || candidate.MarginLeft != model.MarginLeft || candidate.MarginRight != model.MarginRight
            || candidate.MarginTop != model.MarginTop || candidate.MarginBottom != model.MarginBottom
            || candidate.Priority != model.Priority || candidate.CuttingToolDiameter != model.CuttingToolDiameter
            || candidate.CuttingGap != model.CuttingGap))
        {
            return current;
        }

        var watch = Stopwatch.StartNew();
        var cacheStart = Candidate.CacheCounters;
        var checks = 0;
        var sequences = 0;
        var fixedSequences = 0;
        var workload = current.Workload;
        int materializedChecks = 0;
        var fullSheets = new List<CoreNestingV2NewSheetSelection>();
        var fullPlans = new List<Plan>();
        var tailPlans = new List<Plan>();
        var tailOutcome = vj.avp.qe();
        // Despite its name, this also returns successful results. It adds the elapsed time to
        // three timing fields and merges cache usage since cacheStart. It adds counters with
        // checked arithmetic, so an overflow throws. It appends invariant-culture text with the
        // outcome, the sheet counts before and after, the seconds taken and the tail outcome.
        CoreNestingV2Result Fail(CoreNestingV2Result result, string outcome)
        {
            watch.Stop();
            var usage = GeometryCacheUsage.During(cacheStart, Candidate.CacheCounters);
            return result with
            {
                TotalElapsed = current.TotalElapsed + watch.Elapsed,
                EngineElapsed = current.EngineElapsed + watch.Elapsed,
                PostImprovementElapsed = current.PostImprovementElapsed + watch.Elapsed,
                CandidateChecks = checked(current.CandidateChecks + checks),
                SequencesTried = checked(current.SequencesTried + sequences),
                FixedSequenceAttempts = checked(current.FixedSequenceAttempts + fixedSequences),
                CacheProfile = current.CacheProfile with
                {
                    CandidateGeometry = new GeometryCacheUsage(
                        current.CacheProfile.CandidateGeometry.Requests + usage.Requests,
                        current.CacheProfile.CandidateGeometry.Builds + usage.Builds),
                },
                Workload = workload.Add(CoreNestingV2WorkloadSnapshot.Create((
                    CoreNestingV2WorkUnit.PlacementCandidateCheck, materializedChecks))),
                PostImprovementPhaseBreakdown = string.Concat(current.PostImprovementPhaseBreakdown,
                    FormattableString.Invariant(FormattableStringFactory.Create(vj.avp.vB(),
                        outcome, current.UsedSheetCount, result.UsedSheetCount, watch.Elapsed.TotalSeconds, tailOutcome))),
            };
        }
        foreach (var family in families)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Ordering by Id with ordinal comparison makes the chunking into sheets deterministic.
            var nested = family.OrderBy(part => part.Id, StringComparer.Ordinal).ToArray();
            // Membership is by object identity, so an equal-valued part instance from elsewhere is
            // not counted as a member.
            var members = new HashSet<PartShape>(nested, ReferenceEqualityComparer.Instance);
            // Runs the uniform grid on an empty result that holds only this family as unplaced, to
            // get more candidate layouts for the template.
            var materialization = CoreNestingV2UniformGrid.Apply(new CoreNestingV2Result(
                Array.Empty<SheetInstance>(), nested, TimeSpan.Zero, TimeSpan.Zero, 0, 0, 0,
                new GeometryCacheProfile(new GeometryCacheUsage(0, 0), new GeometryCacheUsage(0, 0), new GeometryCacheUsage(0, 0),
                    new GeometryCacheUsage(0, 0))) { WorkloadPolicy = current.WorkloadPolicy, FixedSequenceAttempts = 0 },
                CoreNestingV2SheetSource.Create(sheets, settings),
                settings,
                cancellationToken,
                pairingAllowed: settings.UsePartPairing);
            checks = checked(checks + materialization.CandidateChecks);
            sequences = checked(sequences + materialization.SequencesTried);
            fixedSequences = checked(fixedSequences + materialization.FixedSequenceAttempts);
            workload = workload.Add(materialization.Workload);
            // The template is the used sheet, from the current or grid layout, holding only this
            // family; it has the most parts, and ties go to the larger bottom-right remnant.
            var template = current.Sheets.Concat(materialization.Sheets)
                .Where(sheet => sheet.IsUsed && sheet.Placed.All(placement => members.Contains(placement.Candidate.Part)))
                .OrderByDescending(sheet => sheet.Placed.Count)
                .ThenByDescending(sheet => sheet.BestBottomRightRemnantShape.Area)
                .FirstOrDefault();
            if (template == null)
            {
                return Fail(current, vj.avp.qF());
            }
            var slotCount = template.Placed.Count;
            // The top row comes first, left to right, and parts are assigned to slots in this
            // order, so a short tail fills the top-left slots.
            var pattern = template.Placed.OrderByDescending(placed => placed.MaxY).ThenBy(placed => placed.MinX).ToArray();
            var offset = 0;
            // With 23 parts and 10 slots, full plans start at offsets 0 and 10, and a tail plan of
            // 3 parts follows.
            for (; nested.Length - offset >= slotCount; offset += slotCount)
            {
                fullPlans.Add(new Plan(template, pattern, nested.Skip(offset).Take(slotCount).ToArray()));
            }
            if (offset < nested.Length)
            {
                tailPlans.Add(new Plan(template, pattern, nested.Skip(offset).ToArray()));
            }
        }
        // The repack may use as many sheets as the current result, but not more.
        if (fullPlans.Count + tailPlans.Count > current.UsedSheetCount)
        {
            return Fail(current, vj.avp.qf());
        }

        // Full plans go first, then tail plans with the largest total part area first.
        foreach (var plan in fullPlans.Concat(tailPlans.OrderByDescending(plan => plan.Parts.Sum(part => part.Area))))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Takes the highest-priority unused model, then the lowest index, that matches the
            // template's sheet and accepts every part in the plan.
            var target = uniformModels.Where(sheet => !sheet.IsUsed && SameFamily(sheet, plan.Template) && plan.Parts.All(sheet.Accepts))
                .OrderByDescending(sheet => sheet.Priority)
                .ThenBy(sheet => sheet.Index)
                .FirstOrDefault();
            if (target == null)
            {
                return Fail(current, vj.avp.qG());
            }
            // The template is shifted so its leftmost slot edge lands at the target's MinX and its
            // highest top edge at offsetY. For example, a slot MinX of 15, a minX of 5 and a
            // target MinX of 10 give x = 20.
            var minX = plan.Slots.Min(slot => slot.MinX);
            var maxY = plan.Slots.Max(slot => slot.MaxY);
            var offsetY = target.MinY + target.EffectiveHeight;
            var inflation = target.SearchGap(PolygonNestingEngine.SearchGap(settings));
            for (var index = 0; index < plan.Parts.Length; index++)
            {
                var part = plan.Parts[index];
                var slot = plan.Slots[index];
                var angle = slot.Candidate.AngleDegrees;
                // IEEERemainder brings the angle difference into [-180, 180], so an allowed angle
                // of -10 matches a slot angle of 350.
                if (!CoreNestingV2RotationAnalyzer.Analyze(part, settings).AllowedAngles.Any(allowed =>
                    Math.Abs(Math.IEEERemainder(allowed - angle, 360)) < 1e-7))
                {
                    return Fail(current, vj.avp.qg());
                }
                // The candidate is rebuilt for this part, because the slot's own candidate belongs
                // to the template's part.
                var candidate = Candidate.Create(part, angle);
                var x = target.MinX + slot.MinX - minX;
                var y = offsetY + slot.MinY - maxY;
                checks++;
                // materializedChecks counts only these direct placements and is reported as its
                // own workload unit in Fail.
                materializedChecks++;
                // The far edges allow a 1e-7 tolerance. The collision check runs only against
                // parts already on this target. Any failure abandons the whole pass and keeps the
                // current result.
                if (x < target.MinX || y < target.MinY
                    || x + candidate.Width > target.MinX + target.EffectiveWidth + 1e-7
                    || y + candidate.Height > offsetY + 1e-7
                    || !target.FitsBoundary(candidate, x, y)
                    || !Collision.Fits(candidate, x, y, target.Placed, inflation, settings.AllowHoleNesting))
                {
                    return Fail(current, vj.avp.qH());
                }
                target.Add(PlacedPart.Create(candidate, x, y));
                // One new-sheet record is written per sheet; its area figures are taken when only
                // this first part is on the sheet.
                if (index == 0)
                {
                    var area = Math.Max(0, target.Area - part.Area);
                    var remnant = target.BestRemnantShape.Area;
                    fullSheets.Add(new(
                        part.Id, target.Index + 1, target.Priority, target.Thickness, target.Width, target.Height,
                        area, target.LargestRemnant, remnant, Math.Max(0, area - remnant), vj.avp.qh()));
                }
            }
            // Runs over the whole model list after each plan's placements are complete.
            DeferredSheetStock.Reify(uniformModels);
        }

        // Counters and diagnostics that belong to the earlier placement search are zeroed or
        // cleared, since that search did not produce these sheets.
        var repacked = current with
        {
            Sheets = uniformModels,
            UseVerifiedRemnantMetrics = true,
            WinningSequenceName = vj.avp.qI(),
            NewSheetSelections = fullSheets,
            PlacementDiagnostics = null,
            BeforeTopLeftAlignmentExtentArea = null,
            PairPlacements = 0,
            FourPartPairPlacements = 0,
            HolePlacements = 0,
            ConcavityPlacements = 0,
            AdaptivePairPlacements = 0,
            AdaptiveAnglePlacements = 0,
            NewSheetRepairUsedByWinner = false,
            FourPartLayoutAccepted = false,
        };
        // Runs only when at least two families left tail sheets.
        if (TailTransfersEnabled && tailPlans.Count > 1)
        {
            // Angle exploration is allowed only when every part on the last used sheet has at most
            // 16 allowed angles.
            var lastSheetRotationsBounded = repacked.Sheets.Last(sheet => sheet.IsUsed).Placed.All(placed =>
                CoreNestingV2RotationAnalyzer.Analyze(placed.Candidate.Part, settings).AllowedAngles.Count <= 16);
            var tailTransferRepacked = CoreNestingV2TailTransferRefiner.Refine(repacked, settings,
                new CoreNestingV2SearchOptions(false, 1, 12345, null, true, null, 3, 1, true, true, null, false, false, true, false,
                    null, false, false, false, false, null, false, null, false, false, null, false, null, false, true, null,
                    CoreNestingV2WorkloadProfile.Balanced, 100, 100, 100, null, null, null, false, false, false,
                    CoreNestingV2LocalPlacementStrategies.None, CoreNestingV2LocalPlacementStrategies.None, false, true, false, false),
                cancellationToken, exploreAngles: lastSheetRotationsBounded, fullRemnantTailBudget: false,
                probeRecoverableRemnantEntry: true);
            // The refiner counts as having changed the layout only if it returns a different
            // object with transfer metrics; its workload is recorded even when its layout is
            // rejected.
            if (!ReferenceEquals(tailTransferRepacked, repacked) && tailTransferRepacked.TailTransfer is { } transferMetrics)
            {
                workload = workload.Add(CoreNestingV2WorkloadSnapshot.Empty
                    .Add(CoreNestingV2WorkUnit.TailTransferSearch, transferMetrics.Searches)
                    .Add(CoreNestingV2WorkUnit.TailTransferCandidatePosition, transferMetrics.CandidatePositions)
                    .Add(CoreNestingV2WorkUnit.TailTransferComparison, transferMetrics.ExactComparisons)
                    .Add(CoreNestingV2WorkUnit.TailTransferMove, transferMetrics.AcceptedMoves));
                var materiallyBetter = IsMaterialTailReduction(repacked, tailTransferRepacked);
                // The outcome text combines the number of accepted moves with a verdict string.
                tailOutcome = $"{transferMetrics.AcceptedMoves}{vj.avp.qi()}"
                    + (materiallyBetter ? vj.avp.qj() : vj.avp.qJ());
                if (materiallyBetter)
                {
                    repacked = tailTransferRepacked;
                }
            }
        }

        // The checks run in order and stop at the first failure: same inventory, balancing
        // allowed, acceptable quality, then final layout safety.
        var retain = SheetRuinRepack.SameInventory(current.Sheets, repacked.Sheets)
            && CoreNestingV2ConstraintPolicy.CanApplyBalancing(current, repacked)
            && CoreNestingV2Quality.IsAcceptablePostImprovement(repacked, current)
            && FinalLayoutSafety.Validate(repacked.Sheets, settings).IsSafe;
        return Fail(retain ? repacked : current, retain ? vj.avp.qk() : vj.avp.qK());
    }

    /// <summary>
    /// Requires all three values to be finite and positive, and distinctArea to exceed 80% of the
    /// other two summed; with 100 and 50, a distinct area of 121 passes and 120 does not.
    /// </summary>
    internal static bool AreSignificantlyDistinct(double distinctArea, double bottomArea, double topArea)
        => double.IsFinite(distinctArea) && double.IsFinite(bottomArea) && double.IsFinite(topArea)
            && distinctArea > 0 && bottomArea > 0 && topArea > 0
            && distinctArea > MinimumDistinctRatio * bottomArea + MinimumDistinctRatio * topArea;

    /// <summary>
    /// Any drop in sheet count counts as material. Otherwise only the sheets replaced by new
    /// instances are compared, and most unusual cases also count as material.
    /// </summary>
    internal static bool IsMaterialTailReduction(CoreNestingV2Result before, CoreNestingV2Result after)
    {
        if (after.UsedSheetCount < before.UsedSheetCount)
        {
            return true;
        }
        // ToDictionary throws on a duplicate Index, and the lookup below throws if a before-index
        // is missing from after.
        var afterByIndex = after.Sheets.ToDictionary(sheet => sheet.Index);
        var used = before.Sheets.Where(sheet => sheet.IsUsed && !ReferenceEquals(sheet, afterByIndex[sheet.Index])).ToArray();
        // Anything other than exactly two changed sheets counts as material.
        if (used.Length != 2)
        {
            return true;
        }
        var bottomArea = used[0].VerifiedFreeSpaceAnalysis.BestShape.Area;
        var topArea = used[1].VerifiedFreeSpaceAnalysis.BestShape.Area;
        // A non-positive free area before the change cannot be compared, so it counts as material.
        if (bottomArea <= 0 || topArea <= 0)
        {
            return true;
        }
        // A sheet that is empty after the transfer contributes 0 free area.
        var afterAvailable = used.Select(sheet => afterByIndex[sheet.Index].IsUsed
            ? afterByIndex[sheet.Index].VerifiedFreeSpaceAnalysis.BestShape.Area : 0).ToArray();
        // A total free area that does not shrink, within 1e-7, counts as material.
        if (afterAvailable.Sum() + 1e-7 >= bottomArea + topArea)
        {
            return true;
        }
        // Before 100 and 50, after 90 and 40: 90 ≤ 100, so the result is true. After 110 and 30:
        // 110 exceeds 100 but not 120, so the result is false.
        var largest = afterAvailable.Max();
        return largest <= Math.Max(bottomArea, topArea)
            || AreSignificantlyDistinct(largest, bottomArea, topArea);
    }

    /// <summary>
    /// Compares everything that affects placement except Index, so any matching sheet can take a
    /// template's plan; object.Equals also treats two null Stock values as equal.
    /// </summary>
    private static bool SameFamily(SheetInstance a, SheetInstance b)
        => a.Width == b.Width && a.Height == b.Height && a.Priority == b.Priority && a.Thickness == b.Thickness
           && a.MaterialKey == b.MaterialKey && Equals(a.Stock, b.Stock)
           && a.MarginLeft == b.MarginLeft && a.MarginRight == b.MarginRight && a.MarginTop == b.MarginTop && a.MarginBottom == b.MarginBottom
           && a.CuttingToolDiameter == b.CuttingToolDiameter && a.CuttingGap == b.CuttingGap;

    /// <summary>
    /// Parts[i] goes into Slots[i]; a tail plan has fewer parts than slots, and its extra slots
    /// stay empty.
    /// </summary>
    private sealed record Plan(SheetInstance Template, PlacedPart[] Slots, PartShape[] Parts);
}
