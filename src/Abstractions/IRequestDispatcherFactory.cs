namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Creates an IRequestHandler for the local agent.
/// </summary>
public interface IRequestDispatcherFactory
{
    /// <summary>
    /// Builds a request handler bound to the local agent.
    /// </summary>
    Task<IRequestHandler> CreateForLocalAgentAsync(
        CancellationToken cancellationToken = default);
}
