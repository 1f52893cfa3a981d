namespace PelmeTro.Contracts;

/// <summary>
/// Type of a relation between two agents, compared by its normalized name.
/// </summary>
public sealed record RelationType(string Value)
{
    /// <summary>
    /// The relation that a confirmed handshake sets up on both sides.
    /// </summary>
    public static readonly RelationType Common = new("common");

    /// <summary>
    /// True for the common relation, which both sides hold.
    /// </summary>
    public bool IsCommon => Normalize(Value) == Common.Value;

    /// <summary>
    /// Trimmed, lower-case form of a type name; null for a blank one.
    /// </summary>
    public static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
}
