// In-memory stand-in for the host application's room repository, over InMemoryDatabase.
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Stubs;

/// <summary>
/// Rooms with their participants and messages; adding a room stores its participants, deleting it
/// removes both.
/// </summary>
public sealed class InMemoryRoomRepository : IRoomRepository
{
    private readonly InMemoryDatabase _database;

    public InMemoryRoomRepository(InMemoryDatabase database)
    {
        _database = database;
    }

    public Task<Room?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        Task.FromResult(_database.Rooms.FirstOrDefault(r => r.Id == id));

    public Task<IReadOnlyList<Room>> GetByAgentAsync(Guid agentId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<Room>>(_database.Rooms.Where(r => r.OwnerAgentId == agentId).ToList());

    public Task AddAsync(Room room, CancellationToken ct = default)
    {
        if (_database.Rooms.Any(r => r.Id == room.Id))
            throw new InvalidOperationException($"Room {room.Id} already exists.");
        _database.Rooms.Add(room);
        _database.RoomParticipants.AddRange(room.Participants);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(Room room, CancellationToken ct = default)
    {
        _database.Rooms.RemoveAll(r => r.Id == room.Id);
        _database.RoomParticipants.RemoveAll(p => p.RoomId == room.Id);
        _database.RoomMessages.RemoveAll(m => m.RoomId == room.Id);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<RoomParticipant>> GetParticipantsAsync(Guid roomId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<RoomParticipant>>(_database.RoomParticipants.Where(p => p.RoomId == roomId).ToList());

    public Task<IReadOnlyList<RoomMessage>> GetMessagesAsync(Guid roomId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<RoomMessage>>(_database.RoomMessages.Where(m => m.RoomId == roomId).ToList());

    public Task AddMessageAsync(RoomMessage message, CancellationToken ct = default)
    {
        _database.RoomMessages.Add(message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// In this stub, this member and every member below it throw NotSupportedException instead of
    /// producing the declared result. A test that reaches one of them fails rather than getting
    /// data.
    /// </summary>
    public Task<Room?> GetWithParticipantsAsync(Guid id, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<Room>> GetByParticipantUrlAsync(string agentUrl, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public Task UpdateAsync(Room room, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public Task<RoomParticipant?> GetParticipantAsync(Guid roomId, string agentUrl, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public Task AddParticipantAsync(RoomParticipant participant, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public Task UpdateParticipantAsync(RoomParticipant participant, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public Task RemoveParticipantAsync(RoomParticipant participant, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public Task<int> CountUnreadAsync(Guid roomId, string agentUrl, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public Task MarkMessagesReadAsync(Guid roomId, string agentUrl, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<RoomParticipant>> GetPendingInviteDeliveriesAsync(int batchSize, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<RoomParticipant>> GetPendingInviteDeliveriesByTargetUrlAsync(string targetUrl, int batchSize, CancellationToken ct = default) =>
        throw new NotSupportedException();
}
