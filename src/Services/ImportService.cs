/*
 * Imports one agent from an export archive and returns a success or failure result instead of
 * throwing for expected problems. ImportAgentAsync reads and parses the archive, checks that the
 * manifest matches the body, checks required fields, and rejects duplicates by URL, ID and DID. It
 * then builds the agent with its proxies and runs a preflight check on the optional communicator
 * section, all before the first write. The writes go to several repositories and are not atomic.
 * The rooms, files and counterparty agents created along the way are recorded in lists, and
 * RollbackAsync deletes them, together with the agent, if any exception escapes the write step.
 */
using PelmeTro.Contracts;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Export;
using PelmeTro.Shared;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;
using Microsoft.Extensions.Localization;

namespace PelmeTro.Domain.Services;

/// <summary>
/// Holds no per-import state in fields; each ImportAgentAsync call keeps its tracking lists as
/// locals, so concurrent imports do not share rollback bookkeeping.
/// </summary>
public class ImportService : IImportService
{
    private readonly IAgentRepository _agentRepository;
    private readonly IMessageRepository _messageRepository;
    private readonly IRoomRepository _roomRepository;
    private readonly IFileRepository _fileRepository;
    /// <summary>
    /// Used both to write file content with its metadata and to delete files during rollback, while
    /// _fileRepository stores metadata-only records and answers existence checks.
    /// </summary>
    private readonly IFileStore _fileStore;
    private readonly IStringLocalizer<ServerStrings> _localizer;

