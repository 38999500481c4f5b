/*
 * Records of a nesting placement search for tracing: each tried angle yields a DecisionAngle with
 * an outcome and position counts, a chosen placement is a DecisionPlacement, and DecisionSearch
 * subclasses receive both as events and are disposable.
 */
using System;

namespace RalveTo.Nesting;

public sealed record DecisionPlacement(
    int Sheet, double Angle, double X, double Y,
    string Source,
    int SheetPriority,
    double UnrecoverableWaste,
    double UsefulRemnant,
    double AdditionalWaste,
    double QualityScore,
    double RawRemnant,
    int AngleRank);

/// <summary>
/// Angle is nullable, and the counts, placement and flags default to zero, null or false when a
/// caller omits them.
/// </summary>
public sealed record DecisionAngle(
    int Sheet, double? Angle, string Outcome,
    int NfpPositions = 0, long GridPositions = 0, int HolePositions = 0,
    DecisionPlacement? Placement = null,
    bool ReplacedIncumbent = false,
    bool? NfpBudgetReached = null);

internal abstract class DecisionSearch : IDisposable
{
    internal abstract void TracePartAngle(DecisionAngle e);
    internal abstract void TracePartDecision(DecisionPlacement p, long activeCost, long activeFeasible);
    public abstract void Dispose();
}

/// <summary>Outcome names recorded for one angle of a placement search.</summary>
internal enum CoreNestingV2DecisionAngleOutcome
{
    CachedNoPosition,
    CandidateBudgetExhausted,
    NoPosition,
    FinalCollisionOrEdge,
    Placed
}
