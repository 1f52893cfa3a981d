/*
 * Records one room member by URL and name, with an optional agent id, a role that defaults to
 * "member", a confirmed flag that defaults to true, and invite retry counters.
 */
using System;
using System.Text.Json.Serialization;

namespace PelmeTro.Domain.Entities;

public class RoomParticipant
{
    public Guid Id { get; set; }
    public Guid RoomId { get; set; }
    public Guid? AgentId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = "member";
    public bool IsConfirmed { get; set; } = true;
    public DateTime JoinedAt { get; set; }
    public DateTime? InviteNextRetryAt { get; set; }
    public int InviteRetryCount { get; set; }
    public bool InviteWasDelayed { get; set; }

    // Навигация
    [JsonIgnore]
    public Room? Room { get; set; }
}
