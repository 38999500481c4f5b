/*
 * Bundles the result of a free-space scan of one sheet: two rectangles and two remnant shapes.
 * Empty fills these with default rectangles and SheetRemnantShape.Empty.
 */
namespace RalveTo.Nesting
{
    public readonly record struct SheetFreeSpaceAnalysis(
        SheetRemnantRectangle LargestRectangle,
        SheetRemnantRectangle LargestUsefulRectangle,
        SheetRemnantShape BestShape,
        SheetRemnantShape BestBottomRightShape)
    {
        public static SheetFreeSpaceAnalysis Empty { get; } = new(
            default,
            default,
            SheetRemnantShape.Empty,
            SheetRemnantShape.Empty);
    }
}
