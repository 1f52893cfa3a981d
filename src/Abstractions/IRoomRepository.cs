/*
 * Persistence for rooms and the participants and messages attached to them. Participants are
 * addressed by room id plus agent URL rather than by an id of their own. Unread counting and read
 * marking are keyed per room and per agent URL. Unlike the other repositories it does not extend
 * IRepository, so it offers no specification-based queries.
 */
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Abstractions;

public interface IRoomRepository
{
    Task<Room?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Room?> GetWithParticipantsAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Rooms can be found by a local agent Guid here, or by a participant's URL string in the next
    /// method.
    /// </summary>
    Task<IReadOnlyList<Room>> GetByAgentAsync(Guid agentId, CancellationToken ct = default);
    Task<IReadOnlyList<Room>> GetByParticipantUrlAsync(string agentUrl, CancellationToken ct = default);
    Task AddAsync(Room room, CancellationToken ct = default);
    Task UpdateAsync(Room room, CancellationToken ct = default);
    Task DeleteAsync(Room room, CancellationToken ct = default);

    // Participants
    Task<IReadOnlyList<RoomParticipant>> GetParticipantsAsync(Guid roomId, CancellationToken ct = default);
    /// <summary>
    /// A null result means that room has no participant with that URL.
    /// </summary>
    Task<RoomParticipant?> GetParticipantAsync(Guid roomId, string agentUrl, CancellationToken ct = default);
    Task AddParticipantAsync(RoomParticipant participant, CancellationToken ct = default);
    Task UpdateParticipantAsync(RoomParticipant participant, CancellationToken ct = default);
    Task RemoveParticipantAsync(RoomParticipant participant, CancellationToken ct = default);

    // Messages
    Task<IReadOnlyList<RoomMessage>> GetMessagesAsync(Guid roomId, CancellationToken ct = default);
    Task AddMessageAsync(RoomMessage message, CancellationToken ct = default);
    /// <summary>
    /// Unread state is keyed by room and agent URL, so each participant has a separate count, which
    /// the next method resets.
    /// </summary>
    Task<int> CountUnreadAsync(Guid roomId, string agentUrl, CancellationToken ct = default);
    Task MarkMessagesReadAsync(Guid roomId, string agentUrl, CancellationToken ct = default);

    /// <summary>
    /// Room participants whose invite still has to be delivered, limited by batchSize.
    /// </summary>
    Task<IReadOnlyList<RoomParticipant>> GetPendingInviteDeliveriesAsync(int batchSize, CancellationToken ct = default);

    /// <summary>
    /// Same as <see cref="GetPendingInviteDeliveriesAsync"/> but filtered by target agent URL,
    /// for immediate delivery after a notify call.
    /// </summary>
    Task<IReadOnlyList<RoomParticipant>> GetPendingInviteDeliveriesByTargetUrlAsync(string targetUrl, int batchSize, CancellationToken ct = default);
}
