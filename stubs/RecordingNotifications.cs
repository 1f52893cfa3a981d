// In-memory stand-in for the host application's notification client and notification port:
// it records what it is given instead of sending it.
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Models;

namespace PelmeTro.Stubs;

/// <summary>
/// Keeps every notification and proxy status change, so a caller can see them.
/// </summary>
public sealed class RecordingNotifications : INotificationSender, INotificationPort
{
    public List<AgentNotification> Sent { get; } = new();
    public List<string> ProxyStatusChanges { get; } = new();

    public Task<bool> SendNotificationAsync(AgentNotification notification, CancellationToken cancellationToken = default)
    {
        Sent.Add(notification);
        return Task.FromResult(true);
    }

    public void ProxyStatusChanged(string agentUrl) => ProxyStatusChanges.Add(agentUrl);
}
