/*
 * Declares the saved job record, which holds options, geometry and shape tables, part and stock
 * rows, sheets, the calculation, and an optional tester profile and cutting tools.
 */
using RalveTo.Core;
using System.Text.Json;
using RalveTo.UI.Settings;

namespace RalveTo.UI.Jobs;

public sealed record JobDocument(
    string ApplicationVersion,
    DateTimeOffset SavedUtc,
    Dictionary<string, JsonElement> Options,
    JobGeometry[] Geometries,
    JobShape[] Shapes,
    JobPartRow[] Parts,
    JobStockRow[] Stock,
    JobSheet[] Sheets,
    int? TemplateShape,
    JobCalculation Calculation,
    JobTesterProfileConfiguration? TesterProfile = null,
    UserCuttingTool[]? CuttingTools = null);
