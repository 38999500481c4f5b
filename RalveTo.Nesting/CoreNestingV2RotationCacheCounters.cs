/*
 * Counts rotation-analysis requests, builds and cached analyses; Reuses is requests minus builds,
 * floored at zero.
 */
namespace RalveTo.Nesting;

public readonly record struct CoreNestingV2RotationCacheCounters(
    int Requests,
    int Builds,
    int CachedAnalyses)
{
    public int Reuses => Math.Max(0, Requests - Builds);
}
