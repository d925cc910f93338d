using System.Text;
using AlleLix.Engine.Contracts;
using ClosedXML.Excel;
using static AlleLixEngine.Tests.JobHarness;

namespace AlleLixEngine.Tests;

// The contact jobs through JobDispatcher and ConverterFactory as the host wires them, with the
// evaluation cap the host sets (25).
public class ContactConversionTests
{
    /// <summary>
    /// Ann is vCard 3.0 with TYPE= parameters and Bob is 2.1 with bare ones (EMAIL;INTERNET,
    /// TEL;WORK;VOICE), so both syntaxes are read. Lines end in CRLF, as vCard requires.
    /// </summary>
    private const string Ann = "BEGIN:VCARD\r\nVERSION:3.0\r\nN:Smith;Ann;;;\r\nFN:Ann Smith\r\nEMAIL;TYPE=INTERNET:ann@example.com\r\nTEL;TYPE=CELL:+1 555 0100\r\nEND:VCARD\r\n";
    private const string Bob = "BEGIN:VCARD\r\nVERSION:2.1\r\nN:Jones;Bob\r\nFN:Bob Jones\r\nEMAIL;INTERNET:bob@example.com\r\nTEL;WORK;VOICE:+1 555 0200\r\nEND:VCARD\r\n";

    [Fact]
    public void VcfToPstThenPstToVcfKeepsNamesEmailsAndPhones()
    {
        var pstDir = Temp();
        // "files" counts contacts here: two cards give 2.
        Assert.Equal(2, Completed(Run("VCF_TO_PST", Vcf(Ann + Bob), pstDir)).GetProperty("files").GetInt32());

        var output = Temp();
        Completed(Run("PST_TO_VCF", Directory.GetFiles(pstDir, "*.pst").Single(), output));

        // File names come from FN. Order() keeps the check independent of directory listing order.
        Assert.Equal(new[] { "Ann Smith.vcf", "Bob Jones.vcf" }, Directory.GetFiles(output).Select(Path.GetFileName).Order());
        var ann = File.ReadAllText(Path.Combine(output, "Ann Smith.vcf"));
        var bob = File.ReadAllText(Path.Combine(output, "Bob Jones.vcf"));
        Assert.Contains("VERSION:3.0\r\n", ann);
        Assert.Contains("N:Smith;Ann;;;\r\n", ann);
        Assert.Contains("EMAIL;TYPE=INTERNET:ann@example.com\r\n", ann);
        Assert.Contains("TEL;TYPE=CELL:+1 555 0100\r\n", ann);
        Assert.Contains("EMAIL;TYPE=INTERNET:bob@example.com\r\n", bob);
        // Bob's 2.1 bare parameters come back in 3.0 form as TYPE=WORK,VOICE.
        Assert.Contains("TEL;TYPE=WORK,VOICE:+1 555 0200\r\n", bob);
    }

    [Fact]
    public void VcfToMsgThenMsgToVcfWritesOneVersion4File()
    {
        var msgDir = Temp();
        Completed(Run("VCF_TO_MSG", Vcf(Ann + Bob), msgDir));
        // Each MSG name carries the card's index, 0 for Ann and 1 for Bob.
        Assert.Equal(new[] { "Ann Smith_0.msg", "Bob Jones_1.msg" }, Directory.GetFiles(msgDir).Select(Path.GetFileName).Order());

        var output = Temp();
        Completed(Run("MSG_TO_VCF", msgDir, output, new JobOptions { ContactsVcfMode = "single", VcardVersion = "4.0" }));

        var text = File.ReadAllText(Directory.GetFiles(output).Single());
        // Single mode gives one file holding both cards. In 4.0 the TYPE values are lower-case and
        // EMAIL has no INTERNET type.
        Assert.Equal(2, Count(text, "VERSION:4.0\r\n"));
        Assert.Contains("FN:Ann Smith\r\n", text);
        Assert.Contains("EMAIL:ann@example.com\r\n", text);
        Assert.Contains("TEL;TYPE=cell:+1 555 0100\r\n", text);
        Assert.Contains("TEL;TYPE=work,voice:+1 555 0200\r\n", text);
    }

