using System.Diagnostics;
using System.Reflection;

namespace RalveTo.UI.Diagnostics.LocalReports;

/// <summary>
/// Remembers the last steps of the session and writes a report for a fault: the exception kinds
/// and, for the program's own code only, module, method token and IL offset of each frame.
/// </summary>
public sealed class LocalReportCollector(ILocalReportSink store, ReportBuild build, Assembly[] trustedCode)
{
    private const int StepLimit = 32, FaultLimit = 16, FrameLimit = 64;
    private readonly object _gate = new();
    private readonly Queue<ReportStep> _steps = new();
    private long _sequence;
    private ReportStage _stage;
    private ReportCounts _counts = new();

    public void Record(ReportStage stage, ReportCounts? counts)
    {
        lock (_gate)
        {
            _stage = stage;
            if (counts is not null) _counts = counts;
            _steps.Enqueue(new ReportStep(++_sequence, stage, _counts));
            if (_steps.Count > StepLimit) _steps.Dequeue();
        }
    }

    /// <summary>A null error writes a manual report with the steps only.</summary>
    public bool Capture(Exception? error, ReportCause cause)
    {
        var faults = new List<ReportFault>();
        bool truncated = false;
        void Add(Exception e, int parent)
        {
            if (faults.Count >= FaultLimit) { truncated = true; return; }
            var frames = new List<ReportFrame>();
            foreach (var frame in new StackTrace(e, false).GetFrames())
            {
                if (frame.GetMethod() is not { } method || !trustedCode.Contains(method.Module.Assembly)) continue;
                if (frames.Count == FrameLimit) { truncated = true; break; }
                frames.Add(new ReportFrame(method.Module.ModuleVersionId, method.MetadataToken, frame.GetILOffset()));
            }
            int index = faults.Count;
            faults.Add(new ReportFault(e.GetType().FullName ?? e.GetType().Name, parent, [.. frames]));
            if (e is AggregateException aggregate) foreach (var inner in aggregate.InnerExceptions) Add(inner, index);
            else if (e.InnerException is { } inner) Add(inner, index);
        }
        if (error is not null) Add(error, -1);
        LocalReport report;
        lock (_gate) report = new LocalReport(1, Guid.NewGuid(), DateTimeOffset.UtcNow, build, cause, _stage, _counts, [.. _steps], [.. faults], truncated);
        return store.TryWrite(ReportReviewService.Serialize(report), report.CreatedUtc);
    }
}
