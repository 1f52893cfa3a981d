/*
 * Builds a complete export of one agent as an archive byte array. ExportAgentAsync loads the agent
 * with its proxies and builds three parts. The core snapshot holds identity, key material,
 * settings and proxy links. The communicator snapshot holds mailbox messages, rooms with their
 * participants and messages, and owned file metadata. File contents are then read for that
 * metadata. All parts go with a manifest to ExportArchive.CreateArchive. Blob reading depends on
 * communicator.Files, so the communicator must be built before the blobs.
 */
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Export;
using static PelmeTro.Domain.Export.ExportArchive;
using PelmeTro.Shared;
using Microsoft.Extensions.Localization;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Services;

public class ExportService : IExportService
{
    private readonly IAgentRepository _agentRepository;
    private readonly IMessageRepository _messageRepository;
    private readonly IRoomRepository _roomRepository;
    private readonly IFileRepository _fileRepository;
    private readonly IFileStore _fileStore;
    /// <summary>
    /// Used only to format the not-found message thrown by ExportAgentAsync.
    /// </summary>
    private readonly IStringLocalizer<ServerStrings> _localizer;

    public ExportService(
        IAgentRepository agentRepository,
        IMessageRepository messageRepository,
        IRoomRepository roomRepository,
        IFileRepository fileRepository,
        IFileStore fileStore,
        IStringLocalizer<ServerStrings> localizer)
    {
        _agentRepository = agentRepository;
        _messageRepository = messageRepository;
        _roomRepository = roomRepository;
        _fileRepository = fileRepository;
        _fileStore = fileStore;
        _localizer = localizer;
    }

    /// <summary>
    /// Throws AgentExportException carrying the localized message and the id when the repository
    /// returns no agent, so no partial archive is produced.
    /// </summary>
    public async Task<byte[]> ExportAgentAsync(Guid agentId, CancellationToken cancellationToken = default)
    {
        var agent = await _agentRepository.GetWithProxiesAsync(agentId, cancellationToken);
        if (agent is null)
            throw new AgentExportException(_localizer["Export.AgentNotFound", agentId]);

        var core = BuildCore(agent);
        var communicator = await BuildCommunicatorAsync(agentId, cancellationToken);
        // Runs after the communicator is built because it walks communicator.Files to decide which
        // blobs to read.
        var files = await BuildFileBlobsAsync(communicator, cancellationToken);

        // Repeats the agent's Did, AgentUrl and Id alongside the core snapshot.
        var manifest = new ExportManifest
        {
            Did = agent.Did,
            AgentUrl = agent.AgentUrl,
            AgentId = agent.Id
        };

        return ExportArchive.CreateArchive(manifest, core, communicator, files);
    }

    /// <summary>
    /// Settings is copied into a new dictionary so the export holds its own entries rather than the
    /// agent's instance. Proxies are ordered by AgentUrl ignoring case, so "b.host" sorts after
    /// "A.host". A proxy's RelationType takes the first Confirmed outgoing relation's type through
    /// RelationType.Normalize. It falls back to the Common value when no relation is confirmed or
    /// Normalize returns null. For relations [Pending "x", Confirmed "friend"], Normalize("friend")
    /// is used.
    /// </summary>
    private static AgentCoreExport BuildCore(Agent agent)
    {
        // Stamps the current ExportFormat.FormatVersion so the archive records which format its
        // core data follows.
        return new AgentCoreExport
        {
            FormatVersion = ExportFormat.FormatVersion,
            Agent = new AgentCoreData
            {
                Id = agent.Id,
                Name = agent.Name,
                Type = agent.Type.Value,
                AgentUrl = agent.AgentUrl,
                Did = agent.Did,
                WebsiteUrl = agent.WebsiteUrl,
                CreatedAt = agent.CreatedAt,
                UpdatedAt = agent.UpdatedAt,
                PublicKey = agent.PublicKey,
                PrivateKeyEncrypted = agent.PrivateKeyEncrypted,
                PasswordHash = agent.PasswordHash,
                RecoveryCodeHash = agent.RecoveryCodeHash,
                Settings = new Dictionary<string, string>(agent.Settings)
            },
            Cybercard = agent.Cybercard,
            ProxyAgents = agent.Proxies
                .OrderBy(p => p.AgentUrl, StringComparer.OrdinalIgnoreCase)
                .Select(p => new ProxyCoreData
                {
                    Id = p.Id,
                    AgentUrl = p.AgentUrl,
                    Status = p.Status,
                    RelationType = RelationType.Normalize(p.OutgoingRelations.FirstOrDefault(r => r.Status == RelationStatus.Confirmed)?.Type) ?? RelationType.Common.Value,
                    CreatedAt = p.CreatedAt,
                    ConfirmedAt = p.ConfirmedAt,
                    CybercardCache = p.CybercardCache,
                    Permissions = p.Permissions,
                    OutgoingRelations = p.OutgoingRelations,
                    IncomingRelations = p.IncomingRelations,
                    ConversationId = p.ConversationId,
                    TargetProxyId = p.TargetProxyId,
                    ErrorMessage = p.ErrorMessage
                })
                .ToList()
        };
    }

