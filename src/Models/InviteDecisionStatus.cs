namespace PelmeTro.Domain.Models;

/// <summary>
/// Domain result status for InviteDecisionProcessor.
/// </summary>
public enum InviteDecisionStatus
{
    /// <summary>
    /// Decision processed successfully; confirm message created if decision=accept.
    /// </summary>
    Ok,

    /// <summary>
    /// Proxy not found on local agent.
    /// </summary>
    ProxyNotFound,

    /// <summary>
    /// Proxy already responded (idempotency guard).
    /// </summary>
    AlreadyResponded,

    /// <summary>
    /// Sender agent not found in local registry.
    /// </summary>
    SenderNotFound,

    /// <summary>
    /// Receiver agent not found in local registry.
    /// </summary>
    ReceiverNotFound,

    /// <summary>
    /// Unknown decision value (not accept/reject).
    /// </summary>
    UnknownDecision
}
