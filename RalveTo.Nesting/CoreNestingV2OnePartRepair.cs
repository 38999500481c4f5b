/*
 * Fits a part onto sheets that are already in use by lifting off one small occupant at a time.
 * TryAvoidNewSheet walks the eligible sheets by priority and clones each one without a single
 * blocker. Search then finds a spot for the failing part, and the code tries to put the blocker
 * back on the same clone. If that fails, TryRelocateBlocker tries to move the blocker to another
 * used sheet. Every Search call charges one shared RepairSearchWork meter, and running it dry
 * makes the whole attempt return null. Real sheets are written only through CommitLayout, after
 * Verify has accepted the clone, and HostSearchMemo lets repeated host probes reuse earlier
 * results together with their charges.
 */
using System.Diagnostics;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Tries to place a part that would otherwise open a new sheet. One occupant of a used
/// sheet is lifted off, the failing part is placed in the freed layout at each of its
/// legal angles, and the occupant is put back at another orientation or moved to another
/// used sheet. A layout is committed only after an exact collision check.
/// </summary>
public static class CoreNestingV2OnePartRepair
{
  /// <summary>
  /// Reference point for budget scaling: this time maps to exactly
  /// DefaultMaximumCandidatePositions.
  /// </summary>
  public static readonly TimeSpan DefaultTimeBudget = TimeSpan.FromMilliseconds(150);

  /// <summary>Number of occupants tried per sheet, smallest first.</summary>
  public const int DefaultMaximumBlockers = 18;

  /// <summary>Candidate positions allowed for the default time budget.</summary>
  public const long DefaultMaximumCandidatePositions = 2_000_000;

  /// <summary>Converts a time budget into a candidate-position budget in proportion
  /// to the default time budget.</summary>
  private static long ToCandidatePositions(TimeSpan time)
  {
    // Decimal arithmetic keeps Ticks times two million from overflowing a long. For example, 300
    // ms is 3,000,000 ticks, so 3,000,000 × 2,000,000 / 1,500,000 gives 4,000,000 positions.
    decimal scaled = (decimal)time.Ticks
      * DefaultMaximumCandidatePositions
      / DefaultTimeBudget.Ticks;
    // Results too large for a long are clamped to long.MaxValue. Fractions round up, so 1 tick
    // (1.33 positions) becomes 2.
    return scaled >= long.MaxValue
      ? long.MaxValue
      : Math.Max(1L, decimal.ToInt64(decimal.Ceiling(scaled)));
  }
  public static Outcome? TryAvoidNewSheet(
    IReadOnlyList<SheetInstance> usedSheets,
    PartShape failingPart,
    NestingSettings settings,
    CancellationToken cancellationToken,
    TimeSpan? timeBudget = null,
    int maximumBlockers = DefaultMaximumBlockers)
  {
    TimeSpan budget = timeBudget ?? DefaultTimeBudget;
    // A zero or negative time budget means no search is run at all.
    if (budget <= TimeSpan.Zero) return null;
    CoreNestingV2WorkBudget candidateBudget =
      new(CoreNestingV2WorkUnit.OnePartRepairCandidatePosition, ToCandidatePositions(budget));
    // With a long.MaxValue maximum this grid counter never limits the search; it only records how
    // much grid work was done.
    CoreNestingV2WorkBudget reportingOnly =
      new(CoreNestingV2WorkUnit.GridCandidatePosition, long.MaxValue);
    return TryAvoidNewSheet(
      usedSheets, failingPart, settings, cancellationToken,
      candidateBudget, reportingOnly, maximumBlockers);
  }

