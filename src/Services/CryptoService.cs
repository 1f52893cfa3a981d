using System.Security.Cryptography;
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.DTOs;

namespace PelmeTro.Domain.Services;

/// <summary>
/// Servizio di crittografia per Proxy Agent.
/// Utilizza ECDSA con P-256 (secp256r1) per firma digitale e verifica.
/// </summary>
public class CryptoService : ICryptoService
{
    public (string PublicKeyBase64, string PrivateKeyBase64) GenerateKeyPair()
    {
        // Keys are returned as Base64 of SPKI (public) and unencrypted PKCS#8 (private), the
        // formats Sign and ToJwk import.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        
        // Export public key in SubjectPublicKeyInfo format
        var publicKeyBytes = ecdsa.ExportSubjectPublicKeyInfo();
        var publicKeyBase64 = Convert.ToBase64String(publicKeyBytes);

        // Export private key in PKCS8 format
        var privateKeyBytes = ecdsa.ExportPkcs8PrivateKey();
        var privateKeyBase64 = Convert.ToBase64String(privateKeyBytes);

        return (publicKeyBase64, privateKeyBase64);
    }

    public string Sign(byte[] data, string privateKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyBase64);

        using var ecdsa = ECDsa.Create();
        
        // Import private key from Base64 PKCS8 format
        var privateKeyBytes = Convert.FromBase64String(privateKeyBase64);
        // The curve comes from the PKCS#8 data, so a key for another curve would also be accepted
        // here.
        ecdsa.ImportPkcs8PrivateKey(privateKeyBytes, out _);

        // Sign the data with SHA256 hash
        var signatureBytes = ecdsa.SignData(data, HashAlgorithmName.SHA256);
        
