using System.Text.Json;
using RalveTo.Core;
using RalveTo.Nesting;
using RalveTo.UI.Diagnostics.LocalReports;
using RalveTo.UI.Editing;
using RalveTo.UI.Jobs;
using RalveTo.UI.Settings;

namespace RalveTo.UI.ViewModels;

/// <summary>Save and open a job; the recovery copy of the current nesting and its restore at start.</summary>
public partial class MainViewModel
{
    private const string NestingDefaultsOption = "NestingDefaults";

    /// <summary>
    /// The folder of the current nesting's recovery copy; null keeps none. The program sets it at
    /// start (the user's app-data folder); tests point it at a temporary folder.
    /// </summary>
    internal string? RecoveryDirectory { get; set; }

    /// <summary>
    /// Starts this session's marker. When the previous session ended unexpectedly and left a
    /// recovery copy, the copy comes back restored for the user to take or leave.
    /// </summary>
    internal static ApplicationSessionGuard StartSession(string sessionDirectory, string recoveryDirectory, out RestoredJob? recovered)
    {
        var session = ApplicationSessionGuard.Start(sessionDirectory);
        var path = Path.Combine(recoveryDirectory, Constants.RecoveryFileName());
        recovered = null;
        if (session.PreviousSessionEndedUnexpectedly && File.Exists(path))
            try { recovered = RestoreJob(JobFileStore.Load(path)); }
            catch (Exception error) { LocalDiagnostics.Capture(error); }
        return session;
    }

    /// <summary>Writes the job file: the parts with their geometry, the sheets, the settings and the current result.</summary>
    public bool SaveJob(string path)
    {
        try { JobFileStore.Save(path, CreateJobDocument(), true, false); }
        catch (Exception error) { ShowOperationNotice(Texts.Format("JobSaveFailed", error.Message)); return false; }
        ShowOperationNotice(Texts.Format("JobSaved", Path.GetFileName(path)));
        return true;
    }

    /// <summary>Opens a job file in place of the current work; a file that cannot be read leaves the work as it is and says why.</summary>
    public bool OpenJob(string path)
    {
        if (IsNesting) return false;
        RestoredJob job;
        try { job = RestoreJob(JobFileStore.Load(path)); }
        catch (Exception error) { ShowOperationNotice(Texts.Format("JobOpenFailed", Path.GetFileName(path), error.Message)); return false; }
        ApplyJob(job);
        ShowOperationNotice(string.Empty);
        return true;
    }

