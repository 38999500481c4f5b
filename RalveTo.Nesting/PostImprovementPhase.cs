using System;
using System.Collections.Generic;

namespace RalveTo.Nesting;

/// <summary>
/// Diagnostic/log/benchmark summary for one named post-improvement phase.
/// </summary>
internal sealed record PostImprovementPhase(string Name, TimeSpan Elapsed, int Attempts, bool Gained,
    int SheetsSaved = 0, double RemnantGain = 0, double UnrecoverableWasteReduction = 0)
{
    /// <summary>Stable phase name, for example <c>"lp_recover_tail"</c>.</summary>
    public string Name { get; init; } = Name;

    /// <summary>
    /// Wall-clock time the phase took. It is reported even when the phase gained nothing, so
    /// benchmarks can weigh its cost against its gain.
    /// </summary>
    public TimeSpan Elapsed { get; init; } = Elapsed;

    /// <summary>
    /// Number of tries the phase made. A value of zero with Gained false means the phase had
    /// nothing to try.
    /// </summary>
    public int Attempts { get; init; } = Attempts;

    /// <summary>
    /// Whether this phase changed or improved the layout.
    /// </summary>
    public bool Gained { get; init; } = Gained;

    /// <summary>
    /// Optional operation timings recorded while this post-improvement phase ran.
    /// Defaults to <see cref="Array.Empty{T}"/>.
    /// </summary>
    public IReadOnlyList<EngineOperationTiming> Operations { get; init; } = Array.Empty<EngineOperationTiming>();
}

/// <summary>Named post-improvement stages reported by their name.</summary>
internal enum PostImprovementPhaseKind
{
    ReducedNfpContinuationAndV3Reduce
}
