/*
 * Plain data classes that carry one agent, its proxies and its mailbox messages as a single
 * bundle. They are linked by id: the bundle names its agent by AgentId, each proxy and message
 * carries its own AgentId, and each message names its proxy by ProxyId. Every string and list
 * starts empty rather than null, so a new or partly filled bundle has no null collections to walk.
 * Type defaults to Person and RelationType to Common when no value is set.
 */
using PelmeTro.Contracts;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Shared.DTOs;

/// <summary>
/// An agent with its proxies and messages as one signed bundle; Signature covers every other field
/// listed here.
/// </summary>
public sealed class AgentBundleDto
{
    public Guid AgentId { get; set; }
    public DateTime ExportedAt { get; set; }
    public AgentBundleAgentDto Agent { get; set; } = new();
    public List<AgentBundleProxyDto> Proxies { get; set; } = new();
    public List<AgentBundleMessageDto> Messages { get; set; } = new();
    public string? Signature { get; set; }
}

/// <summary>
/// The bundled agent.
/// </summary>
public sealed class AgentBundleAgentDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// PrincipalType's own converter reads and writes this as its plain name. A bundle carrying an
    /// unknown name therefore fails to deserialize with a JsonException instead of loading.
    /// </summary>
    public PrincipalType Type { get; set; } = PrincipalType.Person;
    public string AgentUrl { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public string PrivateKeyEncrypted { get; set; } = string.Empty;
    public string CybercardJson { get; set; } = string.Empty;
    public string SettingsJson { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// One bundled proxy (contact) of the agent.
/// </summary>
public sealed class AgentBundleProxyDto
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public ProxyStatus Status { get; set; }
    /// <summary>
    /// Record equality compares Value exactly, so "Common" and "common" differ. IsCommon trims and
    /// lower-cases Value before comparing, so use it to test for the common relation.
    /// </summary>
    public RelationType RelationType { get; set; } = RelationType.Common;
    public DateTime CreatedAt { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public string CybercardCacheJson { get; set; } = string.Empty;
    public string PermissionsJson { get; set; } = string.Empty;
    public Guid? ConversationId { get; set; }
    public Guid? TargetProxyId { get; set; }
}

/// <summary>
/// One bundled mailbox message of the agent.
/// </summary>
public sealed class AgentBundleMessageDto
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public Guid ProxyId { get; set; }
    public string PartnerAgentUrl { get; set; } = string.Empty;
    public string PartnerAgentName { get; set; } = string.Empty;
    public MessageDirection Direction { get; set; }
    public string Content { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
    public MessageType Type { get; set; }
    public DateTime SentAt { get; set; }
    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }
    /// <summary>
    /// Unlike the proxy's ConversationId, this is not nullable, so a message read without one comes
    /// back as Guid.Empty.
    /// </summary>
    public Guid ConversationId { get; set; }
    public string? Signature { get; set; }
}
