/*
 * Builds and reads the agent-export zip archive. CreateArchive serializes the core layer and the
 * optional communicator layer to UTF-8 JSON with the shared options. It records their size and
 * SHA-256, plus those of each file blob, in the manifest's files[], then writes the manifest,
 * core, communicator and blobs in that order. ReadArchive opens the bytes as a zip, and
 * ReadArchiveCore parses and version-checks the manifest, core and communicator in turn before
 * VerifyIntegrity recomputes the listed hashes. ReadFileBlobs is a separate pass that collects
 * only the payloads under files/ and images/.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelmeTro.Shared;
using PelmeTro.Shared.Enums;
using Microsoft.Extensions.Localization;

namespace PelmeTro.Domain.Export;

/// <summary>
/// agent-export v0.8.0 archive — a zip built from the serialized DTOs
/// <see cref="ExportManifest"/>, <see cref="AgentCoreExport"/> and
/// <see cref="CommunicatorExport"/>:
///   manifest.json (agent identity, formatVersion, exportedAt; files[] = path,
///       size, hash for each entry below)
///   core/agent-core.json (agent identity + the proxy_agent relation layer)
///   core/communicator.json (mailbox messages, rooms and their messages, files)
/// File payloads live under files/* and images/*. Only entries listed in
/// files[] are verified; entries not listed are not rejected.
/// </summary>
public static class ExportArchive
{
    /// <summary>
    /// Writing and reading share these options, so names written in camelCase bind again on read,
    /// and case-insensitive matching also accepts "FormatVersion" or "formatversion".
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>Builds the zip archive from its typed layers and fills the manifest's files[] with size and SHA-256 of every entry.</summary>
    public static byte[] CreateArchive(
        ExportManifest manifest,
        AgentCoreExport core,
        CommunicatorExport? communicator = null,
        IReadOnlyList<ExportFileBlob>? fileBlobs = null)
    {
        if (manifest == null) throw new ArgumentNullException(nameof(manifest));
        if (core == null) throw new ArgumentNullException(nameof(core));

        // Core is serialized to bytes first because its size and hash must be in the manifest
        // before the manifest is serialized; these same bytes go into the zip, so the recorded
        // hash matches the entry.
        var coreBytes = Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(core, JsonOptions));

        // Overwrites whatever version the caller set on the manifest; the caller's manifest object
        // is also changed in place when Files is replaced below.
        manifest.FormatVersion = ExportFormat.FormatVersion;
        // The manifest is never listed in its own files[], since its hash cannot be known before
        // it is serialized.
        var files = new List<ExportManifestFile>
        {
            new ExportManifestFile
            {
                Path = ExportFormat.CoreFileName,
                Size = coreBytes.Length,
                Hash = ComputeSha256(coreBytes)
            }
        };
        byte[]? communicatorBytes = null;
        if (communicator != null)
        {
            // The caller's communicator object is stamped with the current version before
            // serialization.
            communicator.FormatVersion = ExportFormat.FormatVersion;
            var commJson = JsonSerializer.Serialize(communicator, JsonOptions);
            communicatorBytes = Encoding.UTF8.GetBytes(commJson);
            files.Add(new ExportManifestFile
            {
                Path = ExportFormat.CommunicatorFileName,
                Size = communicatorBytes.Length,
                Hash = ComputeSha256(communicatorBytes)
            });
        }
        if (fileBlobs != null)
        {
            foreach (var blob in fileBlobs)
            {
                // Every blob path is checked before any entry is written; for example "files/../x"
                // or "/tmp/x" throws, and no archive is produced.
                if (!ExportFormat.IsSafeBlobPath(blob.Path))
                    throw new ArgumentException(
                        "Unsafe blob path '" + blob.Path + "'", nameof(fileBlobs));
                // Size is the uncompressed byte count, which is what import reads back, not the
                // compressed size in the zip.
                files.Add(new ExportManifestFile
                {
                    Path = blob.Path,
                    Size = blob.Bytes.Length,
                    Hash = ComputeSha256(blob.Bytes)
                });
            }
        }
        // Replaces any files[] the caller supplied with the listing built here.
        manifest.Files = files;
        var manifestJson = JsonSerializer.Serialize(manifest, JsonOptions);
        var manifestBytes = Encoding.UTF8.GetBytes(manifestJson);

        using var output = new MemoryStream();
        // leaveOpen is true so the MemoryStream outlives the zip; the zip must be disposed at the
        // end of this block to flush its central directory before ToArray.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            WriteEntry(zip, ExportFormat.ManifestFileName, manifestBytes);
            WriteEntry(zip, ExportFormat.CoreFileName, coreBytes);
            if (communicator != null)
                WriteEntry(zip, ExportFormat.CommunicatorFileName, communicatorBytes!);
            if (fileBlobs != null)
            {
                foreach (var blob in fileBlobs)
                    WriteEntry(zip, blob.Path, blob.Bytes);
            }
        }
        return output.ToArray();
    }

    /// <summary>Reads + validates archive entries; throws <see cref="AgentExportException"/> for incompatible or corrupt archives. Without a localizer a default one is created; the Host passes its DI localizer.</summary>
    public static (ExportManifest Manifest, AgentCoreExport Core, CommunicatorExport? Communicator) ReadArchive(byte[] archive, IStringLocalizer<ServerStrings>? localizer = null)
    {
        // Messages are localized, but callers branch on the ImportErrorCode, not on the text.
        var L = localizer ?? ServerStringsLocalizer.CreateLocalizer();
        // Null and zero-length input get the same code as non-zip bytes.
        if (archive == null || archive.Length == 0)
            throw new AgentExportException(L["Archive.Empty"], ImportErrorCode.ArchiveNotZip);

        using var input = new MemoryStream(archive, writable: false);
        ZipArchive zip;
        try
        {
            // Opening in Read mode parses the central directory at once, so bytes that are not a
            // zip fail here with InvalidDataException.
            zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: false);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            throw new AgentExportException(
                L["Archive.NotZip"], ImportErrorCode.ArchiveNotZip, ex);
        }
        // Disposing the zip also disposes the input stream, since leaveOpen is false.
        using (zip)
        {
            return ReadArchiveCore(zip, L);
        }
    }

    private static (ExportManifest Manifest, AgentCoreExport Core, CommunicatorExport? Communicator) ReadArchiveCore(ZipArchive zip, IStringLocalizer<ServerStrings> L)
    {
            // The manifest is parsed and version-checked first, so an incompatible archive fails
            // with VersionMismatch before the other layers are touched.
            var manifestEntry = zip.GetEntry(ExportFormat.ManifestFileName)
                ?? throw new AgentExportException(L["Archive.NoManifest", ExportFormat.ManifestFileName], ImportErrorCode.ArchiveNoManifest);
            ExportManifest manifest;
            try
            {
                // A JSON literal null deserializes to null and becomes EmptyManifest; that
                // exception is not a JsonException, so the catch below lets it pass unchanged.
                manifest = JsonSerializer.Deserialize<ExportManifest>(
                    ReadEntryText(manifestEntry), JsonOptions)
                    ?? throw new AgentExportException(L["Archive.EmptyManifest"], ImportErrorCode.ArchiveMalformed);
            }
            catch (JsonException ex)
            {
                throw new AgentExportException(L["Archive.ManifestParse", ex.Message], ImportErrorCode.ArchiveMalformed, ex);
            }
            // For example, "0.7.3" passes, "0.9.0" fails because minor 9 > 8, "1.0.0" fails on
            // major, and "0.8" fails because three parts are required.
            if (!ExportFormat.IsCompatible(manifest.FormatVersion))
                throw new AgentExportException(L["Archive.VersionMismatch", manifest.FormatVersion, ExportFormat.CurrentMajor], ImportErrorCode.VersionMismatch);

            var coreEntry = zip.GetEntry(ExportFormat.CoreFileName)
                ?? throw new AgentExportException(L["Archive.NoCore", ExportFormat.CoreFileName], ImportErrorCode.ArchiveNoCore);
            var coreText = ReadEntryText(coreEntry);
            AgentCoreExport core;
            try
            {
                core = JsonSerializer.Deserialize<AgentCoreExport>(
                    coreText, JsonOptions)
                    ?? throw new AgentExportException(L["Archive.EmptyCore"], ImportErrorCode.ArchiveMalformed);
            }
            catch (JsonException ex)
            {
                throw new AgentExportException(L["Archive.CoreParse", ex.Message], ImportErrorCode.ArchiveMalformed, ex);
            }
            // Each layer carries its own formatVersion and is checked separately from the
            // manifest's.
            if (!ExportFormat.IsCompatible(core.FormatVersion))
                throw new AgentExportException(L["Archive.CoreVersionMismatch", core.FormatVersion], ImportErrorCode.VersionMismatch);

            CommunicatorExport? communicator = null;
            // The communicator layer is optional, so a missing entry leaves it null rather than
            // failing.
            var commEntry = zip.GetEntry(ExportFormat.CommunicatorFileName);
            if (commEntry != null)
            {
                var commText = ReadEntryText(commEntry);
                try
                {
                    communicator = JsonSerializer.Deserialize<CommunicatorExport>(
                        commText, JsonOptions)
                        ?? throw new AgentExportException(L["Archive.EmptyCommunicator"], ImportErrorCode.ArchiveMalformed);
                }
                catch (JsonException ex)
                {
                    throw new AgentExportException(L["Archive.CommunicatorParse", ex.Message], ImportErrorCode.ArchiveMalformed, ex);
                }
                if (!ExportFormat.IsCompatible(communicator.FormatVersion))
                    throw new AgentExportException(L["Archive.CommunicatorVersionMismatch", communicator.FormatVersion], ImportErrorCode.VersionMismatch);
            }

            // Hashes are verified only after all layers parse, so a corrupt JSON entry reports a
            // parse error rather than a hash mismatch.
            VerifyIntegrity(manifest, zip, L);
            return (manifest, core, communicator);
    }

    public static string ComputeSha256(byte[] data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        // Yields "sha256:" followed by 64 lowercase hex characters, the form stored in
        // ExportManifestFile.Hash.
        return "sha256:" + Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }

    private static void VerifyIntegrity(
        ExportManifest manifest, ZipArchive zip, IStringLocalizer<ServerStrings> L)
    {
        // A manifest with no files[] skips verification entirely.
        if (manifest.Files == null)
            return;
        foreach (var listed in manifest.Files)
        {
            // Listings with a blank path or hash are skipped silently rather than rejected.
            if (string.IsNullOrWhiteSpace(listed.Path)
                || string.IsNullOrWhiteSpace(listed.Hash))
                continue;
            var entry = zip.GetEntry(listed.Path);
            if (entry == null)
                throw new AgentExportException(L["Archive.MissingListedFile", listed.Path], ImportErrorCode.ArchiveMalformed);
            var actual = ComputeSha256(ReadEntryBytes(entry));
            // Case-insensitive, so a manifest with uppercase hex or prefix still matches the
            // lowercase value computed here.
            if (!string.Equals(listed.Hash, actual, StringComparison.OrdinalIgnoreCase))
                throw new AgentExportException(L["Archive.HashMismatch", listed.Path], ImportErrorCode.ArchiveIntegrity);
        }
    }

    /// <summary>
    /// Maps every blob (files/* and images/* payload, bytes kept verbatim)
    /// of an agent-backup archive by its relative path (case-sensitive,
    /// forward-slash), so the caller can project a file's bytes from its
    /// FileMetadata.Path. Empty entries are absent from the map — not an
    /// error; entries that are not safe blob paths (other archive content)
    /// are skipped.
    /// </summary>
    public static Dictionary<string, byte[]> ReadFileBlobs(byte[] archive)
    {
        if (archive == null) throw new ArgumentNullException(nameof(archive));
        // Ordinal keys make lookups case-sensitive, so "files/A.png" and "files/a.png" are
        // different blobs.
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Unlike ReadArchive, an empty archive gives an empty map instead of an error, while null
        // still throws.
        if (archive.Length == 0)
            return result;
        using var input = new MemoryStream(archive, writable: false);
        using var zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: false);
        foreach (var entry in zip.Entries)
        {
            // Backslashes are normalized so entries stored with Windows separators match
            // forward-slash FileMetadata paths.
            var path = entry.FullName.Replace('\\', '/');
            // Length is the uncompressed size; zero-length payloads are left out, as are manifest
            // and core entries, which fail the blob-path check.
            if (entry.Length == 0 || !ExportFormat.IsSafeBlobPath(path))
                continue;
            // If two entries normalize to the same path, the later one overwrites the earlier.
            result[path] = ReadEntryBytes(entry);
        }
        return result;
    }

    private static void WriteEntry(ZipArchive zip, string name, byte[] content)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var stream = entry.Open();
        stream.Write(content, 0, content.Length);
    }

    private static string ReadEntryText(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static byte[] ReadEntryBytes(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        // The whole decompressed entry is buffered in memory, both for hashing and for returning
        // blob bytes.
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>A file payload to archive verbatim under files/* or images/*.</summary>
    public sealed record ExportFileBlob(string Path, byte[] Bytes);
}
