using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>Stable, value-compared fields of one shared pocket inventory used by a solver pass.</summary>
internal sealed record PocketInventoryIdentity(string Id, long GeometryVersion, string Material,
    double Thickness, int Priority, bool GrainLocked, bool IsOptional, ToleranceCopyKind ToleranceCopyKind,
    string PriorityGroup, PartGroupingMode GroupingMode, double GroupWasteAllowancePercent);
