using System.Text.Json;

namespace RalveTo.UI.Diagnostics.LocalReports;

/// <summary>One local report and what the user decided for it.</summary>
public sealed record ReviewedReport(Guid ReportId, DateTimeOffset CreatedUtc, ReportCause Cause, ReviewDecision Decision);

/// <summary>The local reports as the review sees them; Automatic sends new reports without asking.</summary>
public sealed record ReviewSnapshot(bool Automatic, ReviewedReport[] Reports);

/// <summary>
/// Keeps the user's decision for each local report in a state file beside the reports and sends
/// the ones the user chose to send.
/// </summary>
public sealed partial class ReportReviewService
{
    private const int Schema = 1;
    private readonly string _directory;
    private readonly object _gate = new();

    public ReportReviewService(string directory) => _directory = Path.GetFullPath(directory);

    private string StatePath => Path.Combine(_directory, "review-v1.json");

    private sealed partial record Approval
    {
        public Guid ReportId { get; init; }
        public ReviewDecision Decision { get; init; }
    }

    internal static byte[] Serialize(LocalReport report) => JsonSerializer.SerializeToUtf8Bytes(report, ReviewJsonContext.Default.LocalReport);

    /// <summary>Reads the reports and the decisions; a report not yet in the state gets one now.</summary>
    public bool TrySnapshot(out ReviewSnapshot snapshot)
    {
        snapshot = new(false, []);
        try
        {
            lock (_gate)
            {
                var state = ReadState();
                var reports = ReadReports();
                var approvals = reports.Select(r => state.Approvals.FirstOrDefault(a => a.ReportId == r.ReportId)
                    ?? new Approval { ReportId = r.ReportId, Decision = state.Automatic ? ReviewDecision.Automatic : ReviewDecision.Review }).ToArray();
                // The state file is written only when a report got its first decision.
                if (!approvals.SequenceEqual(state.Approvals)) WriteState(state with { Approvals = approvals });
                snapshot = new(state.Automatic, [.. reports.Select(r => new ReviewedReport(r.ReportId, r.CreatedUtc, r.Cause,
                    approvals.First(a => a.ReportId == r.ReportId).Decision))]);
                return true;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    /// <summary>Records the user's decision for one report (send, send sanitized, keep local).</summary>
    public void Decide(Guid reportId, ReviewDecision decision)
    {
        lock (_gate)
        {
            var state = ReadState();
            WriteState(state with { Approvals = [.. state.Approvals.Where(a => a.ReportId != reportId), new Approval { ReportId = reportId, Decision = decision }] });
        }
    }

    /// <summary>
    /// Sends every report whose decision is Automatic or SendSanitized and whose retry time has
    /// come; the sanitized form leaves the job's counts out.
    /// </summary>
    public async Task SendDueAsync(IReportTransport transport, CancellationToken cancellation)
    {
        if (!TrySnapshot(out _)) return;
        State state;
        LocalReport[] reports;
        lock (_gate) { state = ReadState(); reports = ReadReports(); }
        var now = DateTimeOffset.UtcNow;
        foreach (var approval in state.Approvals.Where(a => a.Decision is ReviewDecision.Automatic or ReviewDecision.SendSanitized
            && (a.NextUtc is null || a.NextUtc <= now)).ToArray())
        {
            if (reports.FirstOrDefault(r => r.ReportId == approval.ReportId) is not { } report) continue;
            if (approval.Decision == ReviewDecision.SendSanitized)
                report = report with { Counts = new(), Steps = [.. report.Steps.Select(s => s with { Counts = new() })] };
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new Envelope(Schema, report, string.Empty), ReviewJsonContext.Default.Envelope);
            var result = await transport.SendAsync(report.ReportId, bytes, cancellation).ConfigureAwait(false);
            var next = result.Delivery switch
            {
                ReportDelivery.Accepted => approval with { Decision = ReviewDecision.Delivered, NextUtc = null },
                ReportDelivery.Retry => approval with { NextUtc = now.AddHours(1) },
                ReportDelivery.Deleted => approval with { Decision = ReviewDecision.Deleted },
                ReportDelivery.AttachmentsUnavailable => approval with { Decision = ReviewDecision.PartialDelivery },
                _ => approval with { Decision = ReviewDecision.Rejected },
            };
            lock (_gate)
            {
                var current = ReadState();
                WriteState(current with { Approvals = [.. current.Approvals.Select(a => a.ReportId == next.ReportId ? next : a)] });
            }
        }
    }

    private State ReadState() => File.Exists(StatePath)
        ? JsonSerializer.Deserialize(File.ReadAllBytes(StatePath), ReviewJsonContext.Default.State) ?? new(Schema, false, null, [])
        : new(Schema, false, null, []);

    private void WriteState(State state)
    {
        Directory.CreateDirectory(_directory);
        string temp = StatePath + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(state, ReviewJsonContext.Default.State));
        File.Move(temp, StatePath, true);
    }

    /// <summary>The store's report files; one that cannot be read is left out.</summary>
    private LocalReport[] ReadReports()
    {
        if (!Directory.Exists(_directory)) return [];
        var reports = new List<LocalReport>();
        foreach (string path in Directory.EnumerateFiles(_directory, "report-v1-*.drarerixreport"))
        {
            try { if (JsonSerializer.Deserialize(File.ReadAllBytes(path), ReviewJsonContext.Default.LocalReport) is { } report) reports.Add(report); }
            catch (JsonException) { }
        }
        return [.. reports.OrderBy(r => r.CreatedUtc)];
    }
}
