namespace PelmeTro.Domain.Models;

/// <summary>
/// Простой результат для интеграционных запросов агентов.
/// Используется как доменный DTO, маппится API в ответы протокола.
/// </summary>
public enum AgentRequestStatus
{
    /// <summary>
    /// Domain-level outcome, mapped by the API layer onto protocol responses.
    /// </summary>
    Ok = 0,
    NotFound = 1,
    Conflict = 2,
    BadRequest = 3,
    Error = 4
}

/// <summary>
/// Result of handling an agent request; Payload carries data on success, while Error and Details
/// describe a failure.
/// </summary>
public sealed class AgentRequestResult
{
    public AgentRequestStatus Status { get; init; }
    public string? Error { get; init; }
    public string? Details { get; init; }
    public object? Payload { get; init; }
}
