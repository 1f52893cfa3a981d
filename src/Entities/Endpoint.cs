/*
 * Describes one named endpoint: its URI, an HTTP method that defaults to POST, and optional string
 * metadata.
 */
using System.Collections.Generic;

namespace PelmeTro.Domain.Entities;

public class Endpoint
{
    public string Name { get; set; } = string.Empty;
    public string Uri { get; set; } = string.Empty;
    public string Method { get; set; } = "POST";
    public Dictionary<string, string>? Metadata { get; set; }
}
