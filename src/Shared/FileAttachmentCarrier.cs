using PelmeTro.Shared.Enums;

namespace PelmeTro.Shared;

/// <summary>
/// Optional file attached to a message; every field stays empty when there is none.
/// </summary>
public abstract class FileAttachmentCarrier
{
    public Guid? FileId { get; set; }
    public string? FileName { get; set; }
    public FileType? FileType { get; set; }
    public bool IsImage { get; set; }
    public long? FileSize { get; set; }
}
