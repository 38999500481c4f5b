/*
 * Immutable record of counters from one sheet transfer run, with value equality from the record
 * type.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>Diagnostic/search counters for one transfer run.</summary>
public sealed record SheetTransferSearchMetrics(
    int Searches,
    int States,
    int BlockerPairs,
    int TwoBlockerMoves,
    int SavedSheets,
    int BudgetStops)
{
    /// <summary>
    /// Not a constructor parameter, so it stays zero unless set by an initializer or
    /// with-expression.
    /// </summary>
    public int ProactiveDisplacements { get; init; }
}
