/*
 * Finishes a nesting result by switching it to verified remnant metrics and, where allowed,
 * shifting each used sheet's parts against its left edge and usable top. If the unverified remnant
 * area was larger, the remnant refiner and then the boundary compactor run first. A shifted sheet
 * is kept only if it passes the layout safety check and its free space does not shrink. Timings
 * and counters are then added to the returned result.
 */
namespace RalveTo.Nesting;

using System.Diagnostics;

internal static class CoreNestingV2TopLeftFinalizer
{
    private const double Eps = 1e-06;

    public static CoreNestingV2Result Align(
        CoreNestingV2Result result,
        RalveTo.Core.NestingSettings settings,
        CoreNestingV2SearchOptions options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A result already on verified metrics counts as finalized, so calling this again returns
        // its input unchanged.
        if (result.UseVerifiedRemnantMetrics)
            return result;

        Stopwatch stopwatch = Stopwatch.StartNew();
        CoreNestingV2Result verified = result with { UseVerifiedRemnantMetrics = true };
        CoreNestingV2Result current = verified;
        // Repacking runs when the remnant area under the old metrics beats the verified one by
        // more than Eps, e.g. 500 against 480.
        bool repacked = result.LastRecoverableRemnantArea > verified.LastRecoverableRemnantArea + Eps;
        int alignedSheets = 0;
        int proposalsStarted = 0;
        if (repacked && options.UseFinalRemnantRefinement)
        {
            current = CoreNestingV2FinalRemnantRefiner.Refine(current, settings, options, cancellationToken);
            current = CoreNestingV2BoundaryCompactor.Run(current, settings, options, cancellationToken);
        }

        // Taken after any repacking, so the recorded before-area shows only the effect of the
        // alignment.
        double extentBeforeAlignment = current.UsedExtentArea;
        if (options.UseFinalBoundaryCompaction)
        {
            SheetInstance[]? sheets = null;
            for (int sheetIndex = 0; sheetIndex < current.Sheets.Count; sheetIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                SheetInstance sheet = current.Sheets[sheetIndex];
                if (!sheet.IsUsed)
                    continue;
                // With sheet MinX 10 and the leftmost part at 25, deltaX is -15; with MinY 10,
                // EffectiveHeight 1000 and UsedMaxY 900, deltaY is +110, moving the parts up.
                double deltaX = sheet.MinX - sheet.Placed.Min(part => part.MinX);
                double deltaY = sheet.MinY + sheet.EffectiveHeight - sheet.UsedMaxY;
                if (Math.Abs(deltaX) <= Eps && Math.Abs(deltaY) <= Eps)
                    continue;

                // Counted before validation, so rejected shifts still add to the workload counts.
                proposalsStarted++;
                // The shifted parts go onto a new sheet with the same size, margins and metadata,
                // so a rejected shift leaves the original sheet as it was.
                SheetInstance aligned = SheetInstance.CreateSingle(
                    sheet.Width, sheet.Height, sheet.MarginLeft, sheet.MarginRight, sheet.MarginBottom,
                    sheet.MarginTop, sheet.Thickness, sheet.Index, sheet.OriginX, sheet.OriginY,
                    sheet.Priority, sheet.Material, sheet.Stock, sheet.CuttingToolDiameter, sheet.CuttingGap);
                foreach (PlacedPart part in sheet.Placed)
                    aligned.Add(PlacedPart.Create(part.Candidate, part.MinX + deltaX, part.MinY + deltaY));
                if (!FinalLayoutSafety.Validate(new[] { aligned }, settings).IsSafe)
                    continue;

                SheetFreeSpaceAnalysis before = sheet.VerifiedFreeSpaceAnalysis;
                SheetFreeSpaceAnalysis after = aligned.VerifiedFreeSpaceAnalysis;
                // A loss of more than Eps in either the best free shape or the best bottom-right
                // shape rejects the shift; equal or larger areas pass.
                if (after.BestShape.Area + Eps < before.BestShape.Area ||
                    after.BestBottomRightShape.Area + Eps < before.BestBottomRightShape.Area)
                {
                    continue;
                }

                // The list is copied only on the first accepted shift, so current keeps its own
                // list when nothing is accepted.
                sheets ??= current.Sheets.ToArray();
                sheets[sheetIndex] = aligned;
                alignedSheets++;
            }
            if (sheets != null)
                current = current with { Sheets = sheets };
        }

        stopwatch.Stop();
        string alignmentPhase = FormattableString.Invariant(
            $"TopLeftAlignment:{stopwatch.Elapsed.TotalSeconds:F3}s;repackedBeforeAlignment={(repacked ? 1 : 0)};alignedSheets={alignedSheets}");

        // The elapsed time includes any refinement and compaction and is added to the incoming
        // totals, while the refinement, ranking and compaction statistics come from the incoming
        // result; placement diagnostics are cleared once sheets moved or repacking was triggered.
        CoreNestingV2Result finalized = current with
        {
            TopLeftFinalizationElapsed = stopwatch.Elapsed,
            TopLeftAlignmentCount = alignedSheets,
            TopLeftRepackingAttempted = repacked && options.UseFinalRemnantRefinement,
            BeforeTopLeftAlignmentExtentArea = alignedSheets > 0 ? extentBeforeAlignment : null,
            TotalElapsed = result.TotalElapsed + stopwatch.Elapsed,
            EngineElapsed = result.EngineElapsed + stopwatch.Elapsed,
            PostImprovementElapsed = result.PostImprovementElapsed + stopwatch.Elapsed,
            FinalRemnantRefinementElapsed = result.FinalRemnantRefinementElapsed,
            FinalRemnantRefinementAttempts = result.FinalRemnantRefinementAttempts,
            FinalRemnantRefinementAttempted = result.FinalRemnantRefinementAttempted,
            FinalRemnantRefinementAccepted = result.FinalRemnantRefinementAccepted,
            BeforeFinalRemnantRefinementArea = result.BeforeFinalRemnantRefinementArea,
            FinalCandidateRankingAttempts = result.FinalCandidateRankingAttempts,
            FinalCandidateRankingElapsed = result.FinalCandidateRankingElapsed,
            FinalCandidateRankingAccepted = result.FinalCandidateRankingAccepted,
            BeforeFinalCandidateRankingArea = result.BeforeFinalCandidateRankingArea,
            BoundaryCompaction = result.BoundaryCompaction,
            PostImprovementPhaseBreakdown = string.Join(
                ";",
                new[] { result.PostImprovementPhaseBreakdown, alignmentPhase }.Where(value => value.Length > 0)),
            Workload = current.Workload
                .Add(CoreNestingV2WorkUnit.PostImprovementProposalStarted, proposalsStarted)
                .Add(CoreNestingV2WorkUnit.PostImprovementProposalCompleted, proposalsStarted),
            PlacementDiagnostics = alignedSheets > 0 || repacked ? null : result.PlacementDiagnostics
        };

        return finalized;
    }
}