    public ImportService(IAgentRepository agentRepository, IMessageRepository messageRepository,
        IRoomRepository roomRepository, IFileRepository fileRepository, IFileStore fileStore,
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
    /// Every validation failure returns ImportAgentResultDto.Fail with an ImportErrorCode and a
    /// localized message; only repository calls made before step 5 can propagate exceptions out of
    /// this method.
    /// </summary>
    public async Task<ImportAgentResultDto> ImportAgentAsync(byte[] archive, CancellationToken cancellationToken = default)
    {
        // 1) Čtení a zkušební rozparsování
        ExportManifest manifest;
        AgentCoreExport core;
        CommunicatorExport? communicator;
        try
        {
            (manifest, core, communicator) = ExportArchive.ReadArchive(archive, _localizer);
        }
        catch (AgentExportException ex)
        {
            // A missing error code falls back to Unknown here, whereas the later steps fall back
            // to BadFormat.
            return ImportAgentResultDto.Fail(ex.ErrorCode ?? ImportErrorCode.Unknown, ex.Message);
        }

        // Soulad hlavičky s tělem (jen je-li ID předáno)
        if (manifest.AgentId != Guid.Empty && manifest.AgentId != core.Agent.Id)
            return ImportAgentResultDto.Fail(ImportErrorCode.BadFormat, _localizer["Import.ManifestMismatch"]);

        // 2) Povinná data
        if (string.IsNullOrWhiteSpace(core.Agent.AgentUrl))
            return ImportAgentResultDto.Fail(ImportErrorCode.BadFormat, _localizer["Import.NoAgentUrl"]);
        // Checked after the URL, so an archive lacking both reports the missing URL.
        if (core.Agent.Id == Guid.Empty)
            return ImportAgentResultDto.Fail(ImportErrorCode.BadFormat, _localizer["Import.NoAgentId"]);

        string did;
        // ResolveDid throws only for a public key it cannot parse; when there is neither a DID nor
        // a key it returns an empty string, which the next check rejects.
        try { did = ResolveDid(core); }
        catch (AgentExportException ex) { return ImportAgentResultDto.Fail(ex.ErrorCode ?? ImportErrorCode.BadFormat, ex.Message); }
        if (string.IsNullOrWhiteSpace(did))
            return ImportAgentResultDto.Fail(ImportErrorCode.BadFormat, _localizer["Import.NoDidKey"]);

        // 3) Duplicity
        if (await _agentRepository.ExistsByUrlAsync(core.Agent.AgentUrl, cancellationToken))
            return ImportAgentResultDto.Fail(ImportErrorCode.Duplicate, _localizer["Import.UrlExists", core.Agent.AgentUrl]);
        // The duplicate checks run in the order URL, ID, DID, and only the first hit is reported.
        if (await _agentRepository.GetByIdAsync(core.Agent.Id, cancellationToken) != null)
            return ImportAgentResultDto.Fail(ImportErrorCode.Duplicate, _localizer["Import.IdExists", core.Agent.Id]);
        if (await _agentRepository.ExistsByDidAsync(did, cancellationToken))
            return ImportAgentResultDto.Fail(ImportErrorCode.Duplicate, _localizer["Import.DidExists", did]);

        // 4) Sestavení entit agenta (povinná data + cybercard jako cache)
        Agent agent;
        // BuildAgent throws AgentExportException for an invalid principal type, a proxy without a
        // URL or a repeated proxy URL, and each of these becomes a failed result.
        try { agent = BuildAgent(core, did); }
        catch (AgentExportException ex) { return ImportAgentResultDto.Fail(ex.ErrorCode ?? ImportErrorCode.BadFormat, ex.Message); }

        // 4b) Předběžná validace komunikátoru — zjevné vady formátu dat
        //     odmítneme ještě před zápisem (ukládání není transakce — viz krok 5).
        if (communicator != null)
        {
            // Runs before anything is stored, so a malformed communicator never leaves partial
            // rows that would need rollback.
            var preflightError = ValidateCommunicator(communicator);
            if (preflightError != null)
                return ImportAgentResultDto.Fail(ImportErrorCode.BadFormat, preflightError);
        }

        // Vedení toho, co se do DB zapsalo, pro případný rollback při selhání
        // v polovině (není to transakce — viz komentář níže).
        var addedRooms = new List<Room>();
        // Holds only IDs of files that were actually written, so rollback never deletes a file
        // that existed before this import.
        var addedFiles = new List<Guid>();
        // Holds only the counterparty contacts created here; the imported agent's own ID is passed
        // to rollback separately.
        var addedAgents = new List<Guid>();

        // 5) Zápis do databáze. Ukládání není atomické, proto po jakékoli chybě
        //    v polovině kompenzačně smažeme vše, co tahle operace vytvořila
        //    (agent + jeho dopočítaní protějšci, místnosti a soubory).
        try
        {
            // The agent is stored first so that the messages and files written next can point at
            // its ID; if this call throws, rollback still tries to delete it by ID.
            await _agentRepository.AddAsync(agent, cancellationToken);
            await RestoreCounterpartyAgentsAsync(agent, addedAgents, cancellationToken);

            if (communicator != null)
            {
                // Blobs are read only when there is a communicator to restore; an unreadable blob
                // section leaves files as metadata-only instead of failing the import.
                var blobs = ReadBlobsSafely(archive);
                await RestoreCommunicatorAsync(agent, communicator, blobs, addedRooms, addedFiles, cancellationToken);
            }

            return ImportAgentResultDto.Ok(agent.Id, agent.Name, agent.AgentUrl);
        }
        catch (AgentExportException ex)
        {
            // CancellationToken.None lets the compensating deletes finish even when the import's
            // own token has been cancelled.
            await RollbackAsync(agent.Id, addedRooms, addedFiles, addedAgents, CancellationToken.None);
            return ImportAgentResultDto.Fail(ex.ErrorCode ?? ImportErrorCode.BadFormat, ex.Message);
        }
        catch (Exception ex)
        {
            await RollbackAsync(agent.Id, addedRooms, addedFiles, addedAgents, CancellationToken.None);
            // Any other failure, such as a repository error, maps to Unknown with the exception
            // text inserted into the localized message.
            return ImportAgentResultDto.Fail(ImportErrorCode.Unknown, _localizer["Import.SaveFailed", ex.Message]);
        }
    }

    // --- předběžná validace komunikátoru ---

    /// <summary>
    /// Zkontroluje strukturu komunikátoru před zápisem do DB: duplicitní ID
    /// zpráv (globální MailboxMessages i per místnost), duplicitní ID
    /// místností, duplicitní URL účastníků v jedné místnosti, duplicitní ID souborů
    /// a cesty souborů bez bezpečného tvaru. Vrací text chyby nebo null.
    /// </summary>
    private string? ValidateCommunicator(CommunicatorExport communicator)
    {
        // Empty IDs are skipped here and rejected later by the restore step. Example: two messages
        // sharing one non-empty ID make the second Add return false, and the duplicate error is
        // returned.
        var messageIds = new HashSet<Guid>();
        foreach (var m in communicator.Messages)
            if (m.Id != Guid.Empty && !messageIds.Add(m.Id))
                return _localizer["Import.DuplicateMessageId", m.Id];

        var roomIds = new HashSet<Guid>();
        foreach (var room in communicator.Rooms)
        {
            if (room.Id != Guid.Empty && !roomIds.Add(room.Id))
                return _localizer["Import.DuplicateRoomId", room.Id];

            var participantUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in room.Participants)
                if (!string.IsNullOrWhiteSpace(p.AgentUrl) && !participantUrls.Add(p.AgentUrl))
                    return _localizer["Import.DuplicateParticipantUrl", p.AgentUrl, room.Id];

            // Uniqueness is checked within one room only; the same ID in two rooms, or in a room
            // and the mailbox, passes this check.
            var roomMessageIds = new HashSet<Guid>();
            foreach (var rm in room.Messages)
                if (rm.Id != Guid.Empty && !roomMessageIds.Add(rm.Id))
                    return _localizer["Import.DuplicateMessageId", rm.Id];
        }

        var fileIds = new HashSet<Guid>();
        foreach (var f in communicator.Files)
        {
            if (f.Id != Guid.Empty && !fileIds.Add(f.Id))
                return _localizer["Import.DuplicateFileId", f.Id];
            // Empty paths are allowed and lead to a metadata-only file; a non-empty path must
            // satisfy ExportFormat.IsSafeBlobPath.
            if (!string.IsNullOrEmpty(f.Path) && !ExportFormat.IsSafeBlobPath(f.Path))
                return _localizer["Import.BadBlobPath", f.Path];
        }
        return null;
    }

