/*
 * Holds the manifest, install, staging and backup paths of an update that has been extracted, with
 * its file count and expanded byte total. Disposing deletes the staging directory recursively and
 * swallows any failure, so Dispose never throws. The install and backup directories are left
 * untouched.
 */
namespace RalveTo.Updater;

internal sealed class PreparedUpdate : IDisposable
{
    internal PreparedUpdate(
        global::RalveTo.Licensing.UpdateManifest manifest,
        string installDirectory,
        string stageDirectory,
        string backupDirectory,
        int extractedFiles,
        long expandedBytes)
    {
        Manifest = manifest;
        InstallDirectory = installDirectory;
        StageDirectory = stageDirectory;
        BackupDirectory = backupDirectory;
        ExtractedFiles = extractedFiles;
        ExpandedBytes = expandedBytes;
    }

    internal global::RalveTo.Licensing.UpdateManifest Manifest { get; }
    internal string InstallDirectory { get; }
    internal string StageDirectory { get; }
    internal string BackupDirectory { get; }
    internal int ExtractedFiles { get; }
    internal long ExpandedBytes { get; }
    /// <summary>
    /// The only settable property; every other value is fixed at construction.
    /// </summary>
    internal bool RollbackCompleted { get; set; }

    public void Dispose()
    {
        // Any error during the existence check or the delete is ignored, such as a locked file,
        // and this can leave the staging directory partly or wholly in place.
        try
        {
            if (Directory.Exists(StageDirectory))
                Directory.Delete(StageDirectory, true);
        }
        catch
        {
        }
    }
}
