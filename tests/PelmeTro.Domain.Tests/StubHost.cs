/*
 * Builds one InMemoryDatabase and wires every in-memory repository, the file store and the real
 * HandshakeEngine, ExportService and ImportService over it. All services therefore see the same
 * rows: an agent stored through Agents is what Export exports and what Import treats as a
 * duplicate. Database, Crypto and Notifications are created by property initializers, which run
 * before the constructor body. That is why they already exist when the constructor passes them on.
 * AddAgentAsync stores signed local agents, and CardOf reads an agent's stored card back as its
 * wire DTO.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Services;
using PelmeTro.Shared;
using PelmeTro.Stubs;

namespace PelmeTro.Domain.Tests;

/// <summary>
/// The real services over one set of in-memory stand-ins, joined as a host joins them.
/// </summary>
internal sealed class StubHost
{
    public StubHost()
    {
        Agents = new InMemoryAgentRepository(Database);
        Proxies = new InMemoryProxyRepository(Database);
        Messages = new InMemoryMessageRepository(Database);
        Rooms = new InMemoryRoomRepository(Database);
        Files = new InMemoryFileRepository(Database);
        FileStore = new InMemoryFileStore(Database);
        // One localizer is shared by export and import, so both report errors from the same server
        // strings.
        var localizer = ServerStringsLocalizer.CreateLocalizer();
        Handshake = new HandshakeEngine(Agents, Proxies, Crypto, Notifications, NullLogger<HandshakeEngine>.Instance);
        Export = new ExportService(Agents, Messages, Rooms, Files, FileStore, localizer);
        Import = new ImportService(Agents, Messages, Rooms, Files, FileStore, localizer);
    }

    public InMemoryDatabase Database { get; } = new();
    public CryptoService Crypto { get; } = new();
    public RecordingNotifications Notifications { get; } = new();
    public InMemoryAgentRepository Agents { get; }
    public InMemoryProxyRepository Proxies { get; }
    public InMemoryMessageRepository Messages { get; }
    public InMemoryRoomRepository Rooms { get; }
    public InMemoryFileRepository Files { get; }
    public InMemoryFileStore FileStore { get; }
    public HandshakeEngine Handshake { get; }
    public ExportService Export { get; }
    public ImportService Import { get; }

    /// <summary>
    /// Stores a local agent with a new key pair and a cybercard signed by it.
    /// </summary>
    public async Task<Agent> AddAgentAsync(string name, string url)
    {
        // The DID is derived from this public key, and the card carries the same key, so the
        // card's signature can be checked against the agent's DID.
        var (publicKey, privateKey) = Crypto.GenerateKeyPair();
        var agent = new Agent
        {
            Id = Guid.NewGuid(),
            Name = name,
            AgentUrl = url,
            Did = DidGenerator.FromPublicKey(publicKey),
            PublicKey = publicKey,
            PrivateKeyEncrypted = privateKey,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        var card = new Cybercard { AgentUrl = url, Did = agent.Did, PrincipalName = name, PublicKey = publicKey };
        // The extra property is set before signing, so the signature covers it. Fields changed
        // after this call are not covered.
        card.SetProperty("motto", "hello");
        Crypto.SignCybercard(card, privateKey);
        agent.Cybercard = card;
        // The repository refuses an id that already exists; a new Guid each call avoids that for
        // repeated agents.
        await Agents.AddAsync(agent);
        return agent;
    }

    /// <summary>
    /// The agent's stored card in its wire form.
    /// </summary>
    public static CybercardDto CardOf(Agent agent) => JsonSerializer.Deserialize<CybercardDto>(agent.CybercardJson)!;
}
