using PelmeTro.Contracts;

namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Registry of DDOs keyed by DID; publishing for an existing DID stores the update.
/// </summary>
public interface IDidRegistry
{
    /// <summary>
    /// Store or update an agent's DDO.
    /// </summary>
    Task PublishDdoAsync(DdoModel ddo, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get an agent's DDO by DID.
    /// </summary>
    Task<DdoModel?> GetDdoAsync(string did, CancellationToken cancellationToken = default);
}
