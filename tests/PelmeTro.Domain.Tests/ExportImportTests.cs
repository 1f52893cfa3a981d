/*
 * Exports Alice from one StubHost (_source) and imports the archive into another (_target), then
 * checks what the target holds. ExportAliceAsync gives Alice a setting, a mutual contact with Bob,
 * a message, a room with a participant and a message, and a stored file. Rebuild edits the
 * deserialized layers and writes a fresh archive, so the import fails on its own content checks
 * and not on integrity. The refusal and rollback tests both end with AssertTargetEmpty. Every
 * table of the target must hold nothing after a failed import.
 */
using System.Text;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Export;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Tests;

public class ExportImportTests
{
    private const string BobUrl = "https://bob.example/agent";

    private readonly StubHost _source = new();
    private readonly StubHost _target = new();

    /// <summary>
    /// Alice, whose card has no DID, with settings, a contact, a message, a room and a file.
    /// </summary>
    private async Task<(Agent Alice, byte[] Archive)> ExportAliceAsync()
    {
        var alice = await _source.AddAgentAsync("Alice", "https://alice.example/agent");
        var card = alice.Cybercard;
        // The card's DID is cleared and the card set back on Alice. The whole-import test still
        // expects the imported card to carry Alice's DID.
        card.Did = string.Empty;
        alice.Cybercard = card;
        alice.Settings = new Dictionary<string, string> { ["theme"] = "dark" };
        // Bob lives in a separate StubHost, so _source holds no agent for him. The only copy of
        // his card in Alice's data is the one cached on the proxy, yet the target must end up
        // knowing an agent named Bob at BobUrl.
        var bob = await new StubHost().AddAgentAsync("Bob", BobUrl);
        var proxy = new ProxyAgent { Id = Guid.NewGuid(), AgentId = alice.Id, AgentUrl = BobUrl, Status = ProxyStatus.Mutual, CybercardCache = bob.Cybercard };
        await _source.Proxies.AddAsync(proxy);
        await _source.Messages.AddAsync(new MailboxMessage { Id = Guid.NewGuid(), AgentId = alice.Id, ProxyId = proxy.Id, Content = "hi Bob", SentAt = DateTime.UtcNow });
        var room = new Room { Id = Guid.NewGuid(), OwnerAgentId = alice.Id, Name = "Team" };
        room.Participants.Add(new RoomParticipant { Id = Guid.NewGuid(), RoomId = room.Id, AgentUrl = BobUrl });
        // The room stub stores the participants of the room together with the room, so Bob's
        // participation is written by this one call.
        await _source.Rooms.AddAsync(room);
        await _source.Rooms.AddMessageAsync(new RoomMessage { Id = Guid.NewGuid(), RoomId = room.Id, Content = "hello team" });
        var file = new FileMetadata { Id = Guid.NewGuid(), OwnerAgentId = alice.Id, Name = "a.txt", Path = "files/a.txt" };
        await _source.FileStore.WriteAsync(file, new MemoryStream(Encoding.UTF8.GetBytes("payload")));
        return (alice, await _source.Export.ExportAgentAsync(alice.Id));
    }

    /// <summary>
    /// The archive rebuilt, with valid checksums, after a change to its layers.
    /// </summary>
    private static byte[] Rebuild(byte[] archive, Action<AgentCoreExport, CommunicatorExport> change)
    {
        // The manifest is passed back unchanged. CreateArchive rebuilds the file list and the
        // archive from the edited layers and the original blobs.
        var (manifest, core, communicator) = ExportArchive.ReadArchive(archive);
        change(core, communicator!);
        var blobs = ExportArchive.ReadFileBlobs(archive).Select(b => new ExportArchive.ExportFileBlob(b.Key, b.Value)).ToList();
        return ExportArchive.CreateArchive(manifest, core, communicator, blobs);
    }

    private void AssertTargetEmpty()
    {
        // Concat<object> joins tables of different entity types into one sequence, so a single
        // Assert.Empty covers all of them. FileContents is checked on its own.
        var db = _target.Database;
        Assert.Empty(db.Agents.Concat<object>(db.Proxies).Concat(db.Messages).Concat(db.Rooms).Concat(db.RoomParticipants).Concat(db.RoomMessages).Concat(db.Files));
        Assert.Empty(db.FileContents);
    }

    [Fact]
    public async Task ExportedAgent_IsImportedWholeIntoAnEmptyStore()
    {
        var (alice, archive) = await ExportAliceAsync();

        var result = await _target.Import.ImportAgentAsync(archive);

        Assert.True(result.Success, result.Message);
        var imported = (await _target.Agents.GetWithProxiesAsync(alice.Id))!;
        // DID and setting are compared as a pair: the DID must survive even though the exported
        // card had it cleared.
        Assert.Equal((alice.Did, "dark"), (imported.Cybercard.Did, imported.Settings["theme"]));
        Assert.Equal(ProxyStatus.Mutual, imported.Proxies.Single(p => p.AgentUrl == BobUrl).Status);
        Assert.Equal("Bob", (await _target.Agents.GetByUrlAsync(BobUrl))!.Name);
        Assert.Equal("hi Bob", (await _target.Messages.GetByAgentIdAsync(alice.Id)).Single().Content);
        var room = (await _target.Rooms.GetByAgentAsync(alice.Id)).Single();
        Assert.Equal(BobUrl, (await _target.Rooms.GetParticipantsAsync(room.Id)).Single().AgentUrl);
        Assert.Equal("hello team", (await _target.Rooms.GetMessagesAsync(room.Id)).Single().Content);
        // The file is looked up by the Id it had in the source database, so the import must keep
        // file ids.
        var file = (await _target.FileStore.OpenAsync(_source.Database.Files.Single().Id))!.Value;
        Assert.Equal("payload", new StreamReader(file.Content).ReadToEnd());
    }

    [Fact]
    public async Task RefusedImports_LeaveNothingStored()
    {
        var (_, archive) = await ExportAliceAsync();
        var badType = Rebuild(archive, (core, _) => core.Agent.Type = "core:entity.unknown");
        var tampered = ExportArchiveTests.Replace(archive, "files/a.txt", "changed");

        // Importing into _source, which still holds Alice, must give Duplicate. This call touches
        // only the source, so it cannot leave anything in the target.
        Assert.Equal(ImportErrorCode.Duplicate, (await _source.Import.ImportAgentAsync(archive)).ErrorCode);
        // Rebuilt with valid checksums, so only the unknown agent type can cause the BadFormat
        // refusal.
        Assert.Equal(ImportErrorCode.BadFormat, (await _target.Import.ImportAgentAsync(badType)).ErrorCode);
        // Replace does not update checksums, so the changed blob text shows up as
        // ArchiveIntegrity.
        Assert.Equal(ImportErrorCode.ArchiveIntegrity, (await _target.Import.ImportAgentAsync(tampered)).ErrorCode);
        AssertTargetEmpty();
    }

    [Fact]
    public async Task FailureDuringTheWrites_IsRolledBack()
    {
        var (_, archive) = await ExportAliceAsync();
        // A file entry with an empty Guid as its id is added to the communicator layer. The import
        // must report BadFormat and leave every table of the target empty, whatever it had stored
        // before reaching that entry.
        var broken = Rebuild(archive, (_, communicator) => communicator.Files.Add(new FileMetadataExport { Id = Guid.Empty }));

        var result = await _target.Import.ImportAgentAsync(broken);

        Assert.Equal(ImportErrorCode.BadFormat, result.ErrorCode);
        AssertTargetEmpty();
    }
}
