using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using RalveTo.Core;
namespace RalveTo.UI.Diagnostics.LocalReports
{
    public sealed partial class ReportReviewService
    {
        [JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonSerializable(typeof(State))]
        [JsonSerializable(typeof(Envelope))]
        private partial class ReviewJsonContext : JsonSerializerContext { }
    }
}
