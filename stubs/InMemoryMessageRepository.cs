// In-memory stand-in for the host application's mailbox message repository, over InMemoryDatabase.
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Stubs;

/// <summary>
/// Mailbox messages of the local agents.
/// </summary>
public sealed class InMemoryMessageRepository : InMemoryRepository<MailboxMessage>, IMessageRepository
{
    public InMemoryMessageRepository(InMemoryDatabase database) : base(database.Messages, m => m.Id)
    {
    }

    /// <summary>
    /// Oldest first, then paged.
    /// </summary>
    public Task<IReadOnlyList<MailboxMessage>> GetByAgentIdAsync(Guid agentId, int skip = 0, int take = 100, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<MailboxMessage>>(Rows.Where(m => m.AgentId == agentId).OrderBy(m => m.SentAt).Skip(skip).Take(take).ToList());

    /// <summary>
    /// In this stub, this member and every member below it throw NotSupportedException instead of
    /// returning the result its signature declares. Only the paged lookup above and the inherited
    /// table members give data.
    /// </summary>
    public Task<IReadOnlyList<MailboxMessage>> GetUnreadByAgentIdAsync(Guid agentId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<MailboxMessage>> GetByProxyIdAsync(Guid agentId, Guid proxyId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task MarkAsReadAsync(Guid messageId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task MarkAllAsReadAsync(Guid agentId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<int> CountUnreadAsync(Guid agentId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task DeleteOldAsync(DateTime olderThan, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<MailboxMessage>> GetPendingForDeliveryAsync(int batchSize, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<MailboxMessage>> GetRecentDeliveredOrFailedAsync(Guid agentId, DateTime since, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<MailboxMessage>> GetPendingByTargetUrlAsync(string targetUrl, int batchSize, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
}
