/*
 * Describes a form as an agent type, a card emoji and an ordered list of fields, each field with
 * its input settings.
 */
using PelmeTro.Contracts;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeTro.Domain.Models;

public sealed record FormSchema
{
    public PrincipalType AgentType { get; init; }
    public string CardEmoji { get; init; } = "👤";
    public List<FormField> Fields { get; init; } = new();
}

public sealed record FormField
{
    public string PropertyName { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Placeholder { get; init; } = string.Empty;
    public FieldControl ControlType { get; init; }
    /// <summary>
    /// Unless an initializer says otherwise, a field is required and capped at 150.
    /// </summary>
    public int MaxLength { get; init; } = 150;
    public bool Required { get; init; } = true;
    public string HumanLayerTarget { get; init; } = string.Empty;
}
