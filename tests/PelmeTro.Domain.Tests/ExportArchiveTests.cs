/*
 * Tests ExportArchive and ExportFormat directly, with no host. CreateArchive builds one small
 * archive: a card with a principal type and a tags property, a core layer, a communicator layer
 * with one message, and one blob at files/a.txt. The first test reads that archive back, and the
 * second damages it in four ways, each of which must give its own ImportErrorCode. The theories
 * pin down which version strings are compatible and which blob paths are safe. ReadEntry and
 * Replace work on the raw zip entries, so a damaged archive can be produced without going through
 * CreateArchive. ExportImportTests reuses Replace.
 */
using System.IO.Compression;
using System.Text;
using PelmeTro.Contracts;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.Export;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Tests;

public class ExportArchiveTests
{
    private static byte[] CreateArchive()
    {
        var card = new Cybercard { AgentUrl = "https://acme.example", PrincipalName = "Acme", PrincipalType = new PrincipalType("core:entity.community.organization") };
        card.SetProperty("tags", new[] { "a", "b" });
        var core = new AgentCoreExport
        {
            Agent = new AgentCoreData { Id = Guid.NewGuid(), Name = "Acme", AgentUrl = "https://acme.example" },
            Cybercard = card
        };
        var communicator = new CommunicatorExport { Messages = { new MailboxMessageExport { Id = Guid.NewGuid(), Content = "hi" } } };
        var blobs = new[] { new ExportArchive.ExportFileBlob("files/a.txt", Encoding.UTF8.GetBytes("payload")) };
        // The manifest passed in sets only AgentId; the read-back test expects CreateArchive to
        // fill the manifest's file list itself.
        return ExportArchive.CreateArchive(new ExportManifest { AgentId = core.Agent.Id }, core, communicator, blobs);
    }

    [Fact]
    public void CreatedArchive_IsReadBackWithItsLayersAndBlobs()
    {
        var (manifest, core, communicator) = ExportArchive.ReadArchive(CreateArchive());

        // The expected order is core layer, communicator layer, then blobs in the order given.
        Assert.Equal(new[] { ExportFormat.CoreFileName, ExportFormat.CommunicatorFileName, "files/a.txt" }, manifest.Files.Select(f => f.Path));
        Assert.Equal("core:entity.community.organization", core.Cybercard.PrincipalType.Value);
        Assert.Equal(new[] { "a", "b" }, core.Cybercard.GetProperty<string[]>("tags"));
        Assert.Equal("hi", communicator!.Messages.Single().Content);
        // This builds a second archive with new Guids; only the blob bytes are compared, and they
        // are the same in both.
        Assert.Equal("payload", Encoding.UTF8.GetString(ExportArchive.ReadFileBlobs(CreateArchive())["files/a.txt"]));
    }

    [Fact]
    public void DamagedArchives_AreRefusedWithTheirErrorCodeAndARealMessage()
    {
        var archive = CreateArchive();
        // The entries are read as raw JSON text so the cases below can edit them with plain string
        // replacement.
        var core = ReadEntry(archive, ExportFormat.CoreFileName);
        var manifest = ReadEntry(archive, ExportFormat.ManifestFileName);
        // Each case pairs a damaged archive with the code it must raise. Bytes that are not a zip
        // give ArchiveNotZip. A core whose text was changed after the archive was made gives
        // ArchiveIntegrity. A manifest whose format version was raised to 1.0.0 gives
        // VersionMismatch. A missing core entry gives ArchiveNoCore.
        var cases = new (byte[] Archive, ImportErrorCode Code)[]
        {
            (Encoding.UTF8.GetBytes("not a zip"), ImportErrorCode.ArchiveNotZip),
            (Replace(archive, ExportFormat.CoreFileName, core.Replace("Acme", "Acne")), ImportErrorCode.ArchiveIntegrity),
            (Replace(archive, ExportFormat.ManifestFileName, manifest.Replace("\"formatVersion\":\"0.8.0\"", "\"formatVersion\":\"1.0.0\"")), ImportErrorCode.VersionMismatch),
            (Replace(archive, ExportFormat.CoreFileName, null), ImportErrorCode.ArchiveNoCore)
        };

        foreach (var (damaged, code) in cases)
        {
            var ex = Assert.Throws<AgentExportException>(() => ExportArchive.ReadArchive(damaged));
            Assert.Equal(code, ex.ErrorCode);
            // Contains no resource key prefix, so the exception carries the localized text and not
            // the bare key.
            Assert.DoesNotContain("Archive.", ex.Message);
        }
    }

    /// <summary>
    /// From these cases: 0.8.0 is compatible, a higher minor (0.9.0) or another major (1.0.0) is
    /// not, and a version without three parts (0.8) is refused.
    /// </summary>
    [Theory]
    [InlineData("0.8.0", true)]
    [InlineData("0.9.0", false)]
    [InlineData("1.0.0", false)]
    [InlineData("0.8", false)]
    public void IsCompatible_AcceptsSameMajorUpToCurrentMinor(string version, bool expected) =>
        Assert.Equal(expected, ExportFormat.IsCompatible(version));

    /// <summary>
    /// Only relative paths under files/ or images/ pass. A leading slash, a drive prefix, a ".."
    /// segment or an empty segment ("files//a") is refused, as is any other root.
    /// </summary>
    [Theory]
    [InlineData("files/a.bin", true)]
    [InlineData("images/x/y.png", true)]
    [InlineData("other/a.bin", false)]
    [InlineData("/files/a.bin", false)]
    [InlineData("C:files/a.bin", false)]
    [InlineData("files/../core/agent-core.json", false)]
    [InlineData("files//a", false)]
    public void IsSafeBlobPath_AcceptsOnlyRelativeFilesAndImagesPaths(string path, bool expected) =>
        Assert.Equal(expected, ExportFormat.IsSafeBlobPath(path));

    private static string ReadEntry(byte[] archive, string name)
    {
        // The entry must exist; GetEntry returns null for a missing name, and the dereference then
        // throws.
        using var zip = new ZipArchive(new MemoryStream(archive));
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The archive with one entry's text replaced, or the entry removed when text is null.
    /// </summary>
    internal static byte[] Replace(byte[] archive, string name, string? text)
    {
        // The bytes are copied into an expandable MemoryStream because update mode needs a stream
        // it can read, write and seek. A MemoryStream built over the array itself could not grow
        // when the new entry is larger.
        using var buffer = new MemoryStream();
        buffer.Write(archive);
        // leaveOpen keeps the buffer usable after the ZipArchive is disposed. The archive must be
        // disposed, at the end of this block, before ToArray, because update mode writes its
        // changes only on dispose.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Update, leaveOpen: true))
        {
            // Deleting and then recreating the entry replaces its whole content, whether the new
            // text is shorter or longer; the entry must exist.
            zip.GetEntry(name)!.Delete();
            if (text != null)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        return buffer.ToArray();
    }
}
