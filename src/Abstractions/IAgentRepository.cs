using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Repository interface for Agent entities.
/// </summary>
public interface IAgentRepository : IRepository<Agent>
{
    /// <summary>
    /// Get agent by URL address.
    /// </summary>
    Task<Agent?> GetByUrlAsync(string agentUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get agent by DID.
    /// </summary>
    Task<Agent?> GetByDidAsync(string did, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get agents by type.
    /// </summary>
    Task<IReadOnlyList<Agent>> GetByTypeAsync(PrincipalType type, CancellationToken cancellationToken = default);

    /// <summary>
    /// Search agents by name (partial match).
    /// </summary>
    Task<IReadOnlyList<Agent>> SearchByNameAsync(string searchTerm, int maxResults = 50, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if agent URL exists.
    /// </summary>
    Task<bool> ExistsByUrlAsync(string agentUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if agent DID exists.
    /// </summary>
    Task<bool> ExistsByDidAsync(string did, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get agent with relationships eagerly loaded.
    /// </summary>
    Task<Agent?> GetWithProxiesAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads the agent with a page of its messages; skip and take page the messages, at most take
    /// (default 100) per call.
    /// </summary>
    Task<Agent?> GetWithMessagesAsync(
        Guid id,
        int skip = 0,
        int take = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get full agent data for export (includes all related entities).
    /// </summary>
    Task<Agent?> GetExportDataAsync(Guid id, CancellationToken cancellationToken = default);
}
