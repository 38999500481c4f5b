/*
 * Validates in-progress nesting layouts and keeps the best one that passes as a snapshot,
 * optionally handing it to a persistence callback. Activate makes an instance ambient for the
 * current async flow, so engine code can call CaptureActive or DeclareActiveRows without a
 * reference, and disposing the scope restores the previous instance. Capture is throttled to once
 * per interval unless forced. It rebuilds every placed part onto a clone of its sheet against the
 * original part rows and stock list. Any mismatch is recorded in RejectedCheckpoint instead of
 * escaping. Resource figures are stored separately and only formatted on request.
 */
using System.Diagnostics;
using System.Globalization;
using RalveTo.Core;

namespace RalveTo.Nesting;

public sealed class NestingRunProtection
{
    /// <summary>
    /// Serializes Capture, DeclareActiveRows, RecordResources and the resource getters.
    /// </summary>
    private readonly object gate = new();
    private readonly PartShape[] parts;
    /// <summary>
    /// Arrays do not override equality, so keys match only the very same outline instance; one
    /// outline can map to several rows.
    /// </summary>
    private readonly Dictionary<Point2D[], List<int>> rows = new();
    private readonly SheetDefinition[] stock;
    private readonly NestingSettings settings;
    private readonly Action<NestingSafeSnapshot>? persist;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Deadline in ticks of clock; it is read with Interlocked outside the lock and written only
    /// under it.
    /// </summary>
    private long nextCapture;
    private readonly TimeSpan interval;
    private NestingResourceReport? resourceUsage;
    private NestingPerformanceMode resourceMode;
    private DeveloperHardwareExperiment.Profile? hardwareProfile;
    /// <summary>
    /// AsyncLocal flows into awaited continuations and started tasks, so nested engine calls see
    /// the active instance.
    /// </summary>
    private static readonly AsyncLocal<NestingRunProtection?> Ambient = new();
    public NestingSafeSnapshot? Latest { get; private set; }
    public string? StorageError { get; private set; }
    public string? RejectedCheckpoint { get; private set; }
    /// <summary>
    /// Sums the time of every capture attempt that obtained the lock, including rejected and
    /// skipped ones.
    /// </summary>
    public TimeSpan ProtectionElapsed { get; private set; }
    public int CaptureCount { get; private set; }

    public NestingResourceReport? ResourceUsage
    {
        get { lock (gate) return resourceUsage; }
    }

    public string ResourceDiagnostics
    {
        get
        {
            lock (gate)
            {
                var report = resourceUsage;
                var profile = hardwareProfile;
                // Stays empty until RecordResources has supplied both a report and a profile.
                if (report is null || profile is null) return string.Empty;
                // Largest value of one measure across phases, or 0 when there are no phases.
                long Max(Func<NestingPhaseResources, long> selector) => report.Phases.Select(selector).DefaultIfEmpty(0).Max();
                // Byte counts are divided by 2^30, so 2_147_483_648 bytes prints as "2"; after the
                // fixed lines, the eight phases with the most observed seconds are appended.
                return string.Join("; ", new[]
                {
                    "resource diagnostics",
                    $"requested {resourceMode}, shared layout scheduling {report.SharedScheduling}",
                    $"average process CPU {Gb(report.AverageCpuPercent)}%, peak workers {report.PeakWorkers}/{report.MaximumWorkers}/{report.MinimumObservedWorkerLimit}, worker waits {Gb(report.WaitSeconds)}s",
                    $"peak memory working set {Gb(Max(static phase => phase.PeakWorkingSetBytes) / 1_073_741_824.0)} GB, private {Gb(Max(static phase => phase.PeakPrivateBytes) / 1_073_741_824.0)} GB, managed {Gb(Max(static phase => phase.PeakManagedBytes) / 1_073_741_824.0)} GB",
                    $"GC pauses {Gb(report.GcPauseSeconds)}s, allocations {Gb(report.AllocatedBytes / 1_073_741_824.0)} GB, protected checkpoints {report.JobsCompleted}",
                    $"capability: max CPU {profile.MaximumCpu}, large memory {profile.LargeMemory}, GPU pair evaluation {profile.GpuPairFiltering}",
                }.Concat(report.Phases.OrderByDescending(static phase => phase.ObservedSeconds).Take(8)
                    .Select(static phase => $"phase {phase.Phases}: {Gb(phase.ObservedSeconds)}s @ {Gb(phase.AverageProcessCpuPercent)}% CPU, {Gb(phase.AverageWorkers)} workers, {Gb(phase.PeakWorkingSetBytes / 1_073_741_824.0)} GB")));
            }
        }
    }

