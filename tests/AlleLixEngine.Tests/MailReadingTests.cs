using System.Text;
using AlleLix.Engine.Converters.Core;
using AlleLix.Engine.Explorer;
using AlleLix.Engine.Licensing;
using AlleLix.Engine.Mbox;

namespace AlleLixEngine.Tests;

public class MailReadingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("allelix-mail-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static readonly byte[] PdfBytes = Encoding.ASCII.GetBytes("%PDF-1.4\n%stand-in\n");

    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    private static string Eml(string subject) =>
        "From: =?utf-8?B?" + B64("Jürgen Groß") + "?= <juergen@example.org>\n" +
        "To: Anna <anna@example.org>, bob@example.org\n" +
        "Subject: =?utf-8?B?" + B64(subject) + "?=\n" +
        "Date: Tue, 04 Mar 2025 09:05:00 +0100\n" +
        "Message-ID: <m1@example.org>\n" +
        "MIME-Version: 1.0\n" +
        "Content-Type: multipart/mixed; boundary=\"outer\"\n\n" +
        "--outer\nContent-Type: multipart/alternative; boundary=\"alt\"\n\n" +
        "--alt\nContent-Type: text/plain; charset=utf-8\nContent-Transfer-Encoding: quoted-printable\n\n" +
        "Sch=C3=B6ne Gr=C3=BC=C3=9Fe\n" +
        "--alt\nContent-Type: text/html; charset=utf-8\nContent-Transfer-Encoding: base64\n\n" +
        B64("<html><body><p>Schöne <b>Grüße</b></p></body></html>") + "\n" +
        "--alt--\n" +
        "--outer\nContent-Type: application/pdf; name=\"Bericht.pdf\"\n" +
        "Content-Disposition: attachment; filename=\"Bericht.pdf\"\nContent-Transfer-Encoding: base64\n\n" +
        Convert.ToBase64String(PdfBytes) + "\n" +
        "--outer--\n";

    [Fact]
    public void EmlLoadsWithNonAsciiTextAndAttachment()
    {
        var path = Path.Combine(_dir, "mail.eml");
        File.WriteAllText(path, Eml("Grüße aus Köln – 東京"));

        using var mail = MailFileLoader.Load(path, MailSourceKind.EmlFiles);

        Assert.Equal("Grüße aus Köln – 東京", mail.Subject);
        Assert.Equal("juergen@example.org", mail.From.Address);
        Assert.Equal("Jürgen Groß", mail.From.DisplayName);
        Assert.Equal(new[] { "anna@example.org", "bob@example.org" }, mail.To.Select(a => a.Address));
        Assert.Equal(new DateTime(2025, 3, 4, 8, 5, 0, DateTimeKind.Utc), mail.Date.ToUniversalTime());
        Assert.Contains("Schöne Grüße", mail.Body);
        Assert.Contains("<b>Grüße</b>", mail.HtmlBody);
        var att = Assert.Single(mail.Attachments);
        Assert.Equal("Bericht.pdf", att.Name);
        using var bytes = new MemoryStream();
        att.Save(bytes);
        Assert.Equal(PdfBytes, bytes.ToArray());
    }

    [Fact]
    public void EmlxLoadsWithoutLengthLineAndPlist()
    {
        var eml = Encoding.UTF8.GetBytes(Eml("Apple Mail – Ärger"));
        var path = Path.Combine(_dir, "1.emlx");
        using (var fs = File.Create(path))
        {
            fs.Write(Encoding.ASCII.GetBytes(eml.Length + "\n"));
            fs.Write(eml);
            fs.Write(Encoding.ASCII.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict/></plist>\n"));
        }

        using var mail = MailFileLoader.Load(path, MailSourceKind.EmlxFiles);

        Assert.Equal("Apple Mail – Ärger", mail.Subject);
        Assert.Equal("Bericht.pdf", Assert.Single(mail.Attachments).Name);
        Assert.DoesNotContain("plist", mail.Body);
    }

    private string WriteMbox()
    {
        var path = Path.Combine(_dir, "Inbox.mbox");
        var text = new StringBuilder();
        text.Append("From juergen@example.org Tue Mar  4 08:05:00 2025\n").Append(Eml("Erste Nachricht – ä")).Append('\n');
        for (var i = 2; i <= 3; i++)
        {
            text.Append($"From sender{i}@example.com Mon Jan  1 10:00:0{i} 2024\n");
            text.Append($"From: sender{i}@example.com\nSubject: Message {i}\nContent-Type: text/plain; charset=utf-8\n\n");
            text.Append("Body ünïcode\n>From quoted line\n\n");
        }
        File.WriteAllText(path, text.ToString());
        return path;
    }

    [Fact]
    public void MboxReadsThreeMessagesThroughThePipeline()
    {
        var path = WriteMbox();
        var subjects = new List<string>();
        var bodies = new List<string>();
        var attachments = 0;

        MailboxReadPipeline.ReadMailMessages(path, (mail, index) =>
        {
            subjects.Add(mail.Subject);
            bodies.Add(mail.Body);
            attachments += mail.Attachments.Count;
            return true;
        });

        Assert.Equal(new[] { "Erste Nachricht – ä", "Message 2", "Message 3" }, subjects);
        Assert.Equal(1, attachments);
        // mboxrd: the ">From" quoting added on write is taken off again.
        Assert.Contains("Body ünïcode\nFrom quoted line", bodies[2]);
    }

    [Fact]
    public void MboxBlocksLoadAsTheConvertersReadThem()
    {
        var path = WriteMbox();
        var subjects = new List<string>();
        var spills = new List<string?>();

        // The converters' path: each message spilled to a temp .eml, then loaded from it.
        MailboxReadPipeline.ReadEmailBlocks(path, block =>
        {
            using var mail = MboxBlockLoader.TryLoad(block);
            subjects.Add(mail?.Subject ?? "(not loaded)");
            spills.Add(block.PreparedEmlPath);
            return true;
        });

        Assert.Equal(new[] { "Erste Nachricht – ä", "Message 2", "Message 3" }, subjects);
        // A spilled .eml is read once and removed.
        Assert.All(spills, p => Assert.False(File.Exists(p)));
    }

    [Fact]
    public void MailLibraryLicenceIsRefused()
    {
        var lic = Path.Combine(_dir, "Aspose.Email.lic");
        File.WriteAllText(lic, "<License><Data /></License>");

        Assert.False(EmailEngineLicense.TryApplyLicense(lic));
        Assert.Null(EmailEngineLicense.AppliedVia);
    }
}
