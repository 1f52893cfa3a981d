namespace PelmeTro.Contracts;

/// <summary>
/// Public summary of an agent with its current mode (autonomous or integrated).
/// </summary>
public sealed record AgentInfo(Guid Id, string Name, string Did, string AgentUrl, string Type, string Mode);
