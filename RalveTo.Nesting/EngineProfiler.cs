/*
 * Times engine operations into whichever profile sits in one static slot shared by all threads.
 * Begin swaps a profile into that slot and returns a context whose Dispose puts the previous one
 * back, so nested Begin calls must be disposed in reverse order. Measure takes a Stopwatch
 * timestamp, and disposing the returned scope adds one call and the elapsed ticks to that
 * profile's counters. With no profile installed, Measure returns a default scope that records
 * nothing. Snapshot turns the summed ticks into TimeSpan values, one entry per enum value.
 */
using System.Diagnostics;

namespace RalveTo.Nesting;

internal sealed class EngineProfile
{
    /// <summary>
    /// Indexed by the operation's integer value, so every enum value must fall in 0 to count minus
    /// 1.
    /// </summary>
    private readonly long[] _calls =
        new long[Enum.GetValues<EngineOperation>().Length];

    /// <summary>
    /// Sums raw Stopwatch ticks rather than TimeSpan ticks; Snapshot divides by
    /// Stopwatch.Frequency.
    /// </summary>
    private readonly long[] _timestampTicks =
        new long[Enum.GetValues<EngineOperation>().Length];

    public void Record(EngineOperation operation, long timestampTicks)
    {
        int index = (int)operation;
        // Interlocked updates keep concurrent scopes on different threads from losing counts or
        // time.
        Interlocked.Increment(ref _calls[index]);
        Interlocked.Add(ref _timestampTicks[index], timestampTicks);
    }

    public IReadOnlyList<EngineOperationTiming> Snapshot()
    {
        EngineOperation[] operations = Enum.GetValues<EngineOperation>();
        var snapshot = new List<EngineOperationTiming>(_calls.Length);

        foreach (EngineOperation operation in operations)
        {
            int index = (int)operation;
            long calls = Interlocked.Read(ref _calls[index]);
            long ticks = Interlocked.Read(ref _timestampTicks[index]);
            // For example, 5,000,000 ticks at a frequency of 10,000,000 per second gives 0.5
            // seconds.
            TimeSpan elapsed = TimeSpan.FromSeconds(
                (double)ticks / Stopwatch.Frequency);

            snapshot.Add(new EngineOperationTiming(
                operation,
                calls,
                elapsed));
        }

        return snapshot;
    }
}

internal static class EngineProfiler
{
    private static EngineProfile? _currentProfile;

    public static ProfileContext Begin(EngineProfile profile)
    {
        EngineProfile? previous = Volatile.Read(ref _currentProfile);
        Volatile.Write(ref _currentProfile, profile);
        return new ProfileContext(previous);
    }

    public static IReadOnlyList<EngineOperationTiming>? Current()
    {
        EngineProfile? profile = Volatile.Read(ref _currentProfile);
        return profile?.Snapshot();
    }

    public static ProfileScope Measure(EngineOperation operation)
    {
        EngineProfile? profile = Volatile.Read(ref _currentProfile);
        // The default scope has a null profile, so its Dispose returns at once.
        if (profile is null) return default;
        return new ProfileScope(profile, operation, Stopwatch.GetTimestamp());
    }

    internal readonly struct ProfileContext : IDisposable
    {
        private readonly EngineProfile? _previous;

        public ProfileContext(EngineProfile? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // Restores whatever was active before Begin, which may be null and so switch profiling
            // off.
            Volatile.Write(ref _currentProfile, _previous);
        }
    }

    internal readonly struct ProfileScope : IDisposable
    {
        private readonly EngineProfile? _profile;
        private readonly EngineOperation _operation;
        private readonly long _started;

        public ProfileScope(
            EngineProfile profile,
            EngineOperation operation,
            long started)
        {
            _profile = profile;
            _operation = operation;
            _started = started;
        }

        public void Dispose()
        {
            if (_profile is null) return;
            // Uses the profile captured at Measure, so time still goes to that profile even if the
            // slot changed meanwhile.
            _profile.Record(
                _operation,
                Stopwatch.GetTimestamp() - _started);
        }
    }
}