    /// <summary>
    /// Přečte bloby archivu; při chybě vrátí prázdný slovník — soubory
    /// se pak uloží jen jako metadata bez dat.
    /// </summary>
    private static Dictionary<string, byte[]> ReadBlobsSafely(byte[] archive)
    {
        // Every exception is swallowed, so a damaged blob section never aborts the import.
        try { return ExportArchive.ReadFileBlobs(archive); }
        catch (Exception) { return new Dictionary<string, byte[]>(); }
    }

    // --- obnova komunikátoru, zpráv a souborů ---

    private async Task RestoreCommunicatorAsync(Agent agent, CommunicatorExport communicator,
        IReadOnlyDictionary<string, byte[]> blobs, List<Room> addedRooms, List<Guid> addedFiles, CancellationToken ct)
    {
        // Zprávy do mailboxu identitního agenta (ID se zachovává; již existující
        // zprávy se přeskakují).
        foreach (var m in communicator.Messages)
        {
            // Throwing here, inside the caller's try, aborts the restore and triggers rollback.
            if (m.Id == Guid.Empty)
                throw new AgentExportException(_localizer["Import.NoMessageId"], ImportErrorCode.BadFormat);
            // An existing message is left unchanged; the imported copy is skipped rather than
            // merged.
            if (await _messageRepository.GetByIdAsync(m.Id, ct) != null)
                continue;
            await _messageRepository.AddAsync(new MailboxMessage
            {
                Id = m.Id,
                AgentId = agent.Id,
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
            }, ct);
        }

        // Místnosti. Pokud místnost s daným ID již existuje, je vynechána
        // i s jejími zprávami (nepřepisuje se).
        foreach (var r in communicator.Rooms)
        {
            // Same rule as for messages: an empty room ID aborts the import with BadFormat.
            if (r.Id == Guid.Empty)
                throw new AgentExportException(_localizer["Import.NoRoomId"], ImportErrorCode.BadFormat);
            // Skipping an existing room also skips all of its exported messages, because the
            // continue jumps past the message loop.
            if (await _roomRepository.GetByIdAsync(r.Id, ct) != null)
                continue;

            var room = new Room
            {
                Id = r.Id,
                Name = r.Name,
                OwnerAgentId = r.OwnerAgentId,
                OwnerAgentUrl = r.OwnerAgentUrl,
                CreatedAt = r.CreatedAt,
                IsActive = r.IsActive
            };
            // A participant with an empty ID gets a fresh Guid, and RoomId is always forced to the
            // restored room's ID, whatever the export says.
            room.Participants = r.Participants.Select(p => new RoomParticipant
            {
                Id = p.Id == Guid.Empty ? Guid.NewGuid() : p.Id,
                RoomId = room.Id,
                AgentUrl = p.AgentUrl,
                AgentId = p.AgentId,
                Name = p.Name,
                Role = p.Role,
                JoinedAt = p.JoinedAt,
                IsConfirmed = p.IsConfirmed,
                InviteNextRetryAt = p.InviteNextRetryAt,
                InviteRetryCount = p.InviteRetryCount,
                InviteWasDelayed = p.InviteWasDelayed
            }).ToList();
            await _roomRepository.AddAsync(room, ct);
            // Recorded only after AddAsync succeeds, so rollback deletes only rooms that this call
            // created.
            addedRooms.Add(room);

            foreach (var rm in r.Messages)
            {
                if (rm.Id == Guid.Empty)
                    throw new AgentExportException(_localizer["Import.NoMessageId"], ImportErrorCode.BadFormat);
                // Room messages are written after their room is stored, so their RoomId refers to
                // an existing room.
                await _roomRepository.AddMessageAsync(new RoomMessage
                {
                    Id = rm.Id,
                    RoomId = room.Id,
                    FromAgentUrl = rm.FromAgentUrl,
                    FromAgentName = rm.FromAgentName,
                    Content = rm.Content,
                    SentAt = rm.SentAt,
                    ReadAt = rm.ReadAt,
                    FileId = rm.FileId,
                    FileName = rm.FileName,
                    FileType = rm.FileType,
                    IsImage = rm.IsImage,
                    FileSize = rm.FileSize
                }, ct);
            }
        }

        // Metadata souborů + obsah (se zachovaným ID). Soubor s existujícím ID se
        // přeskočí; je-li v archivu obsah, zapíše se přes úložiště souborů,
        // jinak se uloží jen metadata.
        foreach (var f in communicator.Files)
        {
            // Same ID rule as for messages and rooms.
            if (f.Id == Guid.Empty)
                throw new AgentExportException(_localizer["Import.NoFileId"], ImportErrorCode.BadFormat);
            if (await _fileRepository.GetByIdAsync(f.Id, ct) != null)
                continue;
            // An empty OwnerAgentId is replaced by the imported agent's ID, so every restored file
            // has an owner.
            var meta = new FileMetadata
            {
                Id = f.Id,
                Name = f.Name,
                Size = f.Size,
                ContentType = f.ContentType,
                Path = f.Path,
                UploadedAt = f.UploadedAt,
                MessageId = f.MessageId,
                FileType = f.FileType,
                OwnerAgentId = f.OwnerAgentId == Guid.Empty ? agent.Id : f.OwnerAgentId
            };
            // The blob lookup uses the exact path string from the metadata; on a hit, the metadata
            // and content go to the file store, otherwise only the metadata record is added.
            if (!string.IsNullOrEmpty(f.Path) && blobs.TryGetValue(f.Path, out var content))
            {
                // A read-only stream over the blob array, disposed as soon as WriteAsync
                // completes.
                using var contentStream = new MemoryStream(content, writable: false);
                await _fileStore.WriteAsync(meta, contentStream, ct);
            }
            else
            {
                await _fileRepository.AddAsync(meta, ct); // metadata bez fyzického obsahu
            }
            // Both content-backed and metadata-only files are tracked here, and rollback removes
            // both through _fileStore.DeleteAsync.
            addedFiles.Add(f.Id);
        }
    }

