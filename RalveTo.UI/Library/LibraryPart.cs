using RalveTo.Core;

namespace RalveTo.UI.Library;

/// <summary>A part's number and revision in the shape library.</summary>
public sealed record PartReference(string PartNumber, string Revision);

/// <summary>
/// A library part: its reference, outline and holes in millimetres, and the stock it is cut from.
/// </summary>
public sealed record LibraryPart(PartReference Reference, Point2D[] Outline, Point2D[][] Holes, string Material, double Thickness,
    bool GrainLocked)
{
    /// <summary>The part as a nestable shape, one copy, named by its part number.</summary>
    public PartShape Shape() => PartShape.Create(Reference.PartNumber, Outline, [.. Holes.Select(Hole.Create)],
        grainLocked: GrainLocked, thickness: Thickness, material: Material);
}

/// <summary>The marks that join an order line's caption, part number and revision into a part name.</summary>
public static class Scanner
{
    public const string Separator = " - ";
    public const string Revision = " rev ";
}
