// In-memory stand-in for the host application's proxy (contact) repository, over InMemoryDatabase.
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Stubs;

/// <summary>
/// Proxies of the local agents.
/// </summary>
public sealed class InMemoryProxyRepository : InMemoryRepository<ProxyAgent>, IProxyRepository
{
    public InMemoryProxyRepository(InMemoryDatabase database) : base(database.Proxies, p => p.Id)
    {
    }

    /// <summary>
    /// Oldest first, then paged.
    /// </summary>
    public Task<IReadOnlyList<ProxyAgent>> GetByAgentIdAsync(Guid agentId, int skip = 0, int take = 100, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<ProxyAgent>>(Rows.Where(p => p.AgentId == agentId).OrderBy(p => p.CreatedAt).Skip(skip).Take(take).ToList());

    public Task<ProxyAgent?> GetByAgentAndTargetAsync(Guid agentId, string targetAgentUrl, CancellationToken cancellationToken = default) =>
        Task.FromResult(Rows.FirstOrDefault(p => p.AgentId == agentId && p.AgentUrl == targetAgentUrl));

    public Task<ProxyAgent?> GetByConversationIdAsync(Guid agentId, Guid conversationId, CancellationToken cancellationToken = default) =>
        Task.FromResult(Rows.FirstOrDefault(p => p.AgentId == agentId && p.ConversationId == conversationId));

    /// <summary>
    /// In this stub, this member and every member below it throw NotSupportedException instead of
    /// producing the declared result. Only the paged, target and conversation lookups above and the
    /// inherited members work.
    /// </summary>
    public Task<IReadOnlyList<ProxyAgent>> GetByStatusAsync(Guid agentId, ProxyStatus status, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task RejectAsync(Guid proxyId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task BlockAsync(Guid proxyId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task SetFollowerAsync(Guid proxyId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<int> CountByAgentIdAsync(Guid agentId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<ProxyAgent>> GetPendingInviteDeliveriesAsync(int batchSize, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<ProxyAgent>> GetPendingInviteDeliveriesByTargetUrlAsync(string targetUrl, int batchSize, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task UpdateDeliveryStateAsync(ProxyAgent proxy, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
}
