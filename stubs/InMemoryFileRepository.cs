// In-memory stand-in for the host application's file metadata repository, over InMemoryDatabase.
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Stubs;

/// <summary>
/// File metadata, with or without content in InMemoryFileStore.
/// </summary>
public sealed class InMemoryFileRepository : InMemoryRepository<FileMetadata>, IFileRepository
{
    public InMemoryFileRepository(InMemoryDatabase database) : base(database.Files, f => f.Id)
    {
    }

    public Task<IReadOnlyList<FileMetadata>> GetByMessageIdAsync(Guid messageId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<FileMetadata>> GetByOwnerAsync(Guid ownerAgentId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
}
