/*
 * Builds the resource block of the text report. A null report gives an empty string. Otherwise it
 * writes a blank line, a heading and three indented lines in English or Finnish, covering time and
 * processor use, worker counts and waits, and memory and garbage collection.
 */
using System.Globalization;
using System.Text;
using RalveTo.Nesting;

namespace RalveTo.UI.ViewModels;

/// <summary>The resource section of the full report: time, processor, workers and memory of a run.</summary>
internal static class ResourceReportFormatter
{
    /// <summary>Empty when the run recorded no resources.</summary>
    public static string Format(NestingResourceReport? report, bool english)
    {
        if (report is null) return string.Empty;
        // Both language variants are interpolated before T picks one.
        string T(string englishText, string finnishText) => english ? englishText : finnishText;
        // The "0.##" format keeps at most two decimals and drops trailing zeros, so 3.456 gives
        // "3.46" and 2.0 gives "2". The current culture decides the decimal separator.
        string N(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);
        var b = new StringBuilder();
        // The leading blank line separates this block from the section written before it.
        b.AppendLine();
        b.AppendLine(T("Resources", "Resurssit"));
        b.AppendLine(T($"  Time {N(report.WallSeconds)} s · processor {N(report.CpuSeconds)} s ({N(report.AverageCpuPercent)} %)",
            $"  Aika {N(report.WallSeconds)} s · suoritin {N(report.CpuSeconds)} s ({N(report.AverageCpuPercent)} %)"));
        b.AppendLine(T($"  Workers {report.PeakWorkers}/{report.MaximumWorkers} · waits {N(report.WaitSeconds)} s · jobs {report.JobsCompleted}",
            $"  Työntekijät {report.PeakWorkers}/{report.MaximumWorkers} · odotus {N(report.WaitSeconds)} s · työt {report.JobsCompleted}"));
        // Dividing by 1,048,576 (2²⁰) gives mebibytes, so 5,242,880 bytes prints as 5. The
        // bracketed counts are the generation 0, 1 and 2 collections, in that order.
        b.AppendLine(T($"  Allocated {N(report.AllocatedBytes / 1_048_576.0)} MB · GC pauses {N(report.GcPauseSeconds)} s ({report.Gen0Collections}/{report.Gen1Collections}/{report.Gen2Collections})",
            $"  Varattu {N(report.AllocatedBytes / 1_048_576.0)} Mt · GC-tauot {N(report.GcPauseSeconds)} s ({report.Gen0Collections}/{report.Gen1Collections}/{report.Gen2Collections})"));
        return b.ToString();
    }
}
