namespace RalveTo.UI.Jobs;

/// <summary>
/// Holds an exclusive lease on a per-process marker file so that an
/// unexpected exit is detectable by the next session.
/// </summary>
public sealed class ApplicationSessionGuard : IDisposable
{
    /// <summary>
    /// Open while this session runs; other sessions see the marker as held and skip it. Null after
    /// Dispose or Complete.
    /// </summary>
    private FileStream? lease;
    private bool completed;

    /// <summary>
    /// LocalApplicationData marker directory shared by all RalveTo sessions (the app-data folder is
    /// made when missing, so a new user's markers do not land in the working folder).
    /// </summary>
    public static string DefaultDirectory => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Constants.ApplicationFolderName(), Constants.SessionMarkerFolderName());
    /// <summary>Path of the marker owned by this process while work is active.</summary>
    public string MarkerPath { get; }
    /// <summary>True when a marker left by an earlier process could be claimed.</summary>
    public bool PreviousSessionEndedUnexpectedly { get; }

    private ApplicationSessionGuard(string path, FileStream markerLease, bool previousCrash) { MarkerPath = path; lease = markerLease; PreviousSessionEndedUnexpectedly = previousCrash; }

    /// <summary>
    /// Treats markers that can be opened exclusively as stale and removes them,
    /// then writes this process's marker and keeps it locked.
    /// </summary>
    public static ApplicationSessionGuard Start(string directory)
    {
        var root = Path.GetFullPath(directory); Directory.CreateDirectory(root);
        var previousCrash = false;
        // Any marker that can be opened exclusively has no live owner, so it counts as a crash and
        // is deleted. Markers held by running sessions fail TryClaim and stay.
        foreach (var candidate in Directory.EnumerateFiles(root, Constants.SessionMarkerPattern()).OrderBy(static x => x, StringComparer.OrdinalIgnoreCase))
        {
            var claimed = TryClaim(candidate);
            if (claimed is null) { continue; }
            // The handle is closed before deletion so the delete is not blocked by this process's
            // own lock.
            previousCrash = true; claimed.Dispose();
            // Another starting session may have claimed and deleted the same marker first.
            try { File.Delete(candidate); } catch (FileNotFoundException) { }
        }

        var path = Path.Combine(root, Constants.SessionMarkerPrefix() + Guid.NewGuid().ToString(Constants.SessionMarkerGuidFormat()) + Constants.SessionMarkerSuffix());
        // CreateNew with FileShare.None: the fresh GUID name avoids collisions, and the lock is
        // what marks this session as alive.
        var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        // leaveOpen keeps the lease stream open after the writer is disposed.
        using (var writer = new StreamWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.WriteLine(Constants.SessionMarkerProcessLabel() + Environment.ProcessId);
            writer.WriteLine(Constants.SessionMarkerStartedLabel() + System.DateTimeOffset.UtcNow.ToString(Constants.TimestampFormat()));
            writer.Flush();
        }
        stream.Position = 0;
        return new ApplicationSessionGuard(path, stream, previousCrash);
    }

    /// <summary>Marks a clean exit: releases the lease and deletes the marker.</summary>
    public void Complete()
    {
        // Repeated calls do nothing, so Complete can run from more than one shutdown path.
        if (completed) { return; }
        completed = true; lease?.Dispose(); lease = null;
        try { File.Delete(MarkerPath); } catch (FileNotFoundException) { }
    }

    /// <summary>Releases the lease without deleting the marker.</summary>
    public void Dispose() { lease?.Dispose(); lease = null; }

    /// <summary>
    /// Returns null when the file is locked by a live session or access is denied.
    /// </summary>
    private static FileStream? TryClaim(string path)
    {
        try { return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
