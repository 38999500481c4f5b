namespace RalveTo.Nesting;

/// <summary>
/// A single experimental move: one part → one rotation → one target sheet → one
/// (X,Y) placement, with the before/after deltas needed to evaluate it.
/// </summary>
public sealed record TargetedRotationMove(
    string PartId,
    int SourceSheetNumber,
    int TargetSheetNumber,
    double OriginalAngleDegrees,
    double RescueAngleDegrees,
    double X,
    double Y,
    int UsedSheetsBefore,
    int UsedSheetsAfter,
    double LastRecoverableAreaBefore,
    double LastRecoverableAreaAfter,
    int QualityComparison);
