using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveTo.UI.Export;

/// <summary>What an export writes: the file types and, for DXF, one file per nesting or one combined file.</summary>
public sealed record NestingExportOptions(NestingExportFiles Files, NestingDxfLayout DxfLayout)
{
    public bool IncludesDxf => Files != NestingExportFiles.Pdf;
    public bool IncludesPdf => Files != NestingExportFiles.Dxf;
}

/// <summary>
/// The last used export choice, kept in the user's settings folder so the export dialog reopens
/// with it. A missing or unreadable file gives DXF and PDF, one file per nesting.
/// </summary>
public static class NestingExportPreferences
{
    /// <summary>Created when missing: an absent settings folder would give an empty, relative path.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RalveTo", "export.json");

    public static NestingExportOptions Load(string? path)
    {
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(path ?? DefaultPath), NestingExportJsonContext.Default.NestingExportOptions)
                ?? Default;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return Default; }
    }

    public static void Save(NestingExportOptions options, string? path)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(options, NestingExportJsonContext.Default.NestingExportOptions));
    }

    private static NestingExportOptions Default => new(NestingExportFiles.DxfAndPdf, NestingDxfLayout.SeparateFiles);
}

[JsonSerializable(typeof(NestingExportOptions))]
[JsonSourceGenerationOptions(UseStringEnumConverter = true)]
internal sealed partial class NestingExportJsonContext : JsonSerializerContext
{
}
