using PelmeTro.Domain.Entities;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Repository interface for ProxyAgent entities.
/// </summary>
public interface IProxyRepository : IRepository<ProxyAgent>
{
    /// <summary>
    /// Get all proxies for an agent.
    /// </summary>
    Task<IReadOnlyList<ProxyAgent>> GetByAgentIdAsync(
        Guid agentId,
        int skip = 0,
        int take = 100,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get proxy by agent and target URL.
    /// </summary>
    Task<ProxyAgent?> GetByAgentAndTargetAsync(
        Guid agentId,
        string targetAgentUrl,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get proxies by status.
    /// </summary>
    Task<IReadOnlyList<ProxyAgent>> GetByStatusAsync(
        Guid agentId,
        ProxyStatus status,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Reject proxy (set status to Rejected).
    /// </summary>
    Task RejectAsync(
        Guid proxyId,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Block proxy (set status to Blocked).
    /// </summary>
    Task BlockAsync(
        Guid proxyId,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Set follower flag (one-way subscription).
    /// </summary>
    Task SetFollowerAsync(
        Guid proxyId,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Count total proxies for agent.
    /// </summary>
    Task<int> CountByAgentIdAsync(
        Guid agentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get proxy by local agent id and conversation id (e.g. for add participation).
    /// </summary>
    Task<ProxyAgent?> GetByConversationIdAsync(
        Guid agentId,
        Guid conversationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get proxies that need to receive invite on remote (not yet sent or send failed).
    /// Includes Created and Pending with no successful send or lastError set; ordered by CreatedAt ascending.
    /// </summary>
    Task<IReadOnlyList<ProxyAgent>> GetPendingInviteDeliveriesAsync(
        int batchSize,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get proxies that need to receive invite, filtered by target agent URL.
    /// Used for immediate delivery after proxy notification.
    /// </summary>
    Task<IReadOnlyList<ProxyAgent>> GetPendingInviteDeliveriesByTargetUrlAsync(
        string targetUrl,
        int batchSize,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Update delivery state (pending/lastAttempt/lastError) for proxy.
    /// </summary>
    Task UpdateDeliveryStateAsync(
        ProxyAgent proxy,
        CancellationToken cancellationToken = default);
}
