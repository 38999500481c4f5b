using System.Diagnostics;
using System.Globalization;
using System.Text;
using RalveTo.Core;
using RalveTo.Nesting;
using RalveTo.UI.Diagnostics.LocalReports;
using RalveTo.UI.Diagnostics.Usage;
using RalveTo.UI.Editing;
using RalveTo.UI.Jobs;

namespace RalveTo.UI.ViewModels;

/// <summary>The nesting run started from the window, its result sheets and their figures.</summary>
public partial class MainViewModel
{
    private const double EdgeTolerance = 1e-6;
    private CancellationTokenSource? _nestingCts;
    private PolygonNestingResult? _lastResult;
    /// <summary>The calculation time of a restored job, which has no result object.</summary>
    private long? _restoredElapsedTicks;
    private string _timeEstimateReport = string.Empty;
    private double _recoverableRemnantAreaMm2;
    private SheetRemnantShapeKind _recoverableRemnantKind;
    private string _fullReport = string.Empty;

    /// <summary>The full report of the last nesting: every sheet with its parts, then resources.</summary>
    public string FullReport { get => _fullReport; private set => SetProperty(ref _fullReport, value); }

    /// <summary>The slot of one running nesting; disposing it frees the slot.</summary>
    internal sealed class NestingStart(MainViewModel owner, CancellationTokenSource source) : IDisposable
    {
        public CancellationToken CancellationToken { get; } = source.Token;

        public void Dispose()
        {
            owner._nestingCts = null;
            owner.IsNesting = false;
            source.Dispose();
            owner.OnPropertyChanged(nameof(UserCalculationReport));
        }
    }

    /// <summary>Takes the nesting slot; null while another nesting holds it.</summary>
    internal NestingStart? TryBeginNestingStart()
    {
        if (IsNesting || _nestingCts is not null) return null;
        _nestingCts = new CancellationTokenSource();
        IsNesting = true;
        return new NestingStart(this, _nestingCts);
    }

