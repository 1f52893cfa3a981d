/*
 * A single async entry point that turns an IncomingRequest into an AgentRequestResult.
 */
using PelmeTro.Domain.Models;

namespace PelmeTro.Domain.Abstractions;

public interface IRequestHandler
{
    Task<AgentRequestResult> HandleRequestAsync(
        IncomingRequest request,
        CancellationToken cancellationToken = default);
}
