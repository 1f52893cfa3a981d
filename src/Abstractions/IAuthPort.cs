namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Domain port for issuing and validating bearer tokens (JWT or equivalent).
/// API layer delegates to this; Infrastructure provides the crypto implementation.
/// </summary>
public interface IAuthPort
{
    /// <summary>
    /// Issues a signed bearer token for the agent.
    /// </summary>
    /// <param name="subject">DID of the agent (e.g. sub claim).</param>
    /// <param name="agentUrl">Agent URL (e.g. aid claim).</param>
    /// <param name="name">Display name.</param>
    /// <param name="privateKeyBase64">Agent's Ed25519 private key (32 bytes, base64) for JWT HMAC secret.</param>
    /// <param name="ttl">Validity period; default 15 minutes.</param>
    string IssueToken(string subject, string agentUrl, string name, string privateKeyBase64, TimeSpan? ttl = null);

    /// <summary>
    /// Parses and validates a bearer token; returns null if invalid or expired.
    /// </summary>
    /// <param name="token">Raw JWT string.</param>
    /// <returns>Parsed claims or null.</returns>
    JwtClaims? TryParseClaims(string token);

    /// <summary>
    /// Verifies the JWT signature using the agent's public key (for trust path).
    /// </summary>
    /// <param name="token">Raw JWT string.</param>
    /// <param name="publicKeyBase64">Signer's Ed25519 public key (32 bytes, base64).</param>
    /// <returns>True if signature is valid and not expired; otherwise false.</returns>
    bool VerifySignature(string token, string publicKeyBase64);
}