    [Fact]
    public void VcfToCsvReadsMultiCardAndLegacyEncodedFiles()
    {
        // Adds a fax number to Bob, so a column beyond the first five is checked.
        var input = Vcf(Ann + Bob.Replace("END:VCARD", "TEL;WORK;FAX:+1 555 0299\r\nEND:VCARD"));
        // A card saved in Windows-1252 by an older program: its é must come through.
        File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(input)!, "jose.vcf"), Encoding.Latin1.GetBytes("BEGIN:VCARD\r\nVERSION:3.0\r\nN:Garc\u00eda;Jos\u00e9;;;\r\nFN:Jos\u00e9 Garc\u00eda\r\nEMAIL:jose@example.com\r\nEND:VCARD\r\n"));
        var output = Temp();

        // The input is the folder, so both contacts.vcf and jose.vcf are read.
        Completed(Run("VCF_TO_CSV", Path.GetDirectoryName(input)!, output));

        // The CSV is read as UTF-8, so "José" only matches if the Latin1 input was decoded as
        // such.
        var lines = File.ReadAllLines(Directory.GetFiles(output, "*.csv").Single(), Encoding.UTF8);
        Assert.StartsWith("DisplayName,FirstName,LastName,Title,Email,", lines[0]);
        // Only the first five columns are compared, sorted, so row order does not matter.
        Assert.Equal(new[] { "Ann Smith,Ann,Smith,,ann@example.com", "Bob Jones,Bob,Jones,,bob@example.com", "José García,José,García,,jose@example.com" },
            lines.Skip(1).Select(l => string.Join(',', l.Split(',').Take(5))).Order());
        // The fax column is found by its header, not by position.
        var fax = Array.IndexOf(lines[0].Split(','), "Fax");
        Assert.Equal("+1 555 0299", lines.Single(l => l.StartsWith("Bob")).Split(',')[fax]);
    }

    [Theory]
    [InlineData("CSV_TO_VCF", ".csv")]
    [InlineData("EXCEL_TO_VCF", ".xlsx")]
    [InlineData("EXCEL_TO_VCF", ".xls")]
    public void TabularToVcfMapsColumnsByTheirHeaders(string converter, string extension)
    {
        var input = Temp();
        // Ann's notes run over two lines, as contact exports often have them.
        string[][] rows = [["First Name", "Last Name", "E-mail Address", "Mobile Phone", "Notes"], ["Ann", "Smith", "ann@example.com", "+1 555 0100", "Met in Oslo\nCall back"], ["Bob", "Jones", "bob@example.com", "", ""]];
        if (extension == ".csv")
        {
            // Only the multi-line note is quoted; no value here holds a comma or a quote.
            File.WriteAllLines(Path.Combine(input, "people.csv"), rows.Select(r => string.Join(',', r.Select(v => v.Contains('\n') ? $"\"{v}\"" : v))));
        }
        else if (extension == ".xls")
        {
            WriteExcel21Sheet(Path.Combine(input, "people.xls"), rows);
        }
        else
        {
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("People");
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 1, c + 1).Value = rows[r][c];
            wb.SaveAs(Path.Combine(input, "people.xlsx"));
        }
        var output = Temp();

        Completed(Run(converter, input, output));

        var ann = File.ReadAllText(Path.Combine(output, "Ann Smith.vcf"));
        Assert.Contains("N:Smith;Ann;;;\r\n", ann);
        Assert.Contains("EMAIL;TYPE=INTERNET:ann@example.com\r\n", ann);
        Assert.Contains("TEL;TYPE=CELL:+1 555 0100\r\n", ann);
        // The newline inside the note is written escaped as \n.
        Assert.Contains("NOTE:Met in Oslo\\nCall back\r\n", ann);
        Assert.Contains("EMAIL;TYPE=INTERNET:bob@example.com\r\n", File.ReadAllText(Path.Combine(output, "Bob Jones.vcf")));
        // Two data rows give two files; the header row makes no card.
        Assert.Equal(2, Directory.GetFiles(output).Length);
    }

    [Fact]
    public void VcfMergeJoinsCardsInOneVersionUpToTheCap()
    {
        var input = Temp();
        File.WriteAllText(Path.Combine(input, "a.vcf"), Ann);
        // 30 cards in one Windows-1252 file, its first one "Zoë Müller": the cap counts cards, not files.
        var many = "BEGIN:VCARD\r\nVERSION:2.1\r\nN:M\u00fcller;Zo\u00eb\r\nFN:Zo\u00eb M\u00fcller\r\nEND:VCARD\r\n" + Bob +
                   string.Concat(Enumerable.Range(3, 28).Select(i => Ann.Replace("Ann", $"Person{i}")));
        File.WriteAllBytes(Path.Combine(input, "b.vcf"), Encoding.Latin1.GetBytes(many));
        var output = Temp();

        var result = Completed(Run("VCF_MERGE", input, output, new JobOptions { VcardVersion = "2.1" }));

        // 31 cards are read but only 25 are written.
        Assert.Equal(25, result.GetProperty("files").GetInt32());
        var text = File.ReadAllText(Directory.GetFiles(output, "merged_*.vcf").Single());
        Assert.Equal(25, Count(text, "VERSION:2.1\r\n"));
        // Zoë's name survives only if b.vcf is read in its legacy encoding.
        Assert.Contains("Zo\u00eb M\u00fcller", text);
        // 3.0 input written as 2.1 loses TYPE=: EMAIL;INTERNET and TEL;CELL, in that order.
        Assert.Contains("EMAIL;INTERNET:ann@example.com\r\nTEL;CELL:+1 555 0100\r\n", text);
        Assert.Contains("TEL;WORK;VOICE:+1 555 0200\r\n", text);
    }

    [Fact]
    public void VcfSplitWritesOneFilePerCard()
    {
        var output = Temp();

        Completed(Run("VCF_SPLIT", Vcf(Ann + Bob + Ann.Replace("Ann", "Cy")), output));

        var files = Directory.GetFiles(output).Select(Path.GetFileName).Order().ToList();
        // Files are numbered from 0 in card order, so contact_1 is Bob.
        Assert.Equal(new[] { "contact_0.vcf", "contact_1.vcf", "contact_2.vcf" }, files);
        Assert.All(files, f => Assert.Equal(1, Count(File.ReadAllText(Path.Combine(output, f!)), "BEGIN:VCARD")));
        Assert.Contains("FN:Bob Jones", File.ReadAllText(Path.Combine(output, "contact_1.vcf")));
        // Bob's card was 2.1 on input; with no VcardVersion set, the split writes it as 3.0.
        Assert.Contains("VERSION:3.0\r\n", File.ReadAllText(Path.Combine(output, "contact_1.vcf")));
    }

    [Fact]
    public void VcfDedupKeepsOneOfTwoDuplicates()
    {
        var output = Temp();

        // Two cards with only a phone number and no name or e-mail: nothing makes them duplicates.
        const string phoneOnly = "BEGIN:VCARD\r\nVERSION:3.0\r\nTEL;TYPE=CELL:+1 555 0300\r\nEND:VCARD\r\n";
        // Ann and "Ann S." share an e-mail and count as duplicates despite different FN. Five
        // cards go in, four are kept, with one warning.
        var result = Completed(Run("VCF_DEDUP", Vcf(Ann + Bob + Ann.Replace("FN:Ann Smith", "FN:Ann S.") + phoneOnly + phoneOnly.Replace("0300", "0400")), output, new JobOptions { ContactsVcfMode = "single" }));

        Assert.Equal(4, result.GetProperty("files").GetInt32());
        Assert.Equal(1, result.GetProperty("warnings").GetInt32());
        var text = File.ReadAllText(Path.Combine(output, "deduped_contacts.vcf"));
        Assert.Equal(1, Count(text, "ann@example.com"));
        Assert.Equal(1, Count(text, "bob@example.com"));
        Assert.Equal(1, Count(text, "+1 555 0300"));
        Assert.Equal(1, Count(text, "+1 555 0400"));
    }

    [Fact]
    public void ContactSideExportStopsAtTheTrialCap()
    {
        // Two stores of 15 contacts each: 30 items, over the cap of 25.
        var pstDir = Temp();
        for (var run = 0; run < 2; run++)
            Completed(Run("VCF_TO_PST", Vcf(string.Concat(Enumerable.Range(1, 15).Select(i => Ann.Replace("Ann", $"P{run}x{i}")))), pstDir));
        var output = Temp();

        // The input is the folder holding both PSTs; ExportContactsVcf writes their contacts as
        // .vcf files.
        var result = Completed(Run("PST_TO_EML", pstDir, output, new JobOptions { ExportContactsVcf = true }));

        Assert.Equal(25, result.GetProperty("files").GetInt32());
        // Searches subfolders, since the export may place the .vcf files below the output root.
        Assert.Equal(25, Directory.GetFiles(output, "*.vcf", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void EmptyVcfIsReportedAsSkipped()
    {
        // An empty file does not fail the job: it completes with 0 files and 1 error.
        var run = Run("VCF_TO_PST", Vcf(""), Temp());

        var result = Completed(run);
        Assert.Equal(0, result.GetProperty("files").GetInt32());
        Assert.Equal(1, result.GetProperty("errors").GetInt32());
        Assert.Contains(Logs(run), l => l.Message.Contains("skipped"));
    }

    // An Excel 2.1 worksheet, the old binary .xls format: a BOF record, one LABEL record (8-bit
    // text) per non-blank cell, then EOF.
    private static void WriteExcel21Sheet(string path, string[][] rows)
    {
        using var w = new BinaryWriter(File.Create(path));
        // Each record is a 16-bit type and a 16-bit body length, little-endian as BinaryWriter
        // writes them, then the body.
        w.Write([0x09, 0x00, 0x04, 0x00, 0x00, 0x00, 0x10, 0x00]);
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
            {
                // Blank cells get no record, so Bob's empty phone and note are absent from the
                // sheet.
                if (rows[r][c].Length == 0) continue;
                // Latin1 because the LABEL body holds 8-bit text.
                var text = Encoding.Latin1.GetBytes(rows[r][c]);
                w.Write((ushort)0x0004);
                // The body is row and column (2 bytes each), 3 attribute bytes and a 1-byte
                // length: 8 bytes, plus the text.
                w.Write((ushort)(8 + text.Length));
                w.Write((ushort)r);
                w.Write((ushort)c);
                w.Write(new byte[3]);
                // The length takes one byte, so a cell's text must fit in 255 bytes.
                w.Write((byte)text.Length);
                w.Write(text);
            }
        // An EOF record with an empty body ends the sheet.
        w.Write([0x0A, 0x00, 0x00, 0x00]);
    }

    private static string Vcf(string text)
    {
        // Each call writes into a fresh temp folder under "in", so that folder holds only this
        // file unless a test adds more.
        var path = Path.Combine(Temp(), "in", "contacts.vcf");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Counts non-overlapping occurrences: "aXbXc" split on "X" gives 3 parts, so 2.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;
}