  /// <summary>
  /// Core overload. The counters are typed by unit, so passing them in the wrong parameter is
  /// rejected up front instead of silently metering the wrong kind of work.
  /// </summary>
  public static Outcome? TryAvoidNewSheet(
    IReadOnlyList<SheetInstance> usedSheets, PartShape failingPart,
    NestingSettings settings, CancellationToken cancellationToken,
    CoreNestingV2WorkBudget candidateBudget,
    CoreNestingV2WorkBudget? gridCandidateCounter = null,
    int maximumBlockers = DefaultMaximumBlockers,
    Func<PlacedPart, bool>? canRelocateBlockerToOtherSheet = null,
    HostSearchMemo? hostSearches = null)
  {
    ArgumentNullException.ThrowIfNull(candidateBudget);
    if (candidateBudget.Unit != CoreNestingV2WorkUnit.OnePartRepairCandidatePosition)
    {
      throw new ArgumentException(
        "TryAvoidNewSheet requires a one-part repair budget.",
        nameof(candidateBudget));
    }
    if (gridCandidateCounter is not null &&
      gridCandidateCounter.Unit != CoreNestingV2WorkUnit.GridCandidatePosition)
    {
      throw new ArgumentException(
        "gridCandidateCounter must be a grid-candidate counter.",
        nameof(gridCandidateCounter));
    }

    // One meter over both counters; stop at once if either is already exhausted.
    RepairSearchWork work = new(candidateBudget, gridCandidateCounter);
    if (work.BudgetReached) return null;
    // A memo passed in by the caller keeps host results across calls; otherwise results are reused
    // only within this call.
    hostSearches ??= new HostSearchMemo();

    bool gridReplay = RepairGridReplayScope.IsEnabled;
    Stopwatch sw = Stopwatch.StartNew();
    // Base spacing from the settings. Search and Verify adjust it per sheet through
    // sheet.SearchGap.
    double part = PolygonNestingEngine.SearchGap(settings);
    // The grid step is never below 0.5, whatever the setting holds.
    double step = Math.Max(0.5, settings.GridStep);

    CoreNestingV2RotationAnalysis analysis =
      CoreNestingV2RotationAnalyzer.Analyze(failingPart, settings);
    // Failing-part orientations are tried with the smallest Width × Height first, and ties go by
    // angle, so the order is deterministic.
    Candidate[] failingCandidates = analysis.AllowedAngles
      .Select(angle => Candidate.Create(failingPart, angle))
      .OrderBy(static c => c.Width * c.Height)
      .ThenBy(static c => c.AngleDegrees)
      .ToArray();

    NestingDiagnostics diagnostics = new();

    // Only used sheets that accept the failing part are considered: highest priority first, then
    // lowest index.
    IEnumerable<SheetInstance> sameBeforeNew = usedSheets
      .Where(sheet => sheet.IsUsed && sheet.Accepts(failingPart))
      .OrderByDescending(static sheet => sheet.Priority)
      .ThenBy(static sheet => sheet.Index);

    foreach (SheetInstance sheet in sameBeforeNew)
    {
      using RepairGridReplayScope? gridReplays =
        gridReplay ? new RepairGridReplayScope(sheet, 262144) : null;
      // Blockers are taken smallest area first; equal areas put the later-placed index first. For
      // example, areas [5, 2, 2] give the order 2, 1, 0. Max(1, …) means a zero or negative limit
      // still tries one blocker.
      int[] blockerIndexes = Enumerable.Range(0, sheet.Placed.Count)
        .OrderBy(index => sheet.Placed[index].Area)
        .ThenByDescending(static index => index)
        .Take(Math.Max(1, maximumBlockers))
        .ToArray();

      foreach (int blockerIndex in blockerIndexes)
      {
        cancellationToken.ThrowIfCancellationRequested();
        PlacedPart blocker = sheet.Placed[blockerIndex];
        // All trial edits happen on this clone; the real sheet changes only in CommitLayout.
        SheetInstance withoutBlocker = CloneWithout(sheet, blockerIndex);
        // Computed once per blocker and reused for every failing-part orientation.
        Candidate[] blockerCandidates = BlockerCandidates(blocker, settings);

        foreach (Candidate failingCandidate in failingCandidates)
        {
          cancellationToken.ThrowIfCancellationRequested();
          (double X, double Y)? spot = Search(
            failingCandidate, withoutBlocker, part, step, settings.AllowHoleNesting,
            settings.ConcavityThreshold, settings.UseContactPointSearch, diagnostics,
            settings.UseNfpCandidateSearch, cancellationToken, work, settings.UseExactGridSearch,
            gridReplays, blockerIndex);
          // An exhausted budget ends the whole repair, not just this probe, because every later
          // charge would be refused too.
          if (work.BudgetReached) return null;
          if (spot is null) continue;

          // The failing part is now the last item on the clone. The RemoveTrailing(1) calls below
          // depend on that to undo it.
          withoutBlocker.Add(PlacedPart.Create(failingCandidate, spot.Value.X, spot.Value.Y));

          // First preference: put the blocker back on the same sheet at one of its
          // legal orientations. Another used sheet is tried only after every
          // orientation here has failed.
          foreach (Candidate movedCandidate in blockerCandidates)
          {
            cancellationToken.ThrowIfCancellationRequested();
            (double X, double Y)? movedSpot = Search(
              movedCandidate, withoutBlocker, part, step, settings.AllowHoleNesting,
              settings.ConcavityThreshold, settings.UseContactPointSearch, diagnostics,
              settings.UseNfpCandidateSearch, cancellationToken, work, settings.UseExactGridSearch);
            if (work.BudgetReached) return null;
            if (movedSpot is null) continue;
            withoutBlocker.Add(PlacedPart.Create(movedCandidate, movedSpot.Value.X, movedSpot.Value.Y));
            // Verify checks every pair on the clone, so the new placements are judged against the
            // full layout.
            if (!Verify(withoutBlocker, part, settings.AllowHoleNesting, cancellationToken))
            {
              // Drops only the blocker, keeping the failing part in place for the blocker's next
              // orientation.
              withoutBlocker.RemoveTrailing(1);
              continue;
            }
            // Outcome reports the failing part's orientation and spot, plus the id of the part
            // that was moved.
            CommitLayout(sheet, withoutBlocker);
            sw.Stop();
            return new Outcome(
              sheet, failingCandidate, spot.Value.X, spot.Value.Y,
              blocker.Candidate.Part.Id, sw.Elapsed);
          }

          // The caller's predicate can forbid cross-sheet moves. In that case the failing part is
          // removed and the next failing orientation is tried.
          if (canRelocateBlockerToOtherSheet is { } blockerMayMove
            && !blockerMayMove(blocker))
          {
            withoutBlocker.RemoveTrailing(1);
            continue;
          }

          // withoutBlocker still holds the failing part but not the blocker; TryRelocateBlocker
          // commits it as the source layout if a host is found.
          Outcome? relocated = TryRelocateBlocker(
            usedSheets, sheet, withoutBlocker, blocker, failingCandidate,
            new ValueTuple<double, double>(spot.Value.X, spot.Value.Y), settings,
            part, step, diagnostics,
            sw, cancellationToken, work, hostSearches);
          if (relocated is not null)
          {
            return relocated;
          }
          // A null relocation can also mean the budget ran out, which must end the search rather
          // than try more angles.
          if (work.BudgetReached)
          {
            return null;
          }

          // Undoes the failing part's placement so the clone is back to just "sheet minus blocker"
          // for the next orientation.
          withoutBlocker.RemoveTrailing(1);
        }
      }
    }

    // Reached when no sheet, blocker and orientation combination produced a verified layout.
    return null;
  }

