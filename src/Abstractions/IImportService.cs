using PelmeTro.Shared.DTOs;

namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Domain port for importing an agent from an archive (the reverse of the export).
/// Handles registration, relationship reconstruction and consistency checks.
/// </summary>
public interface IImportService
{
    /// <summary>
    /// Import an agent bundle from raw ZIP/JSON archive bytes.
    /// Expects agent_bundle.dto.json to be present inside the archive.
    /// </summary>
    /// <param name="archive">Raw archive bytes (ZIP)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<ImportAgentResultDto> ImportAgentAsync(
        byte[] archive,
        CancellationToken cancellationToken = default);
}