    // --- dopočítání kontaktů protějšků ---

    /// <summary>
    /// Ke každému obnovenému proxy přidá kontakt protějšku (AgentUrl + Cybercard jako cache).
    /// Dedupe dle AgentUrl a DID — existující agenti se nepřidávají.
    /// </summary>
    private async Task RestoreCounterpartyAgentsAsync(Agent agent, List<Guid> addedAgentIds, CancellationToken ct)
    {
        // Seeded with the agent's own URL, so a proxy pointing back at the imported agent does not
        // create a contact; comparison ignores case.
        var seenUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { agent.AgentUrl };
        foreach (var proxy in agent.Proxies)
        {
            var url = proxy.AgentUrl;
            if (string.IsNullOrWhiteSpace(url) || !seenUrls.Add(url))
                continue;
            // A proxy without a cached card still yields a contact, built from an empty card.
            var card = proxy.CybercardCache ?? new Cybercard();
            // DID protějšku z cache, případně dopočtený z veřejného klíče.
            var did = HandshakeEngine.ResolveCounterpartyDid(card.Did, card.PublicKey);
            // A counterparty already known by URL or by DID is not added again.
            if (await _agentRepository.ExistsByUrlAsync(url, ct) ||
                await _agentRepository.ExistsByDidAsync(did, ct))
                continue;
            card.AgentUrl = url; // kontaktní url z proxy
            card.Did = did;
            // Contacts get a new ID and an empty encrypted private key; the name falls back to the
            // proxy URL when the card has no principal name.
            var counterparty = new Agent
            {
                Id = Guid.NewGuid(),
                Name = string.IsNullOrWhiteSpace(card.PrincipalName) ? url : card.PrincipalName,
                AgentUrl = url,
                Did = did,
                Type = card.PrincipalType,
                PublicKey = card.PublicKey ?? "",
                PrivateKeyEncrypted = "",
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                Cybercard = card
            };
            await _agentRepository.AddAsync(counterparty, ct);
            // Tracked so that rollback removes only contacts created by this import.
            addedAgentIds.Add(counterparty.Id);
        }
    }

