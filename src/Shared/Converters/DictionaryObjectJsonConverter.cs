using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeTro.Shared.Converters;

/// <summary>
/// Writes each value of a Dictionary&lt;string, object&gt; as its runtime type and reads every value
/// back as a JsonElement.
/// </summary>
public sealed class DictionaryObjectJsonConverter : JsonConverter<Dictionary<string, object>>
{
    public override Dictionary<string, object> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(ref reader, options) ?? new();
        return values.ToDictionary(kv => kv.Key, kv => (object)kv.Value);
    }

    public override void Write(Utf8JsonWriter writer, Dictionary<string, object> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (key, item) in value)
        {
            writer.WritePropertyName(key);
            JsonSerializer.Serialize(writer, item, item?.GetType() ?? typeof(object), options);
        }
        writer.WriteEndObject();
    }
}