        // Return Base64-encoded signature
        return Convert.ToBase64String(signatureBytes);
    }

    public bool Verify(byte[] data, string signatureBase64, string publicKeyBase64) =>
        ContractCrypto.Verify(data, signatureBase64, publicKeyBase64);

    /// <summary>
    /// Calcola l'hash SHA256 del Cybercard (escludendo Signature per evitare dipendenza circolare).
    /// </summary>
    public byte[] HashCybercard(Cybercard cybercard)
    {
        ArgumentNullException.ThrowIfNull(cybercard);

        // Serialize Cybercard to JSON, excluding Signature field
        var cybercardForHashing = new
        {
            agentUrl = cybercard.AgentUrl,
            principalName = cybercard.PrincipalName,
            principalType = cybercard.PrincipalType.Value,
            publicKey = cybercard.PublicKey,
            endpoints = cybercard.Endpoints.OrderBy(e => e.Name).Select(e => new
            {
                name = e.Name,
                uri = e.Uri,
                method = e.Method,
                metadata = e.Metadata
            }).ToList(),
            issuedAt = cybercard.IssuedAt,
            version = cybercard.Version,
            properties = cybercard.Properties.OrderBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
        };

        var json = System.Text.Json.JsonSerializer.Serialize(cybercardForHashing, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        });

        var dataBytes = System.Text.Encoding.UTF8.GetBytes(json);
        return SHA256.HashData(dataBytes);
    }

    /// <summary>
    /// Firma un Cybercard con chiave privata e imposta la proprietà Signature.
    /// </summary>
    public string SignCybercard(Cybercard cybercard, string privateKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(cybercard);

        var hash = HashCybercard(cybercard);
        // The signature is set on the card after hashing; HashCybercard leaves Signature out, so
        // this assignment does not change the hash.
        cybercard.Signature = Sign(hash, privateKeyBase64);
        return cybercard.Signature;
    }

    /// <summary>
    /// Verifica la firma di un Cybercard con chiave pubblica.
    /// </summary>
    public bool VerifyCybercard(Cybercard cybercard, string publicKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(cybercard);

        // A card with no signature fails verification rather than throwing.
        if (string.IsNullOrWhiteSpace(cybercard.Signature))
        {
            return false;
        }

        var hash = HashCybercard(cybercard);
        return Verify(hash, cybercard.Signature, publicKeyBase64);
    }

    public byte[] HashDdo(DdoModel ddo) => ContractCrypto.HashDdo(ddo);

    /// <summary>
    /// Firma un DDO con chiave privata e imposta la proprietà Signature.
    /// </summary>
    public string SignDdo(DdoModel ddo, string privateKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(ddo);

        var hash = HashDdo(ddo);
        ddo.Signature = Sign(hash, privateKeyBase64);
        return ddo.Signature;
    }

    /// <summary>
    /// Verifica la firma di un DDO con chiave pubblica.
    /// </summary>
    public bool VerifyDdo(DdoModel ddo, string publicKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(ddo);

        if (string.IsNullOrWhiteSpace(ddo.Signature))
        {
            return false;
        }

        var hash = HashDdo(ddo);
        return Verify(hash, ddo.Signature, publicKeyBase64);
    }

    /// <summary>
    /// Calcola l'hash SHA-256 del messaggio (escludendo Signature per evitare dipendenza circolare).
    /// Canonico: ConversationId|PartnerAgentUrl|Direction|Content|SentAt(UTC ISO 8601, solo secondi)|Type.
    /// </summary>
    public byte[] HashMessage(MailboxMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Drops sub-second precision and relabels the kind as UTC without converting, so SentAt
        // must already hold a UTC time; a local time would hash as a different instant.
        var sentAtNormalized = new DateTime(
            message.SentAt.Year, message.SentAt.Month, message.SentAt.Day,
            message.SentAt.Hour, message.SentAt.Minute, message.SentAt.Second,
            DateTimeKind.Utc);

        // Fields are joined with "|". The URL and Content are the free-text fields, so their "\"
        // and "|" are escaped; text without either hashes as before.
        var payload = string.Join(
            "|",
            [
                message.ConversationId.ToString("N"),
                EscapeField(message.PartnerAgentUrl),
                message.Direction,
                EscapeField(message.Content),
                sentAtNormalized.ToString("O"),
                message.Type
            ]);

        var dataBytes = System.Text.Encoding.UTF8.GetBytes(payload);
        return SHA256.HashData(dataBytes);
    }

    /// <summary>
    /// Escapes "\" and "|" with a "\", so a field cannot run into the next one in HashMessage.
    /// </summary>
    private static string? EscapeField(string? value) => value?.Replace("\\", "\\\\").Replace("|", "\\|");

    /// <summary>
    /// Firma un messaggio con chiave privata e imposta la proprietà Signature.
    /// </summary>
    public string SignMessage(MailboxMessage message, string privateKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(message);

        var hash = HashMessage(message);
        message.Signature = Sign(hash, privateKeyBase64);
        return message.Signature;
    }

    /// <summary>
    /// Verifica la firma di un messaggio con chiave pubblica.
    /// </summary>
    public bool VerifyMessage(MailboxMessage message, string publicKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(message);

        if (string.IsNullOrWhiteSpace(message.Signature))
        {
            return false;
        }

        var hash = HashMessage(message);
        return Verify(hash, message.Signature, publicKeyBase64);
    }

    /// <summary>
    /// Firma un bundle di esportazione con chiave privata e imposta la proprietà Signature.
    /// </summary>
    public string SignExportBundle(AgentBundleDto bundle, string privateKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyBase64);

        var hash = HashExportBundlePayload(bundle);
        bundle.Signature = Sign(hash, privateKeyBase64);
        return bundle.Signature;
    }

    /// <summary>
    /// Verifica la firma di un bundle di esportazione con chiave pubblica.
    /// </summary>
    public bool VerifyExportBundle(AgentBundleDto bundle, string publicKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        if (string.IsNullOrWhiteSpace(bundle.Signature))
        {
            return false;
        }

        var hash = HashExportBundlePayload(bundle);
        return Verify(hash, bundle.Signature, publicKeyBase64);
    }

    private byte[] HashExportBundlePayload(AgentBundleDto bundle)
    {
        var payloadObject = new
        {
            bundle.AgentId,
            bundle.ExportedAt,
            Agent = new
            {
                bundle.Agent.Id,
                bundle.Agent.Name,
                Type = bundle.Agent.Type.Value,
                bundle.Agent.AgentUrl,
                bundle.Agent.PublicKey,
                bundle.Agent.PrivateKeyEncrypted,
                bundle.Agent.CybercardJson,
                bundle.Agent.SettingsJson,
                bundle.Agent.CreatedAt,
                bundle.Agent.UpdatedAt
            },
            Proxies = bundle.Proxies
                .OrderBy(p => p.Id)
                .Select(proxy => new
                {
                    proxy.Id,
                    proxy.AgentId,
                    proxy.AgentUrl,
                    Status = proxy.Status.ToString(),
                    RelationType = proxy.RelationType.Value,
                    proxy.CreatedAt,
                    proxy.ConfirmedAt,
                    proxy.CybercardCacheJson,
                    proxy.PermissionsJson,
                    proxy.ConversationId,
                    proxy.TargetProxyId
                })
                .ToList(),
            Messages = bundle.Messages
                .OrderBy(m => m.SentAt)
                .ThenBy(m => m.Id)
                .Select(message => new
                {
                    message.Id,
                    message.AgentId,
                    message.ProxyId,
                    message.PartnerAgentUrl,
                    message.PartnerAgentName,
                    Direction = message.Direction.ToString(),
                    message.Content,
                    message.PayloadJson,
                    Type = message.Type.ToString(),
                    message.SentAt,
                    message.IsRead,
                    message.ReadAt,
                    message.ConversationId,
                    message.Signature
                })
                .ToList()
        };

        var json = System.Text.Json.JsonSerializer.Serialize(payloadObject, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        });

        return SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json));
    }
}