    /// <summary>
    /// Builds the settings, parts and sheets, runs the production router off the UI thread with
    /// run protection active (its checkpoints go to the recovery copy) and shows the result.
    /// A stopped run shows no result and keeps the sheets that were shown before.
    /// </summary>
    internal async Task RenestCoreAsync(CancellationToken cancellationToken,
        IReadOnlyDictionary<string, double>? authorizedExtraRotations, IReadOnlySet<string>? excludedPartIds)
    {
        bool en = Texts.IsEnglish;
        var settings = BuildSettings();
        HeaderText = BuildHeaderText(settings);
        var parts = new List<PartShape>();
        foreach (var row in PartSetup)
        {
            if (excludedPartIds?.Contains(row.PartId) == true || row.Build() is not { } shape) continue;
            parts.Add(authorizedExtraRotations is not null && authorizedExtraRotations.TryGetValue(row.PartId, out double angle)
                ? shape.WithAuthorizedExtraRotation(angle) : shape);
        }
        var sheets = SheetSetup.Select(item => item.Build()).OfType<SheetDefinition>().ToArray();
        if (parts.Count == 0 || sheets.Length == 0)
        {
            ShowOperationNotice(en ? "Add parts with a quantity and at least one sheet with its size before nesting."
                : "Lisää osat määrineen ja vähintään yksi aihio mittoineen ennen nestausta.");
            return;
        }

        ResetCalculationReportState();
        ShowOperationNotice(en ? "Nesting…" : "Nestataan…");
        bool power = NestingDefaults.UsePowerMode;
        var mode = power ? NestingPerformanceMode.Power : NestingPerformanceMode.Normal;
        // The run is observed for the time estimate the full report ends with.
        var observation = new NestingTimeObservation();
        var estimate = new NestingTimeEstimate(NestingTimeJob.Create(parts, sheets, settings, mode), []);
        estimate.Update(0, 0);
        var counts = new ReportCounts(parts.Count, parts.Sum(p => (long)p.Quantity), sheets.Length, power,
            settings.KerfWidth, settings.ToolMargin, settings.AngleStepDegrees);
        LocalDiagnostics.Record(ReportStage.Nesting, counts);
        var clock = Stopwatch.StartNew();
        using var recovery = OpenRecovery(settings);
        var protection = new NestingRunProtection(parts, sheets, settings, recovery is null ? null
            : snapshot => recovery.Save(snapshot, CurrentNestingRecovery.Report(snapshot, null, null, parts)));
        UsageOutcome outcome = UsageOutcome.Failed;
        try
        {
            var execution = await Task.Run(() =>
            {
                using (protection.Activate())
                using (observation.Activate())
                    return ProductionNestingRouter.Nest(parts, sheets, settings, cancellationToken, mode);
            }, cancellationToken);
            // A result that comes back after Stop is not shown.
            cancellationToken.ThrowIfCancellationRequested();
            _timeEstimateReport = "\n" + estimate.Report(estimate.Finish(clock.Elapsed.TotalSeconds,
                observation.CompletedWorkItems, "finished", observation.Stages));
            ShowResult(execution, settings);
            outcome = UsageOutcome.Completed;
            LocalDiagnostics.Record(ReportStage.NestingCompleted, counts);
            ShowOperationNotice(string.Empty);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            outcome = UsageOutcome.Cancelled;
            _reportInterrupted = true;
            _reportPreviousLayout = Sheets.Count > 0;
            LocalDiagnostics.Record(ReportStage.NestingCancelled, counts);
            ShowOperationNotice(en ? "Nesting stopped. No new result." : "Nestaus pysäytettiin. Ei uutta tulosta.");
        }
        catch (Exception error)
        {
            _reportPreviousLayout = Sheets.Count > 0;
            LocalDiagnostics.Capture(error);
            ShowOperationNotice((en ? "Nesting failed: " : "Nestaus epäonnistui: ") + error.Message);
        }
        finally
        {
            _reportStorageFailed = protection.StorageError is not null;
            if (outcome == UsageOutcome.Completed) SaveRecoveryResult(recovery);
            _usageTracker?.Record(outcome, parts.Count, parts.Sum(p => (long)p.Quantity), Sheets.Sum(s => s.Multiplicity), clock.Elapsed);
            RefreshUsageTracking();
            OnPropertyChanged(nameof(UserCalculationReport));
        }
    }

    /// <summary>Fills the result sheets, the placed counts and every figure from a finished run.</summary>
    private void ShowResult(ProductionNestingExecution execution, NestingSettings settings)
    {
        var result = execution.Result;
        _lastResult = result;
        _restoredElapsedTicks = null;
        Sheets.Clear();
        // Identical consecutive sheets are shown once, with the number of copies.
        var used = result.Sheets.Where(s => s.IsUsed).ToArray();
        for (int i = 0, copies; i < used.Length; i += copies)
        {
            for (copies = 1; i + copies < used.Length && SameLayout(used[i], used[i + copies]); copies++) { }
            Sheets.Add(ToEditableSheet(used[i], settings, FirstSheetNumber(Sheets.Count), copies));
        }
        var placed = result.Sheets.SelectMany(s => s.Placed).Select(p => RowOf(p.Candidate.Part))
            .OfType<PartSetupItem>().CountBy(row => row).ToDictionary();
        foreach (var row in PartSetup) row.Nested = placed.GetValueOrDefault(row);

        SetRecoverableRemnantText(execution.LargestRecoverableRemnantArea, execution.LargestRecoverableRemnantKind);
        ShowResultTexts(result);
        UpdateStats();
    }

