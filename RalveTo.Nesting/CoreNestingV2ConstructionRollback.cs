/*
 * Unblocks a part that no sheet could take by undoing the newest placements on one sheet and
 * rebuilding that sheet with the blocked part placed first. A Session remembers recent placements
 * and derives a rollback boundary from them. It then tries up to three re-placement orders under
 * fixed search budgets. Disposing the session adds its counters and elapsed search time to the
 * shared totals behind Work and SearchSeconds.
 */
using System.Diagnostics;
using RalveTo.Core;

namespace RalveTo.Nesting;

internal sealed class CoreNestingV2ConstructionRollback(int window) {
  private long _sessions, _attempts, _proposals, _searches, _positions, _accepted, _ticks;
  /// <summary>
  /// Window caps how many recent placements a session remembers and how many can be rolled back at
  /// once. Any value other than 8 or 16 throws when the object is built.
  /// </summary>
  internal int Window { get; } = window is 8 or 16 ? window : throw new ArgumentOutOfRangeException(nameof(window)); internal Counters Work => new(_sessions, _attempts, _proposals, _searches, _positions, _accepted);
  internal double SearchSeconds => (double)_ticks / Stopwatch.Frequency;
  internal Session OpenSession() => new(this);
  /// <summary>
  /// Only mandatory parts with no tolerance copy and no priority group can be rolled back or can
  /// trigger a rollback.
  /// </summary>
  private static bool IsMovable(PartShape part) => !part.IsOptional && part.ToleranceCopyKind is ToleranceCopyKind.None && part.PriorityGroup.Length is 0;
  private static SheetInstance CreateEmpty(SheetInstance sheet) => SheetInstance.CreateSingle(sheet.Width, sheet.Height, sheet.MarginLeft, sheet.MarginRight, sheet.MarginBottom, sheet.MarginTop, sheet.Thickness, sheet.Index, sheet.OriginX, sheet.OriginY, sheet.Priority, sheet.Material, sheet.Stock, sheet.CuttingToolDiameter, sheet.CuttingGap);
  internal sealed record Counters(long Sessions, long Attempts, long Proposals, long Searches, long Positions, long LocalAccepts);
  internal sealed record Boundary(SheetInstance Source, PlacedPart[] Frozen, PlacedPart[] Movable, PartShape Blocked);
  internal sealed class Session : IDisposable {
    internal const int MaximumAttempts = 2, MaximumSearches = 96, MaximumPositions = 8192; private readonly CoreNestingV2ConstructionRollback _rollback; private readonly Queue<PlacedPart> _recent; private int _attempts, _proposals, _searches, _positions, _accepted; private long _ticks; private bool _disposed;
    public Session(CoreNestingV2ConstructionRollback rollback) { _rollback = rollback; _recent = new(); }
    internal CoreNestingV2WorkloadSnapshot Snapshot() => CoreNestingV2WorkloadSnapshot.Create([(CoreNestingV2WorkUnit.ConstructionRollbackAttempt, _attempts), (CoreNestingV2WorkUnit.ConstructionRollbackProposal, _proposals), (CoreNestingV2WorkUnit.ConstructionRollbackSearch, _searches), (CoreNestingV2WorkUnit.ConstructionRollbackPosition, _positions), (CoreNestingV2WorkUnit.ConstructionRollbackAccept, _accepted)]);
    /// <summary>
    /// Only the newest Window placements are kept, so with Window 8 a ninth Record drops the
    /// oldest.
    /// </summary>
    internal void Record(PlacedPart placed) { _recent.Enqueue(placed); while (_recent.Count > _rollback.Window) _recent.Dequeue(); }
    internal void Reset() => _recent.Clear();
    internal Boundary? FindBoundary(PartShape blocked, IReadOnlyList<SheetInstance> sources) {
      // Membership is by reference, so only the exact PlacedPart objects recorded by this session
      // count as owned.
      if (!IsMovable(blocked) || _recent.Count < 2) return null; HashSet<PlacedPart> owned = new(_recent, ReferenceEqualityComparer.Instance);
      // Sheets are scanned from last to first. From the end of a sheet, at most Window parts are
      // taken, stopping at the first one that is not owned, not movable or of another priority,
      // and these are put back in placement order. Example: a sheet holds 10 parts, the last three
      // qualify and the fourth-last was never recorded; this gives three movable parts and seven
      // frozen ones.
      foreach (SheetInstance source in sources.Reverse()) if (source.IsUsed && source.Accepts(blocked) && source.Placed.Count <= 128) { PlacedPart[] movable = [.. Enumerable.Reverse(source.Placed).Take(_rollback.Window).TakeWhile(placed => owned.Contains(placed) && IsMovable(placed.Candidate.Part) && placed.Candidate.Part.Priority == blocked.Priority).Reverse()]; if (movable.Length >= 2) return new(source, [.. source.Placed.Take(source.Placed.Count - movable.Length)], movable, blocked); }
      return null;
    }
    internal SheetInstance? TryRollback(PartShape blocked, IReadOnlyList<SheetInstance> sources, NestingSettings settings, CoreNestingV2SearchOptions options, CancellationToken cancellation) {
      // Returns null without searching once two attempts are used, the budget is spent, or no
      // boundary exists.
      cancellation.ThrowIfCancellationRequested(); if (_attempts >= MaximumAttempts || Done || FindBoundary(blocked, sources) is not { } boundary) return null;
      _attempts++; long start = Stopwatch.GetTimestamp(); try {
        double spacing = PolygonNestingEngine.SearchGap(settings); if (!double.IsFinite(spacing) || spacing < 0) return null;
        // The blocked part is tried at its four smallest allowed angles at most.
        Candidate[] candidates = [.. PolygonNestingEngine.AnglesFor(blocked, settings).Order().Take(4).Select(angle => Candidate.Create(blocked, angle))];
        // Each strategy rebuilds the sheet from the frozen prefix and places the blocked part
        // first. It then re-places the movable parts at their original candidates, in placement
        // order, reversed, or largest area first. A proposal is kept only if every part fits and
        // the sheet passes final validation. On success the recent queue is replaced by the parts
        // placed here, so a later rollback can move them again.
        for (int strategy = 0; strategy < 3 && !Done; strategy++) { _proposals++; SheetInstance result = CreateEmpty(boundary.Source); foreach (PlacedPart frozen in boundary.Frozen) result.Add(frozen); PlacedPart? placement = Place(candidates, result, settings, options, spacing, cancellation); if (placement is null) continue; result.Add(placement); IEnumerable<PlacedPart> movableOrder = strategy switch { 1 => boundary.Movable.Reverse(), 2 => boundary.Movable.OrderByDescending(placed => placed.Candidate.Part.Area), _ => boundary.Movable }; bool complete = true; foreach (PlacedPart placed in movableOrder) { PlacedPart? restored = Place([placed.Candidate], result, settings, options, spacing, cancellation); if (restored is null) { complete = false; break; } result.Add(restored); } if (complete && FinalLayoutSafety.Validate([result], settings).IsSafe) { _accepted++; Reset(); foreach (PlacedPart placed in result.Placed.Skip(boundary.Frozen.Length)) Record(placed); return result; } }
        return null;
      } finally { _ticks += Stopwatch.GetTimestamp() - start; }
    }
    private bool Done => _searches >= MaximumSearches || _positions >= MaximumPositions;
    /// <summary>
    /// Candidates are tried in order and the first position found wins. The callback allows one
    /// more position only while the session total is below 8192 and this search has used fewer than
    /// 512.
    /// </summary>
    private PlacedPart? Place(IEnumerable<Candidate> candidates, SheetInstance region, NestingSettings settings, CoreNestingV2SearchOptions options, double spacing, CancellationToken cancellation) { foreach (Candidate candidate in candidates) { cancellation.ThrowIfCancellationRequested(); if (Done) return null; _searches++; int local = 0; if (NfpPlacementSearch.SearchWithMetrics(candidate, region, spacing, settings.AllowHoleNesting, options.UseDeepnestBoundingBoxScoring, cancellation, () => { if (_positions >= MaximumPositions || local >= 512) return false; _positions++; local++; return true; }).Position is { } position) return PlacedPart.Create(candidate, position.Item1, position.Item2); } return null; }
    /// <summary>
    /// Only the first call counts the session and adds its counters and ticks to the shared totals;
    /// later calls return at once.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; Interlocked.Increment(ref _rollback._sessions); Interlocked.Add(ref _rollback._attempts, _attempts); Interlocked.Add(ref _rollback._proposals, _proposals); Interlocked.Add(ref _rollback._searches, _searches); Interlocked.Add(ref _rollback._positions, _positions); Interlocked.Add(ref _rollback._accepted, _accepted); Interlocked.Add(ref _rollback._ticks, _ticks); }
  }
}
