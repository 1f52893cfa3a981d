/*
 * Reports an invite decision's status with optional details; SenderProxyId is Guid.Empty when not
 * given.
 */
namespace PelmeTro.Domain.Models;

public record InviteDecisionResult(
    InviteDecisionStatus Status,
    string? Message = null,
    string? SenderUrl = null,
    Guid SenderProxyId = default,
    string? ReceiverUrl = null,
    string? Decision = null,
    string? RelationType = null
);