    /// <summary>The result's times, remnants, volume and full report in the current language and unit.</summary>
    private void ShowResultTexts(PolygonNestingResult result)
    {
        CalculationTimeDisplay = DurationFormat.Format(result.Elapsed);
        var largest = result.LargestRemnant;
        RemnantDisplay = largest.Length * largest.Width > 0 ? Measurements.Current.Size(largest.Length, largest.Width) : "—";
        double combined = result.Sheets.Where(s => s.IsUsed).Sum(s => s.LargestRemnant.Width * s.LargestRemnant.Height);
        CombinedRemnantsDisplay = combined > 0 ? Measurements.Current.Area(combined) : "—";
        // Volume counts parts of known thickness only; the warning says how many were left out.
        var placedParts = Sheets.SelectMany(s => s.Parts.Select(p => (p.Part, s.Multiplicity))).ToArray();
        double volume = placedParts.Where(p => ThicknessIdentity.IsSpecified(p.Part.Thickness)).Sum(p => p.Part.Area * p.Part.Thickness * p.Multiplicity);
        long unknown = placedParts.Where(p => !ThicknessIdentity.IsSpecified(p.Part.Thickness)).Sum(p => (long)p.Multiplicity);
        HasNestedPartVolume = volume > 0;
        NestedPartVolumeDisplay = volume > 0 ? Volume(volume) : "—";
        IsNestedPartVolumePartial = volume > 0 && unknown > 0;
        NestedPartVolumeWarningDisplay = unknown > 0
            ? (Texts.IsEnglish ? $"{unknown} parts without thickness not included" : $"{unknown} osaa ilman paksuutta ei mukana")
            : string.Empty;
        FullReport = BuildFullReport(result);
    }

    /// <summary>Cubic centimetres, or cubic inches when lengths are shown in inches.</summary>
    private static string Volume(double cubicMillimetres) => Measurements.Current.Inches
        ? (cubicMillimetres / (25.4 * 25.4 * 25.4)).ToString("#,0.##", CultureInfo.CurrentCulture) + " in\u00b3"
        : (cubicMillimetres / 1000).ToString("#,0.##", CultureInfo.CurrentCulture) + " cm\u00b3";

    /// <summary>
    /// One result sheet in sheet coordinates. A part is marked when the sheet's material or
    /// thickness does not take it, or when it reaches into the edge margins.
    /// </summary>
    private EditableSheet ToEditableSheet(SheetInstance sheet, NestingSettings settings, long number, int copies)
    {
        bool en = Texts.IsEnglish;
        double maxX = sheet.OriginX + sheet.Width - sheet.MarginRight, maxY = sheet.OriginY + sheet.Height - sheet.MarginTop;
        Point2D[] Local(Point2D[] points) => [.. points.Select(p => new Point2D(p.X - sheet.OriginX, p.Y - sheet.OriginY))];
        string? Problem(PlacedPart part) => !sheet.Accepts(part.Candidate.Part)
            ? (en ? "material or thickness differs from the sheet" : "materiaali tai paksuus eri kuin aihiossa")
            : part.MinX < sheet.MinX - EdgeTolerance || part.MinY < sheet.MinY - EdgeTolerance
                || part.MaxX > maxX + EdgeTolerance || part.MaxY > maxY + EdgeTolerance
                ? (en ? "reaches into the edge margin" : "ulottuu reunavaraan") : null;
        return new EditableSheet
        {
            Name = $"{(en ? "Sheet" : "Aihio")} {number}{(copies > 1 ? $" × {copies}" : string.Empty)} · {Measurements.Current.Size(sheet.Width, sheet.Height)} · {sheet.Placed.Count} {(en ? "pcs" : "kpl")}",
            Multiplicity = copies, Width = sheet.Width, Height = sheet.Height, Gap = sheet.ResolveGap(settings.MinGap),
            MarginLeft = sheet.MarginLeft, MarginRight = sheet.MarginRight, MarginBottom = sheet.MarginBottom, MarginTop = sheet.MarginTop,
            Material = sheet.Material, Thickness = sheet.Thickness,
            Parts = [.. sheet.Placed.Select(p => new EditablePart(p.Candidate.Part, p.Candidate.AngleDegrees, p.MinX - sheet.OriginX,
                p.MinY - sheet.OriginY, Local(p.Outline), [.. p.Holes.Select(h => Local(h.Points))], Problem(p)))],
        };
    }

