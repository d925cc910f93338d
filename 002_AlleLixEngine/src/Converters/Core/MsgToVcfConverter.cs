/*
 * Turns Outlook .msg files into vCard text, either one .vcf per contact or one combined file.
 * EnumerateMsg yields the input itself when it is a .msg file, or else the .msg files under a
 * folder. Run opens each file as a MAPI message, turns it into one or more MapiContact objects,
 * and hands each one to VcfExport for the card text and the output path. Estimate counts the same
 * enumeration, so it counts files rather than contacts. Validate creates the output folder that
 * Run writes into.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Aspose.Email.Mapi;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>Outlook .msg (contact item or distribution list) to VCF contact cards.</summary>
public sealed class MsgToVcfConverter : IConverter
{
    public string Name => "MSG_TO_VCF";

    public void Validate(ConversionJob job)
    {
        // The input may be a single file or a folder, and the output folder is created here before
        // any conversion starts.
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input)) throw new InvalidOperationException("Input not found: " + job.Input);
        Directory.CreateDirectory(job.Output);
    }

    public int Estimate(ConversionJob job, CancellationToken cancellationToken)
        => EnumerateMsg(job.Input, job.Options.Recursive, cancellationToken).Count();

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct)
        => Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var msgs = EnumerateMsg(job.Input, job.Options.Recursive, ct).ToList();
        int ok = 0, errors = 0;
        long inputBytes = 0;
        // A DemoLimit of 0 or less means no cap; with DemoLimit 5 the run stops once five contacts
        // have been counted.
        int targetCount = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;

        bool singleFile = VcfExport.IsSingleFile(job.Options);
        string version = VcfExport.NormalizeVersion(job.Options);
        // Only set in single-file mode: every card is appended here and written once, after the
        // loop.
        var combined = singleFile ? new StringBuilder() : null;

        // The total is the number of files, at least 1, while ok counts contacts, so files with
        // several contacts push ok past it.
        progress.ReportProgress(0, Math.Max(msgs.Count, 1));
        progress.Log("Info", "VCF export — " + (singleFile ? "single file" : "multiple files") + ", vCard " + version);

        foreach (var f in msgs)
        {
            ct.ThrowIfCancellationRequested();
            // The cap is tested before each file, so every contact in a file that has been opened
            // is still converted.
            if (ok >= targetCount) break;

            try
            {
                inputBytes += new FileInfo(f).Length;

                using var mm = MapiMessage.FromFile(f);

                // Prefer native contact extraction; fall back for distribution lists
                // (typed as IPM.DistList, not a native IPM.Contact item).
                List<MapiContact> contacts;
                // Three tries in order: read the item as a contact; if that throws, read it as a
                // distribution list with one contact per member; if that also throws, build one
                // contact from the subject and the sender address.
                try
                {
                    contacts = new List<MapiContact> { (MapiContact)mm.ToMapiMessageItem() };
                }
                catch
                {
                    contacts = new List<MapiContact>();
                    try
                    {
                        var dl = (MapiDistributionList)mm.ToMapiMessageItem();
                        foreach (MapiDistributionListMember m in dl.Members)
                        {
                            // A member keeps only its display name (empty when null) and, when one
                            // is present, its email address.
                            var c = new MapiContact { NameInfo = { DisplayName = m.DisplayName ?? "" } };
                            if (!string.IsNullOrWhiteSpace(m.EmailAddress))
                                c.ElectronicAddresses.Email1.EmailAddress = m.EmailAddress;
                            contacts.Add(c);
                        }
                    }
                    catch
                    {
                        // A blank subject falls back to the file name; for example, "Team.msg"
                        // with no subject gives the display name "Team".
                        var c = new MapiContact { NameInfo = { DisplayName = string.IsNullOrWhiteSpace(mm.Subject) ? Path.GetFileNameWithoutExtension(f) : mm.Subject } };
                        if (!string.IsNullOrWhiteSpace(mm.SenderEmailAddress))
                            c.ElectronicAddresses.Email1.EmailAddress = mm.SenderEmailAddress;
                        contacts.Add(c);
                    }
                }

                // Only an empty distribution list reaches this point; it is logged as a warning
                // and counts neither as converted nor as an error.
                if (contacts.Count == 0)
                {
                    progress.Log("Warning", "No contact in " + Path.GetFileName(f));
                    continue;
                }

                foreach (var contact in contacts)
                {
                    // When the display name is null, the name is "contact_" plus the current
                    // count; for example, after two contacts it is "contact_2".
                    string name = MailPipeline.Sanitize(contact.NameInfo?.DisplayName ?? "contact_" + ok.ToString(CultureInfo.InvariantCulture));
                    string vcard = VcfExport.ContactToVcardText(contact, version);

                    if (singleFile)
                    {
                        // A blank line goes between cards, and trimming the card's end keeps the
                        // spacing even.
                        if (combined!.Length > 0) combined.AppendLine();
                        combined.AppendLine(vcard.TrimEnd());
                        ok++;
                        progress.ReportProgress(ok, Math.Max(msgs.Count, 1), name);
                    }
                    else
                    {
                        string outPath = VcfExport.ResolveOutputPath(job.Output, name, ok, job.Options.FileConflictMode);
                        // A null path from the conflict rule means the card is not written, but it
                        // still counts in ok and against the demo cap.
                        if (outPath == null) { ok++; continue; }

                        VcfExport.WriteVcfFile(outPath, vcard);
                        ok++;
                        progress.ReportProgress(ok, Math.Max(msgs.Count, 1), Path.GetFileName(outPath));
                    }
                }
            }
            catch (Exception x)
            {
                errors++;
                // One error per failing file, even if some of its members were already written;
                // the loop goes on to the next file.
                progress.Log("Error", "MSG failed " + f + ": " + x.Message);
            }
        }

        // In single-file mode nothing is written when no card was collected.
        if (singleFile && combined is { Length: > 0 })
        {
            string outPath = VcfExport.SingleOutputPath(job.Output, "msg_contacts");
            VcfExport.WriteVcfFile(outPath, combined.ToString());
        }

        sw.Stop();
        // OutputBytes adds up every .vcf file in the output folder when the run ends.
        return new JobResult
        {
            OutputPath = job.Output,
            Files = ok,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = inputBytes,
            OutputBytes = Directory.EnumerateFiles(job.Output, "*.vcf").Sum(f => new FileInfo(f).Length),
            Warnings = 0,
            Errors = errors
        };
    }

    private static IEnumerable<string> EnumerateMsg(string input, bool recursive, CancellationToken ct)
    {
        // A file input is accepted only with a .msg extension, in any letter case; any other file
        // yields nothing.
        if (File.Exists(input) && input.EndsWith(".msg", StringComparison.OrdinalIgnoreCase))
        {
            yield return input;
            yield break;
        }

        if (!Directory.Exists(input)) yield break;

        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        // The files are produced lazily and cancellation is checked between them, so both Estimate
        // and Run can stop partway.
        foreach (var file in Directory.EnumerateFiles(input, "*.msg", option))
        {
            ct.ThrowIfCancellationRequested();
            yield return file;
        }
    }
}
