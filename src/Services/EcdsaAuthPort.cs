/*
 * Issues and checks compact JWTs signed with ES256, handing the ECDSA work to the injected crypto
 * service. IssueToken serializes the header and claims, base64url-encodes them, signs the two
 * segments joined by a dot, and appends the signature re-encoded as base64url. TryParseClaims
 * checks only the algorithm, the expiry and the claim shape, while VerifySignature checks only the
 * signature, so accepting a token takes both calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using PelmeTro.Domain.Abstractions;

namespace PelmeTro.Domain.Services;

/// <summary>
/// Autenticazione JWT con firma P-256 (alg: ES256).
/// Nessuna dipendenza esterna: costruisce e verifica token JWT usando ICryptoService
/// e JsonSerializer di .NET BCL.
///
/// Formato JWT: Base64Url(UTF-8(header_json)) '.' Base64Url(UTF-8(payload_json)) '.' Base64Url(rawSignature)
/// Header:  { "alg": "ES256", "typ": "JWT" }
/// Payload: { "sub": did, "agent_url": url, "name": name, "iat": unix_s, "exp": unix_s }
/// Signature: ES256 su UTF-8(header_b64 + '.' + payload_b64)
/// </summary>
public sealed class EcdsaAuthPort : IAuthPort
{
    private const string Algorithm = "ES256";
    private const string TokenType = "JWT";
    /// <summary>
    /// Used when IssueToken gets no ttl, which puts exp eight hours after iat.
    /// </summary>
    private static readonly TimeSpan DefaultTtl = TimeSpan.FromHours(8);

    private readonly ICryptoService _crypto;

    public EcdsaAuthPort(ICryptoService crypto)
    {
        _crypto = crypto;
    }

    /// <inheritdoc/>
    public string IssueToken(string subject, string agentUrl, string name, string privateKeyBase64, TimeSpan? ttl = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyBase64);

        var now = DateTimeOffset.UtcNow;
        var expiry = now.Add(ttl ?? DefaultTtl);

        var header = new { alg = Algorithm, typ = TokenType };
        var payload = new
        {
            sub = subject,
            agent_url = agentUrl,
            name,
            iat = now.ToUnixTimeSeconds(),
            exp = expiry.ToUnixTimeSeconds()
        };

        var headerB64 = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(header));
        var payloadB64 = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(payload));
        var signingInput = headerB64 + "." + payloadB64;

        var signingInputBytes = Encoding.UTF8.GetBytes(signingInput);
        var signatureBase64 = _crypto.Sign(signingInputBytes, privateKeyBase64);
        // The crypto service returns standard base64; decoding and re-encoding yields the
        // URL-safe, unpadded form that the token segments use.
        var signatureBytes = Convert.FromBase64String(signatureBase64);
        var signatureB64 = Base64UrlEncode(signatureBytes);

        return signingInput + "." + signatureB64;
    }

    /// <inheritdoc/>
    public JwtClaims? TryParseClaims(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        try
        {
            var parts = token.Split('.');
            // A token with other than exactly two dots is rejected without any decoding.
            if (parts.Length != 3) return null;

            var headerJson = Base64UrlDecodeToString(parts[0]);
            var payloadJson = Base64UrlDecodeToString(parts[1]);

            using var headerDoc = JsonDocument.Parse(headerJson);
            var alg = headerDoc.RootElement.GetProperty("alg").GetString();
            // The comparison is ordinal, so a header naming the algorithm in any other case is
            // rejected.
            if (!string.Equals(alg, Algorithm, StringComparison.Ordinal)) return null;

            using var payloadDoc = JsonDocument.Parse(payloadJson);
            var exp = payloadDoc.RootElement.GetProperty("exp").GetInt64();
            // A token stays valid through its exp second and is rejected once the current Unix
            // time passes it.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp) return null;

            var agentUrl = payloadDoc.RootElement.GetProperty("agent_url").GetString() ?? string.Empty;
            var subject = payloadDoc.RootElement.GetProperty("sub").GetString() ?? string.Empty;
            // The name claim is optional and defaults to empty; a missing alg, exp, agent_url or
            // sub raises KeyNotFoundException, which the filter below turns into null.
            var name = payloadDoc.RootElement.TryGetProperty("name", out var nameEl)
                ? nameEl.GetString() ?? string.Empty
                : string.Empty;

            return new JwtClaims(subject, agentUrl, name, exp);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <inheritdoc/>
    public bool VerifySignature(string token, string publicKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(publicKeyBase64)) return false;
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return false;

            // The signature segment is base64url, so it is turned back into padded standard base64
            // before it is handed to the crypto service.
            var signatureBase64 = Base64UrlToStandardBase64(parts[2]);

            // The signed bytes are the two segments exactly as they appear in the token, not
            // re-serialized JSON, matching what IssueToken signed.
            var signingInput = parts[0] + "." + parts[1];
            var signingInputBytes = Encoding.UTF8.GetBytes(signingInput);

            return _crypto.Verify(signingInputBytes, signatureBase64, publicKeyBase64);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    // ---------------------------------------------------------------------------
    // Base64url helpers (RFC 4648 §5 — no padding, URL-safe alphabet)
    // ---------------------------------------------------------------------------

    internal static string Base64UrlEncode(byte[] data)
    {
        return Convert.ToBase64String(data)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    internal static string Base64UrlDecodeToString(string base64Url)
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(Base64UrlToStandardBase64(base64Url)));
    }

    internal static string Base64UrlToStandardBase64(string base64Url)
    {
        // Example: "YWI" has length 3, gains one "=" and decodes to "ab"; a length of 1 mod 4 gets
        // no padding and throws a FormatException when decoded.
        var padded = base64Url.Replace('-', '+').Replace('_', '/');
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }

        return padded;
    }
}
