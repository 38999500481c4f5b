using RalveTo.Core;
using System.Text;
using Lang = RalveTo.Nesting.Text.NestingDiagnosticsText;

namespace RalveTo.Nesting;

/// <summary>
/// Collects engine-internal instrumentation for one nesting run (ISS-011 "measure
/// before declaring"). Passed into the engine by reference via
/// <see cref="NestingSettings.Diagnostics"/>; the engine populates it as a side
/// effect. Fields with <c>internal set</c> are populated by <see cref="PolygonNestingEngine"/>;
/// the object very deliberately holds NO reference to any of the run's geometry, so
/// it stays small enough to serialize into a NestingSession JSON record.
/// All counters are flat <see cref="int"/> totals summed across SA restart rounds.
/// </summary>
public sealed class NestingDiagnostics
{
    /// <summary>
    /// Guards the counters and lists that concurrent engine work can update.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Engine-internal operation timings for the single selected/finalized run. Empty when
    /// a run did not finalize geometry or another caller built settings directly.
    /// </summary>
    public IReadOnlyList<EngineOperationTiming> OperationTimings { get; private set; } = Array.Empty<EngineOperationTiming>();

    /// <summary>
    /// Ordered nonoverlapping PolygonNestingEngine sequence timings for the finalized run.
    /// Summing these gives an exact total-engine decomposition.
    /// </summary>
    public IReadOnlyList<SequenceTiming> SequenceTimings { get; private set; } = Array.Empty<SequenceTiming>();

    /// <summary>Longest finalized operations in descending total-time order.</summary>
    public IReadOnlyList<EngineOperationTiming> TopOperations
        => OperationTimings.OrderByDescending(timing => timing.Elapsed).Take(5).ToList();

    internal void RecordOperations(IReadOnlyList<EngineOperationTiming> timings)
    {
        // The list is stored as passed, not copied. TopOperations and Report sort on every read.
        OperationTimings = timings;
    }

    /// <summary>Hit/build counters for candidate geometry and reusable angle sets.</summary>
    public GeometryCacheProfile? GeometryCacheProfile { get; private set; }

    internal void RecordGeometryCache(GeometryCacheProfile profile)
    {
        GeometryCacheProfile = profile;
    }

    // ---- Configuration echo (copied up front so the report can print it) ----------

    /// <summary>The coarse angle step the run actually used.</summary>
    public double CoarseAngleStepDegrees { get; init; }

    /// <summary>The coarse grid step the run actually used.</summary>
    public double CoarseGridStepMm { get; init; }

    /// <summary>Was fine-to-coarse angle refinement active?</summary>
    public bool AdaptiveAngleRefinement { get; init; }

    /// <summary>Was fine-to-coarse position refinement active?</summary>
    public bool AdaptivePositionRefinement { get; init; }

    /// <summary>Was symmetry reduction active?</summary>
    public bool SymmetryReduction { get; init; }

    // ---- The same-shot A/B comparison --------------------------------------------

    /// <summary>
    /// The smallest candidate-position step ACTUALLY searched anywhere this run. For a
    /// fixed-grid run this equals <see cref="CoarseGridStepMm"/>; for an adaptive run
    /// it is the (usually much smaller) refinement step reached. 0 when no candidate
    /// search ran (every part was too large to place).
    /// </summary>
    public double FinestPositionStepMm { get; internal set; }

    /// <summary>
    /// Total (part, rotation) evaluations the run would have made with symmetry
    /// reduction switched OFF — the same-shot baseline for the pruning, like the
    /// detector OFF path is for AngleDetection (ISS-010).
    /// </summary>
    public int AngleTestsWithoutPruning { get; internal set; }

    /// <summary>Total (part, rotation) evaluations the run actually made.</summary>
    public int AngleTestsAfterPruning { get; internal set; }

    /// <summary>Parts whose rotation list collapsed thanks to symmetry reduction.</summary>
    public int PartsPrunedBySymmetry { get; internal set; }

    /// <summary>Parts classed as fully rotational (e.g. bare circles).</summary>
    public int FullyRotationalParts { get; internal set; }

    // ---- C1: sheet/no-candidate exponential gate counters --------------------------

    /// <summary>Area gate probes summed across all non-empty-sheet size checks (denominator).</summary>
    public int SheetAreaChecksTotal { get; internal set; }

    /// <summary>Oversized sheets whose area probe overflowed, skipping the NFP machinery.</summary>
    public int SheetAreaChecksSkipped { get; internal set; }

