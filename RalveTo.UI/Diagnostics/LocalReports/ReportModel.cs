/*
 * Immutable records for report data: build identity, usage counts, sequenced stage steps, and
 * faults made of frames.
 */
namespace RalveTo.UI.Diagnostics.LocalReports;

public sealed record ReportCounts(int PartTypes = 0, long RequestedParts = 0, int StockTypes = 0,
    bool Power = false, double? KerfWidth = null, double? ToolMargin = null, double? AngleStepDegrees = null);
public sealed record ReportBuild(string Version, string? Commit, Guid Module);
/// <summary>
/// Code is located by module id, method token and IL offset instead of by name.
/// </summary>
public sealed record ReportFrame(Guid Module, int MethodToken, int IlOffset);
public sealed record ReportFault(string Kind, int Parent, ReportFrame[] Frames);
public sealed record ReportStep(long Sequence, ReportStage Stage, ReportCounts Counts);