  private static Outcome? TryRelocateBlocker(
    IReadOnlyList<SheetInstance> allSheets, SheetInstance sourceSheet,
    SheetInstance failingPlaced, PlacedPart blocker, Candidate failingCandidate,
    (double X, double Y) failingSpot, NestingSettings settings,
    double part, double step, NestingDiagnostics diagnostics,
    Stopwatch sw, CancellationToken cancellationToken,
    RepairSearchWork work, HostSearchMemo hostSearches)
  {
    // The source layout (failing part added, blocker removed) has not been verified on this path
    // yet, so it is checked before any host is tried.
    if (!Verify(failingPlaced, part, settings.AllowHoleNesting, cancellationToken))
    {
      return null;
    }

    Candidate[] blockerCandidates = BlockerCandidates(blocker, settings);
    // The source sheet is excluded by reference. Hosts must be used and accept the blocker's part,
    // ordered like the source sheets.
    foreach (SheetInstance host in allSheets
      .Where(sheet => sheet.IsUsed && !ReferenceEquals(sheet, sourceSheet)
        && sheet.Accepts(blocker.Candidate.Part))
      .OrderByDescending(static sheet => sheet.Priority)
      .ThenBy(static sheet => sheet.Index))
    {
      foreach (Candidate candidate in blockerCandidates)
      {
        cancellationToken.ThrowIfCancellationRequested();
        // A host search depends only on the host layout and the blocker's
        // orientation, so its result can be reused while the host is unchanged.
        HostSearchKey memoKey = new(
          host, host.LayoutVersion, candidate, part, step, settings);
        (double X, double Y)? relocatedSpot;
        // A cached hit is used only if the budget can absorb its recorded charges. Otherwise the
        // code falls through to a live search, which charges per unit.
        if (hostSearches.Lookup(memoKey, out HostSearchEntry cached)
          && work.TryChargeCached(cached.Candidates, cached.Grid))
        {
          hostSearches.Replay();
          relocatedSpot = cached.Spot;
        }
        else
        {
          (long Cached, long Grid) beforeCharge = work.Charged;
          relocatedSpot = Search(
            candidate, host, part, step, settings.AllowHoleNesting,
            settings.ConcavityThreshold, settings.UseContactPointSearch, diagnostics,
            settings.UseNfpCandidateSearch, cancellationToken, work, settings.UseExactGridSearch);
          // A probe cut short by the budget is not stored; a completed one is
          // stored with what it charged, so a cached hit charges the same.
          if (work.BudgetReached) return null;
          (long Cached, long Grid) afterCharge = work.Charged;
          // Stores the counter deltas. For example, if the candidate counter reads 100 before and
          // 140 after, 40 is stored for this host and orientation.
          hostSearches.Store(
            memoKey, relocatedSpot,
            afterCharge.Cached - beforeCharge.Cached,
            afterCharge.Grid - beforeCharge.Grid);
        }
        if (relocatedSpot is null) continue;

        // Copies every placed part of the host, so the blocker can be tested on the copy.
        SheetInstance trial = CloneWithout(host);
        trial.Add(PlacedPart.Create(candidate, relocatedSpot.Value.X,
          relocatedSpot.Value.Y));
        if (!Verify(trial, part, settings.AllowHoleNesting, cancellationToken))
        {
          continue;
        }

        // Source and host are committed together, and only after both layouts were verified.
        CommitLayout(sourceSheet, failingPlaced);
        CommitLayout(host, trial);
        sw.Stop();
        return new Outcome(sourceSheet, failingCandidate,
          failingSpot.X, failingSpot.Y, blocker.Candidate.Part.Id,
          sw.Elapsed);
      }
    }

    return null;
  }

