/*
 * Represents an agent's link to another agent URL: its status, confirmation time and retry state,
 * plus three JSON-backed values (a cached card, permissions, and outgoing and incoming relation
 * lists). Each typed accessor parses on get and serializes on set, so the relation methods fetch a
 * list, change it and assign it back to rewrite the JSON. SaveRelation replaces an entry by Id
 * through RemoveRelation followed by AddRelation. Confirm marks the link mutual and creates or
 * upgrades the matching relation entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelmeTro.Contracts;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Entities;

public class ProxyAgent
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public string AgentUrl { get; set; } = string.Empty;
    public ProxyStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    
    // Для групп и каналов
    public Guid? ConversationId { get; set; }
    public Guid? TargetProxyId { get; set; }
    
    // Обработка ошибок и повторные попытки
    public string? ErrorMessage { get; set; }
    public DateTime? NextRetryAt { get; set; }
    public int RetryCount { get; set; }
    public DateTime? LastDeliveryAttempt { get; set; }
    public bool WasDelayed { get; set; }
    
    // Кэш визитки (для быстрого доступа)
    public string CybercardCacheJson { get; set; } = string.Empty;
    
    // Права доступа
    public string PermissionsJson { get; set; } = string.Empty;
    
    // Отношения
    public Agent Owner { get; set; } = null!;

    [JsonIgnore]
    public Cybercard CybercardCache
    {
        // Empty text or stored JSON null gives a blank card, and every get returns a new object.
        get => string.IsNullOrEmpty(CybercardCacheJson) ? new() : JsonSerializer.Deserialize<Cybercard>(CybercardCacheJson) ?? new();
        set => CybercardCacheJson = JsonSerializer.Serialize(value);
    }

    [JsonIgnore]
    public ProxyAgentPermissions Permissions
    {
        // EffectiveRules is excluded from JSON, so the object returned here has an empty
        // EffectiveRules list and CheckAccess answers Deny for everything until
        // RebuildEffectiveRules runs on it.
        get => string.IsNullOrEmpty(PermissionsJson) ? new() : JsonSerializer.Deserialize<ProxyAgentPermissions>(PermissionsJson) ?? new();
        set => PermissionsJson = JsonSerializer.Serialize(value);
    }
    
    public string OutgoingRelationsJson { get; set; } = "[]";
    public string IncomingRelationsJson { get; set; } = "[]";

    [JsonIgnore]
    public List<RelationTypeItem> OutgoingRelations
    {
        // Each read parses a fresh list, so adding to it without assigning it back leaves the JSON
        // unchanged.
        get => DeserializeRelations(OutgoingRelationsJson);
        set => OutgoingRelationsJson = SerializeRelations(value);
    }

    [JsonIgnore]
    public List<RelationTypeItem> IncomingRelations
    {
        get => DeserializeRelations(IncomingRelationsJson);
        set => IncomingRelationsJson = SerializeRelations(value);
    }

    public void AddRelation(RelationTypeItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // IsIncoming picks the list. No duplicate check is made, so adding an Id that is already
        // present leaves two entries.
        if (item.IsIncoming)
        {
            var list = IncomingRelations;
            list.Add(item);
            IncomingRelations = list;
        }
        else
        {
            var list = OutgoingRelations;
            list.Add(item);
            OutgoingRelations = list;
        }
    }

    public bool RemoveRelation(Guid relationId)
    {
        var outgoing = OutgoingRelations;
        // Every outgoing entry with the Id is removed. If any are found, the incoming list is not
        // searched, and the method returns false only when neither list held the Id.
        if (outgoing.RemoveAll(r => r.Id == relationId) > 0)
        {
            OutgoingRelations = outgoing;
            return true;
        }

        var incoming = IncomingRelations;
        if (incoming.RemoveAll(r => r.Id == relationId) > 0)
        {
            IncomingRelations = incoming;
            return true;
        }

        return false;
    }

    public RelationTypeItem? FindRelation(Guid relationId)
    {
        // The outgoing list is searched first, so it wins when both lists hold the Id.
        return OutgoingRelations.FirstOrDefault(r => r.Id == relationId)
            ?? IncomingRelations.FirstOrDefault(r => r.Id == relationId);
    }

    public void SaveRelation(RelationTypeItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The removal result is ignored, so a new item is simply added. An item whose IsIncoming
        // changed ends up in the other list.
        RemoveRelation(item.Id);
        AddRelation(item);
    }

    public void Confirm(RelationType relation)
    {
        // ConfirmedAt is set first because its value becomes the StartDate and history time of any
        // entry created below.
        Status = ProxyStatus.Mutual;
        ConfirmedAt = DateTime.UtcNow;

        // В исходящих (между Target (моим Proxy) и Source):
        // мои действия над прокси (исходящие объявления/подтверждения)
        var target = RelationType.Normalize(relation.Value);
        var outgoingList = OutgoingRelations;
        // Types are compared after RelationType.Normalize, ignoring case, and only the first match
        // is updated.
        var outgoing = outgoingList.FirstOrDefault(r =>
            string.Equals(RelationType.Normalize(r.Type), target, StringComparison.OrdinalIgnoreCase));

        if (outgoing == null)
        {
            // The new entry keeps relation.Value as given, not the normalized form, and its
            // history credits this proxy's AgentUrl.
            outgoingList.Add(new RelationTypeItem
            {
                Type = relation.Value,
                Status = RelationStatus.Mutual,
                StartDate = ConfirmedAt.Value,
                History = new() { new() { Event = "confirmed", At = ConfirmedAt.Value, By = AgentUrl } }
            });
        }
        else
        {
            outgoing.Status = RelationStatus.Mutual;
            // An existing start date is kept; only the DateTime default value is replaced.
            if (outgoing.StartDate == default) outgoing.StartDate = ConfirmedAt.Value;
        }
        // Assigned back unconditionally because the code above changed the parsed copy.
        OutgoingRelations = outgoingList;

        // В входящих (между Source и Target):
        // их действия (входящие объявления/подтверждения)
        var incomingList = IncomingRelations;
        var incoming = incomingList.FirstOrDefault(r => 
            string.Equals(RelationType.Normalize(r.Type), target, StringComparison.OrdinalIgnoreCase));
            
        // A missing incoming entry is created only when relation.IsCommon is true; an existing one
        // in any status other than Proposed is left alone and the list is not rewritten.
        if (incoming == null && relation.IsCommon)
        {
            incomingList.Add(new RelationTypeItem
            {
                Type = relation.Value,
                Status = RelationStatus.Mutual,
                StartDate = ConfirmedAt.Value,
                IsIncoming = true,
                History = new() { new() { Event = "confirmed", At = ConfirmedAt.Value, By = AgentUrl } }
            });
            IncomingRelations = incomingList;
        }
        else if (incoming != null && incoming.Status == RelationStatus.Proposed)
        {
            // Proposed becomes Mutual; the list is assigned back so that the JSON records the
            // change.
            incoming.Status = RelationStatus.Mutual;
            IncomingRelations = incomingList;
        }
    }

    private static List<RelationTypeItem> DeserializeRelations(string json)
    {
        // Null or whitespace, or stored JSON null, gives an empty list, while malformed JSON
        // throws JsonException through the accessors.
        if (string.IsNullOrWhiteSpace(json)) return new();
        return JsonSerializer.Deserialize<List<RelationTypeItem>>(json) ?? new();
    }

    private static string SerializeRelations(List<RelationTypeItem> items)
    {
        // A null list is stored as "[]".
        return JsonSerializer.Serialize(items ?? new());
    }
    
    /// <summary>
    /// Reject, Block and SetAsFollower change only Status, leaving ConfirmedAt, retry fields and
    /// relations as they are.
    /// </summary>
    public void Reject()
    {
        Status = ProxyStatus.Rejected;
    }
    
    public void Block()
    {
        Status = ProxyStatus.Blocked;
    }
    
    public void SetAsFollower()
    {
        Status = ProxyStatus.Follower;
    }
    
    /// <summary>
    /// Sets the Failed status and stores the error text; RetryCount and NextRetryAt are not
    /// touched.
    /// </summary>
    public void MarkFailed(string error)
    {
        Status = ProxyStatus.Failed;
        ErrorMessage = error;
    }
}
