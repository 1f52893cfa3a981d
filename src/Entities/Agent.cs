/*
 * Holds one agent's stored record and turns its JSON text columns into typed objects. Cybercard,
 * Settings and Ddo parse their string on every get and rewrite it on every set, so changes to a
 * returned object stay local until it is assigned back. Online flags are computed against the
 * current UTC time, and proxies are matched by exact URL when added but by normalized URL when
 * looked up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelmeTro.Contracts;

namespace PelmeTro.Domain.Entities;

public class Agent
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public PrincipalType Type { get; set; } = PrincipalType.Person;
    public string AgentUrl { get; set; } = string.Empty;
    public string Did { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public string PrivateKeyEncrypted { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string CybercardJson { get; set; } = string.Empty;
    public string SettingsJson { get; set; } = string.Empty;
    public string? DdoJson { get; set; }
    public string? WebsiteUrl { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? RecoveryCodeHash { get; set; }
    public DateTime? LastSeen { get; set; }

    /// <summary>
    /// True only while LastSeen is under five minutes before DateTime.UtcNow: 4 minutes ago gives
    /// true, 6 minutes ago gives false, and a null LastSeen gives false.
    /// </summary>
    [NotMapped]
    public bool IsOnline => LastSeen.HasValue && (DateTime.UtcNow - LastSeen.Value) < TimeSpan.FromMinutes(5);

    public DateTime? PrincipalLastSeen { get; set; }

    /// <summary>
    /// Same test over PrincipalLastSeen, with a ten-minute window.
    /// </summary>
    [NotMapped]
    public bool IsPrincipalOnline => PrincipalLastSeen.HasValue && (DateTime.UtcNow - PrincipalLastSeen.Value) < TimeSpan.FromMinutes(10);

    public List<ProxyAgent> Proxies { get; set; } = new();
    public List<MailboxMessage> Messages { get; set; } = new();

    [JsonIgnore]
    public Cybercard Cybercard
    {
        // An empty CybercardJson yields a card built from this agent's URL, name and type, while
        // stored JSON of null yields a blank card instead.
        get => string.IsNullOrEmpty(CybercardJson) ? new Cybercard { AgentUrl = AgentUrl, PrincipalName = Name, PrincipalType = Type } : JsonSerializer.Deserialize<Cybercard>(CybercardJson) ?? new Cybercard();
        set => CybercardJson = JsonSerializer.Serialize(value);
    }

    [JsonIgnore]
    public Dictionary<string, string> Settings
    {
        get => string.IsNullOrEmpty(SettingsJson) ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(SettingsJson) ?? new();
        set => SettingsJson = JsonSerializer.Serialize(value);
    }

    [JsonIgnore]
    public DdoModel? Ddo
    {
        // Null or whitespace reads as null; setting null stores an empty string, which therefore
        // reads back as null.
        get => string.IsNullOrWhiteSpace(DdoJson) ? null : JsonSerializer.Deserialize<DdoModel>(DdoJson);
        set => DdoJson = value == null ? string.Empty : JsonSerializer.Serialize(value);
    }

    public void AddProxy(ProxyAgent proxy)
    {
        // The duplicate test compares AgentUrl exactly, so URLs that differ only in case can both
        // be added.
        if (Proxies.All(p => p.AgentUrl != proxy.AgentUrl))
        {
            Proxies.Add(proxy);
        }
    }

    public ProxyAgent? GetProxy(string agentUrl)
    {
        if (string.IsNullOrEmpty(agentUrl)) return null;
        var normalizedUrl = NormalizeUrl(agentUrl);
        return Proxies.FirstOrDefault(p => NormalizeUrl(p.AgentUrl).Equals(normalizedUrl, StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return string.Empty;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return uri.Scheme + "://" + uri.Authority.ToLowerInvariant() + uri.AbsolutePath;
        }
        // Strings that are not absolute URIs are only lowercased.
        return url.ToLowerInvariant();
    }
}
