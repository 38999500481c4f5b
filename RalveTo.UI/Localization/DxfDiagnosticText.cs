namespace RalveTo.UI.Localization;

using RalveTo.Dxf;
using RalveTo.UI.ViewModels;

// A stable language-neutral code supplies an authoritative fallback so new
// diagnostics remain safe until every localization catalog is updated.
public static class DxfDiagnosticText
{
    /// <summary>
    /// Unknown codes fall back to the raw code. Any detail is appended in parentheses, for example
    /// "A contour is open, or the DXF has no closed contour. (0.05 mm)".
    /// </summary>
    public static string Format(DxfDiagnostic diagnostic, bool english)
    {
        string text = diagnostic.Code switch
        {
            "IntersectingContours" => english ? "Two closed contours cross or touch each other; repair the DXF before import." : "n8",
            "UnsupportedEntity" => english ? "The DXF has an entity type that cannot be imported." : "n9",
            "InvalidScale" => english ? "The drawing units were read as millimetres or converted to them." : "n7",
            "IgnoredEntity" => english ? "An unsupported entity was ignored." : "n10",
            "InvalidFile" => english ? "The DXF structure is broken (group codes, sections or end of file)." : "n11",
            "DegenerateContour" => english ? "A contour has too few points or no area." : "n15",
            "OpenContour" => english ? "A contour is open, or the DXF has no closed contour." : "n12",
            "HoleOutsideOutline" => english ? "A hole lies outside the part outline." : "n16",
            "NestedHoles" => english ? "A hole lies inside another hole." : "n18",
            "SelfIntersecting" => english ? "A contour crosses or folds back on itself." : "n19",
            "InvalidNumber" => english ? "The DXF has a missing, invalid or out-of-range number." : "n17",
            "TooManyPoints" => english ? "The DXF is too large or has too many points." : "n13",
            "NonPlanar" => english ? "An entity does not lie in the drawing plane." : "n14",
            _ => diagnostic.Code
        };
        return string.IsNullOrEmpty(diagnostic.Detail) ? text : text + " (" + diagnostic.Detail + ")";
    }
    /// <summary>
    /// Builds the source name, an optional repair-tolerance hint, and then either the result
    /// message when there are no diagnostics, or one bullet per distinct diagnostic.
    /// </summary>
    public static string Report(DxfImportResult result, bool english)
    {
        // The tolerance is formatted through the current measurement settings, so the hint follows
        // the user's chosen length unit.
        string suggestion = result.MayBenefitFromRepairTolerance
            ? Environment.NewLine + (english ? "Try a repair tolerance of " : "hd")
              + Measurements.Current.Length(result.RepairToleranceMm, null) : string.Empty;
        return result.SourceName + suggestion + Environment.NewLine
            + (result.Diagnostics.Count == 0 ? result.Message
            : string.Join(Environment.NewLine, result.Diagnostics.Distinct().Select(d => "• " + Format(d, english))));
    }
}
