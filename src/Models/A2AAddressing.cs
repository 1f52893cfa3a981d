using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Models;

/// <summary>
/// Rozpoznání adres agenta z <c>AgentUrl</c>.
/// Invoke konec má tvar <c>{endpoint}/api/hub/agent/{agentId}/invoke</c>.
/// </summary>
public static class A2AAddressing
{
    /// <summary>
    /// Rozpozná invoke konec agenta podle tvaru URL: obsahuje <c>/api/hub/agent/</c>
    /// a (bez koncových lomítek) končí na <c>/invoke</c>.
    /// </summary>
    public static bool IsInvokeUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        // Both conditions are required. Only the suffix test ignores trailing slashes, so
        // ".../invoke/" still matches.
        return url.IndexOf("/api/hub/agent/", StringComparison.OrdinalIgnoreCase) >= 0
               && url.TrimEnd('/').EndsWith("/invoke", StringComparison.OrdinalIgnoreCase);
    }
}
