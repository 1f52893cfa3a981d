/*
 * Looks up stored agents and turns each one's cybercard into a DDO whose primary endpoint depends
 * on the agent's mode: either the agent's own URL or an invoke path on a hub. GetAgentInfoAsync
 * and PublishDdoAsync read the mode from the agent's settings. SwitchModeAsync validates a
 * requested mode, publishes the rebuilt DDO to the DID registry, stores the mode and DDO on the
 * agent, and then sends a mode-changed notification. All three return null for a missing agent,
 * and the two publishing paths also return null for an agent with a blank DID.
 */
using System.Text.Json;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Models;
using PelmeTro.Shared;
using Microsoft.Extensions.Localization;

namespace PelmeTro.Domain.Services;

public sealed class AgentOrchestrator : IAgentOrchestrator
{
    public const string ModeAutonomous = "autonomous";
    public const string ModeIntegrated = "integrated";
    public const string AgentModeSettingKey = "agentMode";

    /// <summary>
    /// The {did} placeholder is replaced with the escaped DID, and the result is appended to the
    /// hub base URL after its trailing slashes are trimmed.
    /// </summary>
    private const string HubInvokePathTemplate = "/api/hub/agent/{did}/invoke";

    private readonly IDataStore _dataStore;
    private readonly IDidRegistry _didRegistry;
    private readonly INotificationSender _notifications;
    /// <summary>
    /// Optional; when it is null or blank, integrated mode falls back to the agent's own URL.
    /// </summary>
    private readonly string? _hubBaseUrl;
    private readonly IStringLocalizer<ServerStrings> _localizer;

    public AgentOrchestrator(
        IDataStore dataStore,
        IDidRegistry didRegistry,
        INotificationSender notifications,
        string? hubBaseUrl = null,
        IStringLocalizer<ServerStrings>? localizer = null)
    {
        _dataStore = dataStore;
        _didRegistry = didRegistry;
        _notifications = notifications;
        _hubBaseUrl = hubBaseUrl;
        // Without an injected localizer a default one is created, so the error and notification
        // texts below still have one to resolve against.
        _localizer = localizer ?? ServerStringsLocalizer.CreateLocalizer();
    }

    public async Task<AgentInfo?> GetAgentInfoAsync(string did, CancellationToken cancellationToken = default)
    {
        var agent = await _dataStore.LoadAgentAsync(did, cancellationToken);
        if (agent is null)
        {
            return null;
        }

        return new AgentInfo(agent.Id, agent.Name, agent.Did, agent.AgentUrl, agent.Type.Value, GetCurrentMode(agent));
    }

    public async Task<DdoModel?> PublishDdoAsync(string did, CancellationToken cancellationToken = default)
    {
        var agent = await _dataStore.LoadAgentAsync(did, cancellationToken);
        if (agent is null || string.IsNullOrWhiteSpace(agent.Did))
        {
            return null;
        }

        var ddo = BuildDdoForMode(agent, GetCurrentMode(agent));

        await _didRegistry.PublishDdoAsync(ddo, cancellationToken);
        return ddo;
    }

    public async Task<DdoModel?> SwitchModeAsync(string did, string newMode, CancellationToken cancellationToken = default)
    {
        // Validation runs before the agent is loaded, so an invalid mode throws ArgumentException
        // even for an unknown DID.
        var targetMode = NormalizeMode(newMode);
        var agent = await _dataStore.LoadAgentAsync(did, cancellationToken);

        if (agent is null || string.IsNullOrWhiteSpace(agent.Did))
        {
            return null;
        }

        var ddo = BuildDdoForMode(agent, targetMode);
        // The DDO is published before the agent is saved; if publishing throws, the stored mode
        // and DDO are left as they were and no notification is sent.
        await _didRegistry.PublishDdoAsync(ddo, cancellationToken);

        var updatedSettings = agent.Settings;
        // The normalized mode is written into the agent's settings dictionary and assigned back
        // before saving, so later reads through GetCurrentMode see it.
        updatedSettings[AgentModeSettingKey] = targetMode;
        agent.Settings = updatedSettings;
        agent.Ddo = ddo;
        await _dataStore.SaveAgentAsync(agent, cancellationToken);

        await _notifications.SendNotificationAsync(CreateModeChangedNotification(agent, targetMode), cancellationToken);

        return ddo;
    }

    private DdoModel BuildDdoForMode(Agent agent, string newMode)
    {
        var ddo = DdoMapper.ToDdoModel(agent.Cybercard);

        // Modes are compared lower-cased; both callers here already pass lowercase values from
        // NormalizeMode or GetCurrentMode.
        switch (newMode.ToLowerInvariant())
        {
            case ModeAutonomous:
                // Fallback endpoints from the cybercard mapping are dropped before the primary
                // endpoint is set.
                ddo.ServiceEndpoints.RemoveAll(e => e.Type == "fallback");
                ddo.SetPrimaryEndpoint(agent.AgentUrl);
                break;

            case ModeIntegrated:
                ddo.ServiceEndpoints.RemoveAll(e => e.Type == "fallback");
                if (!string.IsNullOrWhiteSpace(_hubBaseUrl))
                {
                    // Example: with a hub base ending in a slash and the DID did:x:1, the slash is
                    // trimmed and the path becomes /api/hub/agent/did%3Ax%3A1/invoke.
                    var hubEndpoint = _hubBaseUrl.TrimEnd('/') + HubInvokePathTemplate.Replace("{did}", Uri.EscapeDataString(agent.Did));
                    ddo.SetPrimaryEndpoint(hubEndpoint);
                }
                else
                {
                    ddo.SetPrimaryEndpoint(agent.AgentUrl);
                }
                break;

            default:
                throw new ArgumentException(_localizer["AgentMode.Unknown", newMode], nameof(newMode));
        }

        return ddo;
    }

    private AgentNotification CreateModeChangedNotification(Agent agent, string newMode)
    {
        var payloadJson = JsonSerializer.Serialize(new
        {
            Title = _localizer["AgentMode.ChangedTitle"].Value,
            Message = _localizer["AgentMode.ChangedMessage", agent.Name, newMode].Value
        });

        return new AgentNotification(
            string.Empty,
            "agent.mode.changed",
            payloadJson);
    }

    private string NormalizeMode(string mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
        {
            throw new ArgumentException(_localizer["AgentMode.NotSpecified"].Value, nameof(mode));
        }

        // Example: " Integrated " becomes "integrated"; any other value, after trimming and
        // lower-casing, throws.
        var normalized = mode.Trim().ToLowerInvariant();
        return normalized is ModeAutonomous or ModeIntegrated
            ? normalized
            : throw new ArgumentException(_localizer["AgentMode.Unknown", mode].Value, nameof(mode));
    }

    private static string GetCurrentMode(Agent agent)
    {
        // The comparison is case-sensitive, so a missing key or any stored value other than the
        // two lowercase modes reads as autonomous.
        return agent.Settings.TryGetValue(AgentModeSettingKey, out var mode) &&
               (mode == ModeAutonomous || mode == ModeIntegrated)
            ? mode
            : ModeAutonomous;
    }
}