  /// <summary>
  /// Tries contact-point search, then NFP search, then grid search, and returns the first spot
  /// found. The first two charge only the repair counter; the grid search charges both counters per
  /// candidate.
  /// </summary>
  private static (double X, double Y)? Search(
    Candidate candidate, SheetInstance sheet, double part, double step,
    bool allowHoleNesting, double concavityThreshold, bool allowContactPointSearch,
    NestingDiagnostics diagnostics, bool allowNfpCandidateSearch,
    CancellationToken cancellationToken, RepairSearchWork work,
    bool allowExactGridSearch, RepairGridReplayScope? gridReplays = null,
    int replayBlockerIndex = -1)
  {
    part = sheet.SearchGap(part);
    if (allowContactPointSearch)
    {
      diagnostics.ContactPointSearchesTotal++;
      (double X, double Y)? contact = PlacementSearch.SearchByContactPoints(
        candidate, sheet, part, allowHoleNesting, concavityThreshold,
        cancellationToken, work.ChargeBoundary);
      // A budget hit inside a search discards its result, even a non-null one, so a partly metered
      // probe never yields a placement.
      if (work.BudgetReached)
      {
        return null;
      }
      if (contact is not null)
      {
        diagnostics.ContactPointSearchesHit++;
        return contact;
      }
    }

    if (allowNfpCandidateSearch)
    {
      diagnostics.NfpCandidateSearchesTotal++;
      (double X, double Y)? nfp = NfpPlacementSearch.Search(
        candidate, sheet, part, allowHoleNesting,
        false, cancellationToken, work.ChargeBoundary);
      if (work.BudgetReached)
      {
        return null;
      }
      if (nfp is not null)
      {
        diagnostics.NfpCandidateSearchesHit++;
        return nfp;
      }
    }

    (double X, double Y)? grid;
    // Only the same-sheet failing-part search passes a replay scope and blocker index, letting the
    // grid search use the memory kept for that sheet.
    if (gridReplays is not null)
    {
      var prefix = gridReplays.GetMemory(candidate, part, allowHoleNesting);
      grid = PlacementSearch.Search(
        candidate, sheet, part, step, allowHoleNesting, concavityThreshold,
        cancellationToken, work.ChargeBothCandidates, allowExactGridSearch, true,
        prefix, replayBlockerIndex);
    }
    else
    {
      grid = PlacementSearch.Search(
        candidate, sheet, part, step, allowHoleNesting, concavityThreshold,
        cancellationToken, work.ChargeBothCandidates, allowExactGridSearch, true);
    }
    return grid;
  }

