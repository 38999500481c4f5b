/*
 * Fixed reason texts, one for each outcome of choosing a part's rotation angles.
 */
namespace RalveTo.Nesting;

/// <summary>Reasons the rotation analysis reports for the angle set it chose for a part.</summary>
internal static class AppDiagnostics
{
    public const string RotationSkippedSimpleRectangular = "Simple rectangular part: base angles only";
    public const string RotationRefinedContour = "Angles refined along the contour";
    public const string RotationRefinedGeneral = "Angles refined";
    public const string RotationDisabled = "Angle refinement is off";
    public const string RotationContinuous = "Continuous rotation: no angle step";
    /// <summary>
    /// A half turn keeps the grain on the same axis, so only 0 and 180 degrees remain.
    /// </summary>
    public const string RotationLocked = "Grain-locked part: 0 and 180 degrees only";
    /// <summary>
    /// A fully rotational outline looks the same at every angle, so no turn gives a new placement.
    /// </summary>
    public const string RotationRedundant = "Fully rotational part: rotation changes nothing";
    public const string RotationFallback = "Base angles only";
}
