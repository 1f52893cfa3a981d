/*
 * Runs AgentOrchestrator against a StubHost's in-memory database, an InMemoryDidRegistry and the
 * host's RecordingNotifications, and checks agent info, DDO publishing and mode switching. xUnit
 * creates a new instance of the class for each test, so every test starts from an empty host and
 * registry. SetUpAsync then stores Alice before anything else runs. The last test checks that a
 * refused mode leaves the registry, the settings and the notification list all untouched.
 */
using System.Text.Json;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;
using PelmeTro.Domain.Services;
using PelmeTro.Stubs;

namespace PelmeTro.Domain.Tests;

public class AgentOrchestratorTests
{
    private readonly StubHost _host = new();
    private readonly InMemoryDidRegistry _registry = new();

    private async Task<(Agent Alice, AgentOrchestrator Orchestrator)> SetUpAsync()
    {
        var alice = await _host.AddAgentAsync("Alice", "https://alice.example/agent");
        return (alice, new AgentOrchestrator(new InMemoryDataStore(_host.Database), _registry, _host.Notifications, "http://localhost:5000"));
    }

    [Fact]
    public async Task AgentInfo_HasItsMode_AndPublishingPutsTheAgentUrlFirst()
    {
        var (alice, orchestrator) = await SetUpAsync();

        var info = await orchestrator.GetAgentInfoAsync(alice.Did);
        await orchestrator.PublishDdoAsync(alice.Did);

        Assert.Equal(("Alice", AgentOrchestrator.ModeAutonomous), (info!.Name, info.Mode));
        // The DDO only exists after PublishDdoAsync, so this reads what publishing wrote: its
        // first endpoint must be Alice's own URL.
        Assert.Equal(alice.AgentUrl, (await _registry.GetDdoAsync(alice.Did))!.ServiceEndpoints[0].Url);
    }

    [Fact]
    public async Task SwitchToIntegrated_PublishesTheHubInvokeUrl_StoresTheMode_AndNotifies()
    {
        var (alice, orchestrator) = await SetUpAsync();

        // The mode name is padded and capitalised, so the test expects the orchestrator to trim it
        // and to accept it regardless of case.
        await orchestrator.SwitchModeAsync(alice.Did, " Integrated ");

        var endpoint = (await _registry.GetDdoAsync(alice.Did))!.ServiceEndpoints.Single().Url;
        Assert.True(A2AAddressing.IsInvokeUrl(endpoint));
        Assert.StartsWith("http://localhost:5000/api/hub/agent/", endpoint);
        Assert.Equal(AgentOrchestrator.ModeIntegrated, (await orchestrator.GetAgentInfoAsync(alice.Did))!.Mode);
        var notification = _host.Notifications.Sent.Single();
        Assert.Equal("agent.mode.changed", notification.EventName);
        // The payload is JSON, and its Message property must mention the new mode in lower case.
        Assert.Contains("integrated", JsonDocument.Parse(notification.PayloadJson).RootElement.GetProperty("Message").GetString());
    }

    [Fact]
    public async Task UnknownMode_ThrowsItsLocalizedMessage_AndChangesNothing()
    {
        var (alice, orchestrator) = await SetUpAsync();

        var ex = await Assert.ThrowsAsync<ArgumentException>(() => orchestrator.SwitchModeAsync(alice.Did, "hybrid"));

        Assert.Contains("'hybrid'", ex.Message);
        // Contains no resource key prefix, so the text is the localized message and not the key of
        // a missing string.
        Assert.DoesNotContain("AgentMode.", ex.Message);
        // Null here means the refused switch published nothing. The next two checks mean no
        // setting was stored and no notification was sent.
        Assert.Null(await _registry.GetDdoAsync(alice.Did));
        Assert.Empty(alice.Settings);
        Assert.Empty(_host.Notifications.Sent);
    }
}
