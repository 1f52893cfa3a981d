using System;
using System.Collections.Generic;

namespace PelmeTro.Domain.Export;

/// <summary>
/// Manifest of the archive: agent identity (agentId, did, agentUrl),
/// formatVersion, exportedAt and the files[] checksum listing
/// (path, size, SHA-256 hash of every written entry, filled by
/// <see cref="ExportArchive.CreateArchive"/>).
/// </summary>
public sealed class ExportManifest
{
    /// <summary>
    /// Format version of the whole archive.
    /// </summary>
    public string FormatVersion { get; set; } = ExportFormat.FormatVersion;

    /// <summary>
    /// Id of the exported agent.
    /// </summary>
    public Guid AgentId { get; set; }

    public string Did { get; set; } = string.Empty;

    public string AgentUrl { get; set; } = string.Empty;

    /// <summary>
    /// UTC time of the export.
    /// </summary>
    public DateTime ExportedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Checksum listing of the archive entries.
    /// </summary>
    public List<ExportManifestFile> Files { get; set; } = new();

    /// <summary>
    /// URI of the JSON schema of the export format.
    /// </summary>
    public string Schema { get; set; } = ExportFormat.SchemaUri;
}

/// <summary>
/// One entry of the manifest files[] listing.
/// </summary>
public sealed class ExportManifestFile
{
    /// <summary>
    /// Byte size of the entry in the archive.
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// Path of the entry in the archive.
    /// </summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// SHA-256 of the entry as lowercase hex prefixed with <c>sha256:</c>; verified on import.
    /// </summary>
    public string Hash { get; set; } = string.Empty;
}
