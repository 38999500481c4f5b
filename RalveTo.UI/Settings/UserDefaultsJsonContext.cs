using System.Text.Json.Serialization;

namespace RalveTo.UI.Settings;

[JsonSerializable(typeof(UserDefaultsDocument))]
[JsonSourceGenerationOptions(WriteIndented = true)]
internal sealed partial class UserDefaultsJsonContext : JsonSerializerContext
{
}