  private static SheetInstance CloneWithout(SheetInstance sheet)
  {
    SheetInstance clone = EmptyCopy(sheet);
    foreach (PlacedPart placed in sheet.Placed)
    {
      clone.Add(placed);
    }
    return clone;
  }

  private static Candidate[] BlockerCandidates(
    PlacedPart blocker, NestingSettings settings)
  {
    // The blocker's current orientation comes first. Angles are deduplicated after rounding to six
    // decimals; DistinctBy keeps the first occurrence, so the current orientation always survives.
    return new[] { blocker.Candidate }
      .Concat(CoreNestingV2RotationAnalyzer.Analyze(
          blocker.Candidate.Part, settings).AllowedAngles
        .Select(angle => Candidate.Create(blocker.Candidate.Part, angle)))
      .DistinctBy(static c => Math.Round(c.AngleDegrees, 6))
      // At most four orientations, starting with the current one, to bound the
      // number of host/angle probes.
      .Take(4)
      .ToArray();
  }

  /// <summary>
  /// Copies every placed part except the one at skippedPlacedIndex; an index outside the list
  /// copies all of them.
  /// </summary>
  private static SheetInstance CloneWithout(
    SheetInstance sheet, int skippedPlacedIndex)
  {
    SheetInstance clone = EmptyCopy(sheet);
    for (int index = 0; index < sheet.Placed.Count; index++)
    {
      if (index == skippedPlacedIndex) continue;
      PlacedPart placed = sheet.Placed[index];
      clone.Add(placed);
    }
    return clone;
  }

  private static SheetInstance EmptyCopy(SheetInstance sheet)
  {
    return DeferredSheetStock.Clone(sheet);
  }

  private static void CommitLayout(SheetInstance destination, SheetInstance source)
  {
    // Clears the destination completely, then copies the source's parts in order, so the
    // destination ends up mirroring the source list.
    destination.RemoveTrailing(destination.Placed.Count);
    foreach (PlacedPart placed in source.Placed)
    {
      destination.Add(placed);
    }
  }

  private static bool Verify(
    SheetInstance sheet, double part, bool allowHoleNesting,
    CancellationToken cancellationToken)
  {
    // Same per-sheet spacing adjustment that Search applies, so verification uses the gap the
    // placements were searched with.
    part = sheet.SearchGap(part);
    for (int a = 0; a < sheet.Placed.Count; a++)
    {
      cancellationToken.ThrowIfCancellationRequested();
      PlacedPart left = sheet.Placed[a];
      // Each part must pass the sheet's own boundary test and also lie inside the effective
      // rectangle, with a tolerance of 1e-7.
      if (!sheet.FitsBoundary(left.Candidate, left.MinX, left.MinY)
        || left.MinX < sheet.MinX - 1e-7
        || left.MinY < sheet.MinY - 1e-7
        || left.MaxX > sheet.MinX + sheet.EffectiveWidth + 1e-7
        || left.MaxY > sheet.MinY + sheet.EffectiveHeight + 1e-7)
      {
        return false;
      }

      // Each unordered pair is checked once. For example, four parts need six Clash calls.
      for (int b = a + 1; b < sheet.Placed.Count; b++)
      {
        cancellationToken.ThrowIfCancellationRequested();
        if (Collision.Clash(
          left.Candidate, left.MinX, left.MinY, sheet.Placed[b],
          part, allowHoleNesting))
        {
          return false;
        }
      }
    }
    return true;
  }

