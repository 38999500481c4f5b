using System.Text.Json.Serialization;

namespace RalveTo.UI.Export;

/// <summary>What to write when a multi-nesting result is exported.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<NestingExportFiles>))]
public enum NestingExportFiles
{
    /// <summary>DXF only.</summary>
    Dxf,

    /// <summary>PDF only.</summary>
    Pdf,

    /// <summary>DXF and PDF.</summary>
    DxfAndPdf,
}
