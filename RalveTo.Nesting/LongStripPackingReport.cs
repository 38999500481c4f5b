/*
 * Positional record that carries a packing run's outcome and diagnostics.
 */
using System.Runtime.CompilerServices;

namespace RalveTo.Nesting;

/// <summary>
/// Record equality compares Sheets and Attempts by reference, not by their elements.
/// </summary>
public sealed record LongStripPackingReport(
    IReadOnlyList<SheetInstance> Sheets,
    bool Eligible,
    bool Accepted,
    int Trials,
    TimeSpan Elapsed,
    string Reason,
    string[] Attempts);
