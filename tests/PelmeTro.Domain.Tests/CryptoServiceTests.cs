/*
 * Checks that CryptoService signatures over cybercards, DDOs, mailbox messages and export bundles
 * verify only with the signer's public key. Each test signs an object or takes one already signed,
 * verifies it, changes one field, and expects verification to fail. Every test also relies on the
 * signed form covering the field it changes.
 */
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Services;
using PelmeTro.Shared.DTOs;

namespace PelmeTro.Domain.Tests;

public class CryptoServiceTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own CryptoService.
    /// </summary>
    private readonly CryptoService _crypto = new();

    [Fact]
    public async Task Cybercard_VerifiesWithOwnersKeyOnly_AndNotAfterTampering()
    {
        var agent = await new StubHost().AddAgentAsync("Alice", "https://alice.example/agent");
        var card = agent.Cybercard;
        // Only the public half of this second key pair is used, to show that a key other than the
        // owner's is rejected.
        var (otherKey, _) = _crypto.GenerateKeyPair();

        Assert.True(_crypto.VerifyCybercard(card, agent.PublicKey));
        Assert.False(_crypto.VerifyCybercard(card, otherKey));
        // The card from StubHost is expected to be signed already, so changing any property
        // afterwards must break verification.
        card.SetProperty("motto", "changed");
        Assert.False(_crypto.VerifyCybercard(card, agent.PublicKey));
    }

    [Fact]
    public async Task Ddo_FromDdoMapper_VerifiesUntilChanged()
    {
        var agent = await new StubHost().AddAgentAsync("Alice", "https://alice.example/agent");
        var ddo = agent.Cybercard.ToDdoModel();

        // The agent's stored encrypted private key is passed as is, so SignDdo is expected to
        // accept that form.
        _crypto.SignDdo(ddo, agent.PrivateKeyEncrypted);

        // The mapped DDO must carry exactly one EC-type JWK verification method, and
        // Authentication must reference that method by its id.
        Assert.Equal("EC", ddo.VerificationMethod.Single().PublicKeyJwk.GetProperty("kty").GetString());
        Assert.Equal(ddo.VerificationMethod.Single().Id, ddo.Authentication.Single());
        Assert.True(_crypto.VerifyDdo(ddo, agent.PublicKey));
        ddo.SetPrimaryEndpoint("https://elsewhere.example");
        Assert.False(_crypto.VerifyDdo(ddo, agent.PublicKey));
    }

    [Fact]
    public void MailboxMessage_VerifiesUntilContentChanges()
    {
        var (publicKey, privateKey) = _crypto.GenerateKeyPair();
        // The content deliberately contains "|Incoming|" so that a later step can move text across
        // the URL/content boundary.
        var message = new MailboxMessage { ConversationId = Guid.NewGuid(), PartnerAgentUrl = "https://bob.example", Content = "hi|Incoming|there", SentAt = DateTime.UtcNow };

        _crypto.SignMessage(message, privateKey);

        Assert.True(_crypto.VerifyMessage(message, publicKey));
        message.Content = "hi!";
        Assert.False(_crypto.VerifyMessage(message, publicKey));
        (message.PartnerAgentUrl, message.Content) = ("https://bob.example|Incoming|hi", "there");
        Assert.False(_crypto.VerifyMessage(message, publicKey));
    }

    [Fact]
    public void ExportBundle_VerifiesUntilAProxyChanges()
    {
        var (publicKey, privateKey) = _crypto.GenerateKeyPair();
        var bundle = new AgentBundleDto
        {
            AgentId = Guid.NewGuid(),
            ExportedAt = DateTime.UtcNow,
            Agent = new AgentBundleAgentDto { Name = "Alice", PublicKey = publicKey },
            Proxies = { new AgentBundleProxyDto { Id = Guid.NewGuid(), AgentUrl = "https://bob.example" } },
            Messages = { new AgentBundleMessageDto { Id = Guid.NewGuid(), Content = "hi" } }
        };

        _crypto.SignExportBundle(bundle, privateKey);

        Assert.True(_crypto.VerifyExportBundle(bundle, publicKey));
        // The proxy URL inside the nested list must be part of the signed bundle content.
        bundle.Proxies[0].AgentUrl = "https://mallory.example";
        Assert.False(_crypto.VerifyExportBundle(bundle, publicKey));
    }
}
