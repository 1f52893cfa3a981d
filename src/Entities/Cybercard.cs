/*
 * Carries an agent's published card: identity fields, endpoints, free-form properties, named
 * aspects and an optional signature. SetProperty stores each value as a JsonElement. GetProperty
 * converts it back to the requested type through JSON, and returns a fallback when the key is
 * missing or the conversion fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelmeTro.Contracts;
using PelmeTro.Shared.Converters;

namespace PelmeTro.Domain.Entities;

public class Cybercard
{
    public string AgentUrl { get; set; } = string.Empty;
    public string Did { get; set; } = string.Empty;
    public string PrincipalName { get; set; } = string.Empty;
    public PrincipalType PrincipalType { get; set; } = PrincipalType.Person;
    public string PublicKey { get; set; } = string.Empty;
    public List<Endpoint> Endpoints { get; set; } = new();

    public DateTime IssuedAt { get; set; } = DateTime.UtcNow;
    public string Version { get; set; } = "1.0";

    [JsonConverter(typeof(DictionaryObjectJsonConverter))]
    public Dictionary<string, object> Properties { get; set; } = new();
    public Dictionary<string, DigitalTwinAspect> Aspects { get; set; } = new();
    public string? Signature { get; set; }

    public T? GetProperty<T>(string key, T? defaultValue = default)
    {
        if (Properties.TryGetValue(key, out var val))
        {
            // Any conversion exception is swallowed: a stored JsonElement 42 read as int gives 42,
            // but read as string gives defaultValue.
            try
            {
                if (val is JsonElement jsonElement)
                {
                    return JsonSerializer.Deserialize<T>(jsonElement.GetRawText());
                }
                
                // Values put into Properties directly, not through SetProperty, are serialized
                // first so that the same JSON conversion applies.
                var json = JsonSerializer.Serialize(val);
                return JsonSerializer.Deserialize<T>(json);
            }
            catch
            {
                return defaultValue;
            }
        }
        return defaultValue;
    }

    public void SetProperty<T>(string key, T value)
    {
        // Сериализуем и десериализуем в JsonElement, чтобы обеспечить унификацию типов в словаре
        var json = JsonSerializer.Serialize(value);
        var jsonElement = JsonSerializer.Deserialize<JsonElement>(json);
        // Replaces any value already stored under the same key.
        Properties[key] = jsonElement;
    }

    /// <summary>
    /// Returns the stored object unconverted, or null when the key is absent.
    /// </summary>
    public object? GetPropertyRaw(string key) => Properties.GetValueOrDefault(key);

    public Endpoint? GetEndpoint(string name) => 
        Endpoints.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}
