using System.Text;
using AlleLix.Engine.Contracts;
using AlleLix.Engine.Converters.Core;
using AlleLix.Engine.Explorer;
using Microsoft.Data.Sqlite;

namespace AlleLixEngine.Tests;

/// <summary>
/// PST stores as the engine writes them (MailOutputSession, the writer every X_TO_PST job uses) and reads them
/// (MailPipeline, and PersonalStorageOpener under the explorer's PstOstAdapter).
/// </summary>
public sealed class PstStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own directory.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"allelix-pst-{Guid.NewGuid():N}");

    public PstStoreTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        // Cleanup failures, such as a store file still held open, must not fail the test.
        try { Directory.Delete(_root, recursive: true); } catch { }
    }

    [Fact]
    public void StoreOverTheSplitSizeBecomesNumberedPartsHoldingEveryMessage()
    {
        // 5 MB is the smallest part size; three messages of ~2 MB do not fit in one part.
        var options = new JobOptions { PstSplitMode = "size", PstSplitSizeMb = 5 };
        // A fixed seed makes the attachment bytes the same on every run.
        var random = new Random(7);
        var messages = Enumerable.Range(1, 3).Select(i =>
        {
            // Each attachment is 2 MiB; base64 makes it about 2.7 MB of EML text, so two messages
            // already exceed one 5 MB part.
            var data = new byte[2 * 1024 * 1024];
            random.NextBytes(data);
            return ((string?)null, Eml("Big " + i, ($"blob{i}.bin", data)));
        }).ToArray();
        var pstPath = WritePst(options, messages);

        // Once the store is split, the unnumbered primary path no longer exists.
        Assert.False(File.Exists(pstPath));
        var parts = Directory.GetFiles(_root, "*_part*.pst", SearchOption.AllDirectories);
        Assert.True(parts.Length > 1);
        Assert.All(parts, p => Assert.True(new FileInfo(p).Length <= 5L * 1024 * 1024));
        var subjects = parts.SelectMany(p => MailPipeline.LoadMessages(p, MailSourceKind.PstFile, default).Select(m => m.Message.Subject));
        // Sorted, because neither GetFiles nor the part split guarantees an order.
        Assert.Equal(new[] { "Big 1", "Big 2", "Big 3" }, subjects.Order());
    }

    [Fact]
    public void FileThatIsNoStoreIsRefusedAsAnOpenFailureNotAPasswordOne()
    {
        var path = Path.Combine(_root, "notes.pst");
        File.WriteAllText(path, "just some text, not a mail store");

        var ex = Assert.ThrowsAny<Exception>(() => new PstOstAdapter(ExplorerSourceKind.PstFile, path));
        Assert.Contains("notes.pst", ex.Message);
        Assert.False(PersonalStorageOpener.IsPasswordError(ex));
        Assert.Equal("OPEN_FAILED", PersonalStorageOpener.ErrorCodeFor(ex));
    }

    [Fact]
    public void PstJobWithAFolderNamePathSelectionConvertsThatFolderOnly()
    {
        var pstPath = WritePst(new JobOptions(), ("Inbox", Eml("In inbox")), ("Archive", Eml("In archive")));
        var output = Path.Combine(_root, "eml");

        var result = JobHarness.Completed(JobHarness.Run("PST_TO_EML", pstPath, output,
            new JobOptions { SelectedFolderNamePaths = new() { "Archive" } }));

        Assert.Equal(1, result.GetProperty("files").GetInt32());
        Assert.Contains("Subject: In archive", File.ReadAllText(Directory.GetFiles(output, "*.eml", SearchOption.AllDirectories).Single()));
    }

    [Fact]
    public void ExplorerSearchKeepsTheTextFilterInAFolderOfTheSearchedKind()
    {
        var vcf = Path.Combine(_root, "contacts.vcf");
        File.WriteAllText(vcf, "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Smith;Ann;;;\r\nFN:Ann Smith\r\nEND:VCARD\r\n" +
                               "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Jones;Bob;;;\r\nFN:Bob Jones\r\nEND:VCARD\r\n");
        var pstDir = Path.Combine(_root, "pst");
        JobHarness.Completed(JobHarness.Run("VCF_TO_PST", vcf, pstDir));
        var session = ExplorerSessionManager.Instance.Open("pst", Directory.GetFiles(pstDir, "*.pst").Single());
        try
        {
            // Bob Jones sits in the same Contacts folder, so a single hit shows the text filter
            // still applies under the kind filter.
            var page = session.SearchItems(FolderId(session, "Contacts"), 0, 50, "Ann", null, "contacts");

            Assert.Equal(new[] { "Ann Smith" }, page.Items.Select(i => i.Subject));
        }
        finally
        {
            ExplorerSessionManager.Instance.Close(session.SessionId);
        }
    }

    [Fact]
    public void LargeMailboxSearchReportsEveryHitSoFurtherPagesCanBeRead()
    {
        var pstPath = WritePst(new JobOptions(), ("Inbox", Eml("Report 1")), ("Inbox", Eml("Report 2")), ("Inbox", Eml("Report 3")));
        // 1,000 more folders make the explorer treat the store as a large mailbox; they go into the container's
        // folder table in one statement (one at a time through the store takes half a minute of disk syncs).
        using (var db = new SqliteConnection($"Data Source={pstPath};Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
                WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 1000)
                INSERT INTO folders(parent, entry_id, name, container_class)
                SELECT f.id, lower(hex(randomblob(16))), 'Folder ' || n.i, 'IPF.Note' FROM folders f, n WHERE f.parent IS NULL
                """;
            cmd.ExecuteNonQuery();
        }

        var session = ExplorerSessionManager.Instance.Open("pst", pstPath);
        try
        {
            Assert.True(session.Analyze().LargeMailboxMode);
            var inbox = FolderId(session, "Inbox");
            // Listing the folder fills the index that large-mailbox search reads.
            Assert.Equal(3, session.ListItems(inbox, 0, 50, null).Items.Count);

            // A page size of 2 with 3 matching messages shows that Total counts hits beyond the
            // returned page.
            var page = session.SearchItems(inbox, 0, 2, "Report");

            Assert.Equal(2, page.Items.Count);
            Assert.Equal(3, page.Total);
        }
        finally
        {
            ExplorerSessionManager.Instance.Close(session.SessionId);
        }
    }

    /// <summary>
    /// Expects exactly one root at depth 1; Single throws if a store has several roots or a
    /// duplicate child name.
    /// </summary>
    private static string FolderId(ISourceAdapter session, string name) =>
        session.ListFolders(null, 1).Single().Children.Single(c => c.Name == name).Id;

    /// <summary>Writes the messages as a PST job does and returns the store's path.</summary>
    private string WritePst(JobOptions options, params (string? Folder, string EmlPath)[] messages)
    {
        var output = Path.Combine(_root, "out");
        using var session = new MailOutputSession(output, MailTargetKind.Pst, options);
        var index = 0;
        foreach (var (folder, eml) in messages)
        {
            using var mail = MailFileLoader.LoadEml(eml);
            // Messages are numbered from 1 in write order.
            session.Write(mail, folder, ++index);
        }

        // The size split is applied here, after all messages are written; the size test expects
        // only numbered parts to exist afterwards.
        session.FinalizePstSizeSplit();
        return session.PrimaryOutputPath;
    }

    private string Eml(string subject, params (string Name, byte[] Data)[] attachments)
    {
        var text = new StringBuilder($"From: a@example.com\r\nTo: b@example.com\r\nSubject: {subject}\r\n" +
                                     "Date: Mon, 1 Jan 2024 10:00:00 +0000\r\nMIME-Version: 1.0\r\n");
        text.Append("Content-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nBody\r\n");
        foreach (var (name, data) in attachments)
        {
            text.Append($"--b\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"{name}\"\r\n" +
                        $"Content-Transfer-Encoding: base64\r\n\r\n{Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks)}\r\n");
        }

        text.Append("--b--\r\n");
        var path = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".eml");
        File.WriteAllText(path, text.ToString());
        return path;
    }
}
