/*
 * Describes a chat room with an owner URL and optional owner id, an active flag that defaults to
 * true, and participant and message lists left out of JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelmeTro.Domain.Entities;

public class Room
{
    public Guid Id { get; set; }
    public Guid? OwnerAgentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string OwnerAgentUrl { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool IsActive { get; set; } = true;

    // Навигация
    [JsonIgnore]
    public List<RoomParticipant> Participants { get; set; } = new();
    [JsonIgnore]
    public List<RoomMessage> Messages { get; set; } = new();
}
