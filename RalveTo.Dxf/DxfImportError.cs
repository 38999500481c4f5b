/*
 * Enumerates DXF import error kinds; None is the default zero value.
 */
using RalveTo.Core;

namespace RalveTo.Dxf;

public enum DxfImportError
{
    None,
    OpenContour,
    InvalidFile,
    RepairRequired
}