    /// <summary>
    /// Gathers the agent's messages, rooms and file metadata, each ordered by its timestamp.
    /// Relation-free entity fields are copied one by one into export records.
    /// </summary>
    private async Task<CommunicatorExport> BuildCommunicatorAsync(Guid agentId, CancellationToken ct)
    {
        var communicator = new CommunicatorExport();

        // Offset 0 with a take of int.MaxValue asks the repository for every message of the agent
        // in a single page.
        var messages = await _messageRepository.GetByAgentIdAsync(agentId, 0, int.MaxValue, ct);
        communicator.Messages = messages.OrderBy(m => m.SentAt).Select(m => new MailboxMessageExport
        {
            Id = m.Id,
            ProxyId = m.ProxyId,
            PartnerAgentUrl = m.PartnerAgentUrl,
            PartnerAgentName = m.PartnerAgentName,
            Direction = m.Direction,
            Content = m.Content,
            PayloadJson = m.PayloadJson,
            Type = m.Type,
            SentAt = m.SentAt,
            IsRead = m.IsRead,
            ReadAt = m.ReadAt,
            ConversationId = m.ConversationId,
            Signature = m.Signature,
            FileId = m.FileId,
            FileName = m.FileName,
            FileType = m.FileType,
            IsImage = m.IsImage,
            FileSize = m.FileSize,
            DeliveryStatus = m.DeliveryStatus,
            RetryCount = m.RetryCount,
            NextRetryAt = m.NextRetryAt,
            LastDeliveryAttempt = m.LastDeliveryAttempt,
            WasDelayed = m.WasDelayed
        }).ToList();

        var rooms = await _roomRepository.GetByAgentAsync(agentId, ct);
        // Rooms are handled oldest first, and each room costs two more repository calls, for
        // participants and for messages. Ten rooms mean twenty extra queries.
        foreach (var room in rooms.OrderBy(r => r.CreatedAt))
        {
            var participants = await _roomRepository.GetParticipantsAsync(room.Id, ct);
            var roomMessages = await _roomRepository.GetMessagesAsync(room.Id, ct);

            communicator.Rooms.Add(new RoomExport
            {
                Id = room.Id,
                Name = room.Name,
                OwnerAgentId = room.OwnerAgentId,
                OwnerAgentUrl = room.OwnerAgentUrl,
                CreatedAt = room.CreatedAt,
                IsActive = room.IsActive,
                Participants = participants.OrderBy(p => p.JoinedAt).Select(p => new RoomParticipantExport
                {
                    Id = p.Id,
                    AgentUrl = p.AgentUrl,
                    AgentId = p.AgentId,
                    Name = p.Name,
                    Role = p.Role,
                    JoinedAt = p.JoinedAt,
                    IsConfirmed = p.IsConfirmed,
                    InviteNextRetryAt = p.InviteNextRetryAt,
                    InviteRetryCount = p.InviteRetryCount,
                    InviteWasDelayed = p.InviteWasDelayed
                }).ToList(),
                Messages = roomMessages.OrderBy(m => m.SentAt).Select(m => new RoomMessageExport
                {
                    Id = m.Id,
                    FromAgentUrl = m.FromAgentUrl,
                    FromAgentName = m.FromAgentName,
                    Content = m.Content,
                    SentAt = m.SentAt,
                    ReadAt = m.ReadAt,
                    FileId = m.FileId,
                    FileName = m.FileName,
                    FileType = m.FileType,
                    IsImage = m.IsImage,
                    FileSize = m.FileSize
                }).ToList()
            });
        }

        // Selects file records by owner, so files the agent only received in messages but does not
        // own are not included here.
        var files = await _fileRepository.FindAsync(new PelmeTro.Domain.Specifications.FileSpecifications.ByOwner(agentId), ct);
        communicator.Files = files.OrderBy(f => f.UploadedAt).Select(f => new FileMetadataExport
        {
            Id = f.Id,
            Name = f.Name,
            Size = f.Size,
            ContentType = f.ContentType,
            Path = f.Path,
            UploadedAt = f.UploadedAt,
            MessageId = f.MessageId,
            FileType = f.FileType,
            OwnerAgentId = f.OwnerAgentId
        }).ToList();

        return communicator;
    }

    /// <summary>
    /// Returns one blob per metadata entry whose path passes ExportFormat.IsSafeBlobPath and whose
    /// content the store can open. Skipped files still appear in communicator.Files, so the blob
    /// count can be lower than the metadata count. With three files, one unsafe path and one
    /// missing in the store, one blob is returned.
    /// </summary>
    private async Task<List<ExportFileBlob>> BuildFileBlobsAsync(CommunicatorExport communicator, CancellationToken ct)
    {
        var blobs = new List<ExportFileBlob>();
        foreach (var file in communicator.Files)
        {
            if (!ExportFormat.IsSafeBlobPath(file.Path))
                continue;

            // Content is looked up by file Id, while the blob is stored under the file's Path.
            var opened = await _fileStore.OpenAsync(file.Id, ct);
            if (opened is null)
                continue;

            // Each file is buffered fully in memory before being added. The buffer is disposed at
            // the end of each iteration once ToArray has copied it.
            using var data = new MemoryStream();
            // The store's stream is disposed right after the copy, before the next file is opened.
            await using (var payload = opened.Value.Content)
            {
                await payload.CopyToAsync(data, ct);
            }
            blobs.Add(new ExportFileBlob(file.Path, data.ToArray()));
        }

        return blobs;
    }
}
