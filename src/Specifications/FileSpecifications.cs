using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Specifications;

/// <summary>
/// Query specifications for file metadata.
/// </summary>
public static class FileSpecifications
{
    /// <summary>
    /// Files belonging to an owner (agent).
    /// </summary>
    public class ByOwner : BaseSpecification<FileMetadata>
    {
        /// <summary>
        /// Matches files of one owner.
        /// </summary>
        public ByOwner(Guid ownerAgentId) 
            : base(f => f.OwnerAgentId == ownerAgentId)
        {
            // Oldest upload first.
            ApplyOrderBy(f => f.UploadedAt);
        }
    }
}
