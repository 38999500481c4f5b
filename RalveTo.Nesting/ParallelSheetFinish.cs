namespace RalveTo.Nesting;

/// Setting RALVETO_NEST_PARALLEL=0 forces inline work for timing and differential
/// diagnosis.
internal static class ParallelSheetFinish
{
    /// <summary>
    /// Only the value "0", after trimming, turns parallel work off; unset or any other value keeps
    /// it on.
    /// </summary>
    internal static bool Enabled { get; } = !string.Equals(
        Environment.GetEnvironmentVariable("RALVETO_NEST_PARALLEL")?.Trim(),
        "0",
        StringComparison.OrdinalIgnoreCase);
}
