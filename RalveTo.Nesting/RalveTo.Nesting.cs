using System;

namespace RalveTo.Nesting;

/// <summary>
/// Record of a labeled phase's wall-clock elapsed time and the thread that
/// executed it.
/// </summary>
public readonly record struct SequenceTiming(string Name, TimeSpan Elapsed, int ThreadId);