    /// <summary>Adaptive candidate-search entries summed across non-empty sheets (denominator).</summary>
    public int SheetCandidateSearchesTotal { get; internal set; }

    /// <summary>Oversized sheets whose repeated candidate probe was skipped after the first overflow.</summary>
    public int SheetCandidateSearchesSkipped { get; internal set; }

    /// <summary>How many sheets the retirement threshold closed before any part landed there.</summary>
    public int SheetsRetiredEarly { get; internal set; }

    // ---- C2: contact-point search share counter ------------------------------------

    /// <summary>Contact-point searches summed across all candidate searches (denominator).
    /// Zero when the collision engine does not implement the grid.</summary>
    public int ContactPointSearchesTotal { get; internal set; }

    /// <summary>Contact-point searches that produced at least one position.</summary>
    public int ContactPointSearchesHit { get; internal set; }

    // ---- C3: NFP movement-vector search share counter ------------------------------

    /// <summary>Majority-region NFP candidate searches summed across all candidate searches
    /// (denominator). Zero when the collision model is not exactly buildable.</summary>
    public int NfpCandidateSearchesTotal { get; internal set; }

    /// <summary>NFP candidate searches that produced at least one exact position .</summary>
    public int NfpCandidateSearchesHit { get; internal set; }

    // ---- Audit: validity failures detected outside the normal collision probes ------

    /// <summary>Legacy pitch-search candidates placed without one final exact validity check.</summary>
    public int UnsafePlacementsDetected { get; private set; }

    /// <summary>
    /// Capped at MaxUnsafePlacementDetails entries. UnsafePlacementsDetected may exceed its count,
    /// and the report prints the difference as truncation.
    /// </summary>
    private readonly List<string> _unsafePlacementDetails = new();

    /// <summary>First unsafe-placement details retained without making a GUI run retain every failure.</summary>
    public IReadOnlyList<string> UnsafePlacementDetails => _unsafePlacementDetails;

    internal void RecordRejectedAdaptiveCandidate(
        RalveTo.Core.PartShape part,
        Candidate attempted,
        double attemptedX,
        double attemptedY,
        PlacedPart conflicting)
    {
        // Rejections and pairs may arrive from parallel sequences. The counter and the capped list
        // must change together under the same lock.
        lock (_lock)
        {
            UnsafePlacementsDetected++;
            // Only the first MaxUnsafePlacementDetails messages are kept, so a long GUI run does
            // not hold every failure. The counter still counts all of them.
            if (_unsafePlacementDetails.Count < MaxUnsafePlacementDetails)
            {
                _unsafePlacementDetails.Add(
                    $"{part.Id} tried {FormatNumber(attempted.AngleDegrees)} deg ({FormatNumber(attemptedX)}, {FormatNumber(attemptedY)}) and overlapped the part at {FormatNumber(conflicting.Candidate.AngleDegrees)} deg ({FormatNumber(conflicting.MinX)}, {FormatNumber(conflicting.MinY)})");
            }
        }
    }

    // ---- Final accounting guard (resource-scaled placement determinism) -------------

    /// <summary>Exact pair conflicts found by the final release-mode layout validation.</summary>
    public int FinalLayoutCollisionsDetected { get; private set; }

    /// <summary>Parts outside the usable sheet area found by the same final validation.</summary>
    public int FinalLayoutEdgeViolationsDetected { get; private set; }

    /// <summary>
    /// Capped at MaxFinalLayoutDetails entries, shared between collision and edge-violation
    /// messages.
    /// </summary>
    private readonly List<string> _finalLayoutDetails = new();

    private const int MaxUnsafePlacementDetails = 10;

    /// <summary>First final-layout issues retained for the report.</summary>
    public IReadOnlyList<string> FinalLayoutDetails => _finalLayoutDetails;

    private const int MaxFinalLayoutDetails = 10;

    internal void RecordFinalCollision(int sheetIndex, PlacedPart first, PlacedPart second)
    {
        // These final-validation recorders take no lock, unlike the adaptive rejection path.
        FinalLayoutCollisionsDetected++;
        // Collisions and edge violations share one capped list. Early collisions can therefore
        // crowd out later edge violations, while both counters keep exact totals.
        if (_finalLayoutDetails.Count < MaxFinalLayoutDetails)
            _finalLayoutDetails.Add(
                $"Sheet {sheetIndex}: Part {first.Candidate.Part.Id} ({FormatNumber(first.Candidate.AngleDegrees)} deg @ ({FormatNumber(first.MinX)}, {FormatNumber(first.MinY)})) overlaps Part {second.Candidate.Part.Id} ({FormatNumber(second.Candidate.AngleDegrees)} deg @ ({FormatNumber(second.MinX)}, {FormatNumber(second.MinY)})");
    }

