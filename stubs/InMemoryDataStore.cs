// In-memory stand-in for the host application's data store, over the agents of InMemoryDatabase.
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Stubs;

/// <summary>
/// Agents by DID, read and saved in the same table as InMemoryAgentRepository.
/// </summary>
public sealed class InMemoryDataStore : IDataStore
{
    private readonly InMemoryDatabase _database;

    public InMemoryDataStore(InMemoryDatabase database)
    {
        _database = database;
    }

    public Task<Agent?> LoadAgentAsync(string did, CancellationToken cancellationToken = default) =>
        Task.FromResult(_database.Agents.FirstOrDefault(a => a.Did == did));

    /// <summary>
    /// Replaces the stored agent with the same id, or adds it.
    /// </summary>
    public Task SaveAgentAsync(Agent agent, CancellationToken cancellationToken = default)
    {
        var index = _database.Agents.FindIndex(a => a.Id == agent.Id);
        if (index < 0)
            _database.Agents.Add(agent);
        else
            _database.Agents[index] = agent;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ProxyAgent>> LoadProxiesAsync(string did, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task SaveProxyAsync(ProxyAgent proxy, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<MailboxMessage>> LoadMessagesAsync(string did, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task SaveMessageAsync(MailboxMessage message, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
}
