using System.Collections.Generic;
using System.Text.Json.Serialization;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Export;

/// <summary>
/// Vrstva agent-export · core/agent-core.json: identita agenta, jeho Cybercard
/// a proxy/mirror agenti.
/// </summary>
public sealed class AgentCoreExport
{
    /// <summary>
    /// Defaults to the producer's version; ReadArchive rejects the core layer when this value is
    /// not compatible.
    /// </summary>
    public string FormatVersion { get; set; } = ExportFormat.FormatVersion;
    public AgentCoreData Agent { get; set; } = new();
    public Cybercard Cybercard { get; set; } = new();

    /// <summary>
    /// Proxy/mirror agenti exportovaného agenta. Serializuje se jako <c>proxyAgents</c>.
    /// </summary>
    [JsonPropertyName("proxyAgents")]
    public List<ProxyCoreData> ProxyAgents { get; set; } = new();

    /// <summary>
    /// Legacy klíč <c>relations</c> starších archivů; při čtení se přenese do
    /// <see cref="ProxyAgents"/>, nikdy se nezapisuje (getter vrací null).
    /// </summary>
    [JsonPropertyName("relations")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ProxyCoreData>? LegacyRelations
    {
        // The getter always returns null, so together with WhenWritingNull the legacy "relations"
        // key is never written.
        get => null;
        set
        {
            // A null or missing "relations" value leaves ProxyAgents untouched, so a "proxyAgents"
            // list read earlier is kept.
            if (value != null)
            {
                // Assignment replaces the list; when both keys are present, whichever the
                // deserializer reads last wins.
                ProxyAgents = value;
            }
        }
    }

    /// <summary>
    /// Neznámá JSON pole (novější verze exportu) — přežijí re-export
    /// (kompatibilita dopředu).
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalData { get; set; }
}

/// <summary>
/// Identita agenta: doménová pole agenta a jeho nastavení.
/// </summary>
public sealed class AgentCoreData
{
    public System.Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string AgentUrl { get; set; } = string.Empty;
    public string? WebsiteUrl { get; set; }
    public string Did { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    /// <summary>
    /// Carried as stored; this layer neither decrypts nor re-encrypts the key.
    /// </summary>
    public string PrivateKeyEncrypted { get; set; } = string.Empty;
    public System.DateTime CreatedAt { get; set; }
    public System.DateTime UpdatedAt { get; set; }
    public string? RecoveryCodeHash { get; set; }
    public string PasswordHash { get; set; } = string.Empty;
    public Dictionary<string, string> Settings { get; set; } = new();
}

/// <summary>
/// Vrstva agent-export · proxy_agent: proxy/mirror agent exportovaného agenta.
/// Vazba je vyjádřena URL partnera (<see cref="AgentUrl"/>) a typem vztahu
/// (<see cref="RelationType"/>).
/// </summary>
public sealed class ProxyCoreData
{
    public System.Guid Id { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public string RelationType { get; set; } = string.Empty;
    /// <summary>
    /// Serialized as its numeric value, because JsonOptions registers no string enum converter.
    /// </summary>
    public ProxyStatus Status { get; set; }

    /// <summary>
    /// Plný Cybercard partnera — přenáší se nezměněn.
    /// </summary>
    public Cybercard CybercardCache { get; set; } = new();

    /// <summary>
    /// Oprávnění mezi agentem a proxy; nikdy NULL (defaulty).
    /// </summary>
    public ProxyAgentPermissions Permissions { get; set; } = new();

    /// <summary>
    /// Doménové vazby vytvořené tímto agentem.
    /// </summary>
    public List<RelationTypeItem> OutgoingRelations { get; set; } = new();

    /// <summary>
    /// Doménové vazby směřující k tomuto agentovi (strana partnera).
    /// </summary>
    public List<RelationTypeItem> IncomingRelations { get; set; } = new();

    public System.DateTime CreatedAt { get; set; }
    public System.DateTime? ConfirmedAt { get; set; }
    public System.Guid? ConversationId { get; set; }
    public System.Guid? TargetProxyId { get; set; }
    public string? ErrorMessage { get; set; }
}
