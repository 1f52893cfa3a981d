using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace PelmeTro.Contracts;

/// <summary>
/// Derives an agent's DID from its public key and checks the did:method:id form.
/// </summary>
public static class DidGenerator
{
    private const string DidPrefix = "did:agent:";

    private static readonly Regex DidPattern = new(
        "^did:[a-z0-9]+:(?:[A-Za-z0-9._:-]|%[0-9A-Fa-f]{2})*(?:[A-Za-z0-9._-]|%[0-9A-Fa-f]{2})$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Same key, same DID: the prefix and the SHA-256 of the key bytes in lower-case hex. Throws
    /// FormatException for a key that is not Base64.
    /// </summary>
    public static string FromPublicKey(string publicKeyBase64) =>
        DidPrefix + Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKeyBase64))).ToLowerInvariant();

    /// <summary>
    /// Like FromPublicKey, but an empty string for a blank or undecodable key.
    /// </summary>
    public static string FromPublicKeyOrDefault(string? publicKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64))
            return string.Empty;
        try
        {
            return FromPublicKey(publicKeyBase64);
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// True for a well-formed did:method:id string.
    /// </summary>
    public static bool IsValid(string? did) => did is not null && DidPattern.IsMatch(did);
}
