namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Domain port for cross-layer notifications. Implemented in API; domain calls to trigger outbound sends.
/// </summary>
public interface INotificationPort
{
    /// <summary>
    /// Signals that a proxy's status changed for agentUrl, so outbound sends to it can run.
    /// </summary>
    void ProxyStatusChanged(string agentUrl);
}
