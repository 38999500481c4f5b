namespace RalveTo.Nesting;

/// <summary>A polygon free rectangle written to remnant storage.</summary>
public readonly record struct SheetRemnantRectangle(
    double X,
    double Y,
    double Width,
    double Height,
    int SheetNumber)
{
    /// <summary>Gets the rectangle area.</summary>
    public double Area => Width * Height;

    /// <summary>Gets whether the rectangle satisfies the 200 mm usefulness gate.</summary>
    public bool IsUseful => Width + 1e-7 >= 200 && Height + 1e-7 >= 200;
}
