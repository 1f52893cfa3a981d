using System.Text.Json.Serialization;
using PelmeTro.Shared.Converters;

namespace PelmeTro.Contracts;

/// <summary>
/// Wire form of a cybercard; it carries every signed field under the card's own names, so a card
/// signed by its owner still verifies after it is read back.
/// </summary>
public sealed class CybercardDto
{
    public string AgentUrl { get; set; } = string.Empty;
    public string Did { get; set; } = string.Empty;
    public string PrincipalName { get; set; } = string.Empty;
    public PrincipalType PrincipalType { get; set; } = PrincipalType.Person;
    public string PublicKey { get; set; } = string.Empty;
    public List<CybercardEndpointDto> Endpoints { get; set; } = new();
    public DateTime IssuedAt { get; set; }
    public string Version { get; set; } = "1.0";

    [JsonConverter(typeof(DictionaryObjectJsonConverter))]
    public Dictionary<string, object> Properties { get; set; } = new();
    public string? Signature { get; set; }
}

/// <summary>
/// Wire form of one cybercard endpoint.
/// </summary>
public sealed record CybercardEndpointDto(string Name, string Uri, string Method, Dictionary<string, string>? Metadata);
