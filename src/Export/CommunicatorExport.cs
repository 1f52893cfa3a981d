using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelmeTro.Contracts;
using PelmeTro.Shared;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Export;

/// <summary>
/// Vrstva agent-export · Communicator: obsah komunikace agenta —
/// mailbox zprávy, místnosti a jejich zprávy a metadata souborů.
/// </summary>
public sealed class CommunicatorExport
{
    /// <summary>
    /// Overwritten with the current version by CreateArchive, and checked with IsCompatible by
    /// ReadArchive.
    /// </summary>
    public string FormatVersion { get; set; } = ExportFormat.FormatVersion;

    public List<MailboxMessageExport> Messages { get; set; } = new();
    public List<RoomExport> Rooms { get; set; } = new();
    public List<FileMetadataExport> Files { get; set; } = new();

    /// <summary>
    /// Neznámá JSON pole (novější verze exportu) — přežijí re-export
    /// (kompatibilita dopředu).
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
}

/// <summary>
/// Vrstva agent-export · mailbox_message: přijatá zpráva od proxy/mirror agenta
/// nebo odeslaná agentem. Partner je určen svou URL a jménem.
/// </summary>
public sealed class MailboxMessageExport : FileAttachmentCarrier
{
    public System.Guid Id { get; set; }
    /// <summary>
    /// Links the message to a ProxyCoreData.Id in the core layer; the partner URL and name are also
    /// stored so the partner can be identified without that link.
    /// </summary>
    public System.Guid ProxyId { get; set; }
    public string PartnerAgentUrl { get; set; } = string.Empty;
    public string PartnerAgentName { get; set; } = string.Empty;
    public MessageDirection Direction { get; set; }
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Content is read according to this type; PayloadJson holds the matching typed data.
    /// </summary>
    public MessageType Type { get; set; } = MessageType.Text;

    /// <summary>
    /// Serializovaný JSON s typovanými daty per <see cref="Type"/> — do archivu
    /// se přenáší nezměněn.
    /// </summary>
    public string? PayloadJson { get; set; }

    public System.DateTime SentAt { get; set; }
    public bool IsRead { get; set; }
    public System.DateTime? ReadAt { get; set; }
    public System.Guid ConversationId { get; set; }
    public string? Signature { get; set; }
    /// <summary>
    /// Defaults to Delivered, so a message written without this field reads back as delivered.
    /// </summary>
    public DeliveryStatus DeliveryStatus { get; set; } = DeliveryStatus.Delivered;
    public int RetryCount { get; set; }
    public System.DateTime? NextRetryAt { get; set; }
    public System.DateTime? LastDeliveryAttempt { get; set; }
    public bool WasDelayed { get; set; }
}

/// <summary>
/// Vrstva agent-export · Communicator.Room: místnost, v níž byl agent vlastníkem
/// nebo účastníkem. Vlastník je určen svou URL.
/// </summary>
public sealed class RoomExport
{
    public System.Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Null when the owner is not an agent known locally; OwnerAgentUrl still identifies the owner.
    /// </summary>
    public System.Guid? OwnerAgentId { get; set; }
    public string OwnerAgentUrl { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public System.DateTime CreatedAt { get; set; }
    public List<RoomParticipantExport> Participants { get; set; } = new();
    public List<RoomMessageExport> Messages { get; set; } = new();
}

/// <summary>
/// Vrstva agent-export · room_participant.
/// </summary>
public sealed class RoomParticipantExport
{
    public System.Guid Id { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public System.Guid? AgentId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "member" when the field is absent from the JSON.
    /// </summary>
    public string Role { get; set; } = "member";
    public System.DateTime JoinedAt { get; set; }
    /// <summary>
    /// Defaults to true, so participants from payloads without this field count as confirmed.
    /// </summary>
    public bool IsConfirmed { get; set; } = true;
    public System.DateTime? InviteNextRetryAt { get; set; }
    public int InviteRetryCount { get; set; }
    public bool InviteWasDelayed { get; set; }
}

/// <summary>
/// Vrstva agent-export · room_message.
/// </summary>
public sealed class RoomMessageExport : FileAttachmentCarrier
{
    public System.Guid Id { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
    public string FromAgentName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public System.DateTime SentAt { get; set; }
    public System.DateTime? ReadAt { get; set; }
}

/// <summary>
/// Vrstva agent-export · FileMetadata: metadata souboru s odkazem na archivovaný
/// blob ve files/ nebo images/. Soubor patří agentovi <see cref="OwnerAgentId"/>;
/// vazba na konkrétní zprávu je volitelná (<see cref="MessageId"/>).
/// </summary>
public sealed class FileMetadataExport
{
    public System.Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    /// <summary>
    /// Byte size of the payload; the manifest's files[] entry for Path holds its own size and hash.
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// Relativní cesta blobu v archivu (files/*, images/*).
    /// </summary>
    public string Path { get; set; } = string.Empty;

    public FileType FileType { get; set; } = FileType.Data;
    public System.DateTime UploadedAt { get; set; }
    public System.Guid? MessageId { get; set; }
    public System.Guid OwnerAgentId { get; set; }
}
