using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeTro.Contracts;

/// <summary>
/// Kind of principal behind an agent; only the known type names are accepted, and JSON carries the
/// name as a plain string.
/// </summary>
[JsonConverter(typeof(PrincipalTypeJsonConverter))]
public sealed record PrincipalType
{
    private static readonly string[] KnownTypes =
    {
        "core:entity.individual.human",
        "core:entity.community.organization"
    };

    /// <summary>
    /// A human individual.
    /// </summary>
    public static readonly PrincipalType Person = new(KnownTypes[0]);

    /// <summary>
    /// Throws ArgumentException when the name is not a known principal type.
    /// </summary>
    public PrincipalType(string value)
    {
        if (!KnownTypes.Contains(value))
            throw new ArgumentException($"Unknown principal type '{value}'.", nameof(value));
        Value = value;
    }

    /// <summary>
    /// The type name, for example "core:entity.individual.human".
    /// </summary>
    public string Value { get; }

    /// <summary>
    /// Reads and writes the type as its name; an unknown name fails as invalid JSON.
    /// </summary>
    private sealed class PrincipalTypeJsonConverter : JsonConverter<PrincipalType>
    {
        public override PrincipalType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                return new PrincipalType(reader.GetString()!);
            }
            catch (ArgumentException ex)
            {
                throw new JsonException(ex.Message, ex);
            }
        }

        public override void Write(Utf8JsonWriter writer, PrincipalType value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.Value);
    }
}
