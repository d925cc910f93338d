using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using AlleLix.Engine.Contracts;
using AlleLix.Engine.Explorer;
using AlleLix.Engine.Mbox;
using static AlleLixEngine.Tests.JobHarness;

namespace AlleLixEngine.Tests;

/// <summary>
/// File-to-file mail conversions run as the host runs them (JobHarness): JobDispatcher over
/// ConverterFactory, the trial cap taken from ProductLicenseService.
/// </summary>
public sealed class MailConversionTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own root and never sees another
    /// test's files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"allelix-mail-{Guid.NewGuid():N}");

    public MailConversionTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        // Cleanup errors are swallowed, so a file still held open cannot fail a test that passed.
        try { Directory.Delete(_root, recursive: true); } catch { }
    }

    [Fact]
    public void EmlToPstAndBackKeepsSubjectsFoldersAndAttachment()
    {
        var input = Dir("eml");
        WriteEml(input, "a.eml", "First note", "Body one");
        WriteEml(input, "b.eml", "Report attached", "See file", ("report.txt", "hello attachment"));
        WriteEml(Dir("eml/Work"), "c.eml", "Work item", "Body three");

        // files counts messages written: the two top-level mails plus the one in Work, 3 in all.
        var pst = Completed(Run("EML_TO_PST", input, Dir("pst")));
        Assert.Equal(3, pst.GetProperty("files").GetInt32());
        var pstPath = pst.GetProperty("outputPath").GetString()!;
        Assert.EndsWith(".pst", pstPath);

        Completed(Run("PST_TO_EML", pstPath, Dir("back")));
        var mails = LoadAll(Path.Combine(_root, "back"), "*.eml", MailFileLoader.LoadEml);
        Assert.Equal(new[] { "First note", "Report attached", "Work item" }, mails.Keys.Order());
        // The source sub-folder became a PST folder and comes back as a folder.
        Assert.Equal("Work", Path.GetFileName(Path.GetDirectoryName(mails["Work item"].Path)));
        // Single also fails if the attachment came back twice.
        var att = Assert.Single(mails["Report attached"].Mail.Attachments);
        Assert.Equal("report.txt", att.Name);
        using var ms = new MemoryStream();
        att.Save(ms);
        Assert.Equal("hello attachment", Encoding.UTF8.GetString(ms.ToArray()));
    }

    [Fact]
    public void MboxToMsgAndMsgToMboxRoundTrip()
    {
        var mbox = Path.Combine(Dir("mbox"), "Inbox.mbox");
        var text = new StringBuilder();
        // Each message starts with an mbox "From " separator line and ends with a blank line. The
        // seconds digit keeps the three dates apart: i = 1..3 gives 10:00:01 to 10:00:03.
        for (var i = 1; i <= 3; i++)
            text.Append($"From s{i}@example.com Mon Jan  1 10:00:0{i} 2024\nFrom: s{i}@example.com\nTo: me@example.com\n" +
                        $"Subject: Mbox {i}\nMessage-ID: <m{i}@example.com>\n\nBody {i}\n\n");
        File.WriteAllText(mbox, text.ToString());

        Completed(Run("MBOX_TO_MSG", mbox, Dir("msg")));
        var msgs = LoadAll(Path.Combine(_root, "msg"), "*.msg", MailFileLoader.LoadMsg);
        Assert.Equal(new[] { "Mbox 1", "Mbox 2", "Mbox 3" }, msgs.Keys.Order());

        // The input is the msg folder, not a file, so all three .msg files go into one mbox.
        var back = Completed(Run("MSG_TO_MBOX", Path.Combine(_root, "msg"), Dir("mbox-back")));
        var outMbox = back.GetProperty("outputPath").GetString()!;
        Assert.EndsWith(".mbox", outMbox);
        var subjects = new List<string>();
        // Returning true keeps reading; returning false stops the reader (see
        // MailboxReadersKeepWholeMessagesAndStopWhenAsked).
        MailboxReadPipeline.ReadMailMessages(outMbox, (m, _) => { subjects.Add(m.Subject); return true; });
        Assert.Equal(new[] { "Mbox 1", "Mbox 2", "Mbox 3" }, subjects.Order());
    }

    [Fact]
    public void EmlToHtmlWritesHeaderAndBody()
    {
        var input = Dir("eml");
        WriteEml(input, "a.eml", "Quarterly plan", "Numbers are in");

        Completed(Run("EML_TO_HTML", input, Dir("html")));
        var html = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_root, "html"), "*.html", SearchOption.AllDirectories)));
        // The header block above the body, not only the <title>.
        Assert.Matches(@"Subject:\s*</span><span[^>]*>Quarterly plan</span>", html);
        // The angle brackets around the address must come out HTML-escaped inside the header span.
        Assert.Matches(@"From:\s*</span><span[^>]*>Sender &lt;sender@example.com&gt;</span>", html);
        Assert.Contains("Numbers are in", html);
    }

    [Fact]
    public void EmlToPdfWritesARealPdf()
    {
        var input = Dir("eml");
        WriteEml(input, "a.eml", "Printable", "Paper body");

        Completed(Run("EML_TO_PDF", input, Dir("pdf")));
        var pdf = Assert.Single(Directory.GetFiles(Path.Combine(_root, "pdf"), "*.pdf", SearchOption.AllDirectories));
        // Only the four-byte file signature is checked, not the page content.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
    }

    [Fact]
    public void EmlToPdfDrawsInlineImagesButNoLocalFile()
    {
        // A 37x23 picture, once as the mail's own cid: part and once as a file on this machine
        // that a received mail names.
        const string png = "iVBORw0KGgoAAAANSUhEUgAAACUAAAAXCAIAAAADThHyAAAAJklEQVR42mM4ISdHT8Qwat+ofaP2jdo3at+ofaP2jdo3at+gsg8AvH9gehSCkDgAAAAASUVORK5CYII=";
        var local = Path.Combine(Dir("local"), "photo.png");
        File.WriteAllBytes(local, Convert.FromBase64String(png));
        var input = Dir("eml-img");
        WriteMime(input, "inline.eml", "Inline picture", "Content-Type: multipart/related; boundary=\"r\"\r\n\r\n" +
            "--r\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<html><body><p>Logo</p><img src=\"cid:logo@x\"></body></html>\r\n" +
            "--r\r\nContent-Type: image/png\r\nContent-ID: <logo@x>\r\nContent-Transfer-Encoding: base64\r\n\r\n" + png + "\r\n--r--\r\n");
        WriteMime(input, "local.eml", "Local picture",
            $"Content-Type: text/html; charset=utf-8\r\n\r\n<html><body><p>Logo</p><img src=\"file://{local}\"></body></html>\r\n");

        Completed(Run("EML_TO_PDF", input, Dir("pdf-img")));
        // Latin1 maps each byte to one char, so binary PDF bytes can be searched as text.
        string Pdf(string name) => Encoding.Latin1.GetString(File.ReadAllBytes(
            Directory.GetFiles(Path.Combine(_root, "pdf-img"), $"*{name}*.pdf", SearchOption.AllDirectories).Single()));
        // "/Width 37" shows up only if the 37-pixel-wide picture was embedded as an image.
        Assert.Contains("/Width 37", Pdf("Inline"));
        // The file: reference must not be followed, so the local mail's PDF holds no such image.
        Assert.DoesNotContain("/Width 37", Pdf("Local"));
    }

    [Fact]
    public void HtmlExportKeepsImageOnlyHtmlAndDecodesSubjectsAndBodiesInTheirCharset()
    {
        var input = Dir("eml-repair");
        // An HTML part of only a picture in a layout table, beside a plain part.
        WriteMime(input, "flyer.eml", "Flyer", "Content-Type: multipart/alternative; boundary=\"a\"\r\n\r\n" +
            "--a\r\nContent-Type: text/plain\r\n\r\nSee the flyer\r\n--a\r\nContent-Type: text/html\r\n\r\n" +
            "<html><body><table><tr><td><img src=\"https://example.com/flyer.png\"></td></tr></table></body></html>\r\n--a--\r\n");
        // A GBK body sent as 8bit under a file name, so the reader takes it for an attachment and
        // the engine reads the body from the file.
        var gbk = Encoding.Latin1.GetString(new byte[] { 0xC4, 0xE3, 0xBA, 0xC3, 0xA3, 0xAC, 0xCA, 0xC0, 0xBD, 0xE7 });
        // WriteMime writes Latin1, so each char of the gbk string lands in the file as the byte it
        // was built from.
        WriteMime(input, "gbk.eml", "Greeting", "Content-Type: text/plain; charset=gbk; name=\"note.txt\"\r\n" +
            "Content-Transfer-Encoding: 8bit\r\n\r\n" + gbk + "\r\n");

        Completed(Run("EML_TO_HTML", input, Dir("html-repair")));
        string Page(string name) => File.ReadAllText(
            Directory.GetFiles(Path.Combine(_root, "html-repair"), $"*{name}*.html", SearchOption.AllDirectories).Single());
        // The image-only HTML part must win over the plain alternative and keep its img tag
        // unchanged.
        Assert.Contains("<img src=\"https://example.com/flyer.png\">", Page("Flyer"));
        Assert.Contains("你好，世界", Page("Greeting"));

        // A .msg whose subject still holds a long subject's encoded words, "é" split between two.
        using (var msg = new MsgKit.Email(new MsgKit.Sender("a@example.com", "A"), "=?UTF-8?Q?Caf=C3?= =?UTF-8?Q?=A9_menu?="))
        {
            msg.BodyText = "Menu";
            msg.Save(Path.Combine(Dir("msg-repair"), "menu.msg"));
        }
        Completed(Run("MSG_TO_EML", Path.Combine(_root, "msg-repair"), Dir("eml-msg")));
        // The split encoded words must be joined before decoding for "é" to come out whole.
        Assert.Equal("Café menu", Assert.Single(LoadAll(Path.Combine(_root, "eml-msg"), "*.eml", MailFileLoader.LoadEml).Keys));
    }

    [Fact]
    public void TgzToEmlKeepsArchiveFoldersAndReadsMboxFiles()
    {
        var staged = Dir("tgz-src/Inbox");
        WriteEml(staged, "one.eml", "Packed one", "x");
        WriteEml(staged, "two.eml", "Packed two", "y");
        File.WriteAllText(Path.Combine(Dir("tgz-src/Takeout/Mail"), "All mail.mbox"),
            "From a@example.com Mon Jan  1 10:00:00 2024\nFrom: a@example.com\nSubject: Boxed one\n\nBody\n\n" +
            "From b@example.com Mon Jan  1 10:00:01 2024\nFrom: b@example.com\nSubject: Boxed two\n\nBody\n\n");
        var tgz = Path.Combine(_root, "backup.tgz");
        // Without the base directory, entries start at Inbox and Takeout. The "backup" folder in
        // the output therefore comes from the archive's file name, as asserted below.
        using (var fs = File.Create(tgz))
        using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
            TarFile.CreateFromDirectory(Path.Combine(_root, "tgz-src"), gz, includeBaseDirectory: false);

        Completed(Run("TGZ_TO_EML", tgz, Dir("from-tgz")));
        var mails = LoadAll(Path.Combine(_root, "from-tgz"), "*.eml", MailFileLoader.LoadEml);
        Assert.Equal(new[] { "Boxed one", "Boxed two", "Packed one", "Packed two" }, mails.Keys.Order());
        Assert.Contains(Path.Combine("backup", "Inbox"), mails["Packed one"].Path);
        Assert.Contains(Path.Combine("from-tgz", "backup"), mails["Boxed one"].Path);
    }

    [Fact]
    public void EmlToTgzKeepsFileNamesThatAreAlreadyAscii()
    {
        var input = Dir("eml-pack");
        WriteEml(input, "a.eml", "Packed", "x");

        var tgz = Completed(Run("EML_TO_TGZ", input, Dir("tgz-out"))).GetProperty("outputPath").GetString()!;
        var names = new List<string>();
        using (var gz = new GZipStream(File.OpenRead(tgz), CompressionMode.Decompress))
        using (var tar = new TarReader(gz))
            while (tar.GetNextEntry() is { } entry)
                names.Add(entry.Name);
        // The name the output gave it (subject and a short hash), with no suffix added in packing.
        Assert.Matches(@"^Packed_[0-9a-f]{8}\.eml$", Path.GetFileName(Assert.Single(names, n => n.EndsWith(".eml"))));
    }

    [Fact]
    public void AppleMailBundleUnderATmpFolderIsRead()
    {
        // The bundle lies in a folder named cache (and under the temp folder), outside the package.
        var messages = Dir("cache/Projects.mbox/Messages");
        // The .emlx layout: the message length in decimal and a newline, the message bytes, then a
        // plist trailer. The text is ASCII, so mail.Length counts bytes.
        for (var i = 1; i <= 2; i++)
        {
            var mail = Encoding.ASCII.GetBytes($"From: a@example.com\r\nSubject: Apple {i}\r\n\r\nBody\r\n");
            File.WriteAllBytes(Path.Combine(messages, $"{i}.emlx"), [.. Encoding.ASCII.GetBytes($"{mail.Length}\n"), .. mail, .. "<plist/>"u8]);
        }

        // The input is the Projects.mbox folder, the parent of Messages.
        Completed(Run("MBOX_TO_EML", Path.GetDirectoryName(messages)!, Dir("apple")));
        Assert.Equal(new[] { "Apple 1", "Apple 2" }, LoadAll(Path.Combine(_root, "apple"), "*.eml", MailFileLoader.LoadEml).Keys.Order());
    }

    [Fact]
    public void MailboxScanReadsEveryStoreOnce()
    {
        // A broad folder: Apple Mail packages with their Messages folders (flat, and deep inside as
        // Apple Mail keeps them), an mbox file and three stray messages deep inside.
        void Emlx(string dir, int i)
        {
            var mail = Encoding.ASCII.GetBytes($"From: a@example.com\r\nSubject: Apple {i}\r\n\r\nBody\r\n");
            File.WriteAllBytes(Path.Combine(Dir(dir), $"{i}.emlx"), [.. Encoding.ASCII.GetBytes($"{mail.Length}\n"), .. mail, .. "<plist/>"u8]);
        }
        Emlx("scan/Inbox.mbox/Messages", 1);
        Emlx("scan/Inbox.mbox/Messages", 2);
        // Info.plist marks Sent.mbox as a package. Its message lies deep inside, under
        // 1A2B/Data/Messages.
        File.WriteAllText(Path.Combine(Dir("scan/Sent.mbox"), "Info.plist"), "<plist/>");
        Emlx("scan/Sent.mbox/1A2B/Data/Messages", 3);
        File.WriteAllText(Path.Combine(Dir("scan/Archive"), "Old.mbox"),
            "From a@example.com Mon Jan  1 10:00:00 2024\nFrom: a@example.com\nSubject: Boxed one\n\nBody\n\n" +
            "From b@example.com Mon Jan  1 10:00:01 2024\nFrom: b@example.com\nSubject: Boxed two\n\nBody\n\n");
        WriteEml(Dir("scan/old/2019"), "s1.eml", "Stray 1", "b");
        WriteEml(Dir("scan/old/2020"), "s2.eml", "Stray 2", "b");
        WriteEml(Dir("scan/misc"), "s3.eml", "Stray 3", "b");

        var result = Completed(Run("MBOX_TO_EML", Path.Combine(_root, "scan"), Dir("scanned")));
        // 8 = 3 .emlx + 2 mbox messages + 3 stray .eml. A store read twice would push the count
        // above 8.
        Assert.Equal(8, result.GetProperty("files").GetInt32());
        Assert.Equal(new[] { "Apple 1", "Apple 2", "Apple 3", "Boxed one", "Boxed two", "Stray 1", "Stray 2", "Stray 3" },
            LoadAll(Path.Combine(_root, "scanned"), "*.eml", MailFileLoader.LoadEml).Keys.Order());
    }

    [Fact]
    public void MailboxReadersKeepWholeMessagesAndStopWhenAsked()
    {
        // An Apple .emlx whose XHTML part holds an XML declaration: the byte count, not the
        // declaration, ends the message. (Apple packages' block path; the jobs load .emlx files
        // through the stand-in's own loader, so no job run reaches it.)
        var eml = Encoding.ASCII.GetBytes("From: a@example.com\nSubject: Xhtml\nContent-Type: multipart/mixed; boundary=\"b\"\n\n" +
            "--b\nContent-Type: application/xhtml+xml\n\n<?xml version=\"1.0\"?><html>Hi</html>\n" +
            "--b\nContent-Type: text/plain; name=\"a.txt\"\nContent-Disposition: attachment; filename=\"a.txt\"\n\nkept\n--b--\n");
        // The trailer also begins with an XML declaration. The byte count must end the message
        // right before it, and the declaration inside the XHTML part must not cut the message
        // short.
        Assert.Equal(eml, MailFileLoader.NormalizeAppleEmlx([.. Encoding.ASCII.GetBytes($"{eml.Length}\n"), .. eml, .. "<?xml version=\"1.0\"?><plist/>"u8]));

        // A reader told to stop at the first message delivers no more, through no other reader.
        var mbox = Path.Combine(Dir("stop"), "Inbox.mbox");
        File.WriteAllText(mbox, "From a@example.com Mon Jan  1 10:00:00 2024\nFrom: a@example.com\nSubject: One\n\nBody\n\n" +
            "From b@example.com Mon Jan  1 10:00:01 2024\nFrom: b@example.com\nSubject: Two\n\nBody\n\n");
        var blocks = 0;
        // The callback returns false after the first block, so only one of the file's two blocks
        // is counted.
        MboxBinaryReader.ReadMboxEmailBlocksBinarySafe(mbox, _ => { blocks++; return false; });
        Assert.Equal(1, blocks);
        var delivered = 0;
        // The same stop rule holds through the pipeline, which must not fall back to another
        // reader for the second message.
        MailboxReadPipeline.ReadMailMessages(mbox, (_, _) => { delivered++; return false; });
        Assert.Equal(1, delivered);
    }

    [Fact]
    public void ExtractSavesAttachmentsOnly()
    {
        var input = Dir("eml");
        WriteEml(input, "a.eml", "Invoice", "attached", ("invoice.pdf", "%PDF-fake"));

        Completed(Run("EML_TO_EXTRACT", input, Dir("extract"), new JobOptions { ExtractAttachments = true }));
        var outDir = Path.Combine(_root, "extract");
        var saved = Assert.Single(Directory.GetFiles(outDir, "invoice.pdf", SearchOption.AllDirectories));
        Assert.Equal("%PDF-fake", File.ReadAllText(saved));
        // Extraction saves attachments only, with no copy of the message itself.
        Assert.Empty(Directory.GetFiles(outDir, "*.eml", SearchOption.AllDirectories));
    }

    [Fact]
    public void TrialStopsAt25Of30Messages()
    {
        var input = Dir("many");
        // D2 keeps the names at two digits, m00 to m29.
        for (var i = 0; i < 30; i++)
            WriteEml(input, $"m{i:D2}.eml", $"Message {i}", "b");

        var run = Run("EML_TO_EML", input, Dir("capped"));
        // 30 messages against a cap of 25: the job still ends Completed, with 25 written and a
        // trial warning logged.
        Assert.Equal(25, Completed(run).GetProperty("files").GetInt32());
        Assert.Equal(25, Directory.GetFiles(Path.Combine(_root, "capped"), "*.eml", SearchOption.AllDirectories).Length);
        Assert.Contains(Logs(run), l => l.Level == "Warning" && l.Message.Contains("Trial version"));
    }

    [Fact]
    public void DuplicatesAcrossFoldersAreWrittenAndExtractedOnce()
    {
        // The two copies match in Message-ID, subject, body and attachment, and differ only in
        // folder.
        WriteEml(Dir("dups/A"), "x.eml", "Same mail", "b", ("bericht.txt", "Bericht"), id: "<same@example.com>");
        WriteEml(Dir("dups/B"), "x.eml", "Same mail", "b", ("bericht.txt", "Bericht"), id: "<same@example.com>");

        var result = Completed(Run("EML_TO_MSG", Path.Combine(_root, "dups"), Dir("dedup"),
            new JobOptions { RemoveDuplicates = true, ExtractAttachments = true }));
        Assert.Equal(1, result.GetProperty("files").GetInt32());
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "dedup"), "*.msg", SearchOption.AllDirectories));
        // The side export runs only for the message the writer wrote.
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "dedup"), "bericht*", SearchOption.AllDirectories));
    }

    [Fact]
    public void MissingInputFolderFailsWithJobError()
    {
        // A missing input ends the job Failed instead of throwing out of Run, so State reads the
        // final jobState.
        var state = State(Run("EML_TO_PST", Path.Combine(_root, "no-such-folder"), Dir("never")));
        Assert.Equal("Failed", state.GetProperty("status").GetString());
        Assert.Equal("CONVERSION_FAILED", state.GetProperty("error").GetProperty("code").GetString());
        Assert.Contains("Input not found", state.GetProperty("error").GetProperty("message").GetString());
    }

    // ---- helpers ----

    private string Dir(string rel)
    {
        var path = Path.Combine(_root, rel);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// ToDictionary throws on a repeated subject, so each test gives its messages distinct
    /// subjects.
    /// </summary>
    private static Dictionary<string, (string Path, Aspose.Email.MailMessage Mail)> LoadAll(
        string dir, string pattern, Func<string, Aspose.Email.MailMessage> load) =>
        Directory.GetFiles(dir, pattern, SearchOption.AllDirectories)
            .Select(f => (Path: f, Mail: load(f)))
            .ToDictionary(x => x.Mail.Subject, x => x);

    // A mail with the usual headers and the given MIME part (its headers and body); text beyond
    // ASCII is written one byte per char.
    private static void WriteMime(string dir, string name, string subject, string part) =>
        File.WriteAllText(Path.Combine(dir, name), $"From: Sender <sender@example.com>\r\nTo: rcpt@example.com\r\nSubject: {subject}\r\n" +
            "Date: Tue, 02 Jan 2024 10:00:00 +0000\r\nMIME-Version: 1.0\r\n" + part, Encoding.Latin1);

    private static void WriteEml(string dir, string name, string subject, string body,
        (string Name, string Content)? attachment = null, string? id = null)
    {
        // Without an explicit id the Message-ID is random, so only the duplicates test makes two
        // mails alike.
        var head = $"From: Sender <sender@example.com>\r\nTo: rcpt@example.com\r\nSubject: {subject}\r\n" +
                   $"Date: Tue, 02 Jan 2024 10:00:00 +0000\r\nMessage-ID: {id ?? $"<{Guid.NewGuid():N}@example.com>"}\r\nMIME-Version: 1.0\r\n";
        // The attachment travels as base64 of the UTF-8 content, so tests compare the saved bytes
        // with the original text.
        var text = attachment is not { } a
            ? head + $"Content-Type: text/plain; charset=utf-8\r\n\r\n{body}\r\n"
            : head + "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
              $"--b1\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n{body}\r\n" +
              $"--b1\r\nContent-Type: application/octet-stream; name=\"{a.Name}\"\r\n" +
              $"Content-Disposition: attachment; filename=\"{a.Name}\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
              Convert.ToBase64String(Encoding.UTF8.GetBytes(a.Content)) + "\r\n--b1--\r\n";
        // Written as UTF-8 by default, unlike WriteMime, which writes Latin1.
        File.WriteAllText(Path.Combine(dir, name), text);
    }
}
