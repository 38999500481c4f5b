using System.Text.Json.Serialization;

namespace RalveTo.Nesting
{
    [JsonSerializable(typeof(PocketInventoryIdentity))]
    internal partial class PocketInventoryJsonContext : JsonSerializerContext
    {
    }
}