    internal void RecordFinalEdgeViolation(int sheetIndex, PlacedPart part)
    {
        FinalLayoutEdgeViolationsDetected++;
        if (_finalLayoutDetails.Count < MaxFinalLayoutDetails)
            _finalLayoutDetails.Add(
                $"Sheet {sheetIndex}: Part {part.Candidate.Part.Id} ({FormatNumber(part.Candidate.AngleDegrees)} deg) is outside the usable sheet area at ({FormatNumber(part.MinX)}, {FormatNumber(part.MinY)})");
    }

    // ---- S: pair-then-repair post-processing (2026-08-20) ---------------------------

    /// <summary>Pairs formed across the whole winning sequence.</summary>
    public int PairsFormed { get; private set; }

    /// <summary>Mean savings ratio over the run's pairs, 0 when none formed.</summary>
    public double AveragePairSavingsRatio
        => PairsFormed > 0 ? _pairSavingsSum / PairsFormed : 0;

    /// <summary>
    /// A running sum, so the average needs no per-pair list. For example, pairs saving 0.2 and 0.4
    /// average to 0.3.
    /// </summary>
    private double _pairSavingsSum;

    internal void RecordPair(double savingsRatio)
    {
        lock (_lock)
        {
            PairsFormed++;
            _pairSavingsSum += savingsRatio;
        }
    }

    /// <summary>Did the pairing phase run at all (a collision model was available)?</summary>
    public bool PairingWasAvailable { get; private set; }

    /// <summary>Did the winning layout come out of the pairing pipeline? False when strip
    /// packing won or pairing lost the scoring.</summary>
    public bool WinnerUsedPairing { get; private set; }

    /// <summary>Pairs the PACKED displaced run formed. Useful to tell "pairing ran but lost
    /// the score" apart from "pairing never found a pair".</summary>
    public int PairsInBestPairingRun { get; private set; }

    /// <summary>PackedScore(chosen) - PackedScore(best non-pairing outcome). Meaningful
    /// whenever both ran: positive is the utilisation pairing bought, normally zero (the
    /// strip order would have paid the identical score and was therefore kept). Tiny
    /// non-zero values are PLACESHAPES jitter from different probe history, so read it
    /// against that noise.</summary>
    public double PairingScoreDelta { get; private set; }

    /// <summary>
    /// Called once with the final outcome. Each call overwrites all four values rather than
    /// accumulating them.
    /// </summary>
    internal void RecordPairingOutcome(
        bool pairingAvailable,
        bool winnerUsedPairing,
        int pairsInBestPairingRun,
        double pairingScoreDelta)
    {
        // When pairing was not available, Report prints no pairing section at all, whatever the
        // other three values hold.
        PairingWasAvailable = pairingAvailable;
        WinnerUsedPairing = winnerUsedPairing;
        PairsInBestPairingRun = pairsInBestPairingRun;
        PairingScoreDelta = pairingScoreDelta;
    }

    internal void RecordSequenceTimings(IReadOnlyList<SequenceTiming> timings)
    {
        // Sorted longest first when recorded, so Report prints them in that order and the Count >
        // 1 check compares SequenceTimings[0] (slowest) with SequenceTimings[^1] (fastest).
        SequenceTimings = timings.OrderByDescending(timing => timing.Elapsed).ToList();
    }

    // ---- ISS-016 adaptive-refinement evidence -------------------------------------

    /// <summary>Finest angle step actually reached by the refinement; the coarse
    /// winner was re-searched all the way down to this spacing. 0 when refinement
    /// was off or no part reached a sheet.</summary>
    public double FinestAngleStepDegrees => _finestAngleStep;
    private double _finestAngleStep;

    /// <summary>Number of refined angle searches performed across the run.</summary>
    public int RefinedAngleSearches { get; private set; }

    /// <summary>
    /// Angle placed most often by the refined parts across the run — the robust
    /// "where the real optimum lives" signal the report highlights. Null when
    /// refinement was off or no refined part was placed.
    /// </summary>
    public double? BestRefinedAngleDegrees { get; private set; }

