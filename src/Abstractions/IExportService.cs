namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Domain port for exporting the principal's state (did, keys, private, relations, messages, proxies).
/// Implementations assemble state, compute hash, sign, and serialize to archive.
/// </summary>
public interface IExportService
{
    /// <summary>
    /// Exports the principal's full state as a ZIP archive (single agent_bundle.dto.json with hash and signature).
    /// </summary>
    /// <param name="agentId">Principal ID (local agent).</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>Raw bytes of the ZIP archive.</returns>
    Task<byte[]> ExportAgentAsync(Guid agentId, CancellationToken cancellationToken = default);
}
