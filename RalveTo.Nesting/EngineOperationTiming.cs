/*
 * Holds one operation's call count and total time; the per-call average in microseconds is 0 when
 * no calls were made.
 */
namespace RalveTo.Nesting;

public readonly record struct EngineOperationTiming(
    EngineOperation Operation,
    long Calls,
    TimeSpan Elapsed)
{
    public double MicrosecondsPerCall =>
        Calls <= 0 ? 0.0 : Elapsed.TotalMilliseconds * 1_000.0 / Calls;
}
