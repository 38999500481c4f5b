/*
 * Declares the persisted review state and outgoing report envelope, plus a source-generated
 * System.Text.Json context that writes them indented, with snake_case names and null properties
 * left out.
 */
using System.Text.Json.Serialization;

namespace RalveTo.UI.Diagnostics.LocalReports;

public sealed partial class ReportReviewService
{
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(State))]
    [JsonSerializable(typeof(Envelope))]
    private partial class ReviewJsonContext : JsonSerializerContext;

    /// <summary>
    /// RetryUtc defaults to null, so a state written without it carries no retry_utc key.
    /// </summary>
    private sealed record State(int Schema, bool Automatic, DateTimeOffset? FromUtc, Approval[] Approvals, DateTimeOffset? RetryUtc = null);

    private sealed partial record Approval
    {
        public DateTimeOffset? NextUtc { get; init; }

        /// <summary>
        /// A null hash is omitted from the written JSON rather than stored as null.
        /// </summary>
        public string? BundleHash { get; init; }
    }

    /// <summary>
    /// Under the snake_case policy these serialize as schema_version, technical_report and
    /// user_description.
    /// </summary>
    private sealed record Envelope(int SchemaVersion, LocalReport TechnicalReport, string UserDescription);
}
