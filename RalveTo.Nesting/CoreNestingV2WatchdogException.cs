/*
 * A TimeoutException carrying the watchdog limit that core nesting exceeded, also formatted into
 * its message.
 */
using System;

namespace RalveTo.Nesting;

public sealed partial class CoreNestingV2Engine
{
}

public sealed class CoreNestingV2WatchdogException : TimeoutException
{
    /// <summary>
    /// Holds the constructor's limit, so callers can read it without parsing the message.
    /// </summary>
    public TimeSpan Timeout { get; }

    public CoreNestingV2WatchdogException(TimeSpan timeout)
        : base($"Core nesting exceeded its watchdog time limit of {timeout}.")
    {
        Timeout = timeout;
    }
}
