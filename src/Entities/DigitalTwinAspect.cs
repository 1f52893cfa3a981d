/*
 * Holds one named aspect value with its unit, update time, optional source endpoint and a
 * read-only flag.
 */
using System;

namespace PelmeTro.Domain.Entities;

public class DigitalTwinAspect
{
    public string Name { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string Unit { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string? SourceEndpoint { get; set; }
    public bool IsReadOnly { get; set; }
}
