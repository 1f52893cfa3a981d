/*
 * Records one event in a relation's history: the event name, its time, who acted, and an optional
 * reason and signature.
 */
using System;

namespace PelmeTro.Domain.Entities;

public class RelationEvent
{
    public string Event { get; set; } = string.Empty; // "proposed", "confirmed", "declined", etc.
    public DateTime At { get; set; } = DateTime.UtcNow;
    public string By { get; set; } = string.Empty; // AgentUrl
    public string? Reason { get; set; }
    public string? Signature { get; set; }
}
