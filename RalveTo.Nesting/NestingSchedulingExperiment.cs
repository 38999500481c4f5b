namespace RalveTo.Nesting;

/// <summary>
/// Explicit measurement control for the task schedule. It is async-local so
/// concurrently running jobs cannot change one another; the previous value is
/// restored by disposal.
/// </summary>
public static class NestingSchedulingExperiment
{
    private sealed class Restore : IDisposable
    {
        private Action _restore;
        public Restore(Action restore) { _restore = restore; }

        public void Dispose() => _restore();
    }

    private static readonly AsyncLocal<bool?> Override = new();
    /// <summary>
    /// Enabled unless a surrounding Begin scope set false.
    /// </summary>
    internal static bool Enabled => Override.Value ?? true;

    /// <summary>
    /// Dispose the result in reverse order of Begin calls; disposal restores the value seen at
    /// Begin, not the current one.
    /// </summary>
    public static IDisposable Begin(bool enabled)
    {
        var previous = Override.Value;
        Override.Value = enabled;
        return new Restore(() => Override.Value = previous);
    }
}
