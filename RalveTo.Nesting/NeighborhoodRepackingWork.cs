/*
 * Counts repacking effort, with neighborhood sizes, a budget flag and a reason.
 */
namespace RalveTo.Nesting;

/// <summary>
/// Record equality compares the NeighborhoodSizes array by reference, not by its elements.
/// </summary>
public sealed record NeighborhoodRepackingWork(
    int Trials,
    int States,
    int ContactTrials,
    int ContactSuggestions,
    int Completed,
    int SafetyRejected,
    int[] NeighborhoodSizes,
    bool BudgetReached,
    string Reason);
