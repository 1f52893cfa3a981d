namespace PelmeTro.Contracts;

/// <summary>
/// Invite from a remote agent: its URL and signed cybercard, the invited agent's URL and the
/// conversation the inviter opened.
/// </summary>
public sealed record AgentInviteCallbackDto(
    string FromAgentUrl,
    string ToAgentUrl,
    CybercardDto FromCybercard,
    Guid? ConversationId = null);

/// <summary>
/// Decision of the invited agent, delivered to the inviter; ProxyId is the inviter's proxy and
/// TargetAgentUrl the invited agent's URL.
/// </summary>
public sealed record AgentResponseCallbackDto(
    Guid ProxyId,
    string Decision,
    string? TargetAgentUrl = null);

/// <summary>
/// Request for a relation of the given type; RelationId is the requester's id for it.
/// </summary>
public sealed record RelationRequestCallbackDto(
    string FromAgentUrl,
    string ToAgentUrl,
    string RelationType,
    Guid RelationId);

/// <summary>
/// Answer ("confirm" or another decision) to a relation held for TargetAgentUrl.
/// </summary>
public sealed record RelationResponseCallbackDto(
    string TargetAgentUrl,
    Guid RelationId,
    string Decision);

/// <summary>
/// Notice that an agent moved from OldAgentUrl to NewAgentUrl.
/// </summary>
public sealed record AgentUriChangeDto(string OldAgentUrl, string NewAgentUrl);

/// <summary>
/// Local decision on a pending invite (confirm, reject, block or follower).
/// </summary>
public sealed record InviteResponseDto(Guid ProxyId, string Decision, RelationType RelationType);
