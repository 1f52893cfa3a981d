/*
 * Extends the generic file-metadata repository with lookups by the owning message and by the
 * owning agent id.
 */
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

public interface IFileRepository : IRepository<FileMetadata>
{
    Task<IReadOnlyList<FileMetadata>> GetByMessageIdAsync(Guid messageId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FileMetadata>> GetByOwnerAsync(Guid ownerAgentId, CancellationToken cancellationToken = default);
}
