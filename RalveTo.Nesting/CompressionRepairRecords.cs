/*
 * Immutable records carrying the data of a compression repair: a rectangle with the slots allowed
 * to move, counters and conflict values summarising the search, and the resulting layouts with an
 * acceptance flag.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// The region spans MinX to MinX + Width and MinY to MinY + Height.
/// </summary>
public sealed record CompressionRegion(
    double MinX,
    double MinY,
    double Width,
    double Height,
    IReadOnlyList<int> MovingSlots,
    Point2D Focus);

public sealed record CompressionRepairWork(
    int Evaluations,
    int Iterations,
    int Restarts,
    int InfeasibleStates,
    int AcceptedMoves,
    int JointTrials,
    int JointMoves,
    int RotationTrials,
    int Feasible,
    int SafetyRejected,
    int QualityRejected,
    double InitialConflict,
    double BestConflict,
    bool BudgetReached,
    string Reason);

/// <summary>
/// Result and BestFeasible are held separately, so the returned layout need not be the best
/// feasible one.
/// </summary>
internal sealed record CompressionRepairResult(
    CoreNestingV2Result Result,
    CoreNestingV2Result BestFeasible,
    bool Accepted,
    CompressionRepairWork Work);
