// In-memory stand-in for the host application's file storage, over InMemoryDatabase.
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Stubs;

/// <summary>
/// File contents beside their metadata, which InMemoryFileRepository also reads.
/// </summary>
public sealed class InMemoryFileStore : IFileStore
{
    private readonly InMemoryDatabase _database;

    public InMemoryFileStore(InMemoryDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Null when no content is stored, also for metadata without content.
    /// </summary>
    public Task<(FileMetadata Meta, Stream Content)?> OpenAsync(Guid fileId, CancellationToken ct = default)
    {
        var meta = _database.Files.FirstOrDefault(f => f.Id == fileId);
        (FileMetadata, Stream)? opened = meta is not null && _database.FileContents.TryGetValue(fileId, out var content)
            ? (meta, new MemoryStream(content, writable: false))
            : null;
        return Task.FromResult(opened);
    }

    public async Task WriteAsync(FileMetadata metadata, Stream content, CancellationToken ct = default)
    {
        using var buffer = new MemoryStream();
        await content.CopyToAsync(buffer, ct);
        _database.Files.RemoveAll(f => f.Id == metadata.Id);
        _database.Files.Add(metadata);
        _database.FileContents[metadata.Id] = buffer.ToArray();
    }

    public Task<bool> DeleteAsync(Guid fileId, CancellationToken ct = default)
    {
        var removedMeta = _database.Files.RemoveAll(f => f.Id == fileId) > 0;
        var removedContent = _database.FileContents.Remove(fileId);
        return Task.FromResult(removedMeta || removedContent);
    }

    public Task<FileMetadata?> GetMetadataAsync(Guid fileId, CancellationToken ct = default) =>
        throw new NotSupportedException();
}
