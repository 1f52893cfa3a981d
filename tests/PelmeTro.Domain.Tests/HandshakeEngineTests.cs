/*
 * Drives the handshake engine on a StubHost through invites, invite decisions, responses, relation
 * requests and responses, and URI changes. It also tests URL matching in Agent.GetProxy.
 * RemoteInviteAsync places Alice on a separate host, so only her signed card reaches _host.
 * LocalInviteAsync stores both agents on _host and gives Alice a Sent proxy before Bob receives
 * the invite. That lets the engine link Bob's new Pending proxy to Alice's through the shared
 * conversation id. Results are always read back through the _host repositories, not from the
 * returned objects.
 */
using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Tests;

public class HandshakeEngineTests
{
    private const string AliceUrl = "https://alice.example/agent";
    private const string BobUrl = "https://bob.example/agent";

    /// <summary>
    /// This is a fresh host for each test. Within a test, the helpers and the assertions share it.
    /// </summary>
    private readonly StubHost _host = new();

    /// <summary>
    /// Bob is local; Alice is a remote agent whose signed card arrives with the invite.
    /// </summary>
    private async Task<(Agent Bob, AgentInviteCallbackDto Invite)> RemoteInviteAsync()
    {
        var bob = await _host.AddAgentAsync("Bob", BobUrl);
        // Alice lives on her own StubHost and is therefore absent from _host. The refusal test
        // depends on this when it checks that no sender was stored.
        var alice = await new StubHost().AddAgentAsync("Alice", AliceUrl);
        // The conversation id is random, so no Sent proxy on _host matches it.
        return (bob, new AgentInviteCallbackDto(AliceUrl, BobUrl, StubHost.CardOf(alice), Guid.NewGuid()));
    }

    /// <summary>
    /// Both agents are local; Alice's Sent proxy and Bob's Pending one share a conversation.
    /// </summary>
    private async Task<(ProxyAgent AliceProxy, ProxyAgent BobProxy)> LocalInviteAsync()
    {
        var alice = await _host.AddAgentAsync("Alice", AliceUrl);
        var bob = await _host.AddAgentAsync("Bob", BobUrl);
        // Alice's Sent proxy must exist before the invite arrives. The decision result can then
        // name it through the conversation id.
        var aliceProxy = new ProxyAgent { Id = Guid.NewGuid(), AgentId = alice.Id, AgentUrl = BobUrl, Status = ProxyStatus.Sent, ConversationId = Guid.NewGuid() };
        await _host.Proxies.AddAsync(aliceProxy);
        var result = await _host.Handshake.ReceiveInviteAsync(new AgentInviteCallbackDto(AliceUrl, BobUrl, StubHost.CardOf(alice), aliceProxy.ConversationId));
        // A successful invite is expected to return the new proxy's id, so ProxyId is dereferenced
        // without a check.
        return (aliceProxy, (await _host.Proxies.GetByIdAsync(result.ProxyId!.Value))!);
    }

    [Fact]
    public async Task ValidInvite_StoresPendingProxy_SenderRecord_AndNotifies()
    {
        var (bob, invite) = await RemoteInviteAsync();

        var result = await _host.Handshake.ReceiveInviteAsync(invite);

        Assert.Equal(ReceiveInviteStatus.Ok, result.Status);
        var proxy = (await _host.Proxies.GetByIdAsync(result.ProxyId!.Value))!;
        Assert.Equal((bob.Id, ProxyStatus.Pending, invite.ConversationId), (proxy.AgentId, proxy.Status, proxy.ConversationId));
        Assert.Equal(RelationType.Common.Value, proxy.IncomingRelations.Single().Type);
        var sender = (await _host.Agents.GetByUrlAsync(AliceUrl))!;
        // The sender's card is cached with its DID and its properties, including the motto the
        // card was created with.
        Assert.Equal((invite.FromCybercard.Did, "hello"), (sender.Did, sender.Cybercard.GetProperty<string>("motto")));
        // Exactly one proxy-status notification is expected, keyed by the inviter's URL.
        Assert.Equal(new[] { AliceUrl }, _host.Notifications.ProxyStatusChanges);
    }

    [Fact]
    public async Task BadInvites_AreRefused_AndARepeatStaysPending()
    {
        var (_, invite) = await RemoteInviteAsync();
        // Bob's own card is given Alice's signature, producing a card whose signature does not
        // match its contents.
        var tampered = StubHost.CardOf((await _host.Agents.GetByUrlAsync(BobUrl))!);
        tampered.Signature = invite.FromCybercard.Signature;

        Assert.Equal(ReceiveInviteStatus.InvalidSignature, (await _host.Handshake.ReceiveInviteAsync(invite with { FromCybercard = tampered })).Status);
        Assert.Equal(ReceiveInviteStatus.TargetNotFound, (await _host.Handshake.ReceiveInviteAsync(invite with { ToAgentUrl = "https://nobody.example" })).Status);
        // Neither refused invite may leave a stored record of the sender.
        Assert.Null(await _host.Agents.GetByUrlAsync(AliceUrl));
        await _host.Handshake.ReceiveInviteAsync(invite);
        // The first valid invite creates the Pending proxy. Sending the identical invite again
        // must not create a second one.
        Assert.Equal(ReceiveInviteStatus.AlreadyPending, (await _host.Handshake.ReceiveInviteAsync(invite)).Status);
    }

