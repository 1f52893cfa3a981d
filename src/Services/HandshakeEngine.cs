/*
 * Handles the inbound side of a handshake between agents: invites, responses to invites this side
 * sent, relation requests and responses, URL-change notices, and the local decision on a pending
 * invite. Each public method looks up Agent and proxy records through the two repositories, checks
 * the proxy's status, changes its status or relation lists, saves, and returns a result record
 * whose status enum reports expected failures instead of throwing. An invite creates a Pending
 * proxy owned by the receiving agent. ApplyInviteDecisionAsync later moves it out of Pending and
 * finds the counterpart's proxy id so the answer can be delivered. ReceiveResponseAsync applies
 * such an answer to a proxy in Sent status. Counterparties with no local record get an Agent built
 * from their cybercard, with the DID chosen by ResolveCounterpartyDid.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;
using ProxyEntity = PelmeTro.Domain.Entities.ProxyAgent;
using PelmeTro.Shared.Enums;
using PelmeTro.Shared.DTOs;

namespace PelmeTro.Domain.Services;

/// <summary>
/// Business logic for handling incoming handshake callbacks from remote agents.
/// </summary>
public sealed class HandshakeEngine
{
    /// <summary>
    /// Collaborators are set once in the constructor and never reassigned; the engine keeps no
    /// other state, so calls share only what the repositories hold.
    /// </summary>
    private readonly IAgentRepository _agents;
    private readonly IProxyRepository _proxies;
    private readonly ICryptoService _crypto;
    private readonly INotificationPort _notifications;
    private readonly ILogger<HandshakeEngine> _logger;

    /// <summary>
    /// Stores the dependencies as given, with no null checks.
    /// </summary>
    public HandshakeEngine(IAgentRepository agents, IProxyRepository proxies, ICryptoService crypto, INotificationPort notifications, ILogger<HandshakeEngine> logger)
    {
        _agents = agents;
        _proxies = proxies;
        _crypto = crypto;
        _notifications = notifications;
        _logger = logger;
    }

    /// <summary>
    /// Processes an incoming handshake invite callback.
    /// Validates cybercard signature and stores the incoming proxy request.
    /// </summary>
    public async Task<ReceiveInviteResult> ReceiveInviteAsync(AgentInviteCallbackDto callback, CancellationToken cancellationToken = default)
    {
        // Only the callback itself is checked; callback.FromCybercard and its PrincipalType are
        // dereferenced below without checks, so callers must supply them.
        ArgumentNullException.ThrowIfNull(callback);

        // Look up the target agent
        var targetAgent = await _agents.GetByUrlAsync(callback.ToAgentUrl, cancellationToken);
        // An unknown target ends the call before any signature check or write, so nothing is
        // stored for an invite addressed to an agent not held locally.
        if (targetAgent is null)
        {
            _logger.LogWarning("HandshakeEngine.ReceiveInvite: target agent not found {Url}", callback.ToAgentUrl);
            return new ReceiveInviteResult(ReceiveInviteStatus.TargetNotFound, null, $"Agent '{callback.ToAgentUrl}' not found");
        }

        // Verify the cybercard signature before anything is stored. A known sender is checked
        // against its stored public key; an unknown sender against the key on its cybercard.
        var fromAgent = await _agents.GetByUrlAsync(callback.FromAgentUrl, cancellationToken);
        // A sender already on record is verified with its stored key, not the one on the card. If
        // the stored key is K1 and the card carries K2, a card signed with K2 fails. With no
        // record, or a blank stored key, the card is checked against its own key.
        var verificationKey = string.IsNullOrWhiteSpace(fromAgent?.PublicKey)
            ? callback.FromCybercard.PublicKey
            : fromAgent.PublicKey;
        // Short-circuits: a blank signature or blank key fails without calling the crypto service.
        // Otherwise the DTO is converted with BuildCybercardFromDto and verified against the
        // chosen key.
        if (string.IsNullOrWhiteSpace(callback.FromCybercard.Signature) ||
            string.IsNullOrWhiteSpace(verificationKey) ||
            !_crypto.VerifyCybercard(BuildCybercardFromDto(callback.FromCybercard), verificationKey))
        {
            _logger.LogWarning("HandshakeEngine.ReceiveInvite: invalid cybercard signature from {Url}", callback.FromAgentUrl);
            return new ReceiveInviteResult(ReceiveInviteStatus.InvalidSignature, null, "Invalid cybercard signature");
        }

        // Ensure a local record exists for the sender agent.
        // If the counterparty was not pre-loaded (e.g. via import or prior handshake),
        // ReceiveInvite MUST still be able to resolve it.
        if (fromAgent is null)
        {
            // Prefer explicit DID from Cybercard; fall back to public-key derived DID.
            var resolvedDid = ResolveCounterpartyDid(callback.FromCybercard.Did, callback.FromCybercard.PublicKey);
            // Reached only when no sender record exists, so verificationKey came from the card and
            // passed the blank check; PublicKey is therefore non-blank here. Name falls back to
            // the sender URL when the card has no principal name. PrivateKeyEncrypted stays empty
            // because this record describes a remote agent.
            fromAgent = new Agent
            {
                Id = Guid.NewGuid(),
                Name = callback.FromCybercard.PrincipalName ?? callback.FromAgentUrl,
                AgentUrl = callback.FromAgentUrl,
                Did = resolvedDid,
                Type = new PrincipalType(callback.FromCybercard.PrincipalType.Value),
                PublicKey = callback.FromCybercard.PublicKey ?? string.Empty,
                PrivateKeyEncrypted = string.Empty,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                CybercardJson = string.Empty
            };
            // Populate the Cybercard navigation property with the full cybercard
            fromAgent.Cybercard = new Cybercard
            {
                AgentUrl = callback.FromAgentUrl,
                Did = resolvedDid,
                PrincipalName = fromAgent.Name,
                PrincipalType = fromAgent.Type,
                PublicKey = fromAgent.PublicKey,
                IssuedAt = callback.FromCybercard.IssuedAt,
                Version = callback.FromCybercard.Version,
                Signature = callback.FromCybercard.Signature,
                // Copy properties from the DTO cybercard if present
                Properties = BuildCybercardFromDto(callback.FromCybercard).Properties,
            };
            // The sender record is saved before the duplicate check below, so it stays even when
            // the invite ends as AlreadyPending, AlreadyConfirmed or Blocked.
            await _agents.AddAsync(fromAgent, cancellationToken);
            _logger.LogInformation("HandshakeEngine.ReceiveInvite: created local record for unknown agent {Name} at {Url}", fromAgent.Name, fromAgent.AgentUrl);
        }

        // Check for existing proxy-agent to prevent duplicates
        var existingProxy = await _proxies.GetByAgentAndTargetAsync(targetAgent.Id, callback.FromAgentUrl, cancellationToken);
        // Duplicates are keyed by the receiving agent's id plus the sender URL. Pending and
        // Blocked return no proxy id, and Confirmed returns the existing id. Any other status,
        // such as Rejected, Sent or Follower, returns Ok with the existing id and changes nothing.
        // None of these branches notifies.
        if (existingProxy is not null)
        {
            return existingProxy.Status switch
            {
                ProxyStatus.Pending => new ReceiveInviteResult(ReceiveInviteStatus.AlreadyPending, null, $"Invite already pending from '{callback.FromAgentUrl}'"),
                ProxyStatus.Confirmed => new ReceiveInviteResult(ReceiveInviteStatus.AlreadyConfirmed, existingProxy.Id, $"Relationship already established with '{callback.FromAgentUrl}'"),
                ProxyStatus.Blocked => new ReceiveInviteResult(ReceiveInviteStatus.Blocked, null, $"Agent '{callback.FromAgentUrl}' is blocked"),
                _ => new ReceiveInviteResult(ReceiveInviteStatus.Ok, existingProxy.Id)
            };
        }

        // Create new pending proxy
        var cybercardCache = BuildCybercardFromDto(callback.FromCybercard);
        // The proxy is owned by the receiving agent and points at the sender URL. The cached card
        // supplies name, DID and key to ReceiveResponseAsync later. ConversationId is what
        // ResolveSenderProxyIdAsync matches on when the sender's own proxy is looked up.
        var proxy = new ProxyEntity
        {
            Id = Guid.NewGuid(),
            AgentId = targetAgent.Id,
            AgentUrl = callback.FromAgentUrl,
            Status = ProxyStatus.Pending,
            CybercardCache = cybercardCache,
            CreatedAt = DateTime.UtcNow,
            ConversationId = callback.ConversationId
        };
        // Records the default Common relation as incoming and Pending, matching the proxy's
        // Pending status.
        proxy.AddRelation(new RelationTypeItem
        {
            Type = RelationType.Common.Value,
            Status = RelationStatus.Pending,
            StartDate = DateTime.UtcNow,
            IsIncoming = true
        });

        // Saved before the notification, so anything reacting to ProxyStatusChanged can already
        // load the new proxy.
        await _proxies.AddAsync(proxy, cancellationToken);

        // Notify the UI/flow that a new pending invite has arrived.
        _notifications.ProxyStatusChanged(callback.FromAgentUrl);

        _logger.LogInformation("HandshakeEngine.ReceiveInvite: received invite from {FromUrl} for {TargetUrl}", callback.FromAgentUrl, targetAgent.AgentUrl);
        // Ok carries the new proxy's id, the key later passed to ApplyInviteDecisionAsync.
        return new ReceiveInviteResult(ReceiveInviteStatus.Ok, proxy.Id);
    }

    /// <summary>
    /// Processes the Yin's response and updates the local proxy status accordingly.
    /// </summary>
    public async Task<ReceiveResponseResult> ReceiveResponseAsync(AgentResponseCallbackDto callback, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);

        // Primary lookup by proxy ID (sent from Yang's perspective)
        var proxy = await _proxies.GetByIdAsync(callback.ProxyId, cancellationToken);

        // Fallback: match by target agent URL (Yang's sent proxy)
        // The Yin cannot know the Yang's local proxy ID, so we also match by URL.
        if (proxy is null && !string.IsNullOrWhiteSpace(callback.TargetAgentUrl))
        {
            // Used only when the id lookup found nothing and a target URL was sent. It picks the
            // first Sent proxy to that URL, scanning agents in GetAllAsync order. If two local
            // agents both sent invites to the same URL, the first one listed receives the
            // response.
            proxy = await FindSentProxyByTargetUrlAsync(callback.TargetAgentUrl, cancellationToken);
        }

        if (proxy is null)
        {
            // Logs both lookup keys, since either could have been the one that missed.
            _logger.LogWarning("HandshakeEngine.ReceiveResponse: proxy not found {ProxyId}, target {TargetUrl}", callback.ProxyId, callback.TargetAgentUrl);
            return new ReceiveResponseResult(ReceiveResponseStatus.ProxyNotFound, $"Proxy with ID '{callback.ProxyId}' not found");
        }

        // Only a Sent proxy accepts a response. A second delivery of the same answer finds the
        // changed status and returns AlreadyResponded without saving or notifying.
        if (proxy.Status != ProxyStatus.Sent)
        {
            return new ReceiveResponseResult(ReceiveResponseStatus.AlreadyResponded, $"Proxy already responded with status '{proxy.Status}'");
        }

        // Decisions must match these lowercase strings exactly; "Confirm" falls to default and
        // nothing is saved. Confirm goes through the entity's Confirm with the Common relation
        // type, while the others only set Status.
        switch (callback.Decision)
        {
            case "confirm":
                proxy.Confirm(RelationType.Common);
                break;
            case "reject":
                proxy.Status = ProxyStatus.Rejected;
                break;
            case "block":
                proxy.Status = ProxyStatus.Blocked;
                break;
            case "follower":
                proxy.Status = ProxyStatus.Follower;
                break;
            default:
                return new ReceiveResponseResult(ReceiveResponseStatus.UnknownDecision, "Unknown decision: " + callback.Decision + ". Allowed: confirm, reject, block, follower");
        }

        // Saved and notified before the agent record below is created, so a failure there leaves
        // the status change already stored.
        await _proxies.UpdateAsync(proxy, cancellationToken);
        _notifications.ProxyStatusChanged(proxy.AgentUrl);

        // Ensure the responding agent (Yin) has a local record so its DTO is resolvable.
        var respondingAgent = await _agents.GetByUrlAsync(proxy.AgentUrl, cancellationToken);
        // The responder gets a local Agent record if none exists, built only from the proxy's
        // cached card.
        if (respondingAgent is null)
        {
            // Whitespace-only or missing cached names fall back to the proxy's URL.
            var name = string.IsNullOrWhiteSpace(proxy.CybercardCache?.PrincipalName)
                ? proxy.AgentUrl
                : proxy.CybercardCache.PrincipalName;
            // Resolve Yin DID with the same fallback chain as ReceiveInviteAsync:
            // cached Cybercard DID → derived from PublicKey.
            var resolvedDid = ResolveCounterpartyDid(proxy.CybercardCache?.Did, proxy.CybercardCache?.PublicKey);
            // Without a cached card the type defaults to Person, the key is empty, and the DID
            // comes from ResolveCounterpartyDid with two nulls.
            respondingAgent = new Agent
            {
                Id = Guid.NewGuid(),
                Name = name,
                AgentUrl = proxy.AgentUrl,
                Did = resolvedDid,
                Type = proxy.CybercardCache?.PrincipalType ?? PrincipalType.Person,
                PublicKey = proxy.CybercardCache?.PublicKey ?? string.Empty,
                PrivateKeyEncrypted = string.Empty,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            // Wire up the navigation property from the cached cybercard.
            respondingAgent.Cybercard = proxy.CybercardCache ?? new Cybercard();
            // Persists the responder record; the call then always returns Ok.
            await _agents.AddAsync(respondingAgent, cancellationToken);
        }

        return new ReceiveResponseResult(ReceiveResponseStatus.Ok);
    }

    // -------------------------------------------------------------------------
    // Relation messages
    // -------------------------------------------------------------------------

    /// <summary>
    /// Processes an incoming relation request from a remote peer.
    /// The relation is added to the incoming Relations of the proxy for the specified agent URL.
    /// </summary>
    public async Task<RelationRequestResult> ReceiveRelationRequestAsync(RelationRequestCallbackDto callback, CancellationToken cancellationToken = default)
    {
        // Throws only for a null callback; every other failure comes back as a status.
        ArgumentNullException.ThrowIfNull(callback);

        var targetAgent = await _agents.GetByUrlAsync(callback.ToAgentUrl, cancellationToken);
        // The request must name an agent held locally as its recipient.
        if (targetAgent is null)
        {
            return new RelationRequestResult(RelationRequestStatus.TargetNotFound, $"Agent '{callback.ToAgentUrl}' not found");
        }

        // Incoming relations are tracked on an ingoing ProxyAgent
        var proxy = await _proxies.GetByAgentAndTargetAsync(targetAgent.Id, callback.FromAgentUrl, cancellationToken);
        // Any existing proxy between the two accepts a relation request; its status is not
        // checked, so a Blocked or Rejected proxy still records it.
        if (proxy is null)
        {
            return new RelationRequestResult(RelationRequestStatus.ProxyNotFound, $"No relationship with '{callback.FromAgentUrl}'");
        }

        var incoming = proxy.IncomingRelations;
        // Matched by type ignoring case, so each type gets at most one incoming item. With a
        // stored "Friend" and an incoming "friend", the stored item is reset to Pending with the
        // new RemoteRelationId and keeps the spelling "Friend".
        var existing = incoming.FirstOrDefault(r => string.Equals(r.Type, callback.RelationType, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            existing = new RelationTypeItem
            {
                Type = callback.RelationType,
                Status = RelationStatus.Pending,
                IsIncoming = true,
                RemoteRelationId = callback.RelationId
            };
            incoming.Add(existing);
        }
        else
        {
            existing.Status = RelationStatus.Pending;
            existing.IsIncoming = true;
            existing.RemoteRelationId = callback.RelationId;
        }

        // Written back through the setter before saving, as every relation and card change in this
        // class is.
        proxy.IncomingRelations = incoming;
        await _proxies.UpdateAsync(proxy, cancellationToken);

        return new RelationRequestResult(RelationRequestStatus.Ok);
    }

    /// <summary>
    /// Processes an incoming relation response from a remote peer.
    /// Updates the matching outgoing relation, or the matching incoming relation if none is found.
    /// </summary>
    public async Task<RelationResponseResult> ReceiveRelationResponseAsync(RelationResponseCallbackDto callback, CancellationToken cancellationToken = default)
    {
        // Throws only for a null callback.
        ArgumentNullException.ThrowIfNull(callback);

        // Find the proxy for the target agent
        ProxyEntity? proxy = null;
        // Scans every local agent's full proxy list (skip 0, take int.MaxValue) for the first
        // proxy to the target URL, in any status. The first agent in GetAllAsync order wins when
        // several hold such a proxy.
        var agents = await _agents.GetAllAsync(cancellationToken);
        foreach (var agent in agents)
        {
            var proxies = await _proxies.GetByAgentIdAsync(agent.Id, 0, int.MaxValue, cancellationToken);
            proxy = proxies.FirstOrDefault(p => string.Equals(p.AgentUrl, callback.TargetAgentUrl, StringComparison.OrdinalIgnoreCase));
            if (proxy is not null) break;
        }

        // With no proxy for that URL anywhere, nothing is saved.
        if (proxy is null)
        {
            return new RelationResponseResult(RelationResponseStatus.ProxyNotFound, $"Proxy for '{callback.TargetAgentUrl}' not found");
        }

        // Update outgoing relations (relations that originate from me)
        var outgoing = proxy.OutgoingRelations;
        // The relation id is compared with the items' own Id, not RemoteRelationId, and outgoing
        // items are searched before incoming ones.
        var outgoingItem = outgoing.FirstOrDefault(r => r.Id == callback.RelationId);
        if (outgoingItem is null)
        {
            var incoming = proxy.IncomingRelations;
            var incomingItem = incoming.FirstOrDefault(r => r.Id == callback.RelationId);
            if (incomingItem is null)
            {
                return new RelationResponseResult(RelationResponseStatus.RelationNotFound, $"Relation '{callback.RelationId}' not found");
            }
            // Any decision other than "confirm", ignoring case, rejects; a misspelled value counts
            // as a rejection here, unlike the exact match in ReceiveResponseAsync.
            incomingItem.Status = string.Equals(callback.Decision, "confirm", StringComparison.OrdinalIgnoreCase)
                ? RelationStatus.Confirmed
                : RelationStatus.Rejected;
            proxy.IncomingRelations = incoming;
        }
        else
        {
            // The same rule applies to outgoing items: "confirm" in any case confirms, and
            // anything else rejects.
            outgoingItem.Status = string.Equals(callback.Decision, "confirm", StringComparison.OrdinalIgnoreCase)
                ? RelationStatus.Confirmed
                : RelationStatus.Rejected;
            proxy.OutgoingRelations = outgoing;
        }

        // Saved once, whichever list held the item.
        await _proxies.UpdateAsync(proxy, cancellationToken);
        return new RelationResponseResult(RelationResponseStatus.Ok);
    }

    /// <summary>
    /// Applies a URI change notification from a peer agent.
    /// Updates every proxy/cached cybercard referencing <c>OldAgentUrl</c> to <c>NewAgentUrl</c>,
    /// and renames the matching local <see cref="Agent"/> record (and its embedded cybercard).
    /// </summary>
    /// <returns>The number of proxy rows updated.</returns>
    public async Task<int> ApplyUriChangeAsync(AgentUriChangeDto dto, CancellationToken cancellationToken = default)
    {
        // Throws only for a null dto.
        ArgumentNullException.ThrowIfNull(dto);

        // Walks every local agent's proxies, because proxies to the same remote URL can belong to
        // any local agent.
        var agents = await _agents.GetAllAsync(cancellationToken);
        var updated = 0;

        foreach (var agent in agents)
        {
            var proxies = await _proxies.GetByAgentIdAsync(agent.Id, 0, int.MaxValue, cancellationToken);
            foreach (var proxy in proxies)
            {
                // URLs match ignoring case. Each match is saved on its own and counted. Three
                // proxies to the old URL give a return value of 3.
                if (proxy.AgentUrl.Equals(dto.OldAgentUrl, StringComparison.OrdinalIgnoreCase))
                {
                    proxy.AgentUrl = dto.NewAgentUrl;

                    // Keep the cached cybercard consistent with the new URL.
                    UpdateCachedCybercardUrl(proxy, dto.OldAgentUrl, dto.NewAgentUrl);

                    // Each proxy is saved as soon as it changes, so a failure partway leaves
                    // earlier proxies already moved to the new URL.
                    await _proxies.UpdateAsync(proxy, cancellationToken);
                    updated++;
                }
            }
        }

        // Rename the matching local agent record, if any.
        var localAgent = await _agents.GetByUrlAsync(dto.OldAgentUrl, cancellationToken);
        // Renaming the agent record is not counted in the returned number.
        if (localAgent is not null)
        {
            localAgent.AgentUrl = dto.NewAgentUrl;
            var cybercard = localAgent.Cybercard;
            // The embedded card is renamed only when its URL equals the old one; a card holding
            // some other URL keeps it.
            if (cybercard is not null && cybercard.AgentUrl.Equals(dto.OldAgentUrl, StringComparison.OrdinalIgnoreCase))
            {
                cybercard.AgentUrl = dto.NewAgentUrl;
                localAgent.Cybercard = cybercard;
            }
            await _agents.UpdateAsync(localAgent, cancellationToken);
        }

        // The count covers proxy rows only.
        return updated;
    }

    /// <summary>
    /// Replaces the <c>AgentUrl</c> stored in a proxy's cached cybercard, when present.
    /// </summary>
    private static void UpdateCachedCybercardUrl(ProxyEntity proxy, string oldUrl, string newUrl)
    {
        // Proxies with no cached card, or a card with an empty URL, are left as they are.
        var card = proxy.CybercardCache;
        if (card is null || string.IsNullOrEmpty(card.AgentUrl))
        {
            return;
        }

        // Only a card that still shows the old URL is changed, so a proxy whose card names a
        // different URL keeps that value.
        if (card.AgentUrl.Equals(oldUrl, StringComparison.OrdinalIgnoreCase))
        {
            card.AgentUrl = newUrl;
            proxy.CybercardCache = card;
        }
    }

    /// <summary>
    /// Applies a local invite decision (confirm, reject, block, follower) from the authenticated
    /// UI/API and resolves the counterpart's proxy-ID so the response can be delivered.
    /// </summary>
    public async Task<InviteDecisionResult> ApplyInviteDecisionAsync(InviteResponseDto response, CancellationToken cancellationToken = default)
    {
        // Throws only for a null response.
        ArgumentNullException.ThrowIfNull(response);

        // response.ProxyId is the id ReceiveInviteAsync returned when it created the pending
        // proxy.
        var proxy = await _proxies.GetByIdAsync(response.ProxyId, cancellationToken);
        if (proxy is null)
        {
            return new InviteDecisionResult(InviteDecisionStatus.ProxyNotFound, $"Invite with ID '{response.ProxyId}' not found");
        }

        // Only Pending proxies, those created by ReceiveInviteAsync, can be decided. Repeating a
        // decision returns AlreadyResponded with the current status.
        if (proxy.Status != ProxyStatus.Pending)
        {
            return new InviteDecisionResult(InviteDecisionStatus.AlreadyResponded, $"Invite already responded with status '{proxy.Status}'");
        }

        // Resolve the local sender agent (the Yang whose proxy points at us)
        var senderAgent = await _agents.GetByUrlAsync(proxy.AgentUrl, cancellationToken);
        // ReceiveInviteAsync creates a record for unknown senders, so a proxy created there
        // normally finds its sender here.
        if (senderAgent is null)
        {
            return new InviteDecisionResult(InviteDecisionStatus.SenderNotFound, $"Sender agent '{proxy.AgentUrl}' not found");
        }

        // Resolve the local receiver agent
        var receiverAgent = await _agents.GetByIdAsync(proxy.AgentId, cancellationToken);
        // The receiver is the agent that owns the proxy, found by AgentId.
        if (receiverAgent is null)
        {
            return new InviteDecisionResult(InviteDecisionStatus.ReceiverNotFound, $"Receiver agent with ID '{proxy.AgentId}' not found");
        }

        // Each branch saves the new status before looking up the counterpart's proxy. A lookup
        // that finds nothing still returns Ok, with Guid.Empty as that id. The result echoes
        // response.RelationType, while Confirm is always given Common.
        switch (response.Decision)
        {
            case "confirm":
                // Only confirm tries the ConversationId match; the other branches match by URL
                // alone.
                proxy.Confirm(RelationType.Common);
                await _proxies.UpdateAsync(proxy, cancellationToken);
                var senderProxyId = await ResolveSenderProxyIdAsync(senderAgent, receiverAgent, proxy, cancellationToken);
                return new InviteDecisionResult(InviteDecisionStatus.Ok, null, senderAgent.AgentUrl, senderProxyId, receiverAgent.AgentUrl, "confirm", response.RelationType.Value);
            // Reject stores only the status; the Common relation added with the invite stays
            // untouched, as it does for block and follower.
            case "reject":
                proxy.Status = ProxyStatus.Rejected;
                await _proxies.UpdateAsync(proxy, cancellationToken);
                var rejectProxyId = await ResolveSenderProxyByUrlAsync(senderAgent, receiverAgent, cancellationToken);
                return new InviteDecisionResult(InviteDecisionStatus.Ok, null, senderAgent.AgentUrl, rejectProxyId, receiverAgent.AgentUrl, "reject", response.RelationType.Value);
            case "block":
                proxy.Status = ProxyStatus.Blocked;
                await _proxies.UpdateAsync(proxy, cancellationToken);
                var blockProxyId = await ResolveSenderProxyByUrlAsync(senderAgent, receiverAgent, cancellationToken);
                return new InviteDecisionResult(InviteDecisionStatus.Ok, null, senderAgent.AgentUrl, blockProxyId, receiverAgent.AgentUrl, "block", response.RelationType.Value);
            case "follower":
                proxy.Status = ProxyStatus.Follower;
                await _proxies.UpdateAsync(proxy, cancellationToken);
                var followerProxyId = await ResolveSenderProxyByUrlAsync(senderAgent, receiverAgent, cancellationToken);
                return new InviteDecisionResult(InviteDecisionStatus.Ok, null, senderAgent.AgentUrl, followerProxyId, receiverAgent.AgentUrl, "follower", response.RelationType.Value);
            default:
                // Decisions are matched exactly and in lowercase; an unmatched value leaves the
                // proxy Pending and unsaved.
                return new InviteDecisionResult(InviteDecisionStatus.UnknownDecision, $"Unknown decision: {response.Decision}. Allowed: confirm, reject, block, follower");
        }
    }

    // -------------------------------------------------------------------------
    // General-purpose helpers
    // -------------------------------------------------------------------------

    private async Task<ProxyEntity?> FindSentProxyByTargetUrlAsync(string targetUrl, CancellationToken cancellationToken)
    {
        // Returns the first Sent proxy to the URL, ignoring case, scanning agents in GetAllAsync
        // order; null if there is none.
        var agents = await _agents.GetAllAsync(cancellationToken);
        foreach (var agent in agents)
        {
            var proxies = await _proxies.GetByAgentIdAsync(agent.Id, 0, int.MaxValue, cancellationToken);
            var match = proxies.FirstOrDefault(p => p.Status == ProxyStatus.Sent &&
                                                   string.Equals(p.AgentUrl, targetUrl, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match;
            }
        }
        return null;
    }

    /// <summary>
    /// Resolves the proxy-ID that the Yin's agent has for the Yang,
    /// by matching the proxy's ConversationId against the Yin's proxies.
    /// </summary>
    private async Task<Guid> ResolveSenderProxyIdAsync(
        Agent senderAgent,
        Agent receiverAgent,
        ProxyEntity receiverProxy,
        CancellationToken cancellationToken)
    {
        // The conversation id, set from the invite callback, is tried first against the sender
        // agent's proxies.
        if (receiverProxy.ConversationId.HasValue)
        {
            var match = await _proxies.GetByConversationIdAsync(
                senderAgent.Id, receiverProxy.ConversationId.Value, cancellationToken);
            // A conversation match wins even if the URL lookup would find another proxy.
            if (match is not null)
                return match.Id;
        }

        // Falls back to the sender's proxy pointing at the receiver's URL. With no ConversationId,
        // or no conversation match, the outcome depends on URL alone, and Guid.Empty means neither
        // lookup found anything.
        var fallback = await _proxies.GetByAgentAndTargetAsync(senderAgent.Id, receiverAgent.AgentUrl, cancellationToken);
        return fallback?.Id ?? Guid.Empty;
    }

    /// <summary>
    /// Resolves the proxy-ID the Yin's agent has for the Yang via URL match only.
    /// Used for reject/block/follower where conversation ID may not be set.
    /// </summary>
    private async Task<Guid> ResolveSenderProxyByUrlAsync(
        Agent senderAgent,
        Agent receiverAgent,
        CancellationToken cancellationToken)
    {
        // Looks up the sender agent's proxy keyed by the receiver's URL, with no conversation
        // check.
        var match = await _proxies.GetByAgentAndTargetAsync(senderAgent.Id, receiverAgent.AgentUrl, cancellationToken);
        // Guid.Empty signals that the sender holds no proxy for the receiver.
        return match?.Id ?? Guid.Empty;
    }

    /// <summary>
    /// Returns the explicit <paramref name="cybercardDid"/> if provided and valid;
    /// otherwise derives a DID from <paramref name="publicKey"/> via
    /// <see cref="DidGenerator.FromPublicKeyOrDefault"/>.
    /// </summary>
    internal static string ResolveCounterpartyDid(string? cybercardDid, string? publicKey)
    {
        // A non-blank DID is used only if DidGenerator accepts it; an invalid one is dropped, and
        // the DID is derived from the key.
        if (!string.IsNullOrWhiteSpace(cybercardDid) && DidGenerator.IsValid(cybercardDid))
            return cybercardDid;

        // The derivation is also what runs when both arguments are null, as in
        // ReceiveResponseAsync with no cached card.
        return DidGenerator.FromPublicKeyOrDefault(publicKey);
    }

    /// <summary>
    /// Builds a <see cref="Cybercard"/> entity from a <see cref="CybercardDto"/> wire-format DTO,
    /// preserving all fields including the optional DID.
    /// </summary>
    internal static Cybercard BuildCybercardFromDto(CybercardDto? dto)
    {
        // A null DTO yields a default Cybercard, which VerifyCybercard in ReceiveInviteAsync never
        // sees because a blank signature fails first.
        if (dto is null)
            return new Cybercard();

        try
        {
            // Use JSON round-trip to preserve all fields exactly
            var json = JsonSerializer.Serialize(dto);
            // Copies every property whose JSON name matches between DTO and entity, so Signature,
            // Did, Version and Properties are carried over when the names line up.
            return JsonSerializer.Deserialize<Cybercard>(json) ?? new Cybercard();
        }
        catch
        {
            // Fall back to a minimal entity if round-trip fails
            return new Cybercard
            {
                AgentUrl = dto.AgentUrl,
                PrincipalName = dto.PrincipalName,
                PrincipalType = dto.PrincipalType,
                PublicKey = dto.PublicKey,
            };
        }
    }
}
