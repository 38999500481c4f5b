/*
 * Declares the enumerations that the nesting engine uses to name its options, strategies, work
 * units, interruption causes, progress and checkpoint stages, and placement rejection reasons.
 * There is no logic here, only named constants. Most members have no explicit value, so each takes
 * its position in declaration order starting at zero. Reordering or inserting members therefore
 * changes the integers behind any value that is cast or stored.
 */
namespace RalveTo.Nesting;

/// <summary>
/// Internal to the assembly; Nfp is first, so it is the zero value and the default of a field of
/// this type.
/// </summary>
internal enum CoreNestingV2PlacementSource { Nfp, Grid, Hole, Concavity }

public enum PatternBatchMode
{
    RecycleTail,
    WholeSeed,
    Optimized,
    OptimizedRelaxed,
    OptimizedCanonical,
    DenseWholeSeed
}
public enum RemnantCutOrientation
{
    Vertical,
    Horizontal
}

public enum SheetRemnantShapeKind
{
    Rectangle,
    LShape,
    /// <summary>
    /// None is declared last, so its value is 2, and an unset field of this type defaults to
    /// Rectangle, not None.
    /// </summary>
    None
}
public enum EngineOperation
{
    CandidateGeometry,
    Rotation,
    CollisionChecks,
    HoleNestingChecks,
    PlacementPointGeneration,
    GridSearch,
    ContactPointSearch,
    NfpCalculation,
    PartPairFormation,
    SortOrderTrials,
    SheetOpeningAndResultCopying,
    NfpSourcePreparation,
    PairDockingSearch
}
public enum NestingPerformanceMode
{
    /// <summary>
    /// Explicit numbers keep these two values fixed even if members are reordered.
    /// </summary>
    Normal = 0,
    Power = 1
}
/// <summary>
/// Each member is a distinct bit, so modes combine with bitwise OR; for example Contact |
/// Compression gives 5, and None (0) means no refinement.
/// </summary>
[Flags]
public enum LocalRefinementMode
{
    None = 0,
    Contact = 1,
    Neighborhood = 2,
    Compression = 4
}
public enum SortOrder
{
    BoundingBoxArea,
    LongestSide,
    RealArea,
    Height,
    Width,
    Perimeter,
    Difficulty
}
public enum CoreNestingV2WorkUnit
{
    PreprocessedGeometry,
    RotationAngleCandidate,
    PairAnalysisCandidatePosition,
    FourPartAnalysisCandidatePosition,
    NestingPass,
    FixedSequencePass,
    EvolutionarySequencePass,
    PlacementCandidateCheck,
    NfpCandidatePosition,
    GridFallbackSearch,
    GridCandidatePosition,
    HoleAndConcavityCandidatePosition,
    PairHintAttempt,
    FourPartHintCandidatePosition,
    OnePartRepairAttempt,
    OnePartRepairCandidatePosition,
    PostImprovementProposalStarted,
    PostImprovementProposalCompleted,
    OptionalFillPlacementAttempt,
    OptionalFillCandidatePosition,
    OptionalFillExactGridSearch,
    LegacyLocalRepairCandidatePosition,
    LocalPairSearch,
    LocalPairPlacement,
    LocalMixedPairPlacement,
    LocalPairCandidatePosition,
    LocalLookaheadSearch,
    LocalLookaheadChanged,
    LocalLookaheadCandidatePosition,
    LocalGapFillSearch,
    LocalGapFillPlacement,
    LocalGapFillIndexHit,
    LocalGapFillCandidatePosition,
    BoundaryCompactionSearch,
    BoundaryCompactionCandidatePosition,
    BoundaryCompactionComparison,
    BoundaryCompactionMove,
    TailTransferSearch,
    TailTransferCandidatePosition,
    TailTransferComparison,
    TailTransferMove,
    ConstructionRollbackAttempt,
    ConstructionRollbackProposal,
    ConstructionRollbackSearch,
    ConstructionRollbackPosition,
    ConstructionRollbackAccept,
    NeighborEvacuationSearch,
    NeighborEvacuationPosition,
    NeighborEvacuationAccepted,
    HostFillerJointAllocated,
    HostFillerJointAssembly,
    HostFillerJointAccepted,
    HostFillerStripSearchNode,
    HostFillerStripAccepted,
    HostFillerStripAttempt,
    FutureCall,
    FutureBranch,
    FuturePosition,
    FutureChanged,
    FutureCommitted,
    FutureIncomplete,
    GuardedStripAttempt,
    GuardedStripSearchNode,
    GuardedStripAccepted,
    GreedySortExpression,
    EvolutionarySortExpression
}
public enum CoreNestingV2InterruptionCause
{
    /// <summary>
    /// None is first and so equals zero, which makes a default-initialized cause mean that nothing
    /// interrupted the run.
    /// </summary>
    None,
    UserCancellation,
    LegacyTimeBudget,
    WorkBudget,
    WatchdogFailure
}
public enum CoreNestingV2WorkloadProfile { Fast, Balanced, BestQuality }

public enum CoreNestingV2LargeJobMode
{
    Automatic,
    Monolithic,
    RollingBatches,
    FullStockQualityBatches
}

[Flags]
public enum CoreNestingV2LocalPlacementStrategies
{
    None = 0,
    /// <summary>
    /// The shifts give 1, 2 and 4, so All equals 7 and a test such as (value &amp; GapFill) != 0
    /// checks one strategy independently of the others.
    /// </summary>
    ComplementaryPairs = 1 << 0,
    Lookahead = 1 << 1,
    GapFill = 1 << 2,
    All = ComplementaryPairs | Lookahead | GapFill
}

public enum CoreNestingV2RollingProgressStage
{
    WindowStarted,
    FullStockRetry,
    WindowCompleted,
    RequiredCompletion,
    OptionalFill,
    Completed
}

/// <summary>
/// Without an access modifier this top-level enum is internal, as is the checkpoint stage enum
/// below.
/// </summary>
enum CoreNestingV2RollingBatchAcceptance
{
    Accepted,
    RetryWithAllSheets,
    Completed
}

enum CoreNestingV2CheckpointStage
{
    EngineCompleted,
    RemnantCompleted,
    LocalPlacementCompleted,
    BoundaryCompleted,
    Completed,
    Finished
}
public enum FitPocketKind { Hole, OpenNotch }
public enum HoleAndConcavitySource { Hole, Concavity }
public enum V2PlacementRejection
{
    TooLarge,
    InsufficientFreeArea,
    PreviouslyFailed,
    NfpNoPosition,
    NfpCollisionRejected,
    GridNoPosition,
    FinalCollisionOrEdge
}
