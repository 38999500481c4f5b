/*
 * Holds an on/off switch that starts from an environment variable read once at type
 * initialization. Use can override it for the current async flow, and disposing the returned scope
 * puts the earlier override back.
 */
namespace RalveTo.Nesting;

internal static class ResearchDenseSheets
{
    /// <summary>
    /// The constant is a compile-time value, so reading it here before its declaration is fine.
    /// Only the exact text "1" turns the switch on.
    /// </summary>
    private static readonly bool EnvironmentEnabled = string.Equals(
        Environment.GetEnvironmentVariable(EnvironmentVariable),
        "1",
        StringComparison.OrdinalIgnoreCase);

    private static readonly AsyncLocal<bool?> Current = new();

    internal const string EnvironmentVariable = "DRARERIX_RESEARCH_DENSE_SHEETS";

    internal static bool Enabled => Current.Value ?? EnvironmentEnabled;

    internal static IDisposable Use(bool enabled)
    {
        var previous = Current.Value;
        Current.Value = enabled;
        return new Scope(() => Current.Value = previous);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        private Action? _restore = restore;

        /// <summary>
        /// Exchange clears the stored action, so only the first Dispose restores the value and any
        /// later call does nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }
}
