/*
 * Fixed names, formats and English texts for session-marker files, the recovery copy and the
 * nesting reports, each returned by a parameterless method. Some combine: the marker pattern is
 * built from the marker prefix and suffix, and JobFileStore.Save appends the stale suffix to a job
 * path.
 */
namespace RalveTo.UI.Jobs;

/// <summary>File names, formats and report labels of the job, recovery and session-marker files.</summary>
internal static class Constants
{
    public static string ApplicationFolderName() => "RalveTo";
    public static string SessionMarkerFolderName() => "Sessions";
    public static string SessionMarkerPrefix() => "session-";
    public static string SessionMarkerSuffix() => ".marker";
    /// <summary>
    /// Gives "session-*.marker", which matches any name that begins with the prefix and ends with
    /// the suffix.
    /// </summary>
    public static string SessionMarkerPattern() => SessionMarkerPrefix() + "*" + SessionMarkerSuffix();
    /// <summary>
    /// "N" writes a GUID as 32 hex digits with no hyphens or braces.
    /// </summary>
    public static string SessionMarkerGuidFormat() => "N";
    public static string SessionMarkerProcessLabel() => "Process: ";
    public static string SessionMarkerStartedLabel() => "Started: ";
    /// <summary>
    /// "O" is the round-trip ISO 8601 form, which keeps fractional seconds and the offset.
    /// </summary>
    public static string TimestampFormat() => "O";
    /// <summary>
    /// One decimal: 12.34 seconds shows as "12.3".
    /// </summary>
    public static string SecondsFormat() => "0.0";

    public static string RecoveryFolderName() => "Recovery";
    public static string RecoveryFileName() => "current-nesting.json";
    /// <summary>
    /// JobFileStore.Save keeps a replaced file under its path plus this suffix, e.g.
    /// current-nesting.json.previous.
    /// </summary>
    public static string RecoveryStaleSuffix() => ".previous";
    public static string RecoveryLockedMessage() => "Another nesting run is writing the recovery copy.";
    public static string RecoveryInitialReport() => "Nesting started; no checkpoint yet.";
    public static string RecoverySheetLabel() => "Recovered sheet";
    public static string RecoveryCalculationStatus() => "Recovery checkpoint";
    public static string RecoveryCalculationDetail() => "Last safe layout of an interrupted nesting";

    public static string ReportCheckpointHeader() => "Nesting checkpoint";
    public static string ReportCancelledHeader() => "Nesting cancelled";
    public static string ReportFailedHeader() => "Nesting failed";
    public static string ReportTimestampLabel() => "Time (UTC): ";
    public static string ReportAlgorithmLabel() => "Algorithm build: ";
    public static string ReportLocalTimeLabel() => "Local time: ";
    public static string ReportTimeZoneId() => "UTC";
    /// <summary>
    /// The zzz part adds the hour-and-minute offset, e.g. +02:00.
    /// </summary>
    public static string ReportLocalTimeFormat() => "yyyy-MM-dd HH:mm:ss zzz";
    public static string ReportPlacedLabel() => "Placed: ";
    public static string ReportPlacedSeparator() => " / ";
    public static string ReportSheetsLabel() => "Sheets: ";
    public static string ReportStageLabel() => "Stage: ";
    public static string ReportUnknownStage() => "unknown";
    public static string ReportCheckpointElapsedLabel() => "Checkpoint elapsed (s): ";
    public static string ReportNote() => "Note: this is the last safe layout saved during the run.";
    public static string ReportNoteDetail() => "Parts not listed as placed below still need nesting.";
    public static string ReportProtectionElapsedLabel() => "Checkpoint saving time (s): ";
    public static string ReportStorageErrorLabel() => "Storage error: ";
    public static string ReportRejectedCheckpointLabel() => "Rejected checkpoint: ";
    public static string ReportFailureLabel() => "Failure: ";
    /// <summary>
    /// Header for rows whose fields are joined with ReportColumnSeparator, in the order id,
    /// requested, placed, missing.
    /// </summary>
    public static string ReportMissingPartsHeader() => "Missing parts (id; requested; placed; missing):";
    public static string ReportColumnSeparator() => "; ";
}
