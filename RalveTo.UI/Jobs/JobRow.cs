/*
 * Immutable records hold job data: stock rows with sizes, priority and optional quantity, shape
 * placements by angle and position, and cut lines with endpoints and tool diameter.
 */
namespace RalveTo.UI.Jobs;

/// <summary>
/// Quantity may be null, and the last three members may be left out, taking their defaults.
/// </summary>
public sealed record JobStockRow(
    decimal Width,
    decimal Height,
    decimal? Quantity,
    decimal Priority,
    bool Enabled,
    decimal Thickness,
    string Material = "",
    RalveTo.Core.StockProfile? Profile = null,
    string? CuttingToolId = null);

public sealed record JobPlacement(
    int Shape,
    double Angle,
    double X,
    double Y);

public sealed record JobCutLine(
    double StartX,
    double StartY,
    double EndX,
    double EndY,
    bool Automatic,
    double ToolDiameter);
