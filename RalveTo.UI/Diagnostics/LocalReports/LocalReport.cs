using System;

namespace RalveTo.UI.Diagnostics.LocalReports;

/// <summary>
/// The in-memory representation of one local failure report.
/// </summary>
public sealed record LocalReport(
    int SchemaVersion,
    Guid ReportId,
    DateTimeOffset CreatedUtc,
    ReportBuild Build,
    ReportCause Cause,
    ReportStage Stage,
    ReportCounts Counts,
    ReportStep[] Steps,
    ReportFault[] Faults,
    bool Truncated);
