using RalveTo.Core;
using RalveTo.Nesting;
using RalveTo.UI.Editing;

namespace RalveTo.UI.Jobs;

/// <summary>One saved sheet with the placements the user confirmed.</summary>
/// <param name="Width">Cutting sheet width in millimetres.</param>
/// <param name="Height">Cutting sheet height in millimetres.</param>
/// <param name="Left">Left border depth in millimetres.</param>
/// <param name="Right">Right border depth in millimetres.</param>
/// <param name="Bottom">Bottom border depth in millimetres.</param>
/// <param name="Top">Top border depth in millimetres.</param>
/// <param name="Gap">Spacing between nested parts in millimetres.</param>
/// <param name="AllowHoles">Whether parts may be nested in holes.</param>
/// <param name="Thickness">Physical sheet thickness in millimetres.</param>
/// <param name="Multiplicity">Number of identical sheets.</param>
/// <param name="Title">Saved sheet title.</param>
/// <param name="AutomaticCut">Whether automatic cutting is enabled.</param>
/// <param name="ToolDiameter">Cutting tool diameter in millimetres.</param>
/// <param name="Parts">Placed nested parts.</param>
/// <param name="CutLines">Generated cut lines for the sheet.</param>
/// <param name="Material">Saved material name for the sheet.</param>
/// <param name="Profile">Saved stock profile for the sheet.</param>
/// <param name="CuttingToolDiameter">Saved cutting tool diameter, if any.</param>
public sealed record JobSheet(
    double Width,
    double Height,
    double Left,
    double Right,
    double Bottom,
    double Top,
    double Gap,
    bool AllowHoles,
    double Thickness,
    int Multiplicity,
    string Title,
    bool AutomaticCut,
    double ToolDiameter,
    JobPlacement[] Parts,
    JobCutLine[] CutLines,
    string Material = "",
    StockProfile? Profile = null,
    double? CuttingToolDiameter = null);

/// <summary>Completed nesting computation retained for UI rendering.</summary>
/// <param name="Header">Human-readable table header.</param>
/// <param name="Strategy">Nesting strategy name.</param>
/// <param name="Rotation">Rotation model name.</param>
/// <param name="Report">Formatted report text.</param>
/// <param name="RemnantArea">Estimated remnant area in square millimetres.</param>
/// <param name="RemnantKind">Estimated remnant shape classification.</param>
/// <param name="ElapsedTicks">Optional measured elapsed time.</param>
public sealed record JobCalculation(
    string Header,
    string Strategy,
    string Rotation,
    string Report,
    double RemnantArea,
    SheetRemnantShapeKind RemnantKind,
    long? ElapsedTicks);

/// <summary>Fully restored job ready to be rendered or edited.</summary>
/// <param name="Document">Source saved document.</param>
/// <param name="Shapes">Original part shapes.</param>
/// <param name="Sheets">Editable restored sheets.</param>
public sealed record RestoredJob(
    JobDocument Document,
    PartShape[] Shapes,
    System.Collections.Generic.List<EditableSheet> Sheets);