    /// <summary>Same size and stock, and the same parts (by outline) at the same angles and places.</summary>
    private static bool SameLayout(SheetInstance a, SheetInstance b)
        => a.Width == b.Width && a.Height == b.Height && a.Material == b.Material && a.Thickness == b.Thickness
            && a.Placed.Count == b.Placed.Count && a.Placed.Zip(b.Placed).All(pair => ReferenceEquals(pair.First.Candidate.Part.Outline, pair.Second.Candidate.Part.Outline)
                && pair.First.Candidate.AngleDegrees == pair.Second.Candidate.AngleDegrees
                && pair.First.MinX - a.OriginX == pair.Second.MinX - b.OriginX && pair.First.MinY - a.OriginY == pair.Second.MinY - b.OriginY);

    /// <summary>Number of the first physical sheet a result sheet stands for, counting earlier sheets' copies.</summary>
    private long FirstSheetNumber(int sheetIndex) => 1 + Sheets.Take(sheetIndex).Sum(s => (long)s.Multiplicity);

    /// <summary>Ordered part types that no used sheet row takes by material and thickness.</summary>
    private int ThicknessMismatchCount()
    {
        var sheets = SheetSetup.Select(item => item.Build()).OfType<SheetDefinition>().ToArray();
        return PartSetup.Count(p => p.Ordered > 0 && !sheets.Any(s => ThicknessIdentity.Matches(s.Thickness, (double)p.Thickness)
            && MaterialIdentity.Matches(s.Material, p.Material)));
    }

    private static PartRotationPermissionRequest CreateRotationRequest(EmptySheetRotationAdvice advice, PartSetupItem row)
        => new(advice.PartId, row.PartCode, row.Name, advice.AngleDegrees);

    private static PartUnplaceablePermissionRequest CreateUnplaceableRequest(EmptySheetUnplaceablePart part, PartSetupItem row)
        => new(part.PartId, row.PartCode, row.Name);

    /// <summary>Every result sheet with its size, use and part counts, then the parts left out.</summary>
    private string BuildFullReportBody(PolygonNestingResult result)
    {
        bool en = Texts.IsEnglish;
        string T(string englishText, string finnishText) => en ? englishText : finnishText;
        string Name(PartShape part) => RowOf(part)?.Name ?? part.Id;
        var b = new StringBuilder();
        b.AppendLine(T("Full report", "Täysi raportti"));
        b.AppendLine(T($"Sheets: {result.UsedSheetCount} · Placed: {result.PlacedCount} pcs · Utilization: {result.Utilization:P1} · Time: {DurationFormat.Format(result.Elapsed)}",
            $"Aihiot: {result.UsedSheetCount} · Sijoitettu: {result.PlacedCount} kpl · Käyttöaste: {result.Utilization:P1} · Aika: {DurationFormat.Format(result.Elapsed)}"));
        for (int i = 0; i < Sheets.Count; i++)
        {
            var sheet = Sheets[i];
            b.AppendLine();
            b.AppendLine($"{T("Sheet", "Aihio")} {FirstSheetNumber(i)}: {Measurements.Current.Size(sheet.Width, sheet.Height)}"
                + (sheet.Material.Length > 0 ? " · " + sheet.Material : string.Empty) + " · " + ThicknessDisplay(sheet.Thickness)
                + (sheet.Multiplicity > 1 ? $" × {sheet.Multiplicity}" : string.Empty));
            foreach (var group in sheet.Parts.GroupBy(p => Name(p.Part)).OrderBy(g => g.Key, StringComparer.Ordinal))
                b.AppendLine($"  {ReportName(group.Key)}: {group.Count()} {T("pcs", "kpl")}");
            foreach (string detail in sheet.ProblemDetails) b.AppendLine("  ⚠ " + ReportName(detail, 220));
        }
        if (result.Unplaced.Count > 0)
        {
            b.AppendLine();
            b.AppendLine(T("Not placed:", "Ei sijoitettu:"));
            foreach (var group in result.Unplaced.GroupBy(Name).OrderBy(g => g.Key, StringComparer.Ordinal))
                b.AppendLine($"  {ReportName(group.Key)}: {group.Sum(p => Math.Max(1, p.Quantity))} {T("pcs", "kpl")}");
        }
        return b.ToString();
    }
}