    /// <summary>The whole setup and the current result as a job document.</summary>
    internal JobDocument CreateJobDocument()
    {
        var geometries = new List<JobGeometry>();
        var geometryRows = new Dictionary<Point2D[], int>(ReferenceEqualityComparer.Instance);
        var shapes = new List<JobShape>();
        var shapeRows = new Dictionary<PartShape, int>(ReferenceEqualityComparer.Instance);
        // One geometry row per outline array and one shape row per part object, so placed copies
        // of a row share its geometry as the recovery copy does.
        int ShapeRow(PartShape part)
        {
            if (shapeRows.TryGetValue(part, out int row)) return row;
            if (!geometryRows.TryGetValue(part.Outline, out int geometry))
            {
                geometryRows.Add(part.Outline, geometry = geometries.Count);
                geometries.Add(new JobGeometry(part.Outline, [.. part.Holes.Select(static hole => hole.Points)], part.SourceGeometry));
            }
            shapes.Add(new JobShape(geometry, part.Id, part.Quantity, part.Priority, part.GrainLocked, part.PlusTolerance, part.MinusTolerance,
                part.IsOptional, part.ToleranceCopyKind, part.Thickness, part.PriorityGroup, part.GroupingMode, part.GroupWasteAllowancePercent,
                part.Symmetry, part.Material));
            shapeRows.Add(part, shapes.Count - 1);
            return shapes.Count - 1;
        }
        var parts = PartSetup.Select(p => new JobPartRow(ShapeRow(p.Shape), p.SourcePath, p.Quantity, p.Priority, p.Plus, p.Minus, p.Thickness,
            p.GrainLocked, p.PriorityGroup, p.RequireSameSheet, p.GroupWasteAllowance, p.Material, p.LibraryReference, p.OrderReference,
            p.ImportWasRepaired, p.ImportHasWarnings)).ToArray();
        var stock = SheetSetup.Select(s => new JobStockRow(s.Width ?? 0, s.Height ?? 0, s.Quantity, s.Priority ?? 500, s.IsSelected,
            s.Thickness ?? 0, s.Material, CuttingToolId: s.SelectedCuttingTool?.Id)).ToArray();
        var tools = SheetSetup.Select(s => s.SelectedCuttingTool).OfType<CuttingToolItem>().DistinctBy(t => t.Id)
            .Select(t => new UserCuttingTool(t.Id, t.Name, t.Diameter)).ToArray();
        var settings = BuildSettings();
        var sheets = Sheets.Select(s => new JobSheet(s.Width, s.Height, s.MarginLeft, s.MarginRight, s.MarginBottom, s.MarginTop, s.Gap,
            settings.AllowHoleNesting, s.Thickness, s.Multiplicity, s.Name, false, settings.ResolvedRemnantCutToolDiameter,
            [.. s.Parts.Select(p => new JobPlacement(ShapeRow(p.Part), p.AngleDegrees, p.X, p.Y))], [], s.Material)).ToArray();
        return new JobDocument(typeof(MainViewModel).Assembly.GetName().Version?.ToString() ?? string.Empty, DateTimeOffset.UtcNow,
            new() { [NestingDefaultsOption] = JsonSerializer.SerializeToElement(_nestingDefaults) },
            [.. geometries], [.. shapes], parts, stock, sheets, null,
            new JobCalculation(HeaderText, string.Empty, string.Empty, FullReport, _recoverableRemnantAreaMm2, _recoverableRemnantKind,
                _lastResult?.Elapsed.Ticks ?? _restoredElapsedTicks), CuttingTools: tools);
    }

    /// <summary>
    /// The document's parts and sheets rebuilt, without touching the current work: shapes sharing a
    /// geometry row share its outline, and each placement is drawn at its angle and place.
    /// </summary>
    internal static RestoredJob RestoreJob(JobDocument document)
    {
        var geometries = document.Geometries.Select(g => (g.Outline, Holes: g.Holes.Select(Hole.Create).ToArray(), g.SourceGeometry)).ToArray();
        var shapes = document.Shapes.Select(s => PartShape.Create(s.Id, geometries[s.Geometry].Outline, geometries[s.Geometry].Holes, s.Quantity,
            s.Symmetry, s.Priority, s.GrainLocked, s.Plus, s.Minus, s.IsOptional, s.Thickness, s.Group, s.Grouping, s.GroupWaste, s.CopyKind,
            s.Material, geometries[s.Geometry].SourceGeometry)).ToArray();
        EditablePart Place(JobPlacement p)
        {
            var placed = PlacedPart.Create(Candidate.Create(shapes[p.Shape], p.Angle), p.X, p.Y);
            return new EditablePart(shapes[p.Shape], p.Angle, p.X, p.Y, placed.Outline, [.. placed.Holes.Select(static h => h.Points)]);
        }
        var sheets = document.Sheets.Select(s => new EditableSheet
        {
            Name = s.Title, Width = s.Width, Height = s.Height, Multiplicity = s.Multiplicity, Gap = s.Gap,
            MarginLeft = s.Left, MarginRight = s.Right, MarginBottom = s.Bottom, MarginTop = s.Top, Material = s.Material, Thickness = s.Thickness,
            Parts = [.. s.Parts.Select(Place)],
        }).ToList();
        return new RestoredJob(document, shapes, sheets);
    }

