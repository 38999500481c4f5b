using System.Text.Json.Serialization;

namespace RalveTo.UI.Views;

/// <summary>
/// The result of resolving one DXF open or invalid conflict batch.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<DxfConflictAction>))]
internal enum DxfConflictAction
{
    /// <summary>
    /// Actions serialize by name, so renaming a member changes the JSON text.
    /// </summary>
    Cancel,
    Stop,
    Skip,
    Accept,
    AcceptAllRepairs,
}
