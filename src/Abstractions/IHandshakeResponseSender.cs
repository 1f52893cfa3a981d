using PelmeTro.Contracts;

namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Domain port: send a handshake response to another agent (POST {senderUrl}/inbox/handshake/response).
/// Implemented by HandshakeNotifyClientAdapter.
/// </summary>
public interface IHandshakeResponseSender
{
    /// <summary>
    /// Posts the callback to senderUrl so the inviting agent learns the decision.
    /// </summary>
    Task SendResponseAsync(
        string senderUrl,
        AgentResponseCallbackDto callback,
        CancellationToken cancellationToken = default);
}