    /// <summary>Puts a restored job in place of the current work: parts list, sheets list, settings and result sheets.</summary>
    internal void ApplyJob(RestoredJob job)
    {
        var document = job.Document;
        foreach (var row in PartSetup.ToArray()) RemovePart(row);
        if (document.Options.TryGetValue(NestingDefaultsOption, out var defaults) && defaults.Deserialize<UserNestingDefaults>() is { } settings)
            ApplySettings(settings, Measurements.Current.Unit);
        foreach (var p in document.Parts)
        {
            var row = AddImportedPart(job.Shapes[p.Shape], p.SourcePath);
            row.Quantity = p.Quantity; row.Priority = p.Priority; row.Plus = p.Plus; row.Minus = p.Minus; row.Thickness = p.Thickness;
            row.GrainLocked = p.GrainLocked; row.PriorityGroup = p.Group; row.RequireSameSheet = p.RequireSameSheet;
            row.GroupWasteAllowance = p.GroupWaste; row.Material = p.Material; row.LibraryReference = p.LibraryReference;
            row.OrderReference = p.OrderReference; row.ImportWasRepaired = p.ImportWasRepaired; row.ImportHasWarnings = p.ImportHasWarnings;
        }
        // The job's tools join the cutting tools the user does not have yet.
        foreach (var tool in document.CuttingTools ?? [])
            if (CuttingTools.All(t => t.Id != tool.Id)) CuttingTools.Add(new CuttingToolItem(tool.Id, tool.Name, tool.Diameter));
        SheetSetup.Clear();
        foreach (var s in document.Stock)
            AddSheet(new SheetSetupItem
            {
                Width = s.Width > 0 ? s.Width : null, Height = s.Height > 0 ? s.Height : null, Quantity = s.Quantity, IsSelected = s.Enabled,
                Priority = s.Priority, Thickness = s.Thickness > 0 ? s.Thickness : null, Material = s.Material,
                AvailableCuttingTools = CuttingTools, SelectedCuttingTool = CuttingTools.FirstOrDefault(t => t.Id == s.CuttingToolId),
            });
        Sheets.Clear();
        foreach (var sheet in job.Sheets) Sheets.Add(sheet);
        // Placed copies are counted to their rows, once per sheet copy.
        var placed = Sheets.SelectMany(s => s.Parts.Select(p => (Row: RowOf(p.Part), s.Multiplicity)))
            .Where(p => p.Row is not null).GroupBy(p => p.Row!).ToDictionary(g => g.Key, g => g.Sum(p => p.Multiplicity));
        foreach (var row in PartSetup) row.Nested = placed.GetValueOrDefault(row);

        var calculation = document.Calculation;
        ResetCalculationReportState();
        _lastResult = null;
        _restoredElapsedTicks = calculation.ElapsedTicks;
        FullReport = calculation.Report;
        CalculationTimeDisplay = calculation.ElapsedTicks is { } ticks ? DurationFormat.Format(TimeSpan.FromTicks(ticks)) : "—";
        RemnantDisplay = CombinedRemnantsDisplay = NestedPartVolumeDisplay = "—";
        NestedPartVolumeWarningDisplay = string.Empty;
        HasNestedPartVolume = IsNestedPartVolumePartial = false;
        SetRecoverableRemnantText(calculation.RemnantArea, calculation.RemnantKind);
        UpdateStats();
        OnPropertyChanged(nameof(UserCalculationReport));
    }

    /// <summary>The recovery copy of a starting run, begun with the current setup; null when none is kept or another run holds it.</summary>
    private CurrentNestingRecovery? OpenRecovery(NestingSettings settings)
    {
        if (RecoveryDirectory is null) return null;
        try { return new CurrentNestingRecovery(RecoveryDirectory, CreateJobDocument(), settings); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The finished result as the recovery copy; a failed write is noted in the calculation report.</summary>
    private void SaveRecoveryResult(CurrentNestingRecovery? recovery)
    {
        try { recovery?.SaveDocument(CreateJobDocument()); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { _reportStorageFailed = true; }
    }
}
