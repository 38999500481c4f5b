/*
 * Keeps one process-wide local reporting pipeline in static fields. Start builds a store under
 * DefaultDirectory, runs its maintenance, and wires up a review service and a collector. Record,
 * Capture and CreateManual pass their calls to the collector, so they do nothing until Start has
 * assigned it.
 */
namespace RalveTo.UI.Diagnostics.LocalReports;
using System.Reflection;

public static class LocalDiagnostics
{
    static LocalReportCollector? _collector;
    static ReportReviewService? _reviews;
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalveTo", "LocalReports");
    public static void Start(params Assembly[] trustedCode)
    {
        try
        {
            // Setting the variable to exactly "off" leaves both fields null, which turns every
            // later call into a no-op.
            if (Environment.GetEnvironmentVariable("RALVETO_LOCAL_REPORTS") == "off") return;
            Assembly current = typeof(LocalDiagnostics).Assembly;
            string? informational = current.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // The commit is the text after the first '+', so "1.2.0+abc" gives "abc"; with no '+'
            // it is null.
            string? commit = informational?.Contains('+') == true ? informational[(informational.IndexOf('+') + 1)..] : null;
            var store = new LocalReportStore(DefaultDirectory);
            store.Maintain(DateTimeOffset.UtcNow);
            _reviews = new ReportReviewService(DefaultDirectory);
            _collector = new LocalReportCollector(store,
                new ReportBuild(current.GetName().Version?.ToString() ?? "0.0.0",
                    commit, current.ManifestModule.ModuleVersionId),
                trustedCode);
            Record(ReportStage.Startup);
        }
        catch { }
    }
    public static void Record(ReportStage stage, ReportCounts? counts = null)
        => _collector?.Record(stage, counts);
    public static void Capture(Exception error, ReportCause cause = ReportCause.Handled)
    {
        // A snapshot is tried only when the collector says it captured the error.
        if (_collector?.Capture(error, cause) is true)
            _reviews?.TrySnapshot(out _);
    }
    /// <summary>
    /// A manual report is a capture with no exception.
    /// </summary>
    public static bool CreateManual() => _collector?.Capture(null, ReportCause.Manual) is true;
}
