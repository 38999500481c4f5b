/*
 * Enumerates measurement snap kinds and the two part pointer transforms, rotate and move.
 */
namespace RalveTo.UI.Editing;

public enum MeasurementSnapKind
{
    None,
    Vertex,
    Midpoint,
    Edge,
}

internal enum PartPointerTransformKind
{
    Rotate,
    Move,
}