    internal void RecordRefinedAngle(double step)
    {
        lock (_lock)
        {
            RefinedAngleSearches++;
            // A stored value of 0 means "nothing recorded yet", so the first step always wins.
            // After that only smaller steps replace it.
            if (_finestAngleStep <= 0 || step < _finestAngleStep)
                _finestAngleStep = step;
        }
    }

    internal void RecordRefinedPlacements(PolygonNestingResult result)
    {
        double coarse = CoarseAngleStepDegrees;
        var counts = new Dictionary<long, int>();
        foreach (var sheet in result.Sheets)
            foreach (var placed in sheet.Placed)
            {
                double angle = placed.Candidate.AngleDegrees;
                // Only off-grid angles count as refined evidence. With a 15 degree coarse step, 45
                // is skipped but 47.5 is counted.
                if (IsCoarseMultiple(angle, coarse)) continue;
                // Angles are bucketed at a thousandth of a degree, so 12.3456 and 12.3459 share
                // the key 12346 and the report shows 12.346.
                long key = (long)Math.Round(angle * 1000.0);
                counts.TryGetValue(key, out int c);
                counts[key] = c + 1;
            }
        // When nothing off-grid was placed, the previous value, or null, is kept.
        if (counts.Count == 0) return;
        long best = 0; int bestCount = -1;
        foreach (var kv in counts)
            if (kv.Value > bestCount) { bestCount = kv.Value; best = kv.Key; }
        BestRefinedAngleDegrees = best / 1000.0;
    }

    private static bool IsCoarseMultiple(double angle, double coarse)
    {
        // A non-positive coarse step makes every angle count as coarse, so no refined angle is
        // ever reported.
        if (coarse <= 0) return true;
        double ratio = angle / coarse;
        // The 1e-6 tolerance applies to the ratio, not to degrees. This absorbs floating drift
        // such as 44.99999999 over 15.
        return Math.Abs(ratio - Math.Round(ratio)) < 1e-6;
    }

    /// <summary>Formats a numeric diagnostic value using invariant digits with a comma as decimal separator.</summary>
    private static string FormatNumber(double value)
        => value.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

    // ---- Geometry-cache reporting ---------------------------------------------

    /// <summary>Appends one cache usage row to the diagnostic report.</summary>
    private static void AppendCacheLine(StringBuilder report, string area, GeometryCacheUsage usage)
    {
        report.AppendLine($"  {area,-34} {usage.Reuses:N0} / {usage.Requests:N0} reused ({FormatNumber(usage.ReusePercent)} percent) | builds {usage.Builds:N0}");
    }

