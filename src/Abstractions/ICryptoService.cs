using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Cryptographic operations for Cyberspace protocol.
/// Handles signing, verification, and hashing.
/// </summary>
public interface ICryptoService
{
    // ==================== KEY GENERATION ====================

    /// <summary>
    /// Generate a new Ed25519 keypair.
    /// </summary>
    /// <returns>Tuple of (publicKeyBase64, privateKeyBase64)</returns>
    (string PublicKeyBase64, string PrivateKeyBase64) GenerateKeyPair();

    // ==================== SIGNATURE OPERATIONS ====================

    /// <summary>
    /// Sign arbitrary data with an Ed25519 private key (Base64).
    /// </summary>
    string Sign(byte[] data, string privateKeyBase64);

    /// <summary>
    /// Verify an Ed25519 signature against arbitrary data.
    /// </summary>
    bool Verify(byte[] data, string signatureBase64, string publicKeyBase64);
    
    // --- Cybercard ---
    
    byte[] HashCybercard(Cybercard cybercard);
    /// <summary>
    /// Returns a Base64 signature over the cybercard hash, produced with the Ed25519 private key.
    /// </summary>
    string SignCybercard(Cybercard cybercard, string privateKeyBase64);
    /// <summary>
    /// True only when the signature on the cybercard verifies against the given public key.
    /// </summary>
    bool VerifyCybercard(Cybercard cybercard, string publicKeyBase64);

    // --- DDO ---
    
    /// <summary>
    /// Calculate hash of DDO for signing.
    /// </summary>
    byte[] HashDdo(DdoModel ddo);

    /// <summary>
    /// Sign a DDO with the private key.
    /// </summary>
    /// <param name="ddo">DDO to sign</param>
    /// <param name="privateKeyBase64">Ed25519 private key</param>
    /// <returns>Base64 encoded signature</returns>
    string SignDdo(DdoModel ddo, string privateKeyBase64);

    /// <summary>
    /// Verify DDO signature.
    /// </summary>
    bool VerifyDdo(DdoModel ddo, string publicKeyBase64);
    
    // --- Message ---

    /// <summary>
    /// Calculate hash of message for signing.
    /// </summary>
    byte[] HashMessage(MailboxMessage message);

    /// <summary>
    /// Sign a message with the sender's private key.
    /// </summary>
    string SignMessage(MailboxMessage message, string privateKeyBase64);

    /// <summary>
    /// Verify message signature.
    /// </summary>
    bool VerifyMessage(MailboxMessage message, string publicKeyBase64);
    
    // --- Export / Import ---
    
    /// <summary>
    /// Sign an agent export bundle with the agent's private key.
    /// </summary>
    string SignExportBundle(PelmeTro.Shared.DTOs.AgentBundleDto bundle, string privateKeyBase64);

    /// <summary>
    /// Verify an agent export bundle signature using the agent's public key.
    /// </summary>
    bool VerifyExportBundle(PelmeTro.Shared.DTOs.AgentBundleDto bundle, string publicKeyBase64);
}
