/*
 * Opens the native decisions library beside the assembly for reading on Windows x64 only, after
 * checking that no part of its path is a reparse point and that its SHA-256 digest matches the hex
 * digest in an embedded resource. TryOpen returns null when the platform or file rules it out, but
 * throws if a check in Open fails.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RalveTo.Nesting;

/// <summary>Windows-only binding between production managed assembly and native decisions.</summary>
internal static class ProtectedNativeLibrary
{
    internal const string FileName = "DrareRix.NativeDecisions.dll";

    /// <summary>Manifest resource holding the hex SHA-256 digest of <see cref="FileName"/>.</summary>
    internal const string IdentityResourceName = FileName + ".sha256";

    /// <summary>Null where the library cannot be used: off Windows x64 or with no file beside the
    /// assembly; otherwise the verified stream from <see cref="Open"/>.</summary>
    internal static FileStream? TryOpen() =>
        OperatingSystem.IsWindows() && RuntimeInformation.ProcessArchitecture == Architecture.X64 &&
        File.Exists(Path.Combine(AppContext.BaseDirectory, FileName))
            ? Open()
            : null;

    internal static FileStream Open()
    {
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            throw new PlatformNotSupportedException("Protected native nesting requires Windows x64.");
        }
        string path = Path.Combine(AppContext.BaseDirectory, FileName);
        // Walks from the file up through each parent directory to the root.
        for (string? node = path; node is not null; node = Path.GetDirectoryName(node))
        {
            if ((File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Protected native path must not contain reparse points.");
            }
        }
        FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            using Stream resource = typeof(ProtectedNativeLibrary).Assembly
                .GetManifestResourceStream(IdentityResourceName)
                ?? throw new InvalidDataException("Protected native identity is absent.");
            using StreamReader reader = new(resource);
            // Hashing reads the stream to its end, so the caller receives it positioned at the
            // end.
            byte[] expected = Convert.FromHexString(reader.ReadToEnd().Trim());
            if (expected.Length != SHA256.HashSizeInBytes ||
                !CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), expected))
            {
                throw new InvalidDataException("Protected native identity does not match the immutable build.");
            }
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }
}
