using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveTo.UI.Diagnostics.LocalReports;

public sealed partial class ReportReviewService
{
    [JsonSerializable(typeof(State))]
    [JsonSerializable(typeof(Envelope))]
    private partial class ReviewJsonContext : JsonSerializerContext;
}
