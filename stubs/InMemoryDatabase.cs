// In-memory stand-in for the host application's database: the tables that every stub
// repository and store in this folder shares, so what one service writes the others read.
using PelmeTro.Domain.Entities;

namespace PelmeTro.Stubs;

/// <summary>
/// The shared tables; rows are kept as the entities themselves.
/// </summary>
public sealed class InMemoryDatabase
{
    public List<Agent> Agents { get; } = new();
    public List<ProxyAgent> Proxies { get; } = new();
    public List<MailboxMessage> Messages { get; } = new();
    public List<Room> Rooms { get; } = new();
    public List<RoomParticipant> RoomParticipants { get; } = new();
    public List<RoomMessage> RoomMessages { get; } = new();
    public List<FileMetadata> Files { get; } = new();

    /// <summary>
    /// File contents by file id.
    /// </summary>
    public Dictionary<Guid, byte[]> FileContents { get; } = new();
}
