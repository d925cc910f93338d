using System.Text;
using AlleLix.Engine.Contracts;
using AlleLix.Engine.Converters.Core;
using AlleLix.Engine.Explorer;

namespace AlleLixEngine.Tests;

/// <summary>
/// PST stores as the engine writes them (MailOutputSession, the writer every X_TO_PST job uses) and reads them
/// (MailPipeline, and PersonalStorageOpener under the explorer's PstOstAdapter).
/// </summary>
public sealed class PstStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"allelix-pst-{Guid.NewGuid():N}");

    public PstStoreTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch { }
    }

    [Fact]
    public void StoreOverTheSplitSizeBecomesNumberedPartsHoldingEveryMessage()
    {
        // 5 MB is the smallest part size; three messages of ~2 MB do not fit in one part.
        var options = new JobOptions { PstSplitMode = "size", PstSplitSizeMb = 5 };
        var random = new Random(7);
        var messages = Enumerable.Range(1, 3).Select(i =>
        {
            var data = new byte[2 * 1024 * 1024];
            random.NextBytes(data);
            return ((string?)null, Eml("Big " + i, ($"blob{i}.bin", data)));
        }).ToArray();
        var pstPath = WritePst(options, messages);

        Assert.False(File.Exists(pstPath));
        var parts = Directory.GetFiles(_root, "*_part*.pst", SearchOption.AllDirectories);
        Assert.True(parts.Length > 1);
        Assert.All(parts, p => Assert.True(new FileInfo(p).Length <= 5L * 1024 * 1024));
        var subjects = parts.SelectMany(p => MailPipeline.LoadMessages(p, MailSourceKind.PstFile, default).Select(m => m.Message.Subject));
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

    /// <summary>Writes the messages as a PST job does and returns the store's path.</summary>
    private string WritePst(JobOptions options, params (string? Folder, string EmlPath)[] messages)
    {
        var output = Path.Combine(_root, "out");
        using var session = new MailOutputSession(output, MailTargetKind.Pst, options);
        var index = 0;
        foreach (var (folder, eml) in messages)
        {
            using var mail = MailFileLoader.LoadEml(eml);
            session.Write(mail, folder, ++index);
        }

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
