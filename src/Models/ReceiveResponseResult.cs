/*
 * Immutable outcome of receiving a response: a status plus an optional message that defaults to
 * null.
 */
namespace PelmeTro.Domain.Models;

public sealed record ReceiveResponseResult(
    ReceiveResponseStatus Status,
    string? Message = null);
