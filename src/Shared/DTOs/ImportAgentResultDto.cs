using PelmeTro.Shared.Enums;

namespace PelmeTro.Shared.DTOs;

/// <summary>
/// Outcome of an agent import: the imported agent on success, an error code and message otherwise.
/// </summary>
public sealed record ImportAgentResultDto
{
    public bool Success { get; init; }
    public ImportErrorCode? ErrorCode { get; init; }
    public string? Message { get; init; }
    public Guid? AgentId { get; init; }
    public string? AgentName { get; init; }
    public string? AgentUrl { get; init; }

    /// <summary>
    /// The agent was imported.
    /// </summary>
    public static ImportAgentResultDto Ok(Guid agentId, string name, string url) =>
        new() { Success = true, AgentId = agentId, AgentName = name, AgentUrl = url };

    /// <summary>
    /// The import was refused or failed; nothing of it stays stored.
    /// </summary>
    public static ImportAgentResultDto Fail(ImportErrorCode errorCode, string message) =>
        new() { ErrorCode = errorCode, Message = message };
}
