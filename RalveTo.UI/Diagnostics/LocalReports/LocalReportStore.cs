/*
 * Keeps up to ten report files in one directory, writing each through a temporary file that is
 * moved into a numbered slot. Writing and maintenance share one path: both hold an exclusive lock
 * file, reject reparse points, and delete reports over 200 KiB or older than 90 days. Any
 * exception becomes a false result.
 */
namespace RalveTo.UI.Diagnostics.LocalReports;

/// <summary>Bounded local store for report files, guarded by an exclusive lock file.</summary>
public sealed class LocalReportStore : ILocalReportSink
{
    public const int MaxReportBytes = 200 * 1024; public const int MaxReports = 10; public const int MaxTotalBytes = 2 * 1024 * 1024;
    private readonly string _directory;
    private readonly Action<Stream, byte[]> _write;
    /// <summary>
    /// The default writer copies the whole buffer, while the internal constructor accepts any write
    /// action.
    /// </summary>
    public LocalReportStore(string directory) : this(directory, static (s, b) => s.Write(b)) { }
    internal LocalReportStore(string directory, Action<Stream, byte[]> write) { _directory = Path.GetFullPath(directory); _write = write; }
    /// <summary>
    /// Index 3 gives report-v1-03.drarerixreport, because D2 pads the index to two digits.
    /// </summary>
    private string PathFor(int index) => Path.Combine(_directory, $"report-v1-{index:D2}.drarerixreport");
    private static void RejectReparsePoint(string path) { if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("report path reparse point"); }
    /// <summary>
    /// Walks from the store directory up to its root and checks each existing ancestor before
    /// creating any missing levels.
    /// </summary>
    private void CreateSecureDirectory() { var current = new DirectoryInfo(_directory); while (current is not null) { RejectReparsePoint(current.FullName); current = current.Parent; } Directory.CreateDirectory(_directory); }
    /// <summary>
    /// Empty buffers and buffers over 200 KiB are refused without touching the disk.
    /// </summary>
    public bool TryWrite(byte[] bytes, DateTimeOffset now) => bytes.Length is > 0 and <= MaxReportBytes && Write(bytes, now);
    public bool Maintain(DateTimeOffset now) => Write(null, now);
    private bool Write(byte[]? bytes, DateTimeOffset now)
    {
        try
        {
            CreateSecureDirectory();
            string lockPath = Path.Combine(_directory, "store-v1.lck");
            string temp = Path.Combine(_directory, "report-v1.tmp");
            RejectReparsePoint(lockPath); RejectReparsePoint(temp);
            // FileShare.None makes a concurrent writer's open throw, and the outer catch turns
            // that into false.
            using var _ = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            if (_.Length != 0) _.SetLength(0);
            if (File.Exists(temp)) File.Delete(temp);
            int free = -1; DateTime oldest = DateTime.MaxValue; int oldestIndex = 0;
            for (int i = 0; i < MaxReports; i++)
            {
                string p = PathFor(i); RejectReparsePoint(p);
                if (File.Exists(p))
                {
                    var info = new FileInfo(p);
                    if (info.Length > MaxReportBytes || info.LastWriteTimeUtc < now.UtcDateTime.AddDays(-90)) File.Delete(p);
                    else if (info.LastWriteTimeUtc < oldest) { oldest = info.LastWriteTimeUtc; oldestIndex = i; }
                }
                // Slots freed by the deletion above count as free, and the lowest empty index
                // wins.
                if (!File.Exists(p) && free < 0) free = i;
            }
            if (bytes is null) return true;
            // When all ten slots hold fresh reports, the one with the earliest write time is
            // replaced.
            if (free < 0) free = oldestIndex;
            string target = PathFor(free);
            if (File.Exists(target)) File.Delete(target);
            try
            {
                // Flush(true) pushes the data to disk before the move exposes the file.
                using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { _write(s, bytes); s.Flush(true); }
                // The write time is set from the caller's clock, so later age checks measure
                // against it.
                File.Move(temp, target); File.SetLastWriteTimeUtc(target, now.UtcDateTime); return true;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        catch { return false; }
    }
}
