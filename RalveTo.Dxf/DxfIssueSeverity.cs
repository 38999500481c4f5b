/*
 * Orders DXF issue severities, with implicit values from Information (0) to Error (3).
 */
using RalveTo.Core;

namespace RalveTo.Dxf;

public enum DxfIssueSeverity
{
    Information,
    Warning,
    Repair,
    Error
}