    /// <summary>
    /// Kompenzační smazání při selhání v polovině importu (ukládání není atomické).
    /// Každý krok je v try/catch — chyba jednoho kroku neblokuje ostatní.
    /// </summary>
    private async Task RollbackAsync(Guid agentId, List<Room> addedRooms, List<Guid> addedFiles,
        List<Guid> addedAgentIds, CancellationToken ct)
    {
        // Order is files, rooms, contacts, then the imported agent last. Each step swallows its
        // own error so the remaining deletes still run. Callers pass CancellationToken.None, so a
        // cancelled import is still undone.
        foreach (var fileId in addedFiles)
        {
            try { await _fileStore.DeleteAsync(fileId, ct); } catch (Exception) { /* rollback best-effort */ }
        }
        foreach (var room in addedRooms)
        {
            try { await _roomRepository.DeleteAsync(room, ct); } catch (Exception) { /* rollback best-effort */ }
        }
        // Contacts are deleted before the imported agent, which is removed last in the next step.
        foreach (var id in addedAgentIds)
        {
            try { await _agentRepository.DeleteByIdAsync(id, ct); } catch (Exception) { /* rollback best-effort */ }
        }
        try { await _agentRepository.DeleteByIdAsync(agentId, ct); } catch (Exception) { /* rollback best-effort */ }
    }

    // --- interní kroky ---

    private string ResolveDid(AgentCoreExport core)
    {
        // The DID is trimmed, so a whitespace-only value counts as missing and the public key is
        // used instead.
        var did = core.Agent.Did?.Trim();
        if (!string.IsNullOrWhiteSpace(did))
            return did;
        if (string.IsNullOrWhiteSpace(core.Agent.PublicKey))
            return string.Empty;
        try
        {
            // Only a FormatException is translated into a localized BadFormat error; any other
            // exception from the generator reaches the caller unchanged.
            return DidGenerator.FromPublicKey(core.Agent.PublicKey);
        }
        catch (FormatException)
        {
            throw new AgentExportException(_localizer["Import.BadPublicKey"], ImportErrorCode.BadFormat);
        }
    }

