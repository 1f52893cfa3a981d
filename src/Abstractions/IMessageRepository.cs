using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Repository interface for MailboxMessage entities.
/// </summary>
public interface IMessageRepository : IRepository<MailboxMessage>
{
    /// <summary>
    /// Get messages for an agent (paginated).
    /// </summary>
    Task<IReadOnlyList<MailboxMessage>> GetByAgentIdAsync(
        Guid agentId,
        int skip = 0,
        int take = 100,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get unread messages for an agent.
    /// </summary>
    Task<IReadOnlyList<MailboxMessage>> GetUnreadByAgentIdAsync(
        Guid agentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get messages for a relation by inviter's agent and proxy id, oldest first.
    /// </summary>
    /// <param name="agentId">Agent (inviter) identifier.</param>
    /// <param name="proxyId">Proxy (relation) identifier.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>Messages in the relation, ordered by CreatedAt ascending.</returns>
    Task<IReadOnlyList<MailboxMessage>> GetByProxyIdAsync(
        Guid agentId,
        Guid proxyId,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Mark message as read.
    /// </summary>
    Task MarkAsReadAsync(Guid messageId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Mark all messages as read for an agent.
    /// </summary>
    Task MarkAllAsReadAsync(Guid agentId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Count unread messages for an agent.
    /// </summary>
    Task<int> CountUnreadAsync(Guid agentId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete old messages (cleanup).
    /// </summary>
    Task DeleteOldAsync(DateTime olderThan, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get pending outgoing messages (sender is us, not yet sent to remote).
    /// Oldest first, limited by batchSize.
    /// </summary>
    Task<IReadOnlyList<MailboxMessage>> GetPendingForDeliveryAsync(
        int batchSize,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get outgoing messages that were already delivered or failed, since a UTC instant (inbox activity time).
    /// Oldest first.
    /// </summary>
    Task<IReadOnlyList<MailboxMessage>> GetRecentDeliveredOrFailedAsync(
        Guid agentId,
        DateTime since,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get pending outgoing messages by target agent URL (used for notify endpoint: immediate delivery).
    /// Oldest first, limited by batchSize.
    /// </summary>
    Task<IReadOnlyList<MailboxMessage>> GetPendingByTargetUrlAsync(
        string targetUrl,
        int batchSize,
        CancellationToken cancellationToken = default);
}
