/*
 * Keeps one recovery job file in a folder while a nesting run is active. The constructor claims an
 * exclusive lease on the file, removes a stale companion file and writes an initial document with
 * no sheets. Save then rewrites the file from each NestingSafeSnapshot through CreateDocument,
 * which turns placed parts back into geometry, shape and sheet rows. Report builds the text stored
 * in the document's calculation. Dispose releases the lease but leaves the file in place.
 */
using RalveTo.Core;
using RalveTo.Nesting;
using RalveTo.UI.Settings;
using System.Text;
using System.Text.Json;

namespace RalveTo.UI.Jobs;

/// <summary>Keeps a recovery copy of the current nesting run under an exclusive lease.</summary>
public sealed class CurrentNestingRecovery : IDisposable
{
    /// <summary>
    /// Held for the object's whole lifetime and released only by Dispose.
    /// </summary>
    private readonly FileStream lease;
    private readonly JobDocument input;
    private readonly NestingSettings settings;
    /// <summary>The recovery folder under the app-data folder, which is made when missing.</summary>
    public static string DefaultDirectory => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Constants.ApplicationFolderName(), Constants.RecoveryFolderName());
    public string PathName { get; }

    public CurrentNestingRecovery(string directory, JobDocument input, NestingSettings settings)
    {
        Directory.CreateDirectory(directory);
        PathName = Path.Combine(Path.GetFullPath(directory), Constants.RecoveryFileName());
        lease = JobRecoverySession.TryClaim(PathName) ?? throw new IOException(Constants.RecoveryLockedMessage());
        // The stored input has its sheets cleared, so every saved document carries only the sheets
        // rebuilt from the snapshot, or none for the initial save.
        this.input = input with { Sheets = [] }; this.settings = settings;
        // If the delete or the save fails, the lease is released before rethrowing, because the
        // caller never receives an instance it could dispose.
        try { File.Delete(PathName + Constants.RecoveryStaleSuffix()); JobFileStore.Save(PathName, CreateDocument(this.input, null, settings, Constants.RecoveryInitialReport()), true, false); }
        catch { lease.Dispose(); throw; }
    }
    /// <summary>Saves the given snapshot as the recovery checkpoint.</summary>
    public void Save(NestingSafeSnapshot snapshot, string report) => SaveDocument(CreateDocument(input, snapshot, settings, report));
    public void SaveDocument(JobDocument document) => JobFileStore.Save(PathName, document, true, true);

    public static JobDocument CreateDocument(JobDocument input, NestingSafeSnapshot? snapshot, NestingSettings settings, string report)
    {
        // Outline arrays are keyed by reference, not by point values, and TryAdd keeps the first
        // row when two geometries share one array.
        var geometries = input.Geometries.ToList(); var shapes = input.Shapes.ToList(); var geometryRows = new Dictionary<Point2D[], int>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < geometries.Count; i++) { geometryRows.TryAdd(geometries[i].Outline, i); }
        var copyRows = new Dictionary<PartShape, int>(ReferenceEqualityComparer.Instance);
        // Gives each distinct PartShape object one shape row with quantity 1 and reuses that row
        // when the same object is placed again. A geometry row is reused only when the outline,
        // source geometry and hole arrays are the same references; otherwise a new geometry row is
        // appended and the outline's key is pointed at it.
        int CopyRow(PartShape part)
        {
            if (copyRows.TryGetValue(part, out var copy)) { return copy; }
            if (!geometryRows.TryGetValue(part.Outline, out var row) || !ReferenceEquals(geometries[row].SourceGeometry, part.SourceGeometry) || !geometries[row].Holes.SequenceEqual(part.Holes.Select(static hole => hole.Points)))
            { row = geometries.Count; geometryRows[part.Outline] = row; geometries.Add(new JobGeometry(part.Outline, [.. part.Holes.Select(static hole => hole.Points)], part.SourceGeometry)); }
            var newCopy = shapes.Count; shapes.Add(new JobShape(row, part.Id, 1, part.Priority, part.GrainLocked, part.PlusTolerance, part.MinusTolerance, part.IsOptional, part.ToleranceCopyKind, part.Thickness, part.PriorityGroup, part.GroupingMode, part.GroupWasteAllowancePercent, part.Symmetry, part.Material)); copyRows.Add(part, newCopy); return newCopy;
        }
        // Each snapshot sheet becomes one sheet with count 1, and placements are stored relative
        // to the sheet origin: MinX 1250 on a sheet with OriginX 1000 gives 250. A missing tool
        // diameter falls back to the settings value in one argument, while the last argument keeps
        // the sheet's own value.
        var sheets = snapshot is null ? [] : snapshot.Sheets.Select(s => new JobSheet(s.Width, s.Height, s.MarginLeft, s.MarginRight, s.MarginBottom, s.MarginTop, s.ResolveGap(settings.MinGap), settings.AllowHoleNesting, s.Thickness, 1, Constants.RecoverySheetLabel(), false, s.CuttingToolDiameter ?? settings.ResolvedRemnantCutToolDiameter, [.. s.Placed.Select(p => new JobPlacement(CopyRow(p.Candidate.Part), p.Candidate.AngleDegrees, p.MinX - s.OriginX, p.MinY - s.OriginY))], [], s.Material, s.Stock, s.CuttingToolDiameter)).ToArray();
        // The calculation keeps the input header but replaces status, detail and report, and
        // records the elapsed ticks, which are null when there is no snapshot.
        return input with { SavedUtc = DateTimeOffset.UtcNow, Geometries = [.. geometries], Shapes = [.. shapes], Sheets = sheets, Calculation = new(input.Calculation.Header, Constants.RecoveryCalculationStatus(), Constants.RecoveryCalculationDetail(), report, 0, SheetRemnantShapeKind.None, snapshot?.Elapsed.Ticks) };
    }

    /// <summary>Builds a plain-text report of a nesting run for the recovery copy.</summary>
    public static string Report(NestingSafeSnapshot? snapshot, Exception? failure, NestingRunProtection? protection, IReadOnlyList<PartShape> parts, bool cancelled = false)
    {
        var r = new StringBuilder();
        // Cancelled takes precedence over a failure; with neither, the header marks a checkpoint.
        r.AppendLine(cancelled ? Constants.ReportCancelledHeader() : failure is null ? Constants.ReportCheckpointHeader() : Constants.ReportFailedHeader());
        r.AppendLine(Constants.ReportTimestampLabel() + DateTimeOffset.UtcNow.ToString(Constants.TimestampFormat()));
        r.AppendLine(Constants.ReportAlgorithmLabel() + typeof(ProductionNestingRouter).Assembly.ManifestModule.ModuleVersionId);
        // FindSystemTimeZoneById throws when the id is not known on the machine, so the whole
        // report fails in that case.
        r.AppendLine(Constants.ReportLocalTimeLabel() + TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(Constants.ReportTimeZoneId())).ToString(Constants.ReportLocalTimeFormat()));
        r.AppendLine(Constants.ReportPlacedLabel() + (snapshot?.PlacedCount ?? 0) + Constants.ReportPlacedSeparator() + parts.Sum(static p => p.Quantity));
        r.AppendLine(Constants.ReportSheetsLabel() + (snapshot?.Sheets.Count ?? 0));
        r.AppendLine(Constants.ReportStageLabel() + (snapshot?.Stage ?? Constants.ReportUnknownStage()));
        r.AppendLine(Constants.ReportCheckpointElapsedLabel() + (snapshot?.Elapsed.TotalSeconds ?? 0d).ToString(Constants.SecondsFormat()));
        r.AppendLine(Constants.ReportNote() + Environment.NewLine + Constants.ReportNoteDetail());
        r.AppendLine(Constants.ReportProtectionElapsedLabel() + (protection?.ProtectionElapsed.TotalSeconds ?? 0d).ToString(Constants.SecondsFormat()));
        if (protection?.StorageError is { } diskFailure) { r.AppendLine(Constants.ReportStorageErrorLabel() + diskFailure); }
        if (protection?.RejectedCheckpoint is { } rejectedFailure) { r.AppendLine(Constants.ReportRejectedCheckpointLabel() + rejectedFailure); }
        if (protection?.ResourceDiagnostics is { Length: > 0 } resources) { r.AppendLine(resources); }
        // The exception text is cut to its first 16000 characters.
        if (failure is not null) { var ex = failure.ToString(); r.AppendLine(Constants.ReportFailureLabel() + ex[..Math.Min(ex.Length, 16000)]); }
        r.AppendLine(Constants.ReportMissingPartsHeader());
        // Only rows with a nonzero Missing value are listed; without a snapshot, the rows are
        // built from the input parts with their quantity and a zero.
        foreach (var p in snapshot?.Parts ?? parts.Select(static p => new NestingMissingPart(p.Id, p.Quantity, 0))) { if (p.Missing != 0) { r.AppendLine(p.Id + Constants.ReportColumnSeparator() + p.Requested + Constants.ReportColumnSeparator() + p.Placed + Constants.ReportColumnSeparator() + p.Missing); } }
        return r.ToString();
    }
    public void Dispose() => lease.Dispose();
}
