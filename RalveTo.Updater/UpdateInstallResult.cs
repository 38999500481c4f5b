/*
 * Immutable record pairing an update manifest with its backup directory and extraction totals.
 */
namespace RalveTo.Updater;

internal sealed record UpdateInstallResult(
    global::RalveTo.Licensing.UpdateManifest Manifest,
    string BackupDirectory,
    int ExtractedFiles,
    long ExpandedBytes);
