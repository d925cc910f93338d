/*
 * Exports contacts from PST/OST stores as vCard text. Run takes the store files found by
 * MailPipeline and opens each one through PersonalStorageOpener. It walks each store's folder tree
 * with EnumerateContactsBellano, which picks folders with IsContactFolder and yields each item
 * that converts to a MapiContact. Every contact becomes its own .vcf file or a card in a combined
 * file for that store, through the VcfExport helpers. Each store stays open while its walk yields
 * contacts and is released by DisposeOwned afterwards; the demo cap ends both the walk and the
 * loop over stores.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>Enterprise PST TO VCF Converter — Outlook contacts in PST to one VCF per contact.</summary>
public sealed class PstToVcfConverter : IConverter
{
    /// <summary>
    /// Set by the constructor, which defaults it to "PST_TO_VCF".
    /// </summary>
    public string Name { get; }

    public PstToVcfConverter(string name = "PST_TO_VCF") => Name = name;

    public void Validate(ConversionJob job)
    {
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input)) throw new InvalidOperationException("Input not found: " + job.Input);
        Directory.CreateDirectory(job.Output);
    }

    /// <summary>
    /// A fixed 50, whatever the input; Run starts its progress total from the same number.
    /// </summary>
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) => 50;

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct)
        => Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var inputs = MailPipeline.EnumerateInputs(job.Input, MailSourceKind.PstFile, job.Options.Recursive, ct).ToList();
        // Finding no store files ends the run with an exception, whereas a store that fails to
        // open only adds one error.
        if (inputs.Count == 0) throw new InvalidOperationException("No PST/OST files found");

        int ok = 0, errors = 0, contactsFound = 0;
        long inputBytes = 0;
        // Counts only the files this job writes; the output folder may hold others.
        long outputBytes = 0;
        int targetCount = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        bool limitReached = false;

        bool singleFile = VcfExport.IsSingleFile(job.Options);
        string version = VcfExport.NormalizeVersion(job.Options);
        // For example, 3 stores give a total of 50 and 80 stores give 80.
        int total = Math.Max(50, inputs.Count);

        progress.ReportProgress(0, total);
        progress.Log("Info", "VCF export — " + (singleFile ? "single file" : "multiple files") + ", vCard " + version);

        foreach (var inputPath in inputs)
        {
            ct.ThrowIfCancellationRequested();
            inputBytes += new FileInfo(inputPath).Length;
            progress.Log("Info", "Opening " + Path.GetFileName(inputPath) + "…");

            PersonalStorage pst;
            // If opening fails, one error is counted and the loop moves on to the next store.
            try { pst = PersonalStorageOpener.OpenRead(inputPath, job.Options.PstPassword); }
            catch (Exception x)
            {
                errors++;
                progress.Log("Error", "Failed to open PST: " + x.Message);
                continue;
            }

            // A new buffer for each store, so single-file mode writes one combined file per
            // PST/OST.
            var combined = singleFile ? new StringBuilder() : null;

            try
            {
                progress.Log("Info", "Scanning Contacts folders (IPF.Contact)…");
                // The walk is an iterator and so cannot take a ref parameter; the folder count
                // comes back through this shared object instead.
                var contactsScanned = new IntBox();

                foreach (var contact in EnumerateContactsBellano(pst, pst.RootFolder, ct, progress, contactsScanned))
                {
                    // The flag makes the outer loop stop after this store's combined file has been
                    // written and the store disposed.
                    if (ok >= targetCount)
                    {
                        limitReached = true;
                        break;
                    }

                    try
                    {
                        string name = MailPipeline.Sanitize(contact.NameInfo?.DisplayName ?? "contact_" + ok.ToString(CultureInfo.InvariantCulture));
                        string vcard = VcfExport.ContactToVcardText(contact, version);

                        if (singleFile)
                        {
                            if (combined!.Length > 0) combined.AppendLine();
                            combined.AppendLine(vcard.TrimEnd());
                            ok++;
                            // The reported total stays at least 10 ahead of ok: with a total of
                            // 50, ok 45 reports 55 and ok 60 reports 70.
                            progress.ReportProgress(ok, Math.Max(ok + 10, total), name);
                        }
                        else
                        {
                            string outPath = VcfExport.ResolveOutputPath(job.Output, name, ok, job.Options.FileConflictMode);
                            // A null path from the conflict rule means the card is not written,
                            // but it still counts in ok and against the demo cap.
                            if (outPath == null) { ok++; continue; }

                            VcfExport.WriteVcfFile(outPath, vcard);
                            outputBytes += new FileInfo(outPath).Length;
                            ok++;
                            progress.ReportProgress(ok, Math.Max(ok + 10, total), Path.GetFileName(outPath));
                        }
                    }
                    catch (Exception x)
                    {
                        errors++;
                        progress.Log("Error", x.Message);
                        // With OnInvalidMessage set to "stop", the error is counted and then
                        // rethrown; the finally still disposes the store, and the task ends with
                        // the exception instead of a JobResult.
                        if (string.Equals(job.Options.OnInvalidMessage, "stop", StringComparison.OrdinalIgnoreCase)) throw;
                    }
                }
                // Adds the contact folders this store's walk counted, also when they held no
                // contact at all.
                contactsFound += contactsScanned.Value;

                if (singleFile && combined is { Length: > 0 })
                {
                    // The combined file is named from the store's file name through
                    // SingleOutputPath.
                    string outPath = VcfExport.SingleOutputPath(job.Output, Path.GetFileName(inputPath));
                    VcfExport.WriteVcfFile(outPath, combined.ToString());
                    outputBytes += new FileInfo(outPath).Length;
                    progress.Log("Info", "Wrote single VCF → " + Path.GetFileName(outPath));
                }
            }
            finally
            {
                // Also runs on cancellation or a rethrow, so the store is released on every exit
                // from the block.
                PersonalStorageOpener.DisposeOwned(pst);
            }

            // Once the cap is reached, later stores are not opened and their sizes are not added
            // to InputBytes.
            if (limitReached) break;
        }

        if (ok == 0)
        {
            // The message depends on whether any contact folder was found: none at all, or folders
            // with nothing that converted.
            progress.Log("Warning", contactsFound == 0
                ? "No Contacts folders (IPF.Contact) found in the PST/OST."
                : "Contacts folders found but no IPM.Contact items to export.");
        }

        sw.Stop();
        // Setting the total to ok makes the final progress read as complete.
        progress.ReportProgress(ok, Math.Max(ok, 1));

        return new JobResult
        {
            OutputPath = job.Output,
            Files = ok,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = inputBytes,
            OutputBytes = outputBytes,
            Warnings = ok == 0 ? 1 : 0,
            Errors = errors
        };
    }

    /// <summary>
    /// Walks depth first and visits subfolders before the folder's own items, so a folder's
    /// contacts come after those of its descendants. An error while reading subfolders, the folder
    /// name or the contents drops only that part of the walk; cancellation is the one exception
    /// that escapes.
    /// </summary>
    private static IEnumerable<MapiContact> EnumerateContactsBellano(
        PersonalStorage pst,
        FolderInfo folder,
        CancellationToken ct,
        IProgressReporter progress,
        IntBox scannedFolders)
    {
        ct.ThrowIfCancellationRequested();

        FolderInfoCollection subs = null;
        try { subs = folder.GetSubFolders(); } catch { subs = null; }

        if (subs != null)
        {
            foreach (FolderInfo sub in subs)
            {
                ct.ThrowIfCancellationRequested();
                foreach (MapiContact c in EnumerateContactsBellano(pst, sub, ct, progress, scannedFolders))
                    yield return c;
            }
        }

        if (!IsContactFolder(folder))
            yield break;

        // Counted before the contents are read, so a matching folder counts even when it is empty
        // or its contents cannot be read.
        scannedFolders.Value++;
        string folderName;
        try { folderName = folder.DisplayName ?? "Contacts"; } catch { folderName = "Contacts"; }
        progress.Log("Info", "Reading contacts — " + folderName);

        MessageInfoCollection messages = null;
        try { messages = folder.GetContents(); } catch { messages = null; }
        if (messages == null) yield break;

        foreach (MessageInfo mi in messages)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                string cls = mi.MessageClass ?? "";
                // A first filter on the listing entry; an empty class, or an error while reading
                // it, lets the item through to the check after extraction.
                if (!string.IsNullOrEmpty(cls)
                    && !cls.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase)
                    && !cls.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            catch { }

            MapiMessage msg = null;
            try { msg = pst.ExtractMessage(mi); } catch { msg = null; }
            if (msg == null) continue;

            // The message stays open across the yield and is disposed when the caller asks for the
            // next item or leaves the loop, so the caller uses each contact before that.
            using (msg)
            {
                string mc = msg.MessageClass ?? "";
                // Distribution lists pass this check, but they are yielded only if the conversion
                // below produces a MapiContact; anything else is dropped silently.
                if (!mc.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase)
                    && !mc.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase))
                    continue;

                MapiContact contact = null;
                try { contact = msg.ToMapiMessageItem() as MapiContact; }
                catch { contact = null; }

                if (contact != null)
                    yield return contact;
            }
        }
    }

    private static bool IsContactFolder(FolderInfo folder)
    {
        try
        {
            // A container class containing "IPF.Contact" is enough on its own; if reading it
            // fails, the display name is checked instead.
            if ((folder.ContainerClass ?? "").Contains("IPF.Contact", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch { }

        try
        {
            // The trimmed name must equal one of the listed names or contain "contact" in any
            // letter case; for example, "Old Contacts" matches, and "Recipient Cache" matches only
            // through the list.
            string dn = (folder.DisplayName ?? "").Trim();
            if (dn.Equals("Contacts", StringComparison.OrdinalIgnoreCase)
                || dn.Equals("Suggested Contacts", StringComparison.OrdinalIgnoreCase)
                || dn.Equals("Recipient Cache", StringComparison.OrdinalIgnoreCase)
                || dn.Equals("PersonMetadata", StringComparison.OrdinalIgnoreCase)
                || dn.Equals("ExternalContacts", StringComparison.OrdinalIgnoreCase)
                || dn.Equals("GAL Contacts", StringComparison.OrdinalIgnoreCase)
                || dn.Equals("ImapContacts", StringComparison.OrdinalIgnoreCase)
                || dn.IndexOf("contact", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        catch { }

        return false;
    }

    /// <summary>
    /// A mutable holder for the folder count; Run reads Value after the walk.
    /// </summary>
    private sealed class IntBox { public int Value; }
}
