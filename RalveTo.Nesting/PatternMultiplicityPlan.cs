/*
 * Record bundling per-item repetition and remaining counts with sheet and area totals.
 */
namespace RalveTo.Nesting;

/// <summary>
/// Record equality compares both arrays by reference, not by their contents.
/// </summary>
internal sealed record PatternMultiplicityPlan(
    int[] Repetitions,
    int[] Remaining,
    int UsedSheets,
    double CoveredArea,
    string Method);
