namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Interface for an authenticated agent context set by authentication middleware.
/// Note: This is separate from Shared.Interfaces.IAgentContext which provides
/// access to the current agent being worked with (by DID).
/// </summary>
public interface IAgentContext
{
    /// <summary>
    /// Whether the current request is authenticated.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// The authenticated agent's ID.
    /// </summary>
    Guid AgentId { get; }

    /// <summary>
    /// The authenticated agent's URL (null if not authenticated).
    /// </summary>
    string AgentUrl { get; }

    /// <summary>
    /// The authenticated agent's name (null if not authenticated).
    /// </summary>
    string AgentName { get; }

    /// <summary>
    /// The authenticated agent's DID (null if not authenticated).
    /// </summary>
    string Did { get; }
}
