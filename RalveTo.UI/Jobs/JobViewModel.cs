namespace RalveTo.UI.Jobs;

using RalveTo.Core;
using RalveTo.UI.Library;
using RalveTo.UI.Orders;

/// <summary>
/// A part's geometry and the settings that shape how it nests,
/// keyed by geometry so a part shared by several placements shows one jobs row.
/// </summary>
/// <param name="Geometry">Shared geometry identity.</param>
/// <param name="Id">Stable part id.</param>
/// <param name="Quantity">How many copies to nest.</param>
/// <param name="Priority">Placement order — lower places first.</param>
/// <param name="GrainLocked">Copies keep the drawing's orientation.</param>
/// <param name="Plus">XY outset.</param>
/// <param name="Minus">XY inset.</param>
/// <param name="IsOptional">Whether the part may be skipped.</param>
/// <param name="CopyKind">How copies relate to Plus/Minus.</param>
/// <param name="Thickness">Stock thickness.</param>
/// <param name="Group">Group name the part belongs to.</param>
/// <param name="Grouping">How the part's copies nest with partner parts.</param>
/// <param name="GroupWaste">Maximum relative waste accepted by grouped nesting.</param>
/// <param name="Symmetry">Rotations allowed when nesting the part.</param>
/// <param name="Material">Material this part cuts from. Empty = the job default.</param>
public sealed record JobShape(int Geometry, string Id, int Quantity, int Priority, bool GrainLocked,
    int Plus, int Minus, bool IsOptional, ToleranceCopyKind CopyKind, double Thickness,
    string Group, PartGroupingMode Grouping, double GroupWaste, RotationalSymmetry Symmetry,
    string Material = "");

/// <summary>
/// One placement row: a shape from a file, with its own per-placement settings, material and the
/// import diagnostics from when this file was added.
/// </summary>
/// <param name="Shape">The part's shape, by geometry.</param>
/// <param name="SourcePath">The file this imported geometry came from.</param>
/// <param name="Quantity">Parts needed; null when not set on the row.</param>
/// <param name="Priority">Placement order value (lower places first).</param>
/// <param name="Plus">XY outset.</param>
/// <param name="Minus">XY inset.</param>
/// <param name="Thickness">Part thickness.</param>
/// <param name="GrainLocked">Whether copies keep their orientation.</param>
/// <param name="Group">Group name this part belongs to.</param>
/// <param name="RequireSameSheet">Whether every copy of this row must land on the same sheet.</param>
/// <param name="GroupWaste">Maximum relative waste accepted by grouped nesting.</param>
/// <param name="Material">Material this part cuts from. Empty = the job default.</param>
/// <param name="LibraryReference">When the row's file also lives in the shape library, the reference to it.</param>
/// <param name="OrderReference">When the row's file was added from an order attachment, the order and attachment it came from.</param>
/// <param name="ImportWasRepaired">The file's most recent import returned a repaired outline.</param>
/// <param name="ImportHasWarnings">The file's most recent import reported shape warnings.</param>
public sealed record JobPartRow(int Shape, string SourcePath, decimal? Quantity,
    decimal Priority, decimal Plus, decimal Minus, decimal Thickness,
    bool GrainLocked, string Group, bool RequireSameSheet, decimal GroupWaste, string Material = "",
    PartReference LibraryReference = null, OrderReference OrderReference = null,
    bool ImportWasRepaired = false, bool ImportHasWarnings = false);
