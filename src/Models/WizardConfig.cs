/*
 * Defines two fixed form schemas, one for a person and one for an organization, plus helpers that
 * check and serialize values entered against them. Each schema lists its fields in display order.
 * Form values arrive as a dictionary keyed by each field's PropertyName. GetMissingRequiredFields
 * checks those values, and ToPreviewJson renders them tagged with the schema's agent type. The
 * schemas are static readonly instances whose field lists are mutable, so every caller shares the
 * same lists.
 */
using PelmeTro.Contracts;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeTro.Domain.Models;

public static class WizardConfig
{
    /// <summary>
    /// Tags fields set MaxLength to 0, replacing the FormField default of 150; every other field
    /// sets its cap explicitly.
    /// </summary>
    public static readonly FormSchema PersonSchema = new()
    {
        AgentType = new PrincipalType("core:entity.individual.human"),
        CardEmoji = "👤",
        Fields = new List<FormField>
        {
            new() { PropertyName = "displayName", Label = "ФИО", Placeholder = "Иван Петров", ControlType = FieldControl.Text, MaxLength = 150, Required = true, HumanLayerTarget = "DisplayName" },
            new() { PropertyName = "shortName", Label = "Как обращаться", Placeholder = "ivan_p", ControlType = FieldControl.Text, MaxLength = 50, Required = true, HumanLayerTarget = "ShortName" },
            new() { PropertyName = "avatarUri", Label = "Ссылка на фото", Placeholder = "https://example.com/avatar.jpg", ControlType = FieldControl.Url, MaxLength = 500, Required = false, HumanLayerTarget = "AvatarUri" },
            new() { PropertyName = "description", Label = "О себе", Placeholder = "Расскажите о себе...", ControlType = FieldControl.Textarea, MaxLength = 1500, Required = false, HumanLayerTarget = "Description" },
            new() { PropertyName = "competencies", Label = "Навыки", Placeholder = "C#, DevOps, Архитектура", ControlType = FieldControl.Tags, MaxLength = 0, Required = false, HumanLayerTarget = "Competencies" }
        }
    };

    public static readonly FormSchema OrganizationSchema = new()
    {
        AgentType = new PrincipalType("core:entity.community.organization"),
        CardEmoji = "🏢",
        Fields = new List<FormField>
        {
            new() { PropertyName = "displayName", Label = "Полное наименование", Placeholder = "ООО «КиберТех»", ControlType = FieldControl.Text, MaxLength = 150, Required = true, HumanLayerTarget = "DisplayName" },
            new() { PropertyName = "shortName", Label = "Краткое название / Бренд", Placeholder = "CyberTech", ControlType = FieldControl.Text, MaxLength = 50, Required = true, HumanLayerTarget = "ShortName" },
            new() { PropertyName = "avatarUri", Label = "Ссылка на логотип", Placeholder = "https://example.com/logo.png", ControlType = FieldControl.Url, MaxLength = 500, Required = false, HumanLayerTarget = "AvatarUri" },
            new() { PropertyName = "description", Label = "О компании", Placeholder = "Опишите деятельность организации...", ControlType = FieldControl.Textarea, MaxLength = 2000, Required = false, HumanLayerTarget = "Description" },
            new() { PropertyName = "services", Label = "Услуги / Продукты", Placeholder = "Консалтинг, Разработка, Аудит", ControlType = FieldControl.Tags, MaxLength = 0, Required = false, HumanLayerTarget = "Services" }
        }
    };

    /// <summary>
    /// Lists both schemas in the order person, then organization.
    /// </summary>
    public static readonly List<FormSchema> AllSchemas = new() { PersonSchema, OrganizationSchema };
}

public static class WizardMapper
{
    public static string ToPreviewJson(FormSchema schema, Dictionary<string, object> formValues)
    {
        // Nests the raw values under args beside the schema's agent type value, so {displayName:
        // ...} becomes {type: ..., args: {displayName: ...}}.
        var wrapper = new { type = schema.AgentType.Value, args = formValues };
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        return JsonSerializer.Serialize(wrapper, options);
    }

    public static bool IsValidUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    public static List<string> GetMissingRequiredFields(FormSchema schema, Dictionary<string, object> formValues)
    {
        // Returns labels rather than property names, in schema order; for a person form holding
        // only displayName, this yields the shortName field's label.
        return schema.Fields
            .Where(f => f.Required && !HasValue(formValues, f.PropertyName))
            .Select(f => f.Label)
            .ToList();
    }

    private static bool HasValue(Dictionary<string, object> values, string key)
    {
        // A key absent from the dictionary counts as empty.
        if (!values.TryGetValue(key, out var val)) return false;
        // Whitespace-only strings and empty string lists count as empty; any other non-null value
        // counts as present, whatever its contents.
        if (val is string s) return !string.IsNullOrWhiteSpace(s);
        if (val is List<string> list) return list.Count > 0;
        return val != null;
    }
}
