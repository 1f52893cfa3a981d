/*
 * Checks how RebuildEffectiveRules merges template rules with a proxy's custom rules, and how
 * CheckAccess resolves a resource path against the merged set. A Deny beats a matching Allow. A
 * custom rule replaces a template rule with the same pattern. A resource no rule matches is
 * denied, as is every resource when rules were never built.
 */
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Tests;

public class ProxyAgentPermissionsTests
{
    private static PermissionRule Rule(string pattern, PermissionAction action) => new() { ResourcePattern = pattern, Action = action };

    [Fact]
    public void DenyWins_OverAMatchingAllow()
    {
        var permissions = new ProxyAgentPermissions();
        permissions.RebuildEffectiveRules(new List<PermissionRule> { Rule("profile/*", PermissionAction.Allow), Rule("profile/phone", PermissionAction.Deny) });

        // "profile/name" matches only the wildcard allow.
        Assert.Equal(PermissionAction.Allow, permissions.CheckAccess("profile", "name"));
        // "profile/phone" matches both rules, and the deny takes precedence.
        Assert.Equal(PermissionAction.Deny, permissions.CheckAccess("profile", "phone"));
    }

    [Fact]
    public void CustomRule_ReplacesTheTemplateRuleWithTheSamePattern()
    {
        // Custom rules are set before the rebuild, so the merge can prefer them over the template.
        var permissions = new ProxyAgentPermissions { CustomRules = { Rule("message/*", PermissionAction.Allow) } };
        permissions.RebuildEffectiveRules(new List<PermissionRule> { Rule("message/*", PermissionAction.Deny) });

        Assert.Equal(PermissionAction.Allow, permissions.CheckAccess("message", "send"));
    }

    [Fact]
    public void UnmatchedResources_AndTemplatesNotUsedAsBase_AreDenied()
    {
        var permissions = new ProxyAgentPermissions { UseTemplateAsBase = false };
        permissions.RebuildEffectiveRules(new List<PermissionRule> { Rule("*", PermissionAction.Allow) });

        // With UseTemplateAsBase off, even a template "*" allow grants nothing.
        Assert.Equal(PermissionAction.Deny, permissions.CheckAccess("aspect/mood"));
        // Permissions that were never rebuilt have no effective rules and deny everything.
        Assert.Equal(PermissionAction.Deny, new ProxyAgentPermissions().CheckAccess("profile", "name"));
        var scoped = new ProxyAgentPermissions();
        scoped.RebuildEffectiveRules(new List<PermissionRule> { Rule("profile/*", PermissionAction.Allow) });
        Assert.Equal(PermissionAction.Deny, scoped.CheckAccess("profiles", "name"));
    }
}
