/*
 * Remembers placement failures per key in a lazily created bounded cache, and makes concurrent
 * callers for the same key share one computation. Lookup returns cached evidence when present.
 * Otherwise the first caller for a key registers a completion source and receives a reservation,
 * while later callers block on that source. Complete records the outcome, publishes it to the
 * waiters and drops the in-flight entry. A lookup that finds neither evidence nor a free
 * reservation slot returns an empty result.
 */
using System.Collections.Concurrent;
using RalveTo.Core;

namespace RalveTo.Nesting;

/// <summary>
/// Retains only negative exact-sheet evidence.
/// </summary>
internal sealed class ExactSheetPlacementFailureIndex
{
    /// <summary>
    /// Bounds both the cache size and the number of keys that can be in flight at once.
    /// </summary>
    private readonly int _capacity;
    /// <summary>
    /// Stays null until the first Record, and is read through Volatile.Read so that a cache
    /// published by another thread is seen.
    /// </summary>
    private BoundedGeometryCache<ExactSheetPlacementFailureKey, ExactSheetPlacementFailureEvidence>? _entries;
    /// <summary>
    /// Makes the capacity check and the insertion or removal of in-flight entries happen as one
    /// step.
    /// </summary>
    private readonly object _reservationLock = new();
    private ConcurrentDictionary<ExactSheetPlacementFailureKey, 
        TaskCompletionSource<ExactSheetPlacementFailureEvidence?>>? _inFlight;

    public ExactSheetPlacementFailureIndex(int capacity = 1024) => _capacity = capacity;

    public bool TryGet(ExactSheetPlacementFailureKey key, out ExactSheetPlacementFailureEvidence evidence)
    {
        BoundedGeometryCache<ExactSheetPlacementFailureKey, ExactSheetPlacementFailureEvidence>? entries = Volatile.Read(ref _entries);
        if (entries is not null)
        {
            return entries.TryGet(key, out evidence);
        }

        evidence = default;
        return false;
    }

    public void Record(ExactSheetPlacementFailureKey key, ExactSheetPlacementFailureEvidence evidence)
    {
        BoundedGeometryCache<ExactSheetPlacementFailureKey, ExactSheetPlacementFailureEvidence>? entries = Volatile.Read(ref _entries);
        if (entries is null)
        {
            BoundedGeometryCache<ExactSheetPlacementFailureKey, ExactSheetPlacementFailureEvidence> newEntries =
                new(() => _capacity);
            // If another thread published a cache first, its instance is used and the new one is
            // discarded.
            entries = Interlocked.CompareExchange(ref _entries, newEntries, comparand: null) ?? newEntries;
        }

        entries.GetOrAdd(key, evidence);
    }

