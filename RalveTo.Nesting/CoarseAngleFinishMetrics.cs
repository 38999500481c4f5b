/*
 * Immutable record carrying a finish pass's seconds, trials, acceptance flag and remnant values.
 */
using System.Collections.Concurrent;
using RalveTo.Core;

namespace RalveTo.Nesting
{
    /// <summary>
    /// Record equality compares the Trials array by reference, not element by element.
    /// </summary>
    public sealed record CoarseAngleFinishMetrics(double Seconds,
        CoarseAngleFinishTrial[] Trials,
        bool Accepted,
        double BeforeLastRemnant,
        double AfterLastRemnant);
}
