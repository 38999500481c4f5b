using System.Text;
using RalveTo.Dxf;
using RalveTo.UI.Localization;
using RalveTo.UI.Views;

namespace RalveTo.UI.ViewModels;

/// <summary>The dialogs of a DXF import batch: the main window shows them, a test answers them.</summary>
internal interface IDxfImportDialogs
{
    bool IsCancellationRequested { get; }
    void SetProgress(int current, int total, string fileName);
    void MarkCurrentCompleted(int current);
    /// <summary>The repair tolerance in millimetres for the rest of the batch; null cancels the import.</summary>
    Task<double?> AskRepairToleranceAsync(string fileName);
    Task<DxfConflictAction?> ReviewAsync(DxfImportResult result);
    Task<DxfConflictDecision?> ResolveConflictAsync(string fileName, string message);
}

public partial class MainViewModel
{
    /// <summary>
    /// Imports the chosen DXF files as one batch and returns the batch report. The repair
    /// tolerance is asked at the first file that needs repair and kept for the rest of the batch.
    /// Accepted parts are added when the batch ends; a cancelled batch (tolerance, review or
    /// conflict Cancel, or a closed dialog) adds none, a stopped one keeps those accepted so far.
    /// </summary>
    internal async Task<string> ImportDxfFilesAsync(IReadOnlyList<string> paths, IDxfImportDialogs dialogs)
    {
        bool english = Texts.IsEnglish, cancelled = false, acceptAllRepairs = false;
        double? tolerance = null;
        DxfConflictAction? conflictForAll = null;
        var accepted = new List<ImportedPartInput>();
        var report = new StringBuilder();
        Task<DxfImportResult> Read(string path) =>
            Task.Run(() => new DxfReader(new DxfReaderOptions(tolerance ?? DxfReader.MaximumRepairGapMm)).Import(path));
        for (int i = 0; i < paths.Count && !cancelled; i++)
        {
            if (dialogs.IsCancellationRequested) { report.AppendLine(Texts["DxfReportStopped"]); break; }
            string path = paths[i], name = Path.GetFileName(path);
            dialogs.SetProgress(i + 1, paths.Count, name);
            var result = await Read(path);
            if (tolerance is null && (result.Error == DxfImportError.RepairRequired || result.MayBenefitFromRepairTolerance))
            {
                tolerance = await dialogs.AskRepairToleranceAsync(name);
                if (tolerance is null) { cancelled = true; break; }
                result = await Read(path);
            }
            if (result.RequiresReview)
            {
                var action = acceptAllRepairs && result.RepairCandidate is not null ? DxfConflictAction.Accept : await dialogs.ReviewAsync(result);
                if (action is null or DxfConflictAction.Cancel) { cancelled = true; break; }
                if (action == DxfConflictAction.Skip) { report.AppendLine(Texts.Format("DxfReportSkipped", name)); continue; }
                acceptAllRepairs |= action == DxfConflictAction.AcceptAllRepairs;
                result = result.AcceptRepairs();
            }
            if (result.Success)
            {
                bool repaired = result.Diagnostics.Any(static d => d.Severity == DxfIssueSeverity.Repair);
                accepted.Add(new ImportedPartInput(result.Part!, path, repaired, result.Diagnostics.Any(static d => d.Severity == DxfIssueSeverity.Warning)));
                report.AppendLine(Texts.Format(repaired ? "DxfReportRepaired" : "DxfReportImported", name));
                dialogs.MarkCurrentCompleted(i + 1);
                continue;
            }
            string problem = DxfDiagnosticText.Report(result, english);
            report.AppendLine(Texts.Format("DxfReportNotImported", problem));
            var decision = conflictForAll is { } all ? new DxfConflictDecision(all, true) : await dialogs.ResolveConflictAsync(name, problem);
            if (decision is null || decision.Action == DxfConflictAction.Cancel) cancelled = true;
            else if (decision.Action == DxfConflictAction.Stop) { report.AppendLine(Texts["DxfReportStopped"]); break; }
            else if (decision.ApplyToAllSameConflicts) conflictForAll = decision.Action;
            dialogs.MarkCurrentCompleted(i + 1);
        }
        if (cancelled) return report.AppendLine(Texts["DxfReportCancelled"]).ToString();
        foreach (var input in accepted)
        {
            var row = AddImportedPart(input.Part, input.SourcePath);
            row.ImportWasRepaired = input.WasRepaired;
            row.ImportHasWarnings = input.HasWarnings;
        }
        return report.ToString();
    }
}
