using PelmeTro.Domain.Models;

namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Port for sending event notification to agents (used by API layer).
/// Implementation (HTTP client to NotificationProcessor) is in Infrastructure.
/// </summary>
public interface INotificationSender
{
    /// <summary>
    /// Send event notification to a single agent and return success.
    /// </summary>
    Task<bool> SendNotificationAsync(AgentNotification notification, CancellationToken cancellationToken = default);
}
