using RalveTo.Core;
using RalveTo.Dxf;
using RalveTo.UI.ViewModels;

namespace RalveTo.UI.Export;

/// <summary>One nested order with its material, thickness, quantity and optional preview shape.</summary>
public sealed record ReportOrder(
    string Id,
    string Material,
    double Thickness,
    long Quantity,
    PartShape? Preview = null,
    int Number = 0);

/// <summary>One part kind with how many were ordered and how many were placed.</summary>
public sealed record ReportPart(
    int Number,
    string Id,
    string Material,
    double Thickness,
    long Ordered,
    long Placed)
{
    /// <summary>
    /// Clamped at zero so an over-placed part shows no shortfall; e.g. Ordered 5, Placed 7 gives
    /// Missing 0 and Extra 2.
    /// </summary>
    public long Missing => Math.Max(0, Ordered - Placed);
    /// <summary>
    /// Mirror of Missing: at most one of the two is ever non-zero.
    /// </summary>
    public long Extra => Math.Max(0, Placed - Ordered);
    /// <summary>
    /// Derived from Number on each read, so it follows any Number given by a with-expression.
    /// </summary>
    public string Code => PartCode.Format(Number);
    public DxfExportPart Preview { get; init; }
}

/// <summary>One placed part instance.</summary>
public sealed record ReportPlacement(int PartNumber, DxfExportPart Geometry)
{
    public bool HasProblem { get; init; }
}
