/*
 * Holds developer experiment switches per async execution flow. When large-memory mode is on, it
 * enlarges cache capacities based on a shared, periodically refreshed sample of machine memory.
 * Activate installs a profile and returns a scope whose disposal restores the previous one, and
 * Current falls back to an all-off profile. CacheCapacity is the pure rule that
 * AdjustCacheCapacity applies to the sampled resources.
 */
namespace RalveTo.Nesting;

/// <summary>Execution-local developer overrides for matched hardware experiments.</summary>
public static class DeveloperHardwareExperiment
{
    /// <summary>
    /// AsyncLocal gives each async flow its own profile without affecting concurrent runs.
    /// </summary>
    private static readonly AsyncLocal<Profile?> Active = new();
    private static readonly Profile Off = new(false, false, false);
    private static readonly object SampleLock = new();
    private static long sampledAt;
    private static NestingMachineResources? sample;

    public static Profile Current => Active.Value ?? Off;

    public static IDisposable Activate(
        bool developerBuild,
        bool largeMemory,
        bool gpuPairFiltering = false,
        bool maximumCpu = false)
    {
        var previous = Active.Value;
        // Outside a developer build, null is stored, so Current reports every switch off whatever
        // flags are passed.
        Active.Value = developerBuild
            ? new Profile(largeMemory, gpuPairFiltering, maximumCpu)
            : null;
        return new Scope(previous);
    }

    /// <summary>4 GB or 15 percent of physical memory, whichever is greater.</summary>
    public static long ReserveBytes(long totalBytes)
    {
        // 16 GiB total reserves 4 GiB; 32 GiB reserves 4.8 GiB.
        return Math.Max(
            4L * 1024 * 1024 * 1024,
            totalBytes * 15 / 100);
    }

    /// <summary>Preserves normal caches on ambiguous or constrained machines.</summary>
    public static int CacheCapacity(
        int normalCapacity,
        NestingMachineResources machine,
        bool enabled)
    {
        if (normalCapacity < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(normalCapacity));
        }
        const long eightGb = 8L * 1024 * 1024 * 1024;
        // A disabled call, or a machine below 8 GiB, keeps the normal capacity.
        if (!enabled
            || machine.TotalAvailableMemoryBytes < eightGb)
        {
            return normalCapacity;
        }

        // Without a current headroom figure, headroom is total minus load, floored at zero.
        var headroom = machine.CurrentMemoryHeadroomBytes
            ?? Math.Max(
                0,
                machine.TotalAvailableMemoryBytes
                    - machine.MemoryLoadBytes);
        if (headroom <= ReserveBytes(
            machine.TotalAvailableMemoryBytes))
        {
            return normalCapacity;
        }

        // On 32 GiB with 10 GiB headroom, which exceeds the 4.8 GiB reserve, 100,000 becomes
        // 800,000. Under 24 GiB the multiplier is 4, and results are capped at 2,000,000.
        var tier = machine.TotalAvailableMemoryBytes >= 24L
            * 1024L * 1024L * 1024L ? 8 : 4;
        return (int)Math.Min(
            2_000_000L,
            normalCapacity * (long)tier);
    }

    internal static int AdjustCacheCapacity(int normalCapacity)
    {
        if (!Current.LargeMemory)
        {
            return normalCapacity;
        }

        // One sample is shared by all threads and refreshed at most every 250 ms of the
        // millisecond tick count.
        lock (SampleLock)
        {
            var now = Environment.TickCount64;
            if (sample is null || now - sampledAt >= 250)
            {
                sample = NestingResourcePolicy.CaptureMachineResources();
                sampledAt = now;
            }
            return CacheCapacity(
                normalCapacity,
                sample,
                true);
        }
    }

    /// <param name="MaximumCpu">Explicit developer request for maximum-core parallel scheduling.</param>
    public sealed record Profile(
        bool LargeMemory = false,
        bool GpuPairFiltering = false,
        bool MaximumCpu = false);

    private sealed class Scope(Profile? previous) : IDisposable
    {
        private bool disposed;

        public void Dispose()
        {
            // Repeated disposal restores only once.
            if (disposed)
            {
                return;
            }

            disposed = true;
            // Restores the value seen at activation, regardless of scopes opened since.
            Active.Value = previous;
        }
    }
}
