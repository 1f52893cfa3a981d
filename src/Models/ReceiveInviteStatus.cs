/*
 * Outcomes of receiving an invite; Ok is zero and thus the default.
 */
namespace PelmeTro.Domain.Models;

public enum ReceiveInviteStatus
{
    Ok,
    TargetNotFound,
    InvalidSignature,
    AlreadyPending,
    AlreadyConfirmed,
    Blocked
}
