/*
 * Stores one message posted in a room, with the sender's URL and name kept on the message, its
 * send and optional read time, and a Room navigation left out of JSON.
 */
using System;
using System.Text.Json.Serialization;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Entities;

using PelmeTro.Shared;

public class RoomMessage : FileAttachmentCarrier
{
    public Guid Id { get; set; }
    public Guid RoomId { get; set; }
    public string FromAgentUrl { get; set; } = string.Empty;
    public string FromAgentName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    public DateTime? ReadAt { get; set; }

    // Навигация
    [JsonIgnore]
    public Room? Room { get; set; }
}