  /// <summary>
  /// Sheet is the sheet that received the failing part; MovedPartId is the blocker's part id.
  /// </summary>
  public readonly record struct Outcome(
    SheetInstance Sheet, Candidate Candidate, double X,
    double Y, string MovedPartId, TimeSpan Elapsed);

  /// <summary>Unit-aware view of the caller's counters. Contact-point and NFP
  /// probes charge the one-part repair counter; grid probes also charge the
  /// grid counter.</summary>
  private sealed class RepairSearchWork
  {
    private readonly CoreNestingV2WorkBudget _candidateBudget;
    private readonly CoreNestingV2WorkBudget? _gridCandidateCounter;

    public RepairSearchWork(
      CoreNestingV2WorkBudget budget,
      CoreNestingV2WorkBudget? gridCandidateCounter)
    {
      _candidateBudget = budget;
      _gridCandidateCounter = gridCandidateCounter;
      // The meter starts out exhausted if either counter has already been denied before this
      // repair began.
      BudgetReached = budget.WasDenied || (gridCandidateCounter?.WasDenied ?? false);
    }

    public bool BudgetReached { get; private set; }

    // Charges one unit to the one-part repair counter.
    public bool ChargeBoundary()
    {
      // Once the meter is exhausted, no further charges are attempted.
      if (BudgetReached) return false;
      if (_candidateBudget.TryStart(1)) return true;
      BudgetReached = true;
      return false;
    }

    // Charges one unit to both counters, or none when either is exhausted.
    public bool ChargeBothCandidates()
    {
      if (BudgetReached) return false;
      // Both counters are checked before either one is charged, so a unit is never taken from one
      // counter while the other is full.
      if (!CanReserve(_candidateBudget))
      {
        _candidateBudget.TryStart(1);
        BudgetReached = true;
        return false;
      }
      if (_gridCandidateCounter is not null && !CanReserve(_gridCandidateCounter))
      {
        _gridCandidateCounter.TryStart(1);
        BudgetReached = true;
        return false;
      }

      bool candidateStarted = _candidateBudget.TryStart(1);
      bool gridStarted = _gridCandidateCounter?.TryStart(1) ?? true;
      // Both starts were just shown to have room, so a failure here means the counters changed
      // state unexpectedly.
      if (!candidateStarted || !gridStarted)
        throw new InvalidOperationException(
          "An admissible repair boundary reservation could not complete.");

      return true;
    }

    private static bool CanReserve(CoreNestingV2WorkBudget budget)
    {
      return budget.Started < budget.Maximum;
    }

    /// <summary>
    /// The grid value is 0 when no grid counter was given, which keeps the stored deltas at 0 for
    /// that counter.
    /// </summary>
    public (long Cached, long Grid) Charged
      => (_candidateBudget.Started, _gridCandidateCounter?.Started ?? 0);

    public bool TryChargeCached(long candidates, long grid)
    {
      if (BudgetReached) return false;
      // Refuses a cached charge when there isn't enough room, without marking the budget as
      // reached. For example, with Maximum 100, Started 90 and a cached charge of 15, this returns
      // false and a live search runs instead.
      if (candidates > _candidateBudget.Maximum - _candidateBudget.Started
        || _gridCandidateCounter is not null &&
          grid > _gridCandidateCounter.Maximum - _gridCandidateCounter.Started)
      {
        return false;
      }
      if (candidates > 0 && !_candidateBudget.TryStart(candidates)
        || grid > 0 && _gridCandidateCounter is not null && !_gridCandidateCounter.TryStart(grid))
        throw new InvalidOperationException(
          "An admissible cached repair host result could not be attributed.");

      return true;
    }
  }
}
