using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelmeTro.Domain.Entities;

/// <summary>
/// Per-contact permissions; EffectiveRules is not serialized, so it is empty after load until
/// RebuildEffectiveRules runs.
/// </summary>
public class ProxyAgentPermissions
{
    // Кастомные правила от Агента (переопределения)
    public List<PermissionRule> CustomRules { get; set; } = new();
    
    // Использовать template как базу
    public bool UseTemplateAsBase { get; set; } = true;
    
    // Если произошло наследование от шаблона
    public string? InheritedFromTemplate { get; set; }
    
    // Версия для проверки устаревания
    public int Version { get; set; } = 1;
    
    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    // Вычисленные эффективные правила
    [JsonIgnore]
    public List<PermissionRule> EffectiveRules { get; set; } = new();

    /// <summary>
    /// Checks against EffectiveRules only; with no rebuild this denies everything. "profile" plus
    /// action "name" is checked as "profile/name".
    /// </summary>
    public PermissionAction CheckAccess(string resourceType, string? action = null)
    {
        var fullResource = action == null ? resourceType : $"{resourceType}/{action}";
        
        // Deny всегда побеждает
        if (EffectiveRules.Any(r => r.Action == PermissionAction.Deny && r.Matches(fullResource)))
            return PermissionAction.Deny;
            
        // Allow
        if (EffectiveRules.Any(r => r.Action == PermissionAction.Allow && r.Matches(fullResource)))
            return PermissionAction.Allow;
            
        // Дефолт - запрет
        return PermissionAction.Deny;
    }
    
    /// <summary>
    /// Template rules go first, then each custom rule replaces every rule with the same exact
    /// pattern, whatever its action.
    /// </summary>
    public void RebuildEffectiveRules(List<PermissionRule>? templateRules = null)
    {
        EffectiveRules.Clear();
        
        // Добавляем правила из template
        if (UseTemplateAsBase && templateRules != null)
        {
            // With UseTemplateAsBase false the template is ignored and only custom rules apply.
            EffectiveRules.AddRange(templateRules);
        }
        
        // Переопределяем кастомными правилами
        foreach (var customRule in CustomRules)
        {
            // Удаляем существующие правила с таким паттерном
            EffectiveRules.RemoveAll(r => r.ResourcePattern == customRule.ResourcePattern);
            
            // Добавляем кастомное
            EffectiveRules.Add(customRule);
        }
    }
}