    [Fact]
    public async Task ConfirmedInvite_IsMutual_AndNamesTheInvitersProxyThroughTheConversation()
    {
        var (aliceProxy, bobProxy) = await LocalInviteAsync();

        // The decision targets Bob's Pending proxy, which was created from the invite.
        var result = await _host.Handshake.ApplyInviteDecisionAsync(new InviteResponseDto(bobProxy.Id, "confirm", RelationType.Common));

        // The result names the inviter's URL, her Sent proxy found via the conversation id, the
        // responder's URL, the decision, and the relation type value "common".
        Assert.Equal(new InviteDecisionResult(InviteDecisionStatus.Ok, null, AliceUrl, aliceProxy.Id, BobUrl, "confirm", "common"), result);
        Assert.Equal(ProxyStatus.Mutual, (await _host.Proxies.GetByIdAsync(bobProxy.Id))!.Status);
    }

    [Fact]
    public async Task UnknownOrRepeatedDecisions_AreRefused()
    {
        var (_, bobProxy) = await LocalInviteAsync();

        // An unrecognised decision string is refused and leaves the proxy Pending, so the reject
        // that follows still applies.
        Assert.Equal(InviteDecisionStatus.UnknownDecision, (await _host.Handshake.ApplyInviteDecisionAsync(new InviteResponseDto(bobProxy.Id, "maybe", RelationType.Common))).Status);
        await _host.Handshake.ApplyInviteDecisionAsync(new InviteResponseDto(bobProxy.Id, "reject", RelationType.Common));
        // Once a reject has been applied, a later confirm on the same proxy is refused.
        Assert.Equal(InviteDecisionStatus.AlreadyResponded, (await _host.Handshake.ApplyInviteDecisionAsync(new InviteResponseDto(bobProxy.Id, "confirm", RelationType.Common))).Status);
    }

    [Fact]
    public async Task Response_MakesTheSentProxyMutual_Once()
    {
        var (aliceProxy, _) = await LocalInviteAsync();
        // The response names Alice's Sent proxy by its id, and Bob as the responding URL.
        var response = new AgentResponseCallbackDto(aliceProxy.Id, "confirm", BobUrl);

        Assert.Equal(ReceiveResponseStatus.Ok, (await _host.Handshake.ReceiveResponseAsync(response)).Status);
        Assert.Equal(ProxyStatus.Mutual, (await _host.Proxies.GetByIdAsync(aliceProxy.Id))!.Status);
        // Replaying the same response is refused once the proxy is Mutual.
        Assert.Equal(ReceiveResponseStatus.AlreadyResponded, (await _host.Handshake.ReceiveResponseAsync(response)).Status);
    }

    [Fact]
    public async Task RelationRequest_AddsAPendingIncomingRelation_AndTheResponseConfirmsIt()
    {
        var (_, bobProxy) = await LocalInviteAsync();
        var remoteId = Guid.NewGuid();

        var request = await _host.Handshake.ReceiveRelationRequestAsync(new RelationRequestCallbackDto(AliceUrl, BobUrl, "colleague", remoteId));
        // The relation is selected by type because Bob's proxy already holds the "common" relation
        // from the invite.
        var relation = (await _host.Proxies.GetByIdAsync(bobProxy.Id))!.IncomingRelations.Single(r => r.Type == "colleague");
        // The response refers to the relation by Bob's local id, not by the remote id sent in the
        // request.
        var response = await _host.Handshake.ReceiveRelationResponseAsync(new RelationResponseCallbackDto(AliceUrl, relation.Id, "confirm"));

        Assert.Equal((RelationRequestStatus.Ok, RelationStatus.Pending, remoteId), (request.Status, relation.Status, relation.RemoteRelationId));
        Assert.Equal(RelationResponseStatus.Ok, response.Status);
        Assert.Equal(RelationStatus.Confirmed, (await _host.Proxies.GetByIdAsync(bobProxy.Id))!.FindRelation(relation.Id)!.Status);
        // A response naming an unknown relation id is refused.
        Assert.Equal(RelationResponseStatus.RelationNotFound, (await _host.Handshake.ReceiveRelationResponseAsync(new RelationResponseCallbackDto(AliceUrl, Guid.NewGuid(), "confirm"))).Status);
    }

    [Fact]
    public void GetProxy_TellsApartAgentsOnOneHostByPort()
    {
        // A bare Agent is used, so GetProxy is tested without any repository.
        var agent = new Agent();
        agent.AddProxy(new ProxyAgent { AgentUrl = "http://localhost:5001/agent" });
        agent.AddProxy(new ProxyAgent { AgentUrl = "http://localhost:5002/agent" });

        // The host name is matched case-insensitively, but the port must still distinguish two
        // agents on localhost.
        Assert.Equal("http://localhost:5002/agent", agent.GetProxy("http://LOCALHOST:5002/agent")!.AgentUrl);
    }

    [Fact]
    public async Task UriChange_RenamesProxies_CachedCards_AndTheLocalAgent()
    {
        var (_, bobProxy) = await LocalInviteAsync();
        const string newUrl = "https://alice.example/v2";

        var updated = await _host.Handshake.ApplyUriChangeAsync(new AgentUriChangeDto(AliceUrl, newUrl));

        var proxy = (await _host.Proxies.GetByIdAsync(bobProxy.Id))!;
        var alice = (await _host.Agents.GetByUrlAsync(newUrl))!;
        // Exactly one record is reported as updated. Both the proxy URL and the URL in its cached
        // card move to the new address.
        Assert.Equal((1, newUrl, newUrl), (updated, proxy.AgentUrl, proxy.CybercardCache.AgentUrl));
        // The locally stored Alice agent's own card is renamed as well.
        Assert.Equal(newUrl, alice.Cybercard.AgentUrl);
    }
}
