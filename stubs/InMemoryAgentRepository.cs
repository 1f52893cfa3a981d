// In-memory stand-in for the host application's agent repository, over InMemoryDatabase.
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Stubs;

/// <summary>
/// Agents with their proxies: adding an agent stores its proxies, deleting one removes its proxies
/// and messages.
/// </summary>
public sealed class InMemoryAgentRepository : InMemoryRepository<Agent>, IAgentRepository
{
    private readonly InMemoryDatabase _database;

    public InMemoryAgentRepository(InMemoryDatabase database) : base(database.Agents, a => a.Id)
    {
        _database = database;
    }

    public override async Task AddAsync(Agent entity, CancellationToken cancellationToken = default)
    {
        var duplicate = entity.Proxies.FirstOrDefault(p => _database.Proxies.Any(stored => stored.Id == p.Id));
        if (duplicate is not null)
            throw new InvalidOperationException($"ProxyAgent {duplicate.Id} already exists.");
        await base.AddAsync(entity, cancellationToken);
        _database.Proxies.AddRange(entity.Proxies);
    }

    public override async Task DeleteByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await base.DeleteByIdAsync(id, cancellationToken);
        _database.Proxies.RemoveAll(p => p.AgentId == id);
        _database.Messages.RemoveAll(m => m.AgentId == id);
    }

    public Task<Agent?> GetByUrlAsync(string agentUrl, CancellationToken cancellationToken = default) =>
        Task.FromResult(Rows.FirstOrDefault(a => a.AgentUrl == agentUrl));

    public Task<bool> ExistsByUrlAsync(string agentUrl, CancellationToken cancellationToken = default) =>
        Task.FromResult(Rows.Any(a => a.AgentUrl == agentUrl));

    public Task<bool> ExistsByDidAsync(string did, CancellationToken cancellationToken = default) =>
        Task.FromResult(Rows.Any(a => a.Did == did));

    public Task<Agent?> GetWithProxiesAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var agent = Rows.FirstOrDefault(a => a.Id == id);
        if (agent is not null)
            agent.Proxies = _database.Proxies.Where(p => p.AgentId == id).ToList();
        return Task.FromResult(agent);
    }

    public Task<Agent?> GetByDidAsync(string did, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<Agent>> GetByTypeAsync(PrincipalType type, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<Agent>> SearchByNameAsync(string searchTerm, int maxResults = 50, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<Agent?> GetWithMessagesAsync(Guid id, int skip = 0, int take = 100, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<Agent?> GetExportDataAsync(Guid id, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
}
