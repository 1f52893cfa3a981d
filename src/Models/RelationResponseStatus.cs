namespace PelmeTro.Domain.Models;

/// <summary>
/// Protocol-independent status for HandleRelationResponse.
/// Mapped to Ok / SenderNotFound / OriginAgentNotFound in API.
/// </summary>
public enum RelationResponseStatus
{
    /// <summary>
    /// Outcome of a relation response, mapped to a protocol status in the API.
    /// </summary>
    Ok,
    ProxyNotFound,
    RelationNotFound
}
