using System.Linq;

namespace PelmeTro.Domain.Export;

/// <summary>
/// Format version and layout constants shared by the export domain models and
/// the export/import workers.
/// </summary>
public static class ExportFormat
{
    /// <summary>
    /// Current version of the agent-export format written by this producer.
    /// </summary>
    public const string FormatVersion = "0.8.0";

    public const int CurrentMajor = 0;
    public const int CurrentMinor = 8;

    public const string ManifestFileName = "manifest.json";
    public const string CoreFileName = "core/agent-core.json";
    public const string CommunicatorFileName = "core/communicator.json";

    /// <summary>
    /// Path prefix of file payloads archived under files/*.
    /// </summary>
    public const string FilesFolderPrefix = "files/";

    /// <summary>
    /// Path prefix of image payloads archived under images/*
    /// (symmetric twin of <see cref="FilesFolderPrefix"/>).
    /// </summary>
    public const string ImagesFolderPrefix = "images/";

    /// <summary>
    /// Default file name of the agent backup archive.
    /// </summary>
    public const string BackupFileName = "agent-backup.cyberagent";

    public const string SchemaUri =
        "https://agent-schemas.example/schemas/agent-export-0.8.0.json";

    /// <summary>
    /// Compatible with the current producer when MAJOR equals
    /// <see cref="CurrentMajor"/> and MINOR is at most <see cref="CurrentMinor"/>.
    /// </summary>
    /// <param name="version">formatVersion of the archive/payload.</param>
    /// <returns>True for a compatible version.</returns>
    public static bool IsCompatible(string version)
    {
        // Example: "0.5.3" passes, while "0.9.0", "1.0.0" and "0.8" fail. The patch number is
        // never compared.
        return TryParse(version, out var major, out var minor, out _)
            && major == CurrentMajor
            && minor <= CurrentMinor;
    }

    /// <summary>
    /// Whether a path is a safe location of a file payload archived under
    /// files/* or images/*: relative, without a drive letter, with one of the
    /// two prefixes and without empty or ".." segments.
    /// </summary>
    /// <param name="path">Candidate relative path, as in the archive.</param>
    /// <returns>True for a safe path.</returns>
    public static bool IsSafeBlobPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var normalized = path!.Replace('\\', '/');
        // Rejects absolute paths and drive-letter forms such as "C:files/x".
        if (normalized.StartsWith('/')
            || (normalized.Length >= 2 && normalized[1] == ':'))
            return false;
        if (!normalized.StartsWith(FilesFolderPrefix, System.StringComparison.Ordinal)
            && !normalized.StartsWith(ImagesFolderPrefix, System.StringComparison.Ordinal))
            return false;
        // An empty segment also rejects a trailing slash and "//", for example "files/" or
        // "files//a".
        if (normalized.Split('/').Any(s => s == ".." || s == ""))
            return false;
        return true;
    }

    /// <summary>
    /// Splits a dotted version into numeric components.
    /// </summary>
    /// <param name="version">Version string like 0.8.0.</param>
    /// <returns>Whether all three components were numeric.</returns>
    public static bool TryParse(string version, out int major, out int minor, out int patch)
    {
        // On failure the out values stay at -1, or hold whatever was parsed before the failure.
        major = minor = patch = -1;
        if (string.IsNullOrWhiteSpace(version))
            return false;
        var parts = version.Split('.');
        if (parts.Length != 3)
            return false;
        // int.TryParse allows a leading sign and surrounding whitespace, so " 0.+8.0" parses as 0,
        // 8, 0.
        return int.TryParse(parts[0], out major)
            && int.TryParse(parts[1], out minor)
            && int.TryParse(parts[2], out patch);
    }
}
