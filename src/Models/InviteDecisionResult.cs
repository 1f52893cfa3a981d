namespace PelmeTro.Domain.Models;

public enum InviteDecisionStatus { Success, TargetNotFound, AlreadyProcessed, RateLimited, UnreachablePeer, InvalidData }

public record InviteDecisionResult(
    InviteDecisionStatus Status,
    string? Message = null,
    string? SenderUrl = null,
    Guid SenderProxyId = default,
    string? ReceiverUrl = null,
    string? Decision = null,
    string? RelationType = null
);
