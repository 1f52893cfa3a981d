namespace PelmeTro.Domain.Models;

/// <summary>
/// Event sent to an agent: the target, the event name and the event's JSON payload.
/// </summary>
public sealed record AgentNotification(string Target, string EventName, string PayloadJson);
