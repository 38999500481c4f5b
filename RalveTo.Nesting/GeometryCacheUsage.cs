/*
 * Cache usage over an interval, worked out from two counter readings, with a reuse count and a
 * percentage.
 */
namespace RalveTo.Nesting;

public readonly record struct GeometryCacheUsage(long Requests, long Builds)
{
    public static GeometryCacheUsage During(
        GeometryCacheCounters before,
        GeometryCacheCounters after)
    {
        // Clamped at zero, so a reading where after is below before gives 0 instead of a negative
        // value.
        return new GeometryCacheUsage(
            Math.Max(0, after.Requests - before.Requests),
            Math.Max(0, after.Builds - before.Builds));
    }

    public long Reuses =>
        Math.Max(0, Requests - Builds);

    /// <summary>
    /// For example, 40 requests and 10 builds give 30 reuses, which is 75%.
    /// </summary>
    public double ReusePercent =>
        Requests <= 0 ? 0.0 : 100.0 * Reuses / Requests;
}