    /// <summary>Renders the whole diagnostic block as a human-readable multi-line string.</summary>
    public string Report()
    {
        var report = new StringBuilder();
        // Every section is printed only when it has data, so a run without instrumentation still
        // yields the configuration and symmetry lines.
        if (OperationTimings.Count > 0)
        {
            report.AppendLine(Lang.HotspotHeader);
            report.AppendLine(Lang.HotspotCaption);
            foreach (var timing in OperationTimings.OrderByDescending(x => x.Elapsed))
                report.AppendLine($"  {OperationLabel(timing.Operation),-44} {timing.Calls,10:N0} {DurationFormat.Format(timing.Elapsed),10} {timing.MicrosecondsPerCall,13:0.############}");
            report.AppendLine(Lang.TopFive + string.Join(", ", TopOperations.Select(x => OperationLabel(x.Operation))));
            report.AppendLine();
        }
        if (GeometryCacheProfile is not null)
        {
            report.AppendLine(Lang.CacheHeader);
            AppendCacheLine(report, Lang.CandidateGeometry, GeometryCacheProfile.CandidateGeometry);
            AppendCacheLine(report, Lang.ReusableAngles, GeometryCacheProfile.AngleSets);
            AppendCacheLine(report, Lang.ConvexDecomposition, GeometryCacheProfile.ConvexDecomposition);
            AppendCacheLine(report, Lang.NfpGeometry, GeometryCacheProfile.NoFitPolygons);
            report.AppendLine();
        }
        report.AppendLine($"{Lang.CoarseAngle}{FormatNumber(CoarseAngleStepDegrees)}{Lang.Degrees}");
        report.AppendLine($"{Lang.AdaptiveRefinement}{(AdaptiveAngleRefinement ? Lang.Enabled : Lang.Disabled)}");
        report.AppendLine(FinestAngleStepDegrees > 0
            ? $"{Lang.FinestAngleReached}{FormatNumber(FinestAngleStepDegrees)}{Lang.Degrees}"
            : Lang.FinestAngleMissing);
        report.AppendLine(BestRefinedAngleDegrees is { } best
            ? $"{Lang.RefinedAngle}{FormatNumber(best)}{Lang.Degrees}"
            : Lang.RefinedAngleMissing);
        report.AppendLine($"{Lang.RefinedAngleSearches}{RefinedAngleSearches}");

        report.AppendLine();
        report.AppendLine($"{Lang.SymmetryReduction}{(SymmetryReduction ? Lang.Enabled : Lang.Disabled)}");
        // Saved is the difference between the two counters. With 480 baseline tests and 120
        // actual, it prints 120 out of 480 (saved 360).
        report.AppendLine($"{Lang.AngleTests}{AngleTestsAfterPruning} {Lang.OutOf} {AngleTestsWithoutPruning} ({Lang.Saved} {AngleTestsWithoutPruning - AngleTestsAfterPruning})");
        report.AppendLine($"{Lang.FullyRotational}{FullyRotationalParts}");
        report.AppendLine($"{Lang.PartsPruned}{PartsPrunedBySymmetry}");
        report.AppendLine();
        report.AppendLine($"{Lang.CoarseGrid}{FormatNumber(CoarseGridStepMm)} mm");
        // When position refinement is off, the finest position step is not printed even if
        // FinestPositionStepMm is set.
        report.AppendLine(AdaptivePositionRefinement
            ? $"{Lang.FinestPosition}{FormatNumber(FinestPositionStepMm)} mm"
            : Lang.FinestPositionMissing);
        if (SheetAreaChecksTotal > 0 || SheetCandidateSearchesTotal > 0)
        {
            report.AppendLine();
            report.AppendLine($"{Lang.AreaGateOverflow}{SheetAreaChecksSkipped} {Lang.OutOf} {SheetAreaChecksTotal}{Lang.OversizedSheetChecks}");
            report.AppendLine($"{Lang.CandidateProbeOverflow}{SheetCandidateSearchesSkipped} {Lang.OutOf} {SheetCandidateSearchesTotal}");
            report.AppendLine($"{Lang.EarlyRetirement}{SheetsRetiredEarly}");
        }
        if (ContactPointSearchesTotal > 0)
        {
            report.AppendLine();
            report.AppendLine($"{Lang.ContactGrid}{ContactPointSearchesHit} {Lang.OutOf} {ContactPointSearchesTotal}{Lang.CandidateSearches}");
        }
        if (NfpCandidateSearchesTotal > 0)
        {
            report.AppendLine();
            report.AppendLine($"{Lang.NfpQuery}{NfpCandidateSearchesHit} {Lang.OutOf} {NfpCandidateSearchesTotal}{Lang.CandidateSearches}");
        }

        if (UnsafePlacementsDetected > 0)
        {
            report.AppendLine();
            report.AppendLine($"{Lang.UnsafePlacements}{UnsafePlacementsDetected}{Lang.ExactVerificationFailures}" + Lang.UnsafePlacementIssue);
            foreach (var issue in UnsafePlacementDetails)
                report.AppendLine($"  {issue}");
            // The truncation count is the total minus the messages kept. For example, 14 failures
            // with 10 details leave a note for 4 more.
            if (UnsafePlacementsDetected > UnsafePlacementDetails.Count)
                report.AppendLine($"  {Lang.UnsafePlacementTruncation(UnsafePlacementsDetected - UnsafePlacementDetails.Count)}");
        }

        if (FinalLayoutCollisionsDetected > 0 || FinalLayoutEdgeViolationsDetected > 0)
        {
            report.AppendLine();
            report.AppendLine($"{Lang.FinalLayoutCollisions}{FinalLayoutCollisionsDetected}{Lang.EdgeViolations}{FinalLayoutEdgeViolationsDetected}" + Lang.FinalLayoutIssue);
            foreach (var issue in FinalLayoutDetails)
                report.AppendLine($"  {issue}");
            int recorded = FinalLayoutDetails.Count;
            int total = FinalLayoutCollisionsDetected + FinalLayoutEdgeViolationsDetected;
            if (total > recorded)
                report.AppendLine($"  {Lang.UnsafePlacementTruncation(total - recorded)}");
        }

        if (PairingWasAvailable)
        {
            report.AppendLine();
            if (WinnerUsedPairing)
            {
                report.AppendLine($"{Lang.PairedParts}{PairsFormed}{Lang.SurvivedToWinningLayout}{Lang.AveragePairSavings}{FormatNumber(AveragePairSavingsRatio * 100)} {Lang.Percent}");
            }
            else
            {
                // Makes the "pairing was balanced away" outcome visible instead of
                // indistinguishable from a run where pairing never ran at all.
                report.AppendLine($"{Lang.BestPairingRun}{PairsInBestPairingRun}{Lang.PairedParts}" + Lang.PairingResultsDiscarded);
                // Deltas under 1e-6 are treated as no change, to absorb the small placement jitter
                // described for PairingScoreDelta.
                report.AppendLine(Math.Abs(PairingScoreDelta) < 1e-6
                    ? Lang.PairingNoPackingChange
                    : $"{Lang.PackedScoreChange}{FormatNumber(PairingScoreDelta)}{Lang.PackedScoreInvariantChange}");
            }
        }

        if (SequenceTimings.Count > 0)
        {
            report.AppendLine();
            report.AppendLine(Lang.SequenceTimings(SequenceTimings.Count));
            foreach (var timing in SequenceTimings)
                report.AppendLine($"  {DurationFormat.Format(timing.Elapsed),-12} {Lang.Thread} {timing.ThreadId,2} {timing.Name}");
            if (SequenceTimings.Count > 1)
            {
                double slowest = SequenceTimings[0].Elapsed.TotalMilliseconds;
                double fastest = SequenceTimings[^1].Elapsed.TotalMilliseconds;
                // This is the slowest sequence divided by the fastest, despite the label; for
                // example 90 ms over 30 ms gives 3, which already counts as costly. A zero fastest
                // time yields 0 and not infinity.
                double slowestToFastest = fastest > 0 ? slowest / fastest : 0;
                // Below 3 the spread is reported as flat, and at 3 or more as a cost note.
                report.AppendLine(slowestToFastest < 3
                    ? $"{Lang.LastOverFirst}{FormatNumber(slowestToFastest)} {Lang.TimeFlatNote}"
                    : $"{Lang.LastOverFirst}{FormatNumber(slowestToFastest)}{Lang.TimeCostNote}");
            }
        }

        return report.ToString();
    }

