using System.Text.Json;

namespace PelmeTro.Contracts;

/// <summary>
/// Public identity document (DDO) of an agent, published in the DID registry under its DID.
/// </summary>
public sealed class DdoModel
{
    /// <summary>
    /// Type of the service endpoint that SetPrimaryEndpoint manages.
    /// </summary>
    public const string PrimaryEndpointType = "primary";

    public string Did { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public DdoStatus Status { get; set; }
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Seconds a reader may cache the document.
    /// </summary>
    public int Ttl { get; set; }
    public List<DdoVerificationMethod> VerificationMethod { get; set; } = new();

    /// <summary>
    /// Ids of the verification methods that authenticate the agent.
    /// </summary>
    public List<string> Authentication { get; set; } = new();
    public List<DdoServiceEndpoint> ServiceEndpoints { get; set; } = new();

    /// <summary>
    /// Base64 signature over ContractCrypto.HashDdo, which leaves this field out.
    /// </summary>
    public string? Signature { get; set; }

    /// <summary>
    /// Replaces the primary endpoint, so the document holds exactly one, first in the list.
    /// </summary>
    public void SetPrimaryEndpoint(string url)
    {
        ServiceEndpoints.RemoveAll(e => e.Type == PrimaryEndpointType);
        ServiceEndpoints.Insert(0, new DdoServiceEndpoint { Type = PrimaryEndpointType, Url = url });
    }
}

/// <summary>
/// Lifecycle state of a DDO.
/// </summary>
public enum DdoStatus
{
    Active
}

/// <summary>
/// A key that verifies the agent's signatures, as a JSON Web Key.
/// </summary>
public sealed class DdoVerificationMethod
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Controller { get; set; } = string.Empty;
    public JsonElement PublicKeyJwk { get; set; }
}

/// <summary>
/// An address where the agent is reached; Type tells its role, such as "primary" or "fallback".
/// </summary>
public sealed class DdoServiceEndpoint
{
    public string Type { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
