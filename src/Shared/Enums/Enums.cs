namespace PelmeTro.Shared.Enums;

/// <summary>
/// State of a contact (proxy) in the handshake and afterwards.
/// </summary>
public enum ProxyStatus
{
    Pending,
    Sent,
    AwaitingConfirm,
    Confirmed,
    Mutual,
    Follower,
    Rejected,
    Blocked,
    Suspended,
    Ended,
    Terminated,
    Failed
}

/// <summary>
/// State of one relation held with a contact.
/// </summary>
public enum RelationStatus
{
    None,
    Proposed,
    Pending,
    Confirmed,
    Mutual,
    Active,
    Rejected,
    Suspended,
    Ended
}

/// <summary>
/// Direction of a mailbox message, seen from the mailbox owner.
/// </summary>
public enum MessageDirection
{
    Incoming,
    Outgoing
}

/// <summary>
/// How a message's content is to be read.
/// </summary>
public enum MessageType
{
    Text
}

/// <summary>
/// Delivery state of an outgoing message.
/// </summary>
public enum DeliveryStatus
{
    Pending,
    Delivered
}

/// <summary>
/// Kind of a stored file.
/// </summary>
public enum FileType
{
    Other,
    Data
}

/// <summary>
/// Error code of a failed import, for callers that must branch on the cause.
/// </summary>
public enum ImportErrorCode
{
    Unknown,
    BadFormat,
    Duplicate,
    ArchiveNotZip,
    ArchiveNoManifest,
    ArchiveNoCore,
    ArchiveMalformed,
    ArchiveIntegrity,
    VersionMismatch
}
