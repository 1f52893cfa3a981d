using PelmeTro.Domain.Entities;
using PelmeTro.Contracts;

namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Data storage abstraction for the Cyberspace protocol.
/// Implementations can use File, MongoDB, PostgreSQL, etc.
/// </summary>
public interface IDataStore
{
    // ==================== AGENT OPERATIONS ====================
    
    /// <summary>
    /// Load agent entity by DID.
    /// </summary>
    Task<Agent?> LoadAgentAsync(string did, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Save agent entity with relationships.
    /// </summary>
    Task SaveAgentAsync(Agent agent, CancellationToken cancellationToken = default);
    
    // ==================== PROXY OPERATIONS ====================
    
    /// <summary>
    /// Load all proxies for an agent.
    /// </summary>
    Task<IReadOnlyList<ProxyAgent>> LoadProxiesAsync(string did, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Save proxy entity.
    /// </summary>
    Task SaveProxyAsync(ProxyAgent proxy, CancellationToken cancellationToken = default);
    
    // ==================== MAILBOX OPERATIONS ====================
    
    /// <summary>
    /// Load all messages for an agent.
    /// </summary>
    Task<IReadOnlyList<MailboxMessage>> LoadMessagesAsync(string did, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Save message to mailbox.
    /// </summary>
    Task SaveMessageAsync(MailboxMessage message, CancellationToken cancellationToken = default);
}
