using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;

namespace AlleLixEngine.Tests;

// The explorer, IMAP and Notes commands of the built host, as a user runs them. The inputs are three
// .eml files with an attachment each; the other formats are made from them by the host's startJob.
public class ExplorerHostTests : IClassFixture<HostProcess>
{
    /// <summary>
    /// Environment variables point the tests at another IMAP server; otherwise localhost on 10143.
    /// A port that does not parse falls back to 10143.
    /// </summary>
    private static readonly string ImapHost = Environment.GetEnvironmentVariable("ALLELIX_IMAP_HOST") ?? "127.0.0.1";
    private static readonly int ImapPort = int.TryParse(Environment.GetEnvironmentVariable("ALLELIX_IMAP_PORT"), out var p) ? p : 10143;
    private readonly HostProcess _host;

    public ExplorerHostTests(HostProcess host) => _host = host;

    [Fact]
    public void PstIsBrowsedAndAnOstNameOpensTheSameContainer()
    {
        var pst = Convert("EML_TO_PST", Input());
        var (session, _) = Open("pst", pst);
        Assert.Equal(3, Ask(new { type = "analyzeSource", sessionId = session }, "sourceAnalysis").GetProperty("analysis").GetProperty("messageCount").GetInt32());
        // Depth 5 lists nested folders; Flatten walks all of them.
        var folders = Ask(new { type = "listFolders", sessionId = session, depth = 5 }, "folderList").GetProperty("folders");
        // The inbox is found as the only folder holding all three messages, not by name.
        var inbox = HostProcess.Prop(Flatten(folders).Single(f => f.GetProperty("messageCount").GetInt32() == 3), "id")!;
        Browse(session, inbox);
        Close(session);

        // The extension decides the kind: a .ost opened as "pst" is an OST session on the same container.
        var ost = Path.ChangeExtension(pst, ".ost");
        // Copied, not renamed, so the PST stays and the OST holds the same container.
        File.Copy(pst, ost);
        var (ostSession, kind) = Open("pst", ost);
        Assert.Equal("OstFile", kind);
        // The folder id from the PST session still works, so ids do not depend on the session or
        // the file name.
        Browse(ostSession, inbox);
        Close(ostSession);
    }

    [Fact]
    public void EmlEmlxAndMsgFoldersAreBrowsed()
    {
        var eml = Input();
        foreach (var (kind, folder, expected) in new[]
                 {
                     ("eml", eml, "EmlFiles"),
                     ("emlx", Convert("EML_TO_EMLX", eml), "EmlxFiles"),
                     ("msg", Convert("EML_TO_MSG", eml), "MsgFiles"),
                 })
        {
            var (session, opened) = Open(kind, folder);
            Assert.Equal(expected, opened);
            // These folder kinds are browsed from the folder id "root".
            Browse(session, "root");
            Close(session);
        }
    }

    [Fact]
    public void MboxIsCountedOnOpenAndBrowsed()
    {
        var mbox = Convert("EML_TO_MBOX", Input());
        // Sent directly rather than through Open, to read the analysis that sourceOpened carries.
        _host.Send(new { type = "openSource", requestId = "mbox", sourceKind = "mbox", path = mbox });
        var opened = _host.WaitFor("sourceOpened", e => HostProcess.Prop(e, "requestId") == "mbox", 60);
        Assert.Equal(3, opened.GetProperty("analysis").GetProperty("messageCount").GetInt32());
        var session = HostProcess.Prop(opened, "sessionId")!;
        Browse(session, "root");
        Close(session);

        // A mailbox of 250 is indexed 200 rows at a time; its root badge keeps the whole count.
        var big = Path.Combine(_host.Work, "big.mbox");
        // Each message starts with an mbox "From " line and ends with a blank line.
        File.WriteAllText(big, string.Concat(Enumerable.Range(1, 250).Select(i =>
            $"From a@example.com Mon Jan  1 10:00:00 2024\nFrom: a@example.com\nSubject: n{i}\n\nx\n\n")));
        var (bigSession, _) = Open("mbox", big);
        // Only one page of 50 is listed before the folder count is asked for; the root must still
        // report all 250.
        Ask(new { type = "listItems", sessionId = bigSession, folderId = "root", offset = 0, limit = 50 }, "itemList");
        var root = Ask(new { type = "listFolders", sessionId = bigSession }, "folderList").GetProperty("folders")[0];
        Assert.Equal(250, root.GetProperty("messageCount").GetInt32());
        Close(bigSession);
    }