    /// <summary>
    /// Unknown operations fall back to the enum name, so new operations still appear in the report
    /// without a localized label.
    /// </summary>
    private static string OperationLabel(EngineOperation operation) => operation switch
    {
        EngineOperation.CandidateGeometry => Lang.CandidateGeometry,
        EngineOperation.Rotation => Lang.Rotation,
        EngineOperation.CollisionChecks => Lang.CollisionChecks,
        EngineOperation.HoleNestingChecks => Lang.HoleNestingChecks,
        EngineOperation.PlacementPointGeneration => Lang.PlacementPointGeneration,
        EngineOperation.GridSearch => Lang.GridSearch,
        EngineOperation.ContactPointSearch => Lang.ContactPointSearch,
        EngineOperation.NfpCalculation => Lang.NfpCalculation,
        EngineOperation.PartPairFormation => Lang.PartPairFormation,
        EngineOperation.NfpSourcePreparation => Lang.NfpSourcePreparation,
        EngineOperation.PairDockingSearch => Lang.PairDockingSearch,
        EngineOperation.SortOrderTrials => Lang.SortOrderTrials,
        EngineOperation.SheetOpeningAndResultCopying => Lang.SheetOpeningAndResultCopying,
        _ => operation.ToString()
    };

    /// <summary>
    /// Concise one-paragraph summary: configuration, the adaptive-refinement evidence, and
    /// the symmetry-reduction saving. Keeps the before/after comparison to a single line.
    /// </summary>
    public string Summary()
    {
        // A missing finest step is shown as disabled, which also covers refinement that ran but
        // recorded nothing.
        string finest = FinestAngleStepDegrees > 0
            ? $"{FormatNumber(FinestAngleStepDegrees)}{Lang.Degrees}"
            : Lang.Disabled;
        string refined = BestRefinedAngleDegrees is { } best
            ? $"{FormatNumber(best)}{Lang.Degrees}"
            : Lang.Unavailable;
        return $"{Lang.Configuration} → {Lang.CoarseAngle}{FormatNumber(CoarseAngleStepDegrees)}{Lang.ArrowAdaptive}{finest}{Lang.ArrowRefinedAngle}{refined}{Lang.ArrowSymmetryPruning}{AngleTestsAfterPruning}{Lang.BeforePruning}{AngleTestsWithoutPruning}";
    }
}