    public NestingRunProtection(IReadOnlyList<PartShape> parts, IReadOnlyList<SheetDefinition> stock,
        NestingSettings settings, Action<NestingSafeSnapshot>? persist = null, TimeSpan? interval = null)
    {
        // Copies the caller's lists so that later changes to them cannot shift row numbers.
        this.parts = parts.ToArray();
        this.stock = stock.ToArray();
        this.settings = settings;
        this.persist = persist;
        this.interval = interval ?? TimeSpan.FromSeconds(60);
        // A row number is the part's position in the constructor list.
        for (var row = 0; row < parts.Count; row++) Remember(parts[row].Outline, row);
    }

    internal static NestingRunProtection? Current => Ambient.Value;
    public static bool Active => Current is not null;
    /// <summary>
    /// Does nothing when no instance is active in this async flow.
    /// </summary>
    internal static void CaptureActive(IReadOnlyList<SheetInstance> sheets, string stage, bool force = false) => Ambient.Value?.Capture(sheets, stage, force);

    public IDisposable Activate()
    {
        // Scopes nest, and each Dispose restores whatever was active at its own Activate.
        var previous = Ambient.Value;
        Ambient.Value = this;
        return new Scope(() => Ambient.Value = previous);
    }

    internal void RecordResources(NestingResourceReport report, NestingPerformanceMode mode, DeveloperHardwareExperiment.Profile profile)
    {
        lock (gate)
        {
            resourceUsage = report;
            resourceMode = mode;
            hardwareProfile = profile;
        }
    }

    /// <summary>Declares that a filtered part list is the same content in the same order,
    /// including when several parts share an outline shape. Only row-preserving filters are
    /// expressible.</summary>
    internal static void DeclareActiveRows(IReadOnlyList<PartShape> sources, IReadOnlyList<PartShape> filtered)
    {
        var protection = Ambient.Value;
        if (protection is null) return;
        // Each filtered part must already resolve to an original row. If its outline and holes
        // equal, point by point, those of the source at the same position, the source's outline
        // instance is also registered under that row.
        lock (protection.gate)
            for (var row = 0; row < sources.Count; row++)
            {
                var original = protection.RowOf(filtered[row]);
                if (original >= 0 && sources[row].Outline.SequenceEqual(filtered[row].Outline) &&
                    sources[row].Holes.SequenceEqual(filtered[row].Holes)) protection.Remember(sources[row].Outline, original);
            }
    }

    private void Remember(Point2D[] outline, int row)
    {
        // The list is created on first sight of an outline, and a row is never stored twice.
        if (!rows.TryGetValue(outline, out var known)) rows.Add(outline, known = []);
        if (!known.Contains(row)) known.Add(row);
    }

    private int RowOf(PartShape part)
    {
        // An outline instance that was never registered yields -1.
        if (!rows.TryGetValue(part.Outline, out var known)) return -1;
        // A filtered or split part matches either by identical Id or by an Id that begins with the
        // source Id followed by the copy separator the quantity expansion writes. When several rows
        // share one outline, a match counts only if it is unique; otherwise -1 is returned and the
        // checkpoint is rejected.
        var matches = known.Where(row => IsCopyOf(part, parts[row].Id)).ToArray();
        return matches.Length == 1 ? matches[0] : -1;
    }

    /// <summary>Whether a part handed back by any route is the part with the given id or one of its copies.</summary>
    public static bool IsCopyOf(PartShape part, string id) => part.Id == id || part.Id.StartsWith(id + vj.avp.nh(), StringComparison.Ordinal);

