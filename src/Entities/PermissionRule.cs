/*
 * Describes one access rule: a resource pattern, an allow or deny action, license data, and
 * optional limits and validity window. Matches decides only whether a resource name falls under
 * the pattern.
 */
using System;

namespace PelmeTro.Domain.Entities;

public class PermissionRule
{
    public string ResourcePattern { get; set; } = string.Empty; // e.g., "profile/*", "aspect/mood", "message/*"
    public PermissionAction Action { get; set; }
    public LicenseType License { get; set; } = LicenseType.Restricted;
    public int? RateLimit { get; set; } // requests per minute
    public int? DataQuota { get; set; } // KB per request
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    
    // Лицензионные атрибуты
    public string? LicenseTerms { get; set; } // Текстовое описание условий
    public bool LicenseLocked { get; set; } // Принял/отклонил с замком
    
    public bool Matches(string resourceFullName)
    {
        // "*" alone matches every resource, and validity dates and limits are not checked here.
        if (ResourcePattern == "*") return true;
        
        if (ResourcePattern.EndsWith("/*"))
        {
            var prefix = ResourcePattern[..^2];
            return resourceFullName == prefix || resourceFullName.StartsWith(prefix + "/");
        }
        
        // Any other pattern must equal the name exactly, case included.
        return ResourcePattern == resourceFullName;
    }
}
