/*
 * Tracks and limits how many threads do nesting work at once, and measures what that work costs. A
 * context installs itself as the ambient one when constructed and puts back the one it replaced on
 * Dispose. The static helpers Run, PipelineMap and Await consult it, and when there is no context
 * or it is not shared they fall back to Parallel.For, Task.Run or plain loops. In shared mode each
 * worker thread holds one slot of a common count guarded by _gate: Acquire waits for a free slot,
 * Leave returns it, TryStartHelper reserves one without waiting, and Suspend gives it up while a
 * thread blocks. A per-thread Frame records the slot and the phase name counted for that thread,
 * and an optional sampler thread charges time, CPU and memory peaks to the phases being counted.
 * Report freezes those figures once, and Dispose passes them on.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Security;

namespace RalveTo.Nesting;

internal sealed partial class NestingWorkContext : IDisposable {
    /// <summary>
    /// Flows with the async execution context, so tasks and Parallel.For bodies started inside a
    /// context see it as Current.
    /// </summary>
    private static readonly AsyncLocal<NestingWorkContext?> Ambient = new();

    /// <summary>
    /// Per thread, not per flow: a pool thread running a helper sets and clears its own frame, so
    /// the frame tells whether this exact thread holds a slot.
    /// </summary>
    [ThreadStatic]
    private static Frame? Worker;

    internal static NestingWorkContext? Current => Ambient.Value;
    /// <summary>
    /// False when no context is installed, so the static entry points fall back to ordinary
    /// parallelism.
    /// </summary>
    internal static bool IsShared => Current?.Shared ?? false;
    internal bool Shared { get; }
    internal int MaximumWorkers { get; }

    private readonly object _gate = new();
    private readonly NestingWorkContext? _previous;
    private readonly NestingResourceDecision _resources;
    private readonly NestingRunProtection? _resourceProtection;
    private readonly DeveloperHardwareExperiment.Profile _hardwareProfile;
    /// <summary>
    /// Number of frames currently counted under each phase name; a name is removed when its count
    /// reaches zero, so the sampler only charges running phases.
    /// </summary>
    private readonly Dictionary<string, int> _phases = new(StringComparer.Ordinal);
    /// <summary>
    /// Totals per phase name collected by Sample; they are kept after the phase stops.
    /// </summary>
    private readonly Dictionary<string, Bucket> _buckets = new(StringComparer.Ordinal);
    private readonly ManualResetEventSlim _stop = new();
    private readonly Stopwatch _wall = Stopwatch.StartNew();
    /// <summary>
    /// Process-wide GC figures at construction; Report subtracts them, so the results include
    /// allocations and collections by threads outside this context.
    /// </summary>
    private readonly long _allocatedStart = GC.GetTotalAllocatedBytes();
    private readonly TimeSpan _pauseStart = GC.GetTotalPauseDuration();
    private readonly int[] _gcStart = [
        GC.CollectionCount(0),
        GC.CollectionCount(1),
        GC.CollectionCount(2)];
    private readonly Thread? _sampler;
    private readonly ThreadPriority? _workerPriority;
    private TimeSpan _cpuStart;
    private TimeSpan _lastCpu;
    private long _lastSample;
    /// <summary>
    /// _active counts slots held, _limit is the current cap, which only makes threads wait in
    /// shared mode, and _minimumLimit is the lowest cap ever set, for the report.
    /// </summary>
    private int _active;
    private int _peak;
    private int _limit;
    private int _minimumLimit;
    /// <summary>
    /// _misses counts helper starts refused for lack of a slot; _waitTicks sums Stopwatch ticks
    /// spent suspended.
    /// </summary>
    private long _jobs, _helpers, _misses, _waitTicks;
    private bool _disposed;
    private NestingResourceReport? _report;

    internal NestingWorkContext(
        NestingResourceDecision resources,
        bool sample = false,
        bool? shared = null,
        int? limit = null) {
        _resources = resources;
        // Falls back to the scheduling experiment flag when the caller does not choose.
        Shared = shared ?? NestingSchedulingExperiment.Enabled;
        MaximumWorkers = Math.Max(1, resources.OverallParallelism);
        _workerPriority = WorkerPriority.ForMode(
            resources.PerformanceMode);
        // Example: with OverallParallelism 8, a limit of 12 becomes 8, no limit starts at 8, and 0
        // or a negative value becomes 1.
        _limit = _minimumLimit = Math.Clamp(limit ?? MaximumWorkers, 1, MaximumWorkers);
        // Dispose restores this value as ambient, so nested contexts are expected to be disposed
        // innermost first on the same flow.
        _previous = Ambient.Value;
        // Only the outermost context takes the run protection, so resources are recorded once per
        // outer run rather than for each nested context.
        _resourceProtection = _previous == null
            ? NestingRunProtection.Current
            : null;
        _hardwareProfile = DeveloperHardwareExperiment.Current;
        Ambient.Value = this;
        NestingTimeObservation.Track(WorkerSeconds);
        // The first sample fixes the CPU and time baseline before the monitor thread starts its
        // 500 ms loop.
        if (sample) {
            Sample(true);
            _sampler = new(SampleLoop) {
                IsBackground = true,
                Name = "Nesting parallelism monitor",
                Priority = ThreadPriority.BelowNormal
            };
            _sampler.Start();
        }
    }

    internal static IDisposable Phase(string name)
        => Current?.Enter(name) ?? Empty.Instance;

    private IDisposable Enter(string name) {
        var previous = Worker;
        // A thread already holding a frame in this context only renames its phase; it neither
        // takes a second slot nor waits.
        if (ReferenceEquals(previous?.Owner, this)) {
            var oldName = previous.Phase;
            lock (_gate) {
                // When the frame has given up its slot through TryOffer or Suspend, its phase is
                // not counted, so only the stored name changes.
                if (previous.Active) {
                    RemovePhase(oldName);
                    AddPhase(name);
                }
                previous.Phase = name;
            }
            // Restores the outer name, moving the count back only if the frame is active at that
            // time.
            return new ActionScope(() => {
                lock (_gate) {
                    if (previous.Active) {
                        RemovePhase(previous.Phase);
                        AddPhase(oldName);
                    }
                    previous.Phase = oldName;
                }
            });
        }

        // A thread without a frame here takes a new slot, waiting in shared mode until one is
        // free.
        Acquire();
        var frame = new Frame(this, name);
        Worker = frame;
        lock (_gate) AddPhase(name);
        var restore = WorkerPriority.Apply(_workerPriority);
        // Undoes in reverse order; Leave does nothing if the slot was already given back by
        // TryOffer.
        return new ActionScope(() => {
            WorkerPriority.Restore(restore);
            Leave(frame);
            Worker = previous;
        });
    }

    /// <summary>
    /// Shared mode ignores the request and reports the context's full worker count; otherwise the
    /// request is raised to at least 1.
    /// </summary>
    internal static int WorkerLimit(int requestedLimit)
        => IsShared ? Current!.MaximumWorkers : Math.Max(1, requestedLimit);

    internal static void Run(
        int count,
        int requestedLimit,
        string phase,
        CancellationToken cancellation,
        Action<int> body) {
        cancellation.ThrowIfCancellationRequested();
        if (count <= 0) return;

        // Outside shared mode the calling thread holds the phase for the whole loop, and each
        // Parallel.For body enters it too, which only renames on the calling thread and elsewhere
        // takes a slot that never waits.
        if (!IsShared) {
            using (Phase(phase))
            if (requestedLimit > 1 && count > 1) {
                Parallel.For(
                    0, count,
                    new ParallelOptions {
                        CancellationToken = cancellation,
                        MaxDegreeOfParallelism = requestedLimit
                    },
                    index => {
                        using var _ = Phase(phase);
                        body(index);
                    });
            } else for (var i = 0; i < count; i++) {
                cancellation.ThrowIfCancellationRequested();
                body(i);
            }
            return;
        }

        Current!.RunShared(
            count,
            requestedLimit,
            phase,
            cancellation,
            body);
    }

    private void RunShared(
        int count,
        int requestedLimit,
        string phase,
        CancellationToken cancellation,
        Action<int> body) {
        // The caller counts as one worker; entering may wait for a slot if this thread has none
        // yet.
        using var scope = Enter(phase);
        // Shared index counter: Interlocked.Increment hands each index out once, starting at 0.
        int next = -1;
        ExceptionDispatchInfo? failure = null;

        // Runs items until they run out or any thread fails; the first exception is kept and later
        // ones are dropped. Helpers pass offered so they can return their slot once the cap has
        // been lowered below the active count, leaving the remaining items to the other threads.
        void Consume(bool offered = false) {
            try {
                while (Volatile.Read(ref failure) == null) {
                    cancellation.ThrowIfCancellationRequested();
                    if (offered
                        && Volatile.Read(ref _active) > Volatile.Read(ref _limit)
                        && TryOffer()) {
                        break;
                    }
                    int item = Interlocked.Increment(ref next);
                    if (item >= count) break;
                    body(item);
                    Interlocked.Increment(ref _jobs);
                }
            } catch (Exception exception) {
                Interlocked.CompareExchange(
                    ref failure,
                    ExceptionDispatchInfo.Capture(exception),
                    null);
            }
        }

        // Example: count 10, requestedLimit 4 and MaximumWorkers 8 give desired = min(4, 8, 10) -
        // 1 = 3 helpers; count 1 gives none.
        var helpers = new List<Task>(
            Math.Min(MaximumWorkers - 1, count - 1));
        int desired = Math.Min(
            Math.Min(requestedLimit, MaximumWorkers),
            count) - 1;
        for (int i = 0; i < desired; i++) {
            var helper = TryStartHelper(phase, () => {
                Consume(offered: true);
                return true;
            });
            // A refused start means no slot is free, so later starts are not tried and the threads
            // already running share the items.
            if (helper == null) break;
            helpers.Add(helper);
        }

        Consume();
        // Waiting releases the caller's slot and takes one back afterwards, so this wait is
        // counted as suspended time.
        if (helpers.Count > 0) Await(Task.WhenAll(helpers));
        // Rethrows the first failure with its original stack trace, after all helpers have
        // finished.
        failure?.Throw();
    }

    /// <summary>
    /// Starts action as separate work under phase; in shared mode it only starts if a slot can be
    /// reserved without waiting.
    /// </summary>
    internal static Task<T> Run<T>(string phase, Func<T> action) {
        if (!IsShared) return Task.Run(() => {
            using var _ = Phase(phase);
            return action();
        });
        return Current!.TryStartHelper(phase, action)!;
    }

    /// <summary>
    /// Gives up this thread's slot only while the context holds more slots than the cap, and only
    /// for a frame of this context; the caller then stops taking items.
    /// </summary>
    private bool TryOffer() {
        lock (_gate) {
            if (_active <= _limit
                || !ReferenceEquals(Worker?.Owner, this)) {
                return false;
            }

            Leave(Worker!);
            return true;
        }
    }

    private Task<T>? TryStartHelper<T>(
        string phase,
        Func<T> action) {
        lock (_gate) {
            // Never waits: when the cap is reached it counts a miss and returns null.
            if (_active >= _limit) {
                Interlocked.Increment(ref _misses);
                return null;
            }
            // The slot is reserved here on the task's behalf, which is why its frame starts active
            // without calling Acquire.
            _active++;
            _peak = Math.Max(_peak, _active);
        }

        Interlocked.Increment(ref _helpers);
        try {
            return Task.Run(() => {
                // Saves any frame already on this pool thread and puts it back when the action
                // ends.
                var old = Worker;
                var frame = new Frame(this, phase);
                Worker = frame;
                lock (_gate) AddPhase(phase);
                var restore = WorkerPriority.Apply(_workerPriority);
                try {
                    return action();
                } finally {
                    WorkerPriority.Restore(restore);
                    Leave(frame);
                    Worker = old;
                }
            });
        } catch {
            // If the task cannot be queued, the reserved slot is returned and waiters are woken
            // before rethrowing.
            lock (_gate) {
                _active--;
                Monitor.PulseAll(_gate);
            }
            throw;
        }
    }

    /// <summary>
    /// In shared mode the waiting thread gives up its slot while blocked, so other work can use it.
    /// </summary>
    internal static T Await<T>(Task<T> task) {
        using var _ = IsShared ? Current!.Suspend() : Empty.Instance;
        return task.GetAwaiter().GetResult();
    }

    internal static T Await<T>(Func<T> caller) {
        using var _ = IsShared ? Current!.Suspend() : Empty.Instance;
        return caller();
    }

    internal static void PipelineMap<T, TResult>(
        IEnumerable<T> items,
        string phase,
        CancellationToken cancellation,
        Func<T, TResult> calculate,
        Action<T, TResult> apply) {
        using var enumerator = items.GetEnumerator();
        // Items are handled in chunks of 64: each chunk is calculated through Run, then applied
        // one by one in input order on the calling thread. Example: 150 items give chunks of 64,
        // 64 and 22.
        var chunk = new T[64];
        var results = new TResult[chunk.Length];
        while (true) {
            cancellation.ThrowIfCancellationRequested();
            int count = 0;
            while (count < chunk.Length && enumerator.MoveNext()) {
                chunk[count++] = enumerator.Current;
            }
            if (count == 0) break;

            // Outside shared mode the limit of 1 makes Run calculate each chunk sequentially.
            int limit = IsShared
                ? Current!._resources.FixedSequenceParallelism
                : 1;
            Run(
                count,
                limit,
                phase,
                cancellation,
                i => results[i] = calculate(chunk[i]));
            for (int i = 0; i < count; i++) {
                cancellation.ThrowIfCancellationRequested();
                apply(chunk[i], results[i]);
                // Clears the reused arrays so applied items and results are not kept alive while
                // the next chunk runs.
                chunk[i] = default!;
                results[i] = default!;
            }
        }
    }

    private static void Await(Task task) {
        using var _ = IsShared ? Current!.Suspend() : Empty.Instance;
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Only a thread holding an active frame of this context gives anything up; other threads get a
    /// no-op scope.
    /// </summary>
    private IDisposable Suspend() {
        var frame = Worker;
        if (ReferenceEquals(frame?.Owner, this) && frame.Active) {
            var start = Stopwatch.GetTimestamp();
            Leave(frame);
            return new ActionScope(() => {
                // Resuming waits for a free slot in shared mode, so the added wait time covers
                // both the blocked call and the wait to get back in.
                Acquire();
                lock (_gate) {
                    frame.Active = true;
                    AddPhase(frame.Phase);
                }
                Interlocked.Add(
                    ref _waitTicks,
                    Stopwatch.GetTimestamp() - start);
            });
        }
        return Empty.Instance;
    }

    private void Acquire() {
        // Loops because PulseAll wakes every waiter and only those still finding a free slot
        // proceed; outside shared mode it never waits, only counts.
        lock (_gate) {
            while (Shared && _active >= _limit) Monitor.Wait(_gate);
            _active++;
            _peak = Math.Max(_peak, _active);
        }
    }

    private void Leave(Frame frame) {
        lock (_gate) {
            // Returns a frame's slot at most once, so a slot already given up by TryOffer or
            // Suspend is not released again.
            if (!frame.Active) return;
            frame.Active = false;
            _active--;
            RemovePhase(frame.Phase);
            // Wakes threads waiting in Acquire so they recheck the cap.
            Monitor.PulseAll(_gate);
        }
    }

    private void AddPhase(string phase)
        => _phases[phase] =
            _phases.GetValueOrDefault(phase) + 1;

    /// <summary>
    /// Expects a matching AddPhase; a count reaching zero removes the name so Sample stops charging
    /// it.
    /// </summary>
    private void RemovePhase(string phase) {
        if (--_phases[phase] == 0) _phases.Remove(phase);
    }

    /// <summary>
    /// Lowering the cap takes no slot away at once: threads above it return slots through TryOffer
    /// or when they finish, while raising it wakes waiters. _minimumLimit keeps the lowest value
    /// for the report.
    /// </summary>
    internal void Limit(int value) {
        lock (_gate) {
            _limit = Math.Clamp(value, 1, MaximumWorkers);
            _minimumLimit = Math.Min(_minimumLimit, _limit);
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Returns the number of finished shared jobs, read atomically for the time observer.
    /// </summary>
    private long WorkerSeconds() => Interlocked.Read(ref _jobs);

    /// <summary>
    /// Built once; later calls, including the one in Dispose, return the same report.
    /// </summary>
    internal NestingResourceReport Report() {
        if (_report != null) return _report;
        // Ends the monitor and waits for it, then takes one last sample so the time since the
        // previous tick is charged too.
        _stop.Set();
        _sampler?.Join();
        if (_sampler != null) Sample(false);
        _wall.Stop();
        double work;
        lock (_gate) {
            // CPU seconds between the first and last sample; without a sampler both are zero, so
            // work is 0.
            work = Math.Max(
                0,
                (_lastCpu - _cpuStart).TotalSeconds);
            _report = new(
                Shared,
                MaximumWorkers,
                _peak,
                _jobs,
                _helpers,
                _misses,
                _waitTicks / (double)Stopwatch.Frequency,
                _minimumLimit,
                _wall.Elapsed.TotalSeconds,
                work,
                Percent(work, _wall.Elapsed.TotalSeconds),
                GC.GetTotalAllocatedBytes() - _allocatedStart,
                (GC.GetTotalPauseDuration() - _pauseStart).TotalSeconds,
                GC.CollectionCount(0) - _gcStart[0],
                GC.CollectionCount(1) - _gcStart[1],
                GC.CollectionCount(2) - _gcStart[2],
                _buckets.OrderBy(
                    pair => pair.Key,
                    StringComparer.Ordinal).Select(pair => new NestingPhaseResources(
                    pair.Key,
                    pair.Value.Seconds,
                    pair.Value.Cpu,
                    Percent(
                        pair.Value.Cpu,
                        pair.Value.Seconds),
                    pair.Value.Seconds == 0
                        ? 0
                        : pair.Value.WorkerSeconds / pair.Value.Seconds,
                    pair.Value.PeakWorkers,
                    pair.Value.Working,
                    pair.Value.Private,
                    pair.Value.Managed,
                    pair.Value.Threads,
                    pair.Value.Samples)).ToArray()) {
                PairAngleCacheMemory = PairAngleResultCache.Memory
            };
        }
        return _report;
    }

    /// <summary>
    /// Charges the wall time, process CPU and worker time since the last sample to every phase
    /// running now, and keeps each phase's memory and thread peaks. The first sample only sets the
    /// starting point.
    /// </summary>
    private void Sample(bool initial) {
        using var process = Process.GetCurrentProcess();
        var now = Stopwatch.GetTimestamp();
        var cpu = process.TotalProcessorTime;
        lock (_gate) {
            if (initial) {
                _cpuStart = _lastCpu = cpu;
                _lastSample = now;
                return;
            }
            var seconds = (now - _lastSample) / (double)Stopwatch.Frequency;
            // Each running phase is charged the full interval and the full process CPU, so phase
            // totals can exceed the overall totals; worker seconds weight the interval by the
            // phase's count, e.g. 0.5 s with 3 workers adds 1.5.
            foreach (var (phase, workers) in _phases) {
                if (!_buckets.TryGetValue(phase, out var bucket)) _buckets[phase] = bucket = new Bucket();
                bucket.Seconds += seconds;
                bucket.Cpu += (cpu - _lastCpu).TotalSeconds;
                bucket.WorkerSeconds += seconds * workers;
                bucket.PeakWorkers = Math.Max(bucket.PeakWorkers, workers);
                bucket.Threads = Math.Max(bucket.Threads, process.Threads.Count);
                bucket.Working = Math.Max(bucket.Working, process.WorkingSet64);
                bucket.Private = Math.Max(bucket.Private, process.PrivateMemorySize64);
                bucket.Managed = Math.Max(bucket.Managed, GC.GetTotalMemory(false));
                bucket.Samples++;
            }
            _lastCpu = cpu;
            _lastSample = now;
        }
    }

    private void SampleLoop() {
        while (!_stop.Wait(500)) Sample(false);
    }

    /// <summary>
    /// CPU use as a share of all logical processors. Example: 8 CPU seconds over 2 wall seconds on
    /// 8 processors gives 100 * 8 / 2 / 8 = 50.
    /// </summary>
    private double Percent(double work, double wall)
        => wall <= 0
            ? 0
            : 100 * work / wall / Math.Max(1, _resources.LogicalProcessorCount);

    /// <summary>
    /// Resources are recorded only through the outermost context's protection; then the replaced
    /// context becomes ambient again.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        var report = Report();
        _resourceProtection?.RecordResources(
            report,
            _resources.PerformanceMode,
            _hardwareProfile);
        Ambient.Value = _previous;
        _stop.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// A thread's membership in a context: Active is true while it holds a slot, and Phase is the
    /// name counted for it.
    /// </summary>
    private sealed class Frame(
        NestingWorkContext owner,
        string phase) {
        internal readonly NestingWorkContext Owner = owner;
        internal string Phase = phase;
        internal bool Active = true;
    }

    private sealed class Bucket {
        internal double Seconds, Cpu, WorkerSeconds;
        internal int PeakWorkers, Threads, Samples;
        internal long Working, Private, Managed;
    }

    /// <summary>
    /// Exchange makes the action run at most once, even if disposed twice or from two threads.
    /// </summary>
    private sealed class ActionScope(Action action) : IDisposable {
        private Action? _action = action;

        public void Dispose()
            => Interlocked.Exchange(ref _action, null)?.Invoke();
    }

    private sealed class Empty : IDisposable {
        internal static readonly Empty Instance = new();

        public void Dispose() { }
    }
}

internal static class WorkerPriority {
    /// <summary>
    /// On unless RALVETO_WORKER_PRIORITY is 0 after trimming; any other value, or none, leaves it
    /// on.
    /// </summary>
    private static readonly bool Enabled =
        !string.Equals(
            Environment.GetEnvironmentVariable(
                "RALVETO_WORKER_PRIORITY")?.Trim(),
            "0",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Power mode runs workers at normal priority and other modes below normal; null means
    /// priorities are left alone.
    /// </summary>
    internal static ThreadPriority? ForMode(NestingPerformanceMode mode)
        => Enabled
            ? mode == NestingPerformanceMode.Power
                ? ThreadPriority.Normal
                : ThreadPriority.BelowNormal
            : null;

    /// <summary>
    /// Returns the priority to restore, or null when nothing changed, so Restore only undoes an
    /// actual change; platforms refusing the change are ignored.
    /// </summary>
    internal static ThreadPriority? Apply(
        ThreadPriority? priority) {
        if (priority is not { } value) return null;
        try {
            var thread = Thread.CurrentThread;
            var old = thread.Priority;
            if (old == value) return null;
            thread.Priority = value;
            return old;
        } catch (Exception exception)
        when (exception is ThreadStateException or
                           SecurityException or
                           PlatformNotSupportedException) {
            return null;
        }
    }

    internal static void Restore(ThreadPriority? priority) {
        if (priority is not { } value) return;
        try {
            Thread.CurrentThread.Priority = value;
        } catch (Exception exception)
        when (exception is ThreadStateException or
                           SecurityException or
                           PlatformNotSupportedException) {
        }
    }
}
