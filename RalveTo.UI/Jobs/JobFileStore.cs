using System.Text.Json;

namespace RalveTo.UI.Jobs;

/// <summary>Writes and reads job files (<see cref="JobDocument"/> as JSON).</summary>
public static class JobFileStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Writes the document to a temporary file beside the path and then moves it over the path, so
    /// a failed write never leaves half a file. With <paramref name="keepPrevious"/> the replaced
    /// file is kept under the stale suffix.
    /// </summary>
    public static void Save(string path, JobDocument document, bool flushToDisk, bool keepPrevious)
    {
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, document, Json);
            stream.Flush(flushToDisk);
        }
        if (keepPrevious && File.Exists(path)) File.Replace(temporary, path, path + Constants.RecoveryStaleSuffix());
        else File.Move(temporary, path, true);
    }

    /// <summary>Reads a job file; a file that is not a job document throws.</summary>
    public static JobDocument Load(string path)
        => JsonSerializer.Deserialize<JobDocument>(File.ReadAllBytes(path), Json) ?? throw new InvalidDataException("The file holds no job.");
}

/// <summary>The exclusive claim one nesting run holds on the recovery copy.</summary>
public static class JobRecoverySession
{
    /// <summary>
    /// Opens the lock file beside the recovery file without sharing; returns null while another run
    /// holds it or access is denied.
    /// </summary>
    public static FileStream? TryClaim(string path)
    {
        try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
