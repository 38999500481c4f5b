using System.Text.Json;

namespace RalveTo.UI.Settings;

/// <summary>
/// The user's saved defaults (<see cref="UserDefaultsDocument"/>), one JSON file in the user's
/// settings folder.
/// </summary>
internal static class UserDefaultsStore
{
    /// <summary>
    /// The folder the file lives in (the settings folder is made when missing, so a new user's
    /// file does not land in the working folder); tests point it at a folder of their own.
    /// </summary>
    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RalveTo");

    private static string FilePath => Path.Combine(Folder, "user-defaults.json");

    public static bool Exists => File.Exists(FilePath);

    /// <summary>The saved defaults, or null when none are saved or the file cannot be read as them.</summary>
    public static UserDefaultsDocument? Load()
    {
        if (!Exists) return null;
        try { return JsonSerializer.Deserialize(File.ReadAllText(FilePath), UserDefaultsJsonContext.Default.UserDefaultsDocument); }
        catch (JsonException) { return null; }
    }

    public static async Task SaveAsync(UserDefaultsDocument document)
    {
        Directory.CreateDirectory(Folder);
        await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(document, UserDefaultsJsonContext.Default.UserDefaultsDocument));
    }

    public static void Remove() => File.Delete(FilePath);
}
