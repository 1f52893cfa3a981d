/*
 * Holds a typed request from a source URL, with its JSON payload and the time it was received.
 */
namespace PelmeTro.Domain.Models;

public record IncomingRequest(string Type, string FromUrl, string PayloadJson)
{
    /// <summary>
    /// Set to the current UTC time when the record is created, unless an initializer supplies
    /// another value.
    /// </summary>
    public DateTime ReceivedAt { get; init; } = DateTime.UtcNow;
}
