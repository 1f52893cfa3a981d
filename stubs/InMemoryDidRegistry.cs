// In-memory stand-in for the host application's DID registry.
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;

namespace PelmeTro.Stubs;

/// <summary>
/// DDOs by DID; publishing again replaces the document.
/// </summary>
public sealed class InMemoryDidRegistry : IDidRegistry
{
    private readonly Dictionary<string, DdoModel> _documents = new();

    public Task PublishDdoAsync(DdoModel ddo, CancellationToken cancellationToken = default)
    {
        _documents[ddo.Did] = ddo;
        return Task.CompletedTask;
    }

    public Task<DdoModel?> GetDdoAsync(string did, CancellationToken cancellationToken = default) =>
        Task.FromResult(_documents.GetValueOrDefault(did));
}
