/*
 * Records a stored file's name, content type, size, path and kind, with the owning agent's id and,
 * when it is attached to one, a message id.
 */
using System;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Entities;

public class FileMetadata
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Path { get; set; } = string.Empty;
    public FileType FileType { get; set; } = FileType.Other;
    public DateTime UploadedAt { get; set; }
    
    // Привязка к владельцу
    public Guid OwnerAgentId { get; set; }
    
    // Связь с сообщением
    public Guid? MessageId { get; set; }
}
