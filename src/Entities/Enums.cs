namespace PelmeTro.Domain.Entities;

/// <summary>
/// License type for content.
/// </summary>
public enum LicenseType
{
    /// <summary>
    /// The numeric values are explicit and are likely persisted, so existing values must not be
    /// renumbered.
    /// </summary>
    OpenData = 0,
    Attribution = 1,
    NonCommercial = 2,
    Restricted = 3,
    Proprietary = 4,
    Custom = 5
}

/// <summary>
/// Action type for permission rules.
/// </summary>
public enum PermissionAction
{
    /// <summary>
    /// Explicit values; append new actions instead of reordering.
    /// </summary>
    Allow = 0,
    Deny = 1,
    Delegate = 2,
    RequireLicense = 3
}