    /// <summary>Safe persistence occurs at most once per interval; critical boundaries force one.</summary>
    public void Capture(IReadOnlyList<SheetInstance> sheets, string stage, bool force = false)
    {
        // Cheap unlocked check; Interlocked.Read keeps the 64-bit read atomic on every platform.
        if (!force && clock.ElapsedTicks < Interlocked.Read(ref nextCapture)) return;
        // A busy lock skips the capture instead of waiting, even when force is set.
        if (!Monitor.TryEnter(gate)) return;
        var captureClock = Stopwatch.StartNew();
        try
        {
            // Repeated under the lock because another thread may have captured meanwhile.
            if (!force && clock.ElapsedTicks < nextCapture) return;
            var usedSheets = sheets.Where(static sheet => sheet.IsUsed).ToArray();
            var places = usedSheets.Sum(static sheet => sheet.Placed.Count);
            // With nothing placed, the throttle deadline is not advanced.
            if (places == 0) return;
            // The deadline moves before the quality checks, so a rejected or worse layout still
            // uses up the interval; for example, 60 s at 10_000_000 ticks per second adds
            // 600_000_000.
            nextCapture = clock.ElapsedTicks + (long)(interval.TotalSeconds * Stopwatch.Frequency);
            // When Latest is null the lifted comparison is false and the capture continues.
            if (places < Latest?.PlacedCount) return;
            // At equal placement counts, a layout that needs more sheets does not replace the
            // snapshot.
            if (Latest is not null && places == Latest.PlacedCount && usedSheets.Length > Latest.Sheets.Count) return;

            var counts = new int[parts.Length];
            var rowSheets = parts.Select(_ => new HashSet<int>()).ToArray();
            var rebuilt = new List<SheetInstance>();
            var stockUsed = new int[stock.Length];
            foreach (var sheet in usedSheets)
            {
                // Margins wider than the settings are accepted; only narrower ones fail.
                if (sheet.MarginLeft < settings.ResolvedLeftEdgeMargin || sheet.MarginRight < settings.ResolvedRightEdgeMargin ||
                    sheet.MarginBottom < settings.ResolvedBottomEdgeMargin || sheet.MarginTop < settings.ResolvedTopEdgeMargin)
                    throw new InvalidOperationException("A checkpoint contained different sheet margins.");
                // The gap must equal max(0.01, tool diameter or kerf plus tool margin); with no
                // diameter, kerf 0.2 and margin 0.1, that is 0.3.
                bool Matches(SheetDefinition definition) => definition.Width == sheet.Width && definition.Height == sheet.Height &&
                    definition.Thickness == sheet.Thickness && MaterialIdentity.Key(definition.Material) == sheet.MaterialKey &&
                    Equals(definition.Stock, sheet.Stock) && definition.CuttingToolDiameter == sheet.CuttingToolDiameter &&
                    sheet.ResolveGap(settings.MinGap) == Math.Max(0.01, (definition.CuttingToolDiameter ?? settings.KerfWidth) + settings.ToolMargin);
                var stockIndex = Array.FindIndex(stock, Matches);
                // Usage is charged to the first matching definition but limited by the total
                // quantity of all matching ones; definitions with quantities 2 and 3 allow five
                // such sheets.
                if (stockIndex < 0 || ++stockUsed[stockIndex] > stock.Where(Matches).Sum(static definition => (long)definition.Quantity))
                    throw new InvalidOperationException("A checkpoint referred to stock that was not exactly available.");
                // A live search changes one representative shape between replacements, but the
                // checkpoint is constructed after that mutation. UI/stored candidates are
                // authoritative: read them before translating to the reusable engine shape.
                var calculationSheet = DeferredSheetStock.Clone(sheet);
                foreach (var part in sheet.Placed)
                {
                    var display = CalculationTwins.Restore(part);
                    var row = RowOf(display.Candidate.Part);
                    if (row < 0) throw new InvalidOperationException($"A checkpoint referred to unknown part '{display.Candidate.Part.Id}'.");
                    var original = parts[row];
                    rowSheets[row].Add(sheet.Index);
                    // The copy count is raised before the check, so the (quantity+1)th placement
                    // of a row fails.
                    if (++counts[row] > original.Quantity || original.GrainLocked != display.Candidate.Part.GrainLocked ||
                        original.MaterialKey != display.Candidate.Part.MaterialKey || original.Thickness != display.Candidate.Part.Thickness ||
                        !original.Holes.SequenceEqual(display.Candidate.Part.Holes))
                        throw new InvalidOperationException($"A checkpoint changed the internal geometry or quantity of '{original.Id}'.");
                    var angle = display.Candidate.AngleDegrees;
                    if (!double.IsFinite(display.MinX) || !double.IsFinite(display.MinY)) throw new InvalidOperationException("A checkpoint contained an invalid round-trip visual position.");
                    // Any one of the four routes can admit an angle. The difference is wrapped
                    // into [-180, 180) before the 1e-6 tolerance is applied, so expected 0 and
                    // angle 360 give (0-360+540)%360-180 = 0.
                    if (!double.IsFinite(angle) || (!CoreNestingV2ComplementaryPairs.CompatibleAngle(original, angle, settings) &&
                        !PolygonNestingEngine.AnglesFor(original, settings).Any(expected => Math.Abs((expected - angle + 540) % 360 - 180) <= 1e-6) &&
                        !CoreNestingV2TargetedRotationRescue.RescueAnglesFor(original, settings).Any(expected => Math.Abs((expected - angle + 540) % 360 - 180) <= 1e-6) &&
                        !HostFillerPairs.HasPairPartner(display, sheet, settings)))
                        throw new InvalidOperationException($"A checkpoint contained an orientation that '{original.Id}' cannot use: '{angle:0.###}'.");
                    // The instance number is the zero-based copy index, and the part keeps the
                    // display position.
                    calculationSheet.Add(PlacedPart.Create(Candidate.Create(PatternBatchResearch.Instance(original, counts[row] - 1), angle), display.MinX, display.MinY));
                }
                rebuilt.Add(calculationSheet);
            }
            // The sheet count must not exceed MaxSheetInstances, sheet indexes must be unique, and
            // the rebuilt sheets must pass FinalLayoutSafety.
            if (usedSheets.Length > settings.MaxSheetInstances || usedSheets.Select(static sheet => sheet.Index).Distinct().Count() != usedSheets.Length ||
                !FinalLayoutSafety.Validate(rebuilt, settings).IsSafe) throw new InvalidOperationException("A checkpoint failed final layout safety validation.");
            // Parts sharing a PriorityGroup form one group, and any other part stands alone; the
            // prefixes keep group names apart from row keys.
            foreach (var group in parts.Select((part, row) => (part, row)).GroupBy(static pair => !string.IsNullOrEmpty(pair.part.PriorityGroup) ? "group:" + pair.part.PriorityGroup : "row:" + pair.row))
            {
                // A RequireSameSheet group that is partly placed, or spread over more than one sheet,
                // skips this capture without recording a rejection. A group with nothing placed is
                // allowed.
                if (group.Any(static pair => pair.part.GroupingMode == PartGroupingMode.RequireSameSheet) && group.Any(pair => counts[pair.row] != 0) &&
                    (group.Any(pair => counts[pair.row] != pair.part.Quantity) || group.SelectMany(pair => rowSheets[pair.row]).Distinct().Count() > 1)) return;
            }

            // Every row is listed with its required quantity and placed count, fully placed rows
            // included.
            var missing = parts.Select((part, row) => new NestingMissingPart(part.Id, part.Quantity, counts[row])).ToArray();
            Latest = new NestingSafeSnapshot(rebuilt, missing, stage, clock.Elapsed);
            CaptureCount++;
            // A failed persist leaves the new snapshot in Latest and records the error, while
            // OutOfMemoryException propagates.
            try { persist?.Invoke(Latest); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { StorageError = $"{ex.GetType().Name}: {ex.Message}"; }
        }
        catch (InvalidOperationException ex) { RejectedCheckpoint = stage + ": " + ex.Message; }
        finally
        {
            // Runs for the early returns too, so time is counted and the lock is always released.
            ProtectionElapsed += captureClock.Elapsed;
            Monitor.Exit(gate);
        }
    }

    private sealed class Scope(Action end) : IDisposable { public void Dispose() => end(); }
    /// <summary>
    /// Uses invariant culture with up to two decimals, so 2.5 prints "2.5" and 7.0 prints "7".
    /// </summary>
    internal static string Gb(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