    [Fact]
    public void TgzIsPeekedBrowsedAndItsOpenCanBeCancelled()
    {
        var tgz = Convert("EML_TO_TGZ", Input());
        // Peeking reads the archive's folders without opening a session.
        var peek = Ask(new { type = "peekTgzFolders", path = tgz }, "tgzFolderPeek").GetProperty("folders").EnumerateArray().Single();
        Assert.Equal(("Inbox", 3), (HostProcess.Prop(peek, "name"), peek.GetProperty("messageCount").GetInt32()));

        // A TGZ opens in the background: progress first, then sourceOpened under the same requestId.
        var (session, kind) = Open("tgz", tgz);
        Assert.Equal("TgzArchive", kind);
        // Waits for full progress before listing folders. This wait has no requestId filter.
        _host.WaitFor("sourceOpenProgress", e => e.GetProperty("progressPercent").GetInt32() == 100);
        var folders = Ask(new { type = "listFolders", sessionId = session }, "folderList").GetProperty("folders");
        Browse(session, HostProcess.Prop(Flatten(folders).Single(f => HostProcess.Prop(f, "name") == "Inbox"), "id")!);
        Close(session);

        // A mailbox store inside the archive: a message's source is that message, not the whole store.
        var mbox = Convert("EML_TO_MBOX", Input());
        var withStore = Path.Combine(_host.Work, "store.tgz");
        // The store's folder is named after its file, Inbox.mbox.
        using (var gz = new GZipStream(File.Create(withStore), CompressionLevel.Fastest))
        using (var tar = new TarWriter(gz))
            tar.WriteEntry(mbox, "Mail/Inbox.mbox");
        (session, _) = Open("tgz", withStore);
        folders = Ask(new { type = "listFolders", sessionId = session }, "folderList").GetProperty("folders");
        var source = HostProcess.Prop(Browse(session, HostProcess.Prop(Flatten(folders).Single(f => HostProcess.Prop(f, "name") == "Inbox.mbox"), "id")!), "rawSource");
        // Only Msg 2's text may be in its raw source, not its neighbours'.
        Assert.Contains("Subject: Msg 2", source);
        Assert.DoesNotContain("Msg 1", source);
        Close(session);

        // An archive of 10000 entries takes seconds to extract, so a cancel sent on the first
        // extraction progress lands while it runs.
        var big = Path.Combine(_host.Work, "big.tgz");
        using (var gz = new GZipStream(File.Create(big), CompressionLevel.Fastest))
        using (var tar = new TarWriter(gz))
            for (var i = 0; i < 10000; i++)
                tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, $"Inbox/m{i}.eml")
                {
                    DataStream = new MemoryStream(Encoding.ASCII.GetBytes($"Subject: n{i}\r\n\r\nx\r\n")),
                });
        _host.Send(new { type = "openSource", requestId = "big", sourceKind = "tgz", path = big });
        // Waiting for processed > 0 makes sure extraction has begun before the cancel is sent.
        _host.WaitFor("sourceOpenProgress", e => HostProcess.Prop(e, "requestId") == "big" && e.GetProperty("processed").GetInt32() > 0);
        _host.Send(new { type = "cancelOpenSource", requestId = "big" });
        var error = _host.WaitFor("explorerError", e => HostProcess.Prop(e, "requestId") == "big", 60);
        // A cancelled open ends in an explorerError with code CANCELLED under the same requestId.
        Assert.Equal("CANCELLED", error.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void TabularHeadersArePeekedFromCsvAndExcel()
    {
        var dir = Directory.CreateDirectory(Path.Combine(_host.Work, "tabular")).FullName;
        var csv = Path.Combine(dir, "contacts.csv");
        File.WriteAllText(csv, "First Name,E-mail Address,Mobile Phone\r\nAnn,ann@example.com,123\r\n");
        var xlsx = Path.Combine(dir, "contacts.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Contacts");
            sheet.Cell(1, 1).Value = "Last Name";
            sheet.Cell(1, 2).Value = "Company";
            sheet.Cell(2, 1).Value = "Lee";
            book.SaveAs(xlsx);
        }

        var fromCsv = Ask(new { type = "peekTabularHeaders", path = csv }, "tabularHeaders");
        Assert.False(fromCsv.GetProperty("isExcel").GetBoolean());
        Assert.Equal(new[] { "First Name", "E-mail Address", "Mobile Phone" }, fromCsv.GetProperty("headers").EnumerateArray().Select(h => h.GetString()));
        // The mapping goes from each header to the contact field it fills.
        Assert.Equal("EmailAddress", HostProcess.Prop(fromCsv.GetProperty("mapping"), "E-mail Address"));

        var fromExcel = Ask(new { type = "peekTabularHeaders", path = xlsx }, "tabularHeaders");
        Assert.True(fromExcel.GetProperty("isExcel").GetBoolean());
        Assert.Equal(new[] { "Last Name", "Company" }, fromExcel.GetProperty("headers").EnumerateArray().Select(h => h.GetString()));
        Assert.Equal("LastName", HostProcess.Prop(fromExcel.GetProperty("mapping"), "Last Name"));
    }

    [Fact]
    public void ImapAccountsAreTestedAndAFolderPeeked()
    {
        // A new folder name each run, so folders left by earlier runs on the same server do not
        // change the count of 2.
        var folder = "Peek " + Guid.NewGuid().ToString("N")[..8];
        using (var client = new ImapClient())
        {
            // A plain connection without TLS, matching imapSsl = false below.
            client.Connect(ImapHost, ImapPort, MailKit.Security.SecureSocketOptions.None);
            client.Authenticate("alice", "alice-pw");
            // The second argument makes this a folder that can hold messages.
            var created = client.GetFolder(client.PersonalNamespaces[0]).Create(folder, true)!;
            for (var i = 1; i <= 2; i++)
                created.Append(new MimeMessage(new[] { MailboxAddress.Parse("sender@example.com") }, new[] { MailboxAddress.Parse("alice@example.com") },
                    $"Peek {i}", new TextPart("plain") { Text = "Body" }));
            client.Disconnect(true);
        }
        // An anonymous type, so "alice with { ... }" copies it with one member changed.
        var alice = new { imapHost = ImapHost, imapPort = ImapPort, imapSsl = false, imapUser = "alice", imapPassword = "alice-pw" };

        var source = Ask(new { type = "testImap", options = alice }, "imapTestResult");
        Assert.True(source.GetProperty("ok").GetBoolean());
        var row = source.GetProperty("folders").EnumerateArray().Single(f => HostProcess.Prop(f, "path") == folder);
        Assert.Equal(2, row.GetProperty("totalItemCount").GetInt32());

        var target = Ask(new
        {
            type = "testImap", role = "target",
            options = new { targetImapHost = ImapHost, targetImapPort = ImapPort, targetImapSsl = false, targetImapUser = "bob", targetImapPassword = "bob-pw" },
        }, "imapTestResult");
        Assert.Equal(("target", true, "bob"), (HostProcess.Prop(target, "role"), target.GetProperty("ok").GetBoolean(), HostProcess.Prop(target, "user")));

        var wrong = Ask(new { type = "testImap", options = alice with { imapPassword = "wrong" } }, "imapTestResult");
        Assert.False(wrong.GetProperty("ok").GetBoolean());
        Assert.Equal("Authentication failed.", HostProcess.Prop(wrong, "message"));

        var peek = Ask(new { type = "peekImapFolder", folderId = folder, options = alice }, "mailboxFolderPeek");
        Assert.True(peek.GetProperty("ok").GetBoolean());
        // Not sorted: the previews must come in this order.
        Assert.Equal(new[] { "Peek 1", "Peek 2" }, peek.GetProperty("previews").EnumerateArray().Select(m => HostProcess.Prop(m, "subject")));
    }

    [Fact]
    public void NotesCommandsEndInTheNotesProbeMessage()
    {
        const string probe = "NSF read/convert requires Windows + HCL/IBM Notes client";
        // Taking the startup notesStatus first means the next wait gets the answer to this
        // request, since neither wait filters on requestId.
        _host.WaitFor("notesStatus"); // the one the host prints at start
        _host.Send(new { type = "notesStatus" });
        var status = _host.WaitFor("notesStatus");
        Assert.False(status.GetProperty("ready").GetBoolean());
        Assert.StartsWith(probe, HostProcess.Prop(status, "message"));

        var nsf = Path.Combine(_host.Work, "mail.nsf");
        // The content does not matter: the probe refuses before the file is opened.
        File.WriteAllText(nsf, "not opened off Windows");
        _host.Send(new { type = "startJob", jobId = "nsf", converter = "NSF_TO_EML", input = nsf, output = Path.Combine(_host.Work, "nsf-out") });
        // Only a Failed state matches; a completed job would make this wait run out of time.
        var failed = _host.WaitFor("jobState", e => HostProcess.Prop(e, "jobId") == "nsf" && HostProcess.Prop(e, "status") == "Failed");
        Assert.StartsWith(probe, failed.GetProperty("error").GetProperty("message").GetString());

        var error = Ask(new { type = "openSource", sourceKind = "nsf", path = nsf }, "explorerError");
        Assert.StartsWith(probe, error.GetProperty("error").GetProperty("message").GetString());
    }

    // Lists the folder, searches it, and reads the second message and its attachment; returns that message.
    private JsonElement Browse(string session, string folderId)
    {
        var list = Ask(new { type = "listItems", sessionId = session, folderId, offset = 0, limit = 50 }, "itemList");
        // Sorted, so the check does not depend on list order.
        Assert.Equal(new[] { "Msg 1", "Msg 2", "Msg 3" }, list.GetProperty("items").EnumerateArray().Select(i => HostProcess.Prop(i, "subject")).Order());

        // The lower-case query must still match exactly one item.
        var found = Ask(new { type = "searchItems", sessionId = session, folderId, query = "msg 2", offset = 0, limit = 50 }, "searchResults");
        var itemId = HostProcess.Prop(found.GetProperty("items").EnumerateArray().Single(), "id");

        var item = Ask(new { type = "getItem", sessionId = session, itemId }, "itemDetail").GetProperty("item");
        // Trimmed, since the body can keep a trailing line break.
        Assert.Equal(("Msg 2", "Body 2"), (HostProcess.Prop(item, "subject"), HostProcess.Prop(item, "textBody")?.Trim()));
        Assert.Equal("note2.txt", HostProcess.Prop(item.GetProperty("attachments")[0], "name"));

        var attachment = Ask(new { type = "getAttachment", sessionId = session, itemId, attachmentIndex = 0 }, "attachmentResult");
        // The attachment comes back base64-encoded.
        Assert.Equal("attached 2", Encoding.UTF8.GetString(System.Convert.FromBase64String(HostProcess.Prop(attachment, "dataBase64")!)));
        return item;
    }

    private (string Session, string Kind) Open(string sourceKind, string path)
    {
        var opened = Ask(new { type = "openSource", sourceKind, path }, "sourceOpened");
        return (HostProcess.Prop(opened, "sessionId")!, HostProcess.Prop(opened, "kind")!);
    }

    private void Close(string session) =>
        Assert.True(Ask(new { type = "closeSource", sessionId = session }, "sourceClosed").GetProperty("closed").GetBoolean());

    // Sends the command under a fresh requestId and waits for its answer.
    private JsonElement Ask(object command, string answer)
    {
        // Serializing to a JsonObject lets requestId be added to any anonymous command, replacing
        // any one it had.
        var node = JsonSerializer.SerializeToNode(command)!.AsObject();
        var id = Guid.NewGuid().ToString("N");
        node["requestId"] = id;
        _host.Send(node);
        // Matching on requestId skips other answers of the same type; waits up to 60 seconds.
        return _host.WaitFor(answer, e => HostProcess.Prop(e, "requestId") == id, 60);
    }

    private string Input()
    {
        // A unique folder per call, so conversions never mix inputs.
        var dir = Directory.CreateDirectory(Path.Combine(_host.Work, "eml-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        for (var i = 1; i <= 3; i++)
            File.WriteAllText(Path.Combine(dir, $"m{i}.eml"),
                $"From: Alice <a@example.com>\r\nTo: b@example.com\r\nSubject: Msg {i}\r\nDate: Mon, 1 Jan 2024 10:0{i}:00 +0000\r\n" +
                "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n" +
                $"--b\r\nContent-Type: text/plain\r\n\r\nBody {i}\r\n" +
                $"--b\r\nContent-Type: text/plain\r\nContent-Disposition: attachment; filename=\"note{i}.txt\"\r\n\r\nattached {i}\r\n--b--\r\n");
        return dir;
    }

    // Runs a conversion through the host and returns its output path.
    private string Convert(string converter, string input)
    {
        // The jobId also names the output folder.
        var jobId = converter + "-" + Guid.NewGuid().ToString("N")[..8];
        _host.Send(new { type = "startJob", jobId, converter, input, output = Path.Combine(_host.Work, jobId) });
        // Waits for either final state, so a failed job fails the assertion instead of timing out.
        var done = _host.WaitFor("jobState", e => HostProcess.Prop(e, "jobId") == jobId && HostProcess.Prop(e, "status") is "Completed" or "Failed");
        Assert.Equal("Completed", HostProcess.Prop(done, "status"));
        return done.GetProperty("result").GetProperty("outputPath").GetString()!;
    }

    private static IEnumerable<JsonElement> Flatten(JsonElement folders) =>
        folders.EnumerateArray().SelectMany(f => new[] { f }.Concat(Flatten(f.GetProperty("children"))));
}