    private Agent BuildAgent(AgentCoreExport core, string did)
    {
        PrincipalType type;
        try
        {
            // An ArgumentException from the PrincipalType constructor becomes a localized error
            // that includes both the type text and the original message.
            type = new PrincipalType(core.Agent.Type);
        }
        catch (ArgumentException ex)
        {
            throw new AgentExportException(
                _localizer["Import.BadType", core.Agent.Type, ex.Message],
                ImportErrorCode.BadFormat);
        }

        var agent = new Agent
        {
            Id = core.Agent.Id,
            Name = core.Agent.Name,
            Type = type,
            AgentUrl = core.Agent.AgentUrl,
            Did = did,
            WebsiteUrl = core.Agent.WebsiteUrl,
            CreatedAt = core.Agent.CreatedAt,
            UpdatedAt = core.Agent.UpdatedAt,
            PublicKey = core.Agent.PublicKey,
            PrivateKeyEncrypted = core.Agent.PrivateKeyEncrypted,
            PasswordHash = core.Agent.PasswordHash,
            RecoveryCodeHash = core.Agent.RecoveryCodeHash
        };
        // Copies the settings into a new dictionary, or uses an empty one when there are none, so
        // the agent never shares the exported dictionary instance.
        agent.Settings = core.Agent.Settings == null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(core.Agent.Settings);

        // The card's DID is overwritten with the resolved one, so the agent and its card cannot
        // disagree even when the exported card held another value.
        var cybercard = core.Cybercard ?? new Cybercard();
        cybercard.Did = did; // DID se autoritativně bere z core
        agent.Cybercard = cybercard;

        // Proxy URLs must be non-empty and unique regardless of case; a single bad proxy fails the
        // whole build.
        var proxyUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in core.ProxyAgents ?? new List<ProxyCoreData>())
        {
            if (string.IsNullOrWhiteSpace(p.AgentUrl))
                throw new AgentExportException(_localizer["Import.ProxyNoUrl"], ImportErrorCode.BadFormat);
            if (!proxyUrls.Add(p.AgentUrl))
                throw new AgentExportException(
                    _localizer["Import.DuplicateProxyUrl", p.AgentUrl],
                    ImportErrorCode.BadFormat);
            // Every proxy is bound to the imported agent's ID, whatever agent ID the export
            // carried.
            agent.Proxies.Add(BuildProxy(agent.Id, p));
        }
        return agent;
    }

    private ProxyAgent BuildProxy(Guid agentId, ProxyCoreData dto)
    {
        // Null permissions, card and relation lists are replaced with empty instances, so later
        // code can read them, for example counting the relation lists, without null checks.
        var status = dto.Status;
        var proxy = new ProxyAgent
        {
            Id = dto.Id,
            AgentId = agentId,
            AgentUrl = dto.AgentUrl,
            Status = status,
            CreatedAt = dto.CreatedAt,
            ConfirmedAt = dto.ConfirmedAt,
            ConversationId = dto.ConversationId,
            TargetProxyId = dto.TargetProxyId,
            ErrorMessage = dto.ErrorMessage,
            CybercardCache = dto.CybercardCache ?? new Cybercard(),
            Permissions = dto.Permissions ?? new ProxyAgentPermissions(),
            OutgoingRelations = dto.OutgoingRelations ?? new List<RelationTypeItem>(),
            IncomingRelations = dto.IncomingRelations ?? new List<RelationTypeItem>()
        };

        // Starší formát s jediným RelationType → outgoing RelationTypeItem
        var needsLegacy = proxy.OutgoingRelations.Count == 0 && proxy.IncomingRelations.Count == 0
                          && !string.IsNullOrWhiteSpace(dto.RelationType)
                          && status is not (ProxyStatus.Rejected or ProxyStatus.Terminated);
        // Converts the single legacy RelationType only when both relation lists are empty and the
        // status is not Rejected or Terminated. Example: RelationType set, status Confirmed,
        // ConfirmedAt set gives one outgoing item with status Active that starts at ConfirmedAt.
        if (needsLegacy)
        {
            proxy.OutgoingRelations = new List<RelationTypeItem>
            {
                new()
                {
                    Type = RelationType.Normalize(dto.RelationType),
                    Status = MapStatus(status),
                    StartDate = dto.ConfirmedAt ?? dto.CreatedAt
                }
            };
        }
        return proxy;
    }

    /// <summary>
    /// Pending and AwaitingConfirm both map to Pending. Rejected, Terminated and any status not
    /// listed fall through to None.
    /// </summary>
    private static RelationStatus MapStatus(ProxyStatus status) => status switch
    {
        ProxyStatus.Pending => RelationStatus.Pending,
        ProxyStatus.AwaitingConfirm => RelationStatus.Pending,
        ProxyStatus.Confirmed => RelationStatus.Active,
        ProxyStatus.Suspended => RelationStatus.Suspended,
        ProxyStatus.Ended => RelationStatus.Ended,
        _ => RelationStatus.None
    };
}
