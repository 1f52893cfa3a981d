/*
 * Maps a cybercard into a DDO marked active, with version 1.0 and a TTL of 3600. Its single
 * verification method and its authentication entry share the id DID#key-1, the public key is
 * carried as an EC JWK, and the agent URL is the primary endpoint.
 */
using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Services;

public static class DdoMapper
{
    public static DdoModel ToDdoModel(this Cybercard cybercard)
    {
        // A null card, or a blank DID, public key or agent URL, throws before anything is built.
        ArgumentNullException.ThrowIfNull(cybercard);
        ArgumentException.ThrowIfNullOrWhiteSpace(cybercard.Did);
        ArgumentException.ThrowIfNullOrWhiteSpace(cybercard.PublicKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(cybercard.AgentUrl);

        var verificationMethodId = cybercard.Did + "#key-1";

        var ddo = new DdoModel
        {
            Did = cybercard.Did,
            PublicKey = cybercard.PublicKey, // trasferisce la chiave base64 letta da Cybercard
            Status = DdoStatus.Active,
            Version = "1.0",
            Ttl = 3600
        };

        ddo.VerificationMethod.Add(new DdoVerificationMethod
        {
            Id = verificationMethodId,
            Type = "JsonWebKey2020",
            Controller = cybercard.Did,
            PublicKeyJwk = ToJwk(cybercard.PublicKey)
        });

        ddo.Authentication.Add(verificationMethodId);
        ddo.SetPrimaryEndpoint(cybercard.AgentUrl);

        return ddo;
    }

    private static System.Text.Json.JsonElement ToJwk(string publicKeyBase64)
    {
        try
        {
            var publicKeyBytes = Convert.FromBase64String(publicKeyBase64);

            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            // The key must be in SubjectPublicKeyInfo form; bad base64 or an unreadable key lands
            // in the catch below.
            ecdsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out _);

            var param = ecdsa.ExportParameters(false);
            var x = Base64Url(param.Q.X!);
            var y = Base64Url(param.Q.Y!);

            var jwk = new
            {
                kty = "EC",
                crv = "P-256",
                x,
                y
            };

            return System.Text.Json.JsonSerializer.SerializeToElement(jwk);
        }
        catch
        {
            // A failure yields an empty JSON object as the JWK instead of an exception, so mapping
            // still completes.
            return System.Text.Json.JsonSerializer.SerializeToElement(new { });
        }
    }

    /// <summary>
    /// Example: the base64 text "+/8=" becomes "-_8".
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
}
