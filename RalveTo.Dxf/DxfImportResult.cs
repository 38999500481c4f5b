/*
 * Holds the outcome of one DXF import: the accepted part or an error, with diagnostics, repair
 * marks, and an optional repaired shape that AcceptRepairs turns into the part.
 */
using RalveTo.Core;

namespace RalveTo.Dxf;

public sealed record DxfImportResult(string SourceName, PartShape? Part, DxfImportError Error, string Message)
{
    public bool Success => Part is not null && Error is DxfImportError.None;
    public IReadOnlyList<DxfDiagnostic> Diagnostics { get; init; } = Array.Empty<DxfDiagnostic>();
    public IReadOnlyList<DxfRepairMark> RepairMarks { get; init; } = Array.Empty<DxfRepairMark>();
    public PartShape? RepairCandidate { get; init; }
    public double RepairToleranceMm { get; init; } = 0.001;
    /// <summary>
    /// Review is needed when a repair is pending or any diagnostic is a warning.
    /// </summary>
    public bool RequiresReview => RepairCandidate is not null || Diagnostics.Any(static diagnostic => diagnostic.Severity is DxfIssueSeverity.Warning);
    public bool MayBenefitFromRepairTolerance => Diagnostics.Any(static diagnostic => diagnostic.Code is "OpenContour" or "Branching or four-edge junction at LINE endpoint." or "DegenerateContour" or "SelfIntersecting");

    public DxfImportResult AcceptRepairs()
    {
        // Only a RepairRequired result with a candidate changes; any other result, including an
        // already accepted one, comes back unchanged.
        if (Error != DxfImportError.RepairRequired || RepairCandidate is null) return this;
        return this with { Part = RepairCandidate, RepairCandidate = null, Error = DxfImportError.None, Message = string.Empty };
    }
}
