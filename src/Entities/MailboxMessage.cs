/*
 * Stores one message in an agent's mailbox, with the partner's URL and name kept on the message
 * itself. Direction, type, read state and delivery-retry fields sit together here, while Owner and
 * Proxy are navigation references left out of JSON.
 */
using PelmeTro.Contracts;
using PelmeTro.Shared;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeTro.Domain.Entities;

public class MailboxMessage : FileAttachmentCarrier
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; } // Владелец ящика
    public Guid ProxyId { get; set; } // Собеседник
    public string PartnerAgentUrl { get; set; } = string.Empty;
    public string PartnerAgentName { get; set; } = string.Empty;
    
    public MessageDirection Direction { get; set; }
    public string Content { get; set; } = string.Empty;
    public MessageType Type { get; set; } = MessageType.Text;
    /// <summary>
    /// Kept as raw text; nothing here parses or validates it.
    /// </summary>
    public string? PayloadJson { get; set; } // Для структурированных данных
    public DateTime SentAt { get; set; }
    
    public bool IsRead { get; set; }
    /// <summary>
    /// Independent of IsRead; nothing here keeps the two in step.
    /// </summary>
    public DateTime? ReadAt { get; set; }
    
    // Для поддержки бесед
    public Guid ConversationId { get; set; }
    
    // Для проверки подлинности
    public string? Signature { get; set; }
    
    // Для поддержки задержанной доставки
    public DeliveryStatus DeliveryStatus { get; set; } = DeliveryStatus.Pending;
    /// <summary>
    /// RetryCount, NextRetryAt, LastDeliveryAttempt and WasDelayed are plain fields that no code
    /// here updates.
    /// </summary>
    public int RetryCount { get; set; }
    public DateTime? NextRetryAt { get; set; }
    public DateTime? LastDeliveryAttempt { get; set; }
    public bool WasDelayed { get; set; }
    
    // Навигация
    [JsonIgnore]
    public Agent? Owner { get; set; }
    [JsonIgnore]
    public ProxyAgent? Proxy { get; set; }
}
