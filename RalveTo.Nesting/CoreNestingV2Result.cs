/*
 * Holds the outcome of one nesting run: the sheets with their placed parts, the parts left
 * unplaced, run timings and search counters, and many init-only diagnostics that producers fill in
 * for each phase they ran. Computed properties derive counts, areas, waste and remnant figures
 * from Sheets and Unplaced on every read, with no caching. Most sheet figures look only at sheets
 * whose IsUsed is true, and the "Last" figures take the used sheet with the highest Index.
 * UseVerifiedRemnantMetrics switches every shape-based remnant figure between the verified
 * free-space analysis and the sheet's own best shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveTo.Core;

namespace RalveTo.Nesting
{
    /// <summary>
    /// The positional members are the core result. Record equality compares these and every init
    /// property, with the lists compared by reference, so later phases can copy a result with a
    /// with-expression and replace single metrics.
    /// </summary>
    public sealed record CoreNestingV2Result(
        IReadOnlyList<SheetInstance> Sheets,
        IReadOnlyList<PartShape> Unplaced,
        TimeSpan TotalElapsed,
        TimeSpan EngineElapsed,
        int CandidateChecks,
        int NfpSearches,
        int NfpHits,
        GeometryCacheProfile CacheProfile)
    {
        public NestingResourceReport ResourceUsage { get; init; }

        public PackingFinishMetrics PackingFinish { get; init; }

        public int RepeatedSetCopies { get; init; }

        public TimeSpan RepeatedSetRefinementElapsed { get; init; }

        /// <summary>
        /// Sums placements over every sheet, not only used ones; PlacedRequiredCount plus
        /// PlacedOptionalCount always equals this.
        /// </summary>
        public int PlacedCount =>
            Sheets.Sum(s => s.Placed.Count);

        /// <summary>
        /// A placement is optional when its candidate's Part.IsOptional is set; the next property
        /// counts the complement.
        /// </summary>
        public int PlacedRequiredCount =>
            Sheets.Sum(s => s.Placed.Count(p => !p.Candidate.Part.IsOptional));

        public int PlacedOptionalCount =>
            Sheets.Sum(s => s.Placed.Count(p => p.Candidate.Part.IsOptional));

        /// <summary>
        /// Unplaced is split by the same IsOptional flag, so the two counts sum to Unplaced.Count.
        /// </summary>
        public int UnplacedRequiredCount =>
            Unplaced.Count(p => !p.IsOptional);

        public int UnplacedOptionalCount =>
            Unplaced.Count(p => p.IsOptional);

        /// <summary>
        /// The OptionalFill values are init-only snapshots set by the producer; the "Before" ones
        /// can be compared with the matching computed properties of this result.
        /// </summary>
        public bool OptionalFillAttempted { get; init; }
        public int OptionalFillUsedSheetCountBefore { get; init; }
        public double OptionalFillWasteAreaBefore { get; init; }
        public double OptionalFillLastRecoverableRemnantAreaBefore { get; init; }
        public int OptionalFillRequested { get; init; }
        public int OptionalFillPlaced { get; init; }
        public int OptionalFillPlacementAttempts { get; init; }
        public long OptionalFillCandidatePositions { get; init; }
        public int OptionalFillExactGridSearches { get; init; }
        public TimeSpan OptionalFillElapsed { get; init; }
        public bool OptionalFillSafetyRejected { get; init; }

        public int UsedSheetCount =>
            Sheets.Count(s => s.IsUsed);

        /// <summary>
        /// PlacedArea sums over all sheets, while UsedSheetArea counts only used sheets at their
        /// full Area.
        /// </summary>
        public double PlacedArea =>
            Sheets.Sum(s => s.PlacedArea);

        public double UsedSheetArea =>
            Sheets.Where(s => s.IsUsed).Sum(s => s.Area);

        /// <summary>
        /// Counts each used sheet's occupied extent rather than its full area, e.g. UsedWidth 1000
        /// and UsedHeight 800 add 800,000.
        /// </summary>
        public double UsedExtentArea =>
            Sheets.Where(s => s.IsUsed).Sum(s => s.UsedWidth * s.UsedHeight);

        /// <summary>
        /// When true, RemnantShape and BottomRightRemnantShape read the sheet's
        /// VerifiedFreeSpaceAnalysis instead of its own best shapes, changing every remnant-shape
        /// figure below.
        /// </summary>
        public bool UseVerifiedRemnantMetrics { get; init; }
        public GuardedAssemblyStripMetrics GuardedAssemblyStrips { get; init; }
        public TimeSpan TopLeftFinalizationElapsed { get; init; }
        public int TopLeftAlignmentCount { get; init; }
        public bool TopLeftRepackingAttempted { get; init; }
        public double? BeforeTopLeftAlignmentExtentArea { get; init; }

        /// <summary>
        /// Hands this whole result to CoreNestingV2FinalRemnantRefiner.RemnantSquareMillimeters, so
        /// the value depends entirely on that method and on the state of this record.
        /// </summary>
        public double OccupiedBoundsArea =>
            CoreNestingV2FinalRemnantRefiner.RemnantSquareMillimeters(this);

        /// <summary>
        /// Clamped at zero so placed area above used sheet area never gives negative waste.
        /// </summary>
        public double WasteArea =>
            Math.Max(0d, UsedSheetArea - PlacedArea);

        /// <summary>
        /// The zero guard avoids dividing by zero when no sheet is used. Example: used area
        /// 2,000,000 and placed area 1,500,000 give waste 500,000 and 25 percent.
        /// </summary>
        public double WastePercent =>
            UsedSheetArea <= 0d
                ? 0d
                : 100d * WasteArea / UsedSheetArea;

        private SheetRemnantShape RemnantShape(SheetInstance sheet)
            => UseVerifiedRemnantMetrics
                ? sheet.VerifiedFreeSpaceAnalysis.BestShape
                : sheet.BestRemnantShape;

        private SheetRemnantShape BottomRightRemnantShape(SheetInstance sheet)
            => UseVerifiedRemnantMetrics
                ? sheet.VerifiedFreeSpaceAnalysis.BestBottomRightShape
                : sheet.BestBottomRightRemnantShape;

        /// <summary>
        /// Ranks each used sheet's largest remnant by width times height, so (1200, 300) at 360,000
        /// beats (500, 500) at 250,000. With no used sheet FirstOrDefault returns (0, 0).
        /// </summary>
        public (double Width, double Height) LargestRemnant =>
            Sheets
                .Where(s => s.IsUsed)
                .Select(s => s.LargestRemnant)
                .OrderByDescending(remnant => remnant.Item1 * remnant.Item2)
                .FirstOrDefault();

        /// <summary>
        /// Drops zero-area rectangles and breaks equal areas by the lowest SheetNumber; with no
        /// qualifying sheet the type's default is returned.
        /// </summary>
        public SheetRemnantRectangle LargestUsefulRemnantRectangle =>
            Sheets
                .Where(s => s.IsUsed)
                .Select(s => s.LargestUsefulRemnantRectangle)
                .Where(r => r.Area > 0d)
                .OrderByDescending(r => r.Area)
                .ThenBy(r => r.SheetNumber)
                .FirstOrDefault();

        /// <summary>
        /// Takes the highest-Index used sheet's remnant even when it is empty, unlike
        /// LastUsefulRemnantRectangle.
        /// </summary>
        public (double Width, double Height) LastSheetRemnant =>
            Sheets
                .Where(s => s.IsUsed)
                .OrderByDescending(s => s.Index)
                .Select(s => s.LargestRemnant)
                .FirstOrDefault();

        /// <summary>
        /// The area filter runs after ordering, so when the last used sheet has no positive-area
        /// rectangle this falls back to the next-highest Index sheet that has one.
        /// </summary>
        public SheetRemnantRectangle LastUsefulRemnantRectangle =>
            Sheets
                .Where(s => s.IsUsed)
                .OrderByDescending(s => s.Index)
                .Select(s => s.LargestUsefulRemnantRectangle)
                .Where(r => r.Area > 0d)
                .FirstOrDefault();

        /// <summary>
        /// Uses the remnant source chosen by UseVerifiedRemnantMetrics for the highest-Index used
        /// sheet.
        /// </summary>
        public SheetRemnantShape LastRemnantShape =>
            Sheets
                .Where(s => s.IsUsed)
                .OrderByDescending(s => s.Index)
                .Select(RemnantShape)
                .FirstOrDefault();

        /// <summary>
        /// Yields 0 when no sheet is used, since double defaults to zero.
        /// </summary>
        public double LastRemnantBottomRightPreference =>
            Sheets
                .Where(s => s.IsUsed)
                .OrderByDescending(s => s.Index)
                .Select(BottomRightPreference)
                .FirstOrDefault();

        /// <summary>
        /// Scores the bottom-right shape against the sheet's origin and effective size, so sheets
        /// with margins are judged inside their usable area.
        /// </summary>
        private double BottomRightPreference(SheetInstance sheet)
            => BottomRightRemnantShape(sheet).BottomRightEdgePreference(
                sheet.MinX,
                sheet.MinY,
                sheet.EffectiveWidth,
                sheet.EffectiveHeight);

        private double RemnantArea(SheetInstance sheet)
            => RemnantShape(sheet).Area;

        public SheetRemnantShape LastBottomRightRemnantShape =>
            Sheets
                .Where(s => s.IsUsed)
                .OrderByDescending(s => s.Index)
                .Select(BottomRightRemnantShape)
                .FirstOrDefault();

        /// <summary>
        /// Reads Area from whatever LastBottomRightRemnantShape returns, including its default when
        /// no sheet is used.
        /// </summary>
        public double LastBottomRightRecoverableArea =>
            LastBottomRightRemnantShape.Area;

        /// <summary>
        /// Applies CoreNestingV2Quality.SameGeometryEngagement to the last used sheet only; 0 when
        /// none is used.
        /// </summary>
        public double LastSelfNestingAffinity =>
            Sheets
                .Where(s => s.IsUsed)
                .OrderByDescending(s => s.Index)
                .Select(CoreNestingV2Quality.SameGeometryEngagement)
                .FirstOrDefault();

        /// <summary>
        /// Larger area wins, then the wider minimum arm, then the lower Kind, so equal-area shapes
        /// still pick one shape deterministically.
        /// </summary>
        public SheetRemnantShape LargestRecoverableRemnantShape =>
            Sheets
                .Where(s => s.IsUsed)
                .Select(RemnantShape)
                .OrderByDescending(s => s.Area)
                .ThenByDescending(s => s.MinimumArmWidth)
                .ThenBy(s => s.Kind)
                .FirstOrDefault();

        public double LargestRecoverableRemnantArea =>
            LargestRecoverableRemnantShape.Area;

        public double LastRecoverableRemnantArea =>
            LastRemnantShape.Area;

        /// <summary>
        /// Waste per sheet is clamped at zero, matching the whole-result WasteArea rule.
        /// </summary>
        public double LastSheetWasteArea =>
            Sheets
                .Where(s => s.IsUsed)
                .OrderByDescending(s => s.Index)
                .Select(s => Math.Max(0d, s.Area - s.PlacedArea))
                .FirstOrDefault();

        /// <summary>
        /// Example: last sheet waste 400,000 minus recoverable remnant 250,000 gives 150,000; if
        /// the remnant exceeds the waste the result is 0.
        /// </summary>
        public double LastUnrecoverableWasteArea =>
            Math.Max(0d, LastSheetWasteArea - LastRecoverableRemnantArea);

        public double TotalRecoverableRemnantArea =>
            Sheets
                .Where(s => s.IsUsed)
                .Sum(RemnantArea);

        /// <summary>
        /// A sheet counts only when its remnant has positive area and a minimum arm width of at
        /// least 200; TotalUsefulRemnantArea uses the same 200 threshold, so keep the two in step.
        /// </summary>
        public int UsefulRemnantSheetCount =>
            Sheets
                .Where(s => s.IsUsed)
                .Select(RemnantShape)
                .Count(s => s.Area > 0d && s.MinimumArmWidth >= 200d);

        public int HoleNestedPartCount =>
            Sheets
                .Where(s => s.IsUsed)
                .Sum(s => s.HoleNestedPartCount);

        /// <summary>
        /// No positive-area filter is needed here because zero-area shapes add nothing to the sum.
        /// </summary>
        public double TotalUsefulRemnantArea =>
            Sheets
                .Where(s => s.IsUsed)
                .Select(RemnantShape)
                .Where(s => s.MinimumArmWidth >= 200d)
                .Sum(s => s.Area);

        /// <summary>
        /// Total counterpart of LastUnrecoverableWasteArea: waste not covered by any used sheet's
        /// recoverable remnant, clamped at zero.
        /// </summary>
        public double TotalUnrecoverableWasteArea =>
            Math.Max(0d, WasteArea - TotalRecoverableRemnantArea);

        /// <summary>
        /// Each read re-runs the LastUsefulRemnantRectangle query, and LastUsefulRemnantArea reads
        /// this twice.
        /// </summary>
        public (double Width, double Height) LastUsefulRemnant =>
            (LastUsefulRemnantRectangle.Width, LastUsefulRemnantRectangle.Height);

        /// <summary>
        /// Derived from width times height of the last useful rectangle, not from its Area
        /// property.
        /// </summary>
        public double LastUsefulRemnantArea =>
            LastUsefulRemnant.Width * LastUsefulRemnant.Height;

        /// <summary>
        /// Defaults to 1, as does FixedSequenceAttempts, so a producer that leaves these unset
        /// reports one sequence.
        /// </summary>
        public int SequencesTried { get; init; } = 1;

        public bool PriorityGroupingApplied { get; init; }

        /// <summary>
        /// The grouping figures are set by the producer and not derived here from UsedSheetArea.
        /// </summary>
        public double GroupingMaterialIncreasePercent { get; init; }

        public double GroupingBaselineUsedSheetArea { get; init; }

        public double GroupingMaterialIncreaseArea { get; init; }

        public int FixedSequenceAttempts { get; init; } = 1;

        public int EvolutionaryAttemptsTried { get; init; }

        public TimeSpan EvolutionarySearchElapsed { get; init; }

        public TimeSpan EvolutionarySearchTimeBudget { get; init; }

        public bool EvolutionarySearchBudgetReached { get; init; }

        public int ExistingSheetSearches { get; init; }

        public int NewSheetSearches { get; init; }

        public int ExactPlacementFailureIndexHits { get; init; }

        public long ExactPlacementFailureReplayedGridPositions { get; init; }

        public int NfpCandidatePositions { get; init; }

        public int NfpRejectedCandidates { get; init; }

        public int GridFallbacks { get; init; }

        public TimeSpan NfpElapsed { get; init; }

        public int HoleAndConcavitySearches { get; init; }

        public int HoleAndConcavityCandidatePositions { get; init; }

        public int HoleAndConcavityRejectedCandidates { get; init; }

        public int HolePlacements { get; init; }

        public int ConcavityPlacements { get; init; }

        public int PairHintAttempts { get; init; }

        public int PairPlacements { get; init; }

        public int PairHintFallbacks { get; init; }

        public int FourPartHintCandidatePositions { get; init; }

        public int FourPartPairPlacements { get; init; }

        public int AdaptiveAnglePlacements { get; init; }

        public int AdaptivePairPlacements { get; init; }

        public bool NewSheetRepairVariantsCompared { get; init; }

        public bool NewSheetRepairUsedByWinner { get; init; }

        public bool NewSheetRepairVariantsSkipped { get; init; }

        public int OnePartRepairAttempts { get; init; }

        public int OnePartRepairSuccesses { get; init; }

        public int OnePartRepairFailureCacheHits { get; init; }

        public long OnePartRepairFailureCacheReplayedCandidatePositions { get; init; }

        public TimeSpan OnePartRepairElapsed { get; init; }

        /// <summary>
        /// The collections default to empty arrays and the strings to empty, so readers can
        /// enumerate or print them without null checks when a phase did not run.
        /// </summary>
        public IReadOnlyList<CoreNestingV2NewSheetSelection> NewSheetSelections { get; init; } =
            Array.Empty<CoreNestingV2NewSheetSelection>();

        public string WinningSequenceName { get; init; } = string.Empty;

        public bool PostImprovementAttempted { get; init; }

        public bool PostImprovementAccepted { get; init; }

        public int PostImprovementAttempts { get; init; }

        public int PostImprovementCompletedProposals { get; init; }

        public IReadOnlyList<int> PostImprovementSheetIndexes { get; init; } = Array.Empty<int>();

        public TimeSpan PostImprovementElapsed { get; init; }

        public string PostImprovementPhaseBreakdown { get; init; } = string.Empty;

        public IReadOnlyList<EngineOperationTiming> OperationTimings { get; init; } =
            Array.Empty<EngineOperationTiming>();

        /// <summary>
        /// Pairs each post-improvement phase name with the operation timings recorded for that
        /// phase.
        /// </summary>
        public IReadOnlyList<(
            string PhaseName,
            IReadOnlyList<EngineOperationTiming> Operations
        )> PostImprovementPhaseOperations { get; init; } =
            Array.Empty<(
                string PhaseName,
                IReadOnlyList<EngineOperationTiming> Operations
            )>();

        public double PostImprovementBestObservedRemnantArea { get; init; }

        public double PostImprovementBestObservedUnrecoverableWaste { get; init; }

        public double BeforePostImprovementWasteArea { get; init; }

        public bool FinalRemnantRefinementAttempted { get; init; }

        public bool FinalRemnantRefinementAccepted { get; init; }

        public int FinalRemnantRefinementAttempts { get; init; }

        public int FinalCandidateRankingAttempts { get; init; }

        public TimeSpan FinalCandidateRankingElapsed { get; init; }

        public bool FinalCandidateRankingAccepted { get; init; }

        public double BeforeFinalCandidateRankingArea { get; init; }

        public CoreNestingV2LocalRefinementMetrics LocalPlacementRefinement { get; init; }

        public CoreNestingV2BoundaryCompactionMetrics BoundaryCompaction { get; init; }

        public CoreNestingV2TailTransferMetrics TailTransfer { get; init; }

        public CoreNestingV2NeighborEvacuationMetrics NeighborEvacuation { get; init; }

        public SingleSheetCompactionMetrics SingleSheetCompaction { get; init; }

        public HostFillerJointPlacementMetrics HostFillerJointPlacement { get; init; }

        public PocketReservationMetrics PocketReservations { get; init; }

        public TimeSpan FinalRemnantRefinementElapsed { get; init; }

        public double BeforeFinalRemnantRefinementArea { get; init; }

        /// <summary>
        /// Remnant sizes captured before post-improvement, for comparison with LargestRemnant and
        /// LastUsefulRemnant of this result.
        /// </summary>
        public (double Width, double Height) BeforePostImprovementLargestRemnant { get; init; }

        public (double Width, double Height) BeforePostImprovementLastUsefulRemnant { get; init; }

        public bool TargetedRotationRescueAttempted { get; init; }

        public bool TargetedRotationRescueAccepted { get; init; }

        public bool TargetedRotationRescueEmptiedSourceSheet { get; init; }

        public TimeSpan TargetedRotationRescueElapsed { get; init; }

        public IReadOnlyList<TargetedRotationMove> TargetedRotationRescueMoves { get; init; } =
            Array.Empty<TargetedRotationMove>();

        public int TargetedRotationRescuePlacementRequests { get; init; }

        public int TargetedRotationRescuePlacementSearches { get; init; }

        public int TargetedRotationRescueCacheHits { get; init; }

        /// <summary>
        /// The "Before" values for targeted rotation rescue and uniform grid are snapshots the
        /// producer takes before that phase; they are not recomputed from Sheets.
        /// </summary>
        public int BeforeTargetedRotationRescueUsedSheetCount { get; init; }

        public double BeforeTargetedRotationRescueWasteArea { get; init; }

        public double BeforeTargetedRotationRescueRemnantArea { get; init; }

        public MixedPairGridMetrics MixedPairGrid { get; init; }

        public bool UniformGridAttempted { get; init; }

        public bool UniformGridAccepted { get; init; }

        public double UniformGridAngleDegrees { get; init; }

        public TimeSpan UniformGridElapsed { get; init; }

        public int BeforeUniformGridPlacedCount { get; init; }

        public int BeforeUniformGridUsedSheetCount { get; init; }

        public double BeforeUniformGridWasteArea { get; init; }

        public double BeforeUniformGridRemnantArea { get; init; }

        public CoreNestingV2PlacementDiagnostics PlacementDiagnostics { get; init; }

        public bool FourPartBaselineCompared { get; init; }

        public bool FourPartLayoutAccepted { get; init; }

        /// <summary>
        /// Defaults to CoreNestingV2WorkloadSnapshot.Empty rather than the type's default, so an
        /// unset workload still has a defined value.
        /// </summary>
        public CoreNestingV2WorkloadSnapshot Workload { get; init; } =
            CoreNestingV2WorkloadSnapshot.Empty;

        public CoreNestingV2ResolvedWorkloadPolicy WorkloadPolicy { get; init; }

        public CoreNestingV2ExecutionEnvironment WorkloadEnvironment { get; init; }

        public CoreNestingV2InterruptionCause InterruptionCause { get; init; }
    }
}
