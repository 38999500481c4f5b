using System;
using System.Threading;

namespace RalveTo.Nesting;

/// <summary>Research and diagnostic scope for report-only pocket reservations.</summary>
public static class PocketReservationResearch
{
    private static readonly AsyncLocal<bool> Active = new();

    /// <summary>Gets whether the current evaluation may consider and report pockets.</summary>
    public static bool Enabled => Active.Value;

    /// <summary>Enables or disables pocket research for an async-safe scope.</summary>
    /// <param name="enabled">Whether pocket diagnostics should be enabled.</param>
    public static IDisposable Begin(bool enabled = true)
    {
        // Saves the outer value so disposing a nested scope restores it instead of switching
        // research off.
        bool old = Active.Value;
        Active.Value = enabled;
        return new Scope(() => Active.Value = old);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        private bool done;

        public void Dispose()
        {
            // Restores only once, so a repeated Dispose cannot overwrite a value set after this
            // scope ended.
            if (!done) { done = true; restore(); }
        }
    }
}
