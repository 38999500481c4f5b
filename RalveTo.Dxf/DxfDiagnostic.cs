using System;

namespace RalveTo.Dxf;

/// <summary>
/// One issue found while validating a DXF file. <see cref="Code"/> identifies the issue type;
/// <see cref="Detail"/> is a short human-readable summary.
/// </summary>
public sealed record DxfDiagnostic(string Code, DxfIssueSeverity Severity, string Detail = "");

/// <summary>Internal exception carrying a validation issue code and detail.</summary>
internal sealed class DxfValidationException(string code, string detail = "") : Exception(code)
{
    /// <summary>
    /// Message is set to the code alone, so Detail must be read from this property; it is empty
    /// when not supplied.
    /// </summary>
    internal string Code   { get; } = code;
    internal string Detail { get; } = detail;
}
