// A host as a caller writes it: the library's real services over the in-memory stand-ins in stubs/.
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Export;
using PelmeTro.Domain.Services;
using PelmeTro.Shared;
using PelmeTro.Shared.Enums;
using PelmeTro.Stubs;

var crypto = new CryptoService();
var localizer = ServerStringsLocalizer.CreateLocalizer();
var notifications = new RecordingNotifications();
var database = new InMemoryDatabase();
var agents = new InMemoryAgentRepository(database);
var proxies = new InMemoryProxyRepository(database);
var handshake = new HandshakeEngine(agents, proxies, crypto, notifications, NullLogger<HandshakeEngine>.Instance);

// 1. Sign-up of two local agents; the first sends an invite, which the host records as a Sent proxy.
var alice = await SignUpAsync("Alice", "https://alice.example/agent");
var bob = await SignUpAsync("Bob", "https://bob.example/agent");
var invite = new ProxyAgent { Id = Guid.NewGuid(), AgentId = alice.Id, AgentUrl = bob.AgentUrl, Status = ProxyStatus.Sent, ConversationId = Guid.NewGuid(), CreatedAt = DateTime.UtcNow };
await proxies.AddAsync(invite);
Console.WriteLine($"1. {alice.Name} ({alice.Did}) sent an invite to {bob.Name} ({bob.Did})");

// 2. Bob receives and accepts the invite; the host delivers the decision back to Alice.
var card = JsonSerializer.Deserialize<CybercardDto>(alice.CybercardJson)!;
var received = await handshake.ReceiveInviteAsync(new AgentInviteCallbackDto(alice.AgentUrl, bob.AgentUrl, card, invite.ConversationId));
var decision = await handshake.ApplyInviteDecisionAsync(new InviteResponseDto(received.ProxyId!.Value, "confirm", RelationType.Common));
var response = await handshake.ReceiveResponseAsync(new AgentResponseCallbackDto(decision.SenderProxyId, decision.Decision!, decision.ReceiverUrl));
var aliceStatus = (await proxies.GetByIdAsync(invite.Id))!.Status;
var bobStatus = (await proxies.GetByIdAsync(received.ProxyId.Value))!.Status;
Console.WriteLine($"2. Invite {received.Status}, decision {decision.Status}, response {response.Status}: {alice.Name}'s proxy is {aliceStatus}, {bob.Name}'s is {bobStatus}");

// 3. Backup of Alice, restored into a fresh, empty store.
var export = new ExportService(agents, new InMemoryMessageRepository(database), new InMemoryRoomRepository(database),
    new InMemoryFileRepository(database), new InMemoryFileStore(database), localizer);
await File.WriteAllBytesAsync(ExportFormat.BackupFileName, await export.ExportAgentAsync(alice.Id));
var fresh = new InMemoryDatabase();
var import = new ImportService(new InMemoryAgentRepository(fresh), new InMemoryMessageRepository(fresh), new InMemoryRoomRepository(fresh),
    new InMemoryFileRepository(fresh), new InMemoryFileStore(fresh), localizer);
var imported = await import.ImportAgentAsync(await File.ReadAllBytesAsync(ExportFormat.BackupFileName));
Console.WriteLine(imported.Success
    ? $"3. Exported to {Path.GetFullPath(ExportFormat.BackupFileName)}; imported {imported.AgentName} with {fresh.Proxies.Count} proxy and {fresh.Agents.Count - 1} contact"
    : $"3. Import failed: {imported.ErrorCode} {imported.Message}");

// 4. The imported agent goes behind the hub on this machine.
var orchestrator = new AgentOrchestrator(new InMemoryDataStore(fresh), new InMemoryDidRegistry(), notifications, "http://localhost:5000", localizer);
var ddo = await orchestrator.SwitchModeAsync(alice.Did, AgentOrchestrator.ModeIntegrated);
var info = await orchestrator.GetAgentInfoAsync(alice.Did);
Console.WriteLine($"4. {info!.Name} is {info.Mode}; published DDO endpoint: {ddo!.ServiceEndpoints[0].Url}");

// 5. A bearer token for the imported agent, read back and checked against its public key.
var restored = fresh.Agents.Single(a => a.Id == imported.AgentId);
var auth = new EcdsaAuthPort(crypto);
var token = auth.IssueToken(restored.Did, restored.AgentUrl, restored.Name, restored.PrivateKeyEncrypted);
var claims = auth.TryParseClaims(token)!;
Console.WriteLine($"5. Token for {claims.Name} ({claims.AgentUrl}) expires {DateTimeOffset.FromUnixTimeSeconds(claims.ExpiresAt):u}; signature valid: {auth.VerifySignature(token, restored.PublicKey)}");

// The host's sign-up: a key pair and a signed cybercard. This example keeps the key unencrypted.
async Task<Agent> SignUpAsync(string name, string url)
{
    var (publicKey, privateKey) = crypto.GenerateKeyPair();
    var did = DidGenerator.FromPublicKey(publicKey);
    var cybercard = new Cybercard { AgentUrl = url, Did = did, PrincipalName = name, PublicKey = publicKey };
    crypto.SignCybercard(cybercard, privateKey);
    var agent = new Agent { Id = Guid.NewGuid(), Name = name, AgentUrl = url, Did = did, PublicKey = publicKey, PrivateKeyEncrypted = privateKey, Cybercard = cybercard, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
    await agents.AddAsync(agent);
    return agent;
}
