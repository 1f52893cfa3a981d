/*
 * Holds one relation entry as stored in a proxy's relation JSON: type, status, dates, visibility,
 * metadata and event history. Id and StartDate default to a new Guid and the current UTC time, and
 * IsIncoming selects the list the entry belongs to.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using PelmeTro.Contracts;
using PelmeTro.Shared.Converters;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Entities;

public class RelationTypeItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? Type { get; set; }
    public RelationStatus Status { get; set; }
    public DateTime StartDate { get; set; } = DateTime.UtcNow;
    public DateTime? EndDate { get; set; }
    public bool IsPublic { get; set; }
    [JsonConverter(typeof(DictionaryObjectJsonConverter))]
    public Dictionary<string, object>? PublicMetadata { get; set; } = new();
    public bool IsIncoming { get; set; }
    public Guid? RemoteRelationId { get; set; }
    public List<RelationEvent> History { get; set; } = new();
}
