using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using AlleLix.Engine.Contracts;
using AlleLix.Engine.Converters.Core;
using AlleLix.Engine.Explorer;
using static AlleLixEngine.Tests.JobHarness;

namespace AlleLixEngine.Tests;

/// <summary>
/// Outlook .msg files, contacts and calendar items as the engine reads and writes them: .msg made by
/// the converters and opened by the explorer, a mail .msg read as a contact, an Outlook appointment
/// exported as .ics, and a .vcf the TGZ explorer opens.
/// </summary>
public sealed class MsgContactTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"allelix-msg-{Guid.NewGuid():N}");

    public MsgContactTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch { }
    }

    /// <summary>
    /// The subject is an RFC 2047 encoded word, and the tests expect it decoded. The Date carries
    /// +0100, which the explorer test checks as UTC.
    /// </summary>
    private const string Eml =
        "From: Alice Example <alice@example.com>\r\nTo: Bob <bob@example.com>\r\nCc: carol@example.com\r\n" +
        "Subject: =?UTF-8?B?UXVhcnRhbHNiZXJpY2h0IMO8YmVyIEvDtmxu?=\r\nDate: Tue, 05 Mar 2024 10:00:00 +0100\r\n" +
        "Message-ID: <q1@example.com>\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"m\"\r\n\r\n" +
        "--m\r\nContent-Type: multipart/alternative; boundary=\"a\"\r\n\r\n" +
        "--a\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nSee the figures.\r\n" +
        "--a\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<p>See the <b>figures</b>.</p>\r\n--a--\r\n" +
        "--m\r\nContent-Type: application/octet-stream; name=\"figures.csv\"\r\n" +
        "Content-Disposition: attachment; filename=\"figures.csv\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
        "cTEsMTAKcTIsMjAK\r\n--m--\r\n";

    [Fact]
    public void EmlToMsgOpensInTheExplorerWithBodiesRecipientsAndAttachment()
    {
        var msgDir = EmlToMsg();
        using var explorer = new FileMailAdapter(ExplorerSourceKind.MsgFiles, MailSourceKind.MsgFiles, msgDir, recursive: true);
        // Lists the "root" folder from offset 0, up to 50 items. The one converted message must be
        // the only item.
        var summary = Assert.Single(explorer.ListItems("root", 0, 50, null).Items);
        var detail = explorer.GetItem(summary.Id)!;
        Assert.Equal("Quartalsbericht \u00fcber K\u00f6ln", detail.Subject);
        Assert.Contains("alice@example.com", detail.From);
        Assert.Contains("bob@example.com", detail.To);
        Assert.Contains("carol@example.com", detail.Cc);
        // 10:00 at +0100 is 09:00 UTC, so the explorer reports the date in UTC.
        Assert.StartsWith("2024-03-05T09:00:00", detail.Date);
        Assert.Contains("<b>figures</b>", detail.HtmlBody);
        Assert.Equal("figures.csv", Assert.Single(detail.Attachments).Name);
        Assert.Equal("q1,10\nq2,20\n", Encoding.UTF8.GetString(explorer.GetAttachment(summary.Id, 0)!.Data));
    }

    [Fact]
    public void MailMsgGivesMsgToVcfAContactFromSubjectAndSender()
    {
        // An e-mail is neither a contact nor a list: its subject and sender stand in for one.
        var output = Dir("vcf");
        // A mail .msg still yields a card: FN comes from the subject and EMAIL from the sender.
        Completed(Run("MSG_TO_VCF", EmlToMsg(), output));

        var card = File.ReadAllText(Directory.GetFiles(output, "*.vcf").Single());
        Assert.Contains("FN:Quartalsbericht \u00fcber K\u00f6ln\r\n", card);
        Assert.Contains("EMAIL;TYPE=INTERNET:alice@example.com\r\n", card);
    }

    [Fact]
    public void OutlookAppointmentMsgSideExportsAnIcsFile()
    {
        // An appointment written by another .msg writer (MsgKit), as Outlook keeps one.
        var input = Dir("appt");
        using (var appt = new MsgKit.Appointment(new MsgKit.Sender("org@example.com", "Org"),
                   new MsgKit.Representing("org@example.com", "Org"), "Planning"))
        {
            appt.Location = "Room 7";
            // Start and end are UTC, so the .ics DTSTART carries the Z suffix asserted below.
            appt.MeetingStart = new DateTime(2024, 7, 1, 10, 0, 0, DateTimeKind.Utc);
            appt.MeetingEnd = new DateTime(2024, 7, 1, 11, 0, 0, DateTimeKind.Utc);
            appt.BodyText = "Agenda";
            appt.Save(Path.Combine(input, "planning.msg"));
        }

        var output = Dir("eml-out");
        Completed(Run("MSG_TO_EML", input, output, new JobOptions { ExportCalendarsIcs = true }));

        // Calendar side exports go to a Calendars folder under the output.
        var ics = File.ReadAllText(Directory.GetFiles(Path.Combine(output, "Calendars"), "*.ics", SearchOption.AllDirectories).Single());
        Assert.Contains("SUMMARY:Planning\r\n", ics);
        Assert.Contains("DTSTART:20240701T100000Z\r\n", ics);
    }

    [Fact]
    public void TgzExplorerReadsAVcfContactThroughTheVcardReader()
    {
        var staged = Dir("tgz-src/Backup");
        // The EMAIL line has an "item1." group prefix, which the vCard reader must still map to
        // the address.
        File.WriteAllText(Path.Combine(staged, "ann.vcf"),
            "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Smith;Ann;;;\r\nFN:Ann Smith\r\nORG:Globex\r\nitem1.EMAIL;TYPE=INTERNET:ann@example.com\r\nEND:VCARD\r\n");
        var tgz = Path.Combine(_root, "backup.tgz");
        using (var fs = File.Create(tgz))
        using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
            TarFile.CreateFromDirectory(Path.Combine(_root, "tgz-src"), gz, includeBaseDirectory: false);

        using var explorer = new TgzAdapter(tgz);
        var item = explorer.ListItems("root", 0, 50, null, kind: "all").Items.Single(i => i.Kind == "Contact");
        var contact = explorer.GetItem(item.Id)!;
        // The vCard reader, not the text fallback, built this preview (only it shows the company).
        Assert.Equal("X-AlleLix-Source: tgz-vcf\r\n", contact.Headers);
        Assert.Equal("Ann Smith", contact.Subject);
        Assert.Equal("ann@example.com", contact.From);
        Assert.Contains("Globex", contact.HtmlBody);
    }

    // ---- helpers ----

    private string EmlToMsg()
    {
        var input = Dir("eml");
        File.WriteAllText(Path.Combine(input, "report.eml"), Eml);
        // A fresh folder per call, so listings see only the .msg written by this call.
        var output = Dir("msg-" + Guid.NewGuid().ToString("N")[..6]);
        Completed(Run("EML_TO_MSG", input, output));
        return output;
    }

    private string Dir(string rel)
    {
        var path = Path.Combine(_root, rel);
        Directory.CreateDirectory(path);
        return path;
    }
}
