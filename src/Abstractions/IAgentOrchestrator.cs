/*
 * Declares three DID-keyed agent operations: reading agent info, publishing a DDO, and switching
 * mode.
 */
using PelmeTro.Contracts;
using PelmeTro.Domain.Models;

namespace PelmeTro.Domain.Abstractions;

public interface IAgentOrchestrator
{
    Task<AgentInfo> GetAgentInfoAsync(
        string did,
        CancellationToken cancellationToken = default);

    Task<DdoModel> PublishDdoAsync(
        string did,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both this and PublishDdoAsync return the resulting DDO; newMode is a free string, not an
    /// enum.
    /// </summary>
    Task<DdoModel> SwitchModeAsync(
        string did,
        string newMode,
        CancellationToken cancellationToken = default);
}
