using System;

namespace RalveTo.Nesting;

/// <summary>
/// Feature flag for the experimental last-hole pair re-pack. Set
/// <c>VECTONEST_LAST_PAIR_REPACK=1</c> to enable it; it is disabled by default.
/// Inputs/outputs: an environment variable string -> bool.
/// </summary>
internal static class LastPairRepackExperiment
{
    /// <summary>
    /// Read on every access of Enabled, so changing the variable at runtime takes effect at the
    /// next check.
    /// </summary>
    internal const string EnvironmentVariable = "VECTONEST_LAST_PAIR_REPACK";
    /// <summary>
    /// Only exactly "1", after trimming whitespace, enables it. Unset, empty, "true" or "yes" all
    /// leave it disabled.
    /// </summary>
    internal static bool Enabled =>
        string.Equals(Environment.GetEnvironmentVariable(EnvironmentVariable)?.Trim(), "1", StringComparison.OrdinalIgnoreCase);
}
