/*
 * Holds an immutable record of a sheet chosen for a part, with its size, waste and projected
 * remnant, plus an enum of selection bases.
 */
namespace RalveTo.Nesting;

/// <summary>
/// Record equality compares every positional value, so two selections with the same numbers and
/// Basis text compare equal.
/// </summary>
public sealed record CoreNestingV2NewSheetSelection(
    string PartId,
    int SheetNumber,
    int SheetPriority,
    double Thickness,
    double Width,
    double Height,
    double ImmediateWasteArea,
    (double Width, double Height) ProjectedRemnant,
    double ProjectedUsefulRemnantArea,
    double UnrecoverableWasteArea,
    string Basis);

/// <summary>Basis recorded for a new sheet selection.</summary>
public enum CoreNestingV2NewSheetSelectionSource
{
    FutureRemnantUse,
    OpenedNewSheet
}
