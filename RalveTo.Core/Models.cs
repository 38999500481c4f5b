namespace RalveTo.Core
{
    /// <summary>The resolved cutting sheet.</summary>
    public record Sheet(double Width, double Height, double Thickness = 0.0);

    /// <summary>User-defined sheet entry with quantity, priority and an optional stock profile.</summary>
    public record SheetDefinition(
        double Width,
        double Height,
        int Quantity = 1,
        int Priority = 500,
        double Thickness = 3.0,
        string Material = "",
        StockProfile? Stock = null,
        double? CuttingToolDiameter = null);
}