    public ExactSheetPlacementFailureLookup Lookup(
        ExactSheetPlacementFailureKey key,
        CancellationToken cancellationToken)
    {
        if (TryGet(key, out ExactSheetPlacementFailureEvidence cached))
        {
            return new(cached, Reservation: null);
        }

        ConcurrentDictionary<ExactSheetPlacementFailureKey, 
            TaskCompletionSource<ExactSheetPlacementFailureEvidence?>> inFlight = GetInFlight();
        TaskCompletionSource<ExactSheetPlacementFailureEvidence?>? owner = null;
        TaskCompletionSource<ExactSheetPlacementFailureEvidence?>? flight;
        lock (_reservationLock)
        {
            if (!inFlight.TryGetValue(key, out flight))
            {
                // When as many keys are in flight as the capacity allows, the caller gets an empty
                // lookup with neither evidence nor a reservation.
                if (inFlight.Count >= _capacity)
                {
                    return default;
                }

                owner = new TaskCompletionSource<ExactSheetPlacementFailureEvidence?>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                flight = inFlight.GetOrAdd(key, owner);
            }
        }

        // Only the caller whose own source was stored owns the computation; any other caller found
        // an existing flight.
        if (ReferenceEquals(flight, owner))
        {
            // Evidence may have been recorded between the first TryGet and the reservation. So the
            // owner checks again, and if it finds evidence it completes and removes its flight at
            // once instead of handing out a reservation.
            if (TryGet(key, out ExactSheetPlacementFailureEvidence winnerEvidence))
            {
                flight.TrySetResult(winnerEvidence);
                lock (_reservationLock)
                {
                    ConcurrentDictionary<ExactSheetPlacementFailureKey, 
                        TaskCompletionSource<ExactSheetPlacementFailureEvidence?>>? current = 
                        Volatile.Read(ref _inFlight);
                    current?.TryRemove(key, out _);
                }
                return new(winnerEvidence, Reservation: null);
            }

            // The reservation carries this index, the key, and the completion source that waiters
            // block on.
            return new(Evidence: null, new(this, key, flight));
        }

        // Waiters block the calling thread synchronously, and cancellation makes WaitAsync throw
        // OperationCanceledException instead of returning.
        ExactSheetPlacementFailureEvidence? shared = flight.Task
            .WaitAsync(cancellationToken).GetAwaiter().GetResult();
        // A null result means the owner finished without evidence, so the waiter gets an empty
        // lookup.
        return shared is { } value
            ? new(value, Reservation: null)
            : default;
    }

    private ConcurrentDictionary<ExactSheetPlacementFailureKey,
        TaskCompletionSource<ExactSheetPlacementFailureEvidence?>> GetInFlight()
    {
        ConcurrentDictionary<ExactSheetPlacementFailureKey,
            TaskCompletionSource<ExactSheetPlacementFailureEvidence?>>? dictionary = Volatile.Read(ref _inFlight);
        if (dictionary is not null)
        {
            return dictionary;
        }

        ConcurrentDictionary<ExactSheetPlacementFailureKey,
            TaskCompletionSource<ExactSheetPlacementFailureEvidence?>> created =
            new();
        return Interlocked.CompareExchange(ref _inFlight, created, null) ?? created;
    }

    internal void Complete(ExactSheetPlacementFailureKey key,
        TaskCompletionSource<ExactSheetPlacementFailureEvidence?> completion,
        ExactSheetPlacementFailureEvidence? evidence)
    {
        ExactSheetPlacementFailureEvidence? published = null;
        // The finally block completes the source and removes the in-flight entry even if Record
        // throws; in that case waiters receive null.
        try
        {
            if (evidence is { } value)
            {
                Record(key, value);
                published = value;
            }
        }
        finally
        {
            // The result is set before the removal, so a caller arriving in between finds the
            // completed source and gets the same result without waiting.
            completion.TrySetResult(published);
            lock (_reservationLock)
            {
                ConcurrentDictionary<ExactSheetPlacementFailureKey,
                    TaskCompletionSource<ExactSheetPlacementFailureEvidence?>>? dictionary =
                    Volatile.Read(ref _inFlight);
                dictionary?.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Both counts read zero until the corresponding structure exists.
    /// </summary>
    internal int Count => Volatile.Read(ref _entries)?.Count ?? 0;

    internal int InFlightCount =>
        Volatile.Read(ref _inFlight)?.Count ?? 0;

    /// <summary>
    /// Before any evidence is recorded, the statistics report the configured capacity with zeros
    /// for the other values.
    /// </summary>
    internal BoundedCacheStatistics Retention =>
        Volatile.Read(ref _entries)?.Statistics
        ?? new BoundedCacheStatistics(0, _capacity, 0, 0);
}

/// <summary>
/// The default value has both members null, which Lookup returns when it has no evidence to share
/// and grants no reservation.
/// </summary>
internal readonly record struct ExactSheetPlacementFailureLookup(
    ExactSheetPlacementFailureEvidence? Evidence,
    ExactSheetPlacementFailureReservation? Reservation);
