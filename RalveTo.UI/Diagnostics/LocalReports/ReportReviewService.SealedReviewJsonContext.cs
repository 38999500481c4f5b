using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;

namespace RalveTo.UI.Diagnostics.LocalReports {
    public sealed partial class ReportReviewService {
        [JsonSerializable(typeof(State))]
        [JsonSerializable(typeof(Envelope))]
        private sealed partial class ReviewJsonContext : JsonSerializerContext;
    }
}
