namespace PelmeTro.Domain.Models;

/// <summary>
/// Domain result status for HandshakeResponseProcessor.
/// </summary>
public enum ReceiveResponseStatus
{
    /// <summary>
    /// Decision processed and proxy state persisted.
    /// </summary>
    Ok,

    /// <summary>
    /// Proxy not found on the inviter agent (receiver of response).
    /// </summary>
    ProxyNotFound,

    /// <summary>
    /// Proxy already confirmed/rejected/blocked (idempotency guard).
    /// </summary>
    AlreadyResponded,

    /// <summary>
    /// Unknown decision value (not accept/reject).
    /// </summary>
    UnknownDecision
}
