using System.Collections.Immutable;
using RalveTo.Core;

namespace RalveTo.Dxf;

/// <summary>Explicit reader limits and the persisted repair contract.</summary>
public sealed record DxfReaderOptions(double MaximumRepairToleranceMm = DxfReader.MaximumRepairGapMm);

/// <summary>Supported high-level DXF import result.</summary>
public sealed class DxfImportResult
{
    public DxfImportResult(string sourceName, PartShape? part, DxfImportError error, string message)
    {
        SourceName = sourceName;
        Part = part;
        Error = error;
        Message = message;
    }

    public string SourceName { get; }
    public PartShape? Part { get; }
    public DxfImportError Error { get; }
    public string Message { get; }
    /// <summary>
    /// A result that needs repair confirmation reports Success false even though RepairCandidate
    /// holds a complete part.
    /// </summary>
    public bool Success => Part is not null;
    public IReadOnlyList<DxfDiagnostic> Diagnostics { get; init; } = [];
    /// <summary>
    /// Complete repaired geometry retained for explicit import of an otherwise
    /// rejected result. `Part` remains null until the user confirms the repair.
    /// </summary>
    public PartShape? RepairCandidate { get; init; }
    public IReadOnlyList<DxfRepairMark> RepairMarks { get; init; } = [];
    /// <summary>
    /// The reader contract a conflicting repaired import must match before
    /// `AcceptedImportRepairs` can proceed without a new dialog.
    /// This is not a placement/copy tolerance and is emitted by the writer as
    /// an optional DXF `RALVETO_REPAIR_TOLERANCE_MM` value only when absent
    /// from the built-in default.
    /// </summary>
    public double RepairToleranceMm { get; init; } = DxfReader.MaximumRepairGapMm;
}

/// <summary>Reader validation failure.</summary>
public sealed class DxfValidationException : System.IO.InvalidDataException
{
    /// <summary>
    /// The message puts the detail in parentheses only when it is non-empty.
    /// </summary>
    public DxfValidationException(string code, string detail)
        : base(("DXF could not be imported: " + code + (detail.Length == 0 ? string.Empty : " (" + detail + ")")).TrimEnd())
    {
        Code = code;
        Detail = detail;
    }

    public string Code { get; }
    public string Detail { get; }
}
