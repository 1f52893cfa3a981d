namespace PelmeTro.Domain.Models;

/// <summary>
/// Protocol-independent status for ReceiveRelationRequestDomain.
/// Mapped to TargetNotFound / OriginAgentNotFound / Ok in API.
/// </summary>
public enum RelationRequestStatus
{
    /// <summary>
    /// Outcome of a relation request, mapped to a protocol status in the API.
    /// </summary>
    Ok,
    TargetNotFound,
    ProxyNotFound
}
