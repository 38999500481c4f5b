/*
 * Cumulative request and build totals for a cache, read before and after a run to compute usage.
 */
namespace RalveTo.Nesting;

public readonly record struct GeometryCacheCounters(long Requests, long Builds);
