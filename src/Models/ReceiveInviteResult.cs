/*
 * Immutable outcome of receiving an invite: a status, with proxy id and message left null unless
 * supplied.
 */
namespace PelmeTro.Domain.Models;

public sealed record ReceiveInviteResult(
    ReceiveInviteStatus Status,
    Guid? ProxyId = null,
    string? Message = null);
