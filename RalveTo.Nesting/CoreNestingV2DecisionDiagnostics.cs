/*
 * Lets an optional observer trace nesting decisions within the current async flow. Begin asks that
 * flow's observer for a sequence, or falls back to a do-nothing sequence. It makes that sequence
 * current and links it to the one it replaced.
 */
using RalveTo.Core;

namespace RalveTo.Nesting;

internal static class CoreNestingV2DecisionDiagnostics {
  internal static readonly AsyncLocal<DecisionObserver?> Observer = new();
  internal static readonly AsyncLocal<DecisionSequence?> Sequence = new();
  internal static DecisionSequence? Begin(string label, IReadOnlyList<PartShape> parts, List<SheetInstance> sheets, NestingSettings settings, CoreNestingV2SearchOptions options) {
    DecisionObserver? observer = Observer.Value;
    if (observer is null) return null;
    // A SuppressedSequence is still installed when the observer declines, so disposing the
    // returned sequence restores the earlier one either way.
    DecisionSequence sequence = observer.BeginSequence(label, parts, sheets, settings, options) ?? new SuppressedSequence(); sequence.Previous = Sequence.Value; Sequence.Value = sequence; return sequence;
  }
  /// <summary>
  /// Every hook does nothing: BeginPart returns one shared no-op disposable and BeginSearch returns
  /// null.
  /// </summary>
  private sealed class SuppressedSequence : DecisionSequence, IDisposable { private static readonly NoAction Noop = new(); internal override IDisposable BeginPart(PartShape part) => Noop; internal override void RecordProfile(PartPreNestingProfile profile) { } internal override DecisionSearch? BeginSearch(PartShape part, IReadOnlyList<SheetInstance> opened, IReadOnlyDictionary<string, double> preferred, CoreNestingV2WorkBudget budget, bool stopping, int attempts) => null; private sealed class NoAction : IDisposable { public void Dispose() { } } }
}
internal abstract class DecisionObserver { internal abstract DecisionSequence? BeginSequence(string label, IReadOnlyList<PartShape> parts, List<SheetInstance> sheets, NestingSettings settings, CoreNestingV2SearchOptions options); }
internal abstract class DecisionSequence : IDisposable {
  internal IReadOnlyList<PartShape> Remaining = [];
  internal DecisionSequence? Previous;
  internal System.Func<CoreNestingV2WorkloadSnapshot>? Workload;
  internal abstract IDisposable BeginPart(PartShape part);
  internal abstract void RecordProfile(PartPreNestingProfile profile);
  internal abstract DecisionSearch? BeginSearch(PartShape part, IReadOnlyList<SheetInstance> opened, IReadOnlyDictionary<string, double> preferred, CoreNestingV2WorkBudget budget, bool stopping, int attempts);
  /// <summary>
  /// Restores the sequence that was current at Begin, so nested sequences must be disposed in the
  /// reverse order of their beginning.
  /// </summary>
  public void Dispose() => CoreNestingV2DecisionDiagnostics.Sequence.Value = Previous;
}
