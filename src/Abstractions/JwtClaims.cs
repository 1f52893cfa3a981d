namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Parsed claims from a validated bearer token.
/// </summary>
/// <param name="Subject">DID (subject).</param>
/// <param name="AgentUrl">Agent URL (aid).</param>
/// <param name="Name">Display name.</param>
/// <param name="ExpiresAt">Unix expiration time.</param>
public record JwtClaims(
    string Subject,
    string AgentUrl,
    string Name,
    long ExpiresAt);
