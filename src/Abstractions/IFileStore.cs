/*
 * File storage keyed by Guid, covering metadata reads, opening content, writing content with its
 * metadata, and deletion.
 */
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// File storage abstraction. Implementations: GridFS (MongoDB), FileSystem.
/// </summary>
public interface IFileStore
{
    Task<FileMetadata?> GetMetadataAsync(Guid fileId, CancellationToken ct = default);
    /// <summary>
    /// The tuple is nullable, so check for null before deconstructing Meta and Content.
    /// </summary>
    Task<(FileMetadata Meta, Stream Content)?> OpenAsync(Guid fileId, CancellationToken ct = default);
    Task WriteAsync(FileMetadata metadata, Stream content, CancellationToken ct = default);
    Task<bool> DeleteAsync(Guid fileId, CancellationToken ct = default);
}
