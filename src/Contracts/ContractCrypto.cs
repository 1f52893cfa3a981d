using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelmeTro.Contracts;

/// <summary>
/// Checks that need only public data: ECDSA P-256 signatures and the DDO hash.
/// </summary>
public static class ContractCrypto
{
    /// <summary>
    /// Verifies an ECDSA P-256 / SHA-256 signature against a Base64 SPKI public key; false for a
    /// wrong signature and for a signature or key that does not decode.
    /// </summary>
    public static bool Verify(byte[] data, string signatureBase64, string publicKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(data);
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(data, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// SHA-256 of the DDO's JSON without its Signature.
    /// </summary>
    public static byte[] HashDdo(DdoModel ddo)
    {
        ArgumentNullException.ThrowIfNull(ddo);
        var json = JsonSerializer.SerializeToNode(ddo)!.AsObject();
        json.Remove(nameof(DdoModel.Signature));
        return SHA256.HashData(Encoding.UTF8.GetBytes(json.ToJsonString()));
    }
}
