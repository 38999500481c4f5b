namespace RalveTo.UI.Localization;

using RalveTo.Dxf;
using RalveTo.UI.ViewModels;

// A stable language-neutral code supplies an authoritative fallback so new
// diagnostics remain safe until every localization catalog is updated.
public static class DxfDiagnosticText
{
    /// <summary>
    /// Unknown codes fall back to the raw code. Any detail is appended in parentheses, for example
    /// "The DXF has no importable entities. (layer 0)".
    /// </summary>
    public static string Format(DxfDiagnostic diagnostic, bool english)
    {
        string text = diagnostic.Code switch
        {
            "DuplicateDominantOpening" => english ? "Two maximum-area closed openings enclose the same cavity; repair the DXF before import." : "n8",
            "EmptyEntityFile" => english ? "The DXF has no importable entities." : "n9",
            "DecimalSeriesMismatch" => english ? "The part-plus-integer and quantity files use different decimal thickness series." : "n7",
            "MalformedHatchSelection" => english ? "The HATCH selection has malformed loop or point data." : "n10",
            "EmptyAndCommentOnlyScript" => english ? "The supplied nesting script contains no executable directives." : "n11",
            "DegenerateNestingBasis" => english ? "The part and sheet dimensions do not define a valid nesting basis." : "n15",
            "DegenerateNestingLine" => english ? "A nesting layout line is degenerate after normalizing its fixed units." : "n12",
            "VacuousLayoutLine" => english ? "A nesting line fixes no part, sheet, or repair parameter." : "n16",
            "RequestedLayoutMismatch" => english ? "The script's requested layout was not recovered exactly." : "n18",
            "ImportedLayoutMismatch" => english ? "An imported nested layout did not replay exactly." : "n19",
            "InvalidSheetProgram" => english ? "The estimator produced an invalid sheet program." : "n17",
            "NonConvergentEstimate" => english ? "The sheet estimate did not converge exactly." : "n13",
            "InvalidHatchPolyline" => english ? "A HATCH polyline boundary is structurally invalid." : "n14",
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
