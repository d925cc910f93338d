/*
 * Removes duplicate contacts from one or more vCard files. Each source file is expanded into
 * per-card paths, and each card is loaded as a MapiContact. DedupKey then turns the card into a
 * key chosen by the match option, and only cards whose key has not been seen yet are kept. The set
 * of seen keys is shared across all source files, so a duplicate in a later file is dropped in
 * favour of the first one found. Kept cards are re-serialized in the chosen vCard version and
 * either gathered into one text written at the end or written as one file per contact.
 */
using System.Diagnostics;
using System.Text;
using Aspose.Email.Mapi;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>Deduplicate VCF contacts.</summary>
public sealed class VcfDedupConverter : IConverter
{
    public string Name => "VCF_DEDUP";
    public void Validate(ConversionJob job)
    {
        // Input may be a folder or a single file; the output folder is created here so Run can
        // write into it.
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input)) throw new InvalidOperationException($"Input not found: {job.Input}");
        Directory.CreateDirectory(job.Output);
    }
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) =>
        VcfToPstConverter.EnumerateVcf(job.Input, job.Options.Recursive, job.Options.SelectedPaths, cancellationToken).Sum(VcfExport.CountCards);

    /// <summary>
    /// Run is synchronous and is moved onto the thread pool; the token given to Task.Run only stops
    /// a task that has not started yet.
    /// </summary>
    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct) => Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var sources = VcfToPstConverter.EnumerateVcf(job.Input, job.Options.Recursive, job.Options.SelectedPaths, ct).ToList();
        // Keys are compared ignoring case, which also covers card-path keys, since those are not
        // lower-cased.
        var seenEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int written = 0, skipped = 0, errors = 0;
        long bytesRead = 0;
        // Counts only the files this job writes; the output folder may hold others.
        long bytesWritten = 0;
        // A DemoLimit of zero or less means no cap; the cap counts written contacts only, so
        // duplicates do not use it up.
        int limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        var version = VcfExport.NormalizeVersion(job.Options);
        bool single = VcfExport.IsSingleFile(job.Options);
        // A null match becomes email_or_name; that value and any unknown one take DedupKey's
        // default arm, e-mail first, then name.
        string match = (job.Options.ContactsDedupMatch ?? "email_or_name").Trim().ToLowerInvariant();
        // The builder exists only in single-file mode, which is the only branch that uses it.
        var sbDedup = single ? new StringBuilder() : null;
        int totalUnits = Math.Max(sources.Sum(VcfExport.CountCards), 1);
        progress.ReportProgress(0, totalUnits);
        progress.Log("Info", $"VCF dedup — match={match}, {(single ? "single file" : "multiple files")}, vCard {version}; multi-card auto-expanded");
        foreach (var file in sources)
        {
            ct.ThrowIfCancellationRequested();
            if (written >= limit) break;
            // A failing size lookup is ignored, so InputBytes is best effort and the file is still
            // processed.
            try { bytesRead += new FileInfo(file).Length; } catch { }
            foreach (var (vpath, temp) in VcfExport.ExpandCards(file))
            {
                // Cancelling or breaking here skips the finally below, so the temp file is deleted
                // by hand.
                if (ct.IsCancellationRequested) { VcfExport.DeleteIfTemp(vpath, temp); ct.ThrowIfCancellationRequested(); }
                if (written >= limit) { VcfExport.DeleteIfTemp(vpath, temp); break; }
                try
                {
                    var contact = VcfExport.LoadContact(vpath);
                    string key = DedupKey(contact, vpath, match);
                    // Add returns false for a key already present, so the first card with a given
                    // key is kept and later ones are skipped.
                    if (!seenEmails.Add(key))
                    {
                        skipped++;
                        // Progress advances for skipped cards too, so kept plus skipped reaches
                        // the card total.
                        progress.ReportProgress(written + skipped, totalUnits, Path.GetFileName(file));
                        continue;
                    }
                    // A contact with no display name is named from the count of contacts written
                    // so far.
                    var displayName = contact.NameInfo?.DisplayName ?? $"contact_{written}";
                    var safeName = MailPipeline.Sanitize(displayName);
                    var cardText = VcfExport.ContactToVcardText(contact, version);
                    if (single)
                    {
                        // A blank line goes between cards but not before the first one.
                        if (sbDedup.Length > 0) sbDedup.AppendLine();
                        sbDedup.AppendLine(cardText.TrimEnd());
                    }
                    else
                    {
                        var outPath = job.Output;
                        // The running count in the file name keeps contacts with the same
                        // sanitized name apart, e.g. Ann_0.vcf and Ann_4.vcf.
                        var dest = Path.Combine(outPath, $"{safeName}_{written}.vcf");
                        VcfExport.WriteVcfFile(dest, cardText);
                        bytesWritten += new FileInfo(dest).Length;
                    }
                    written++;
                    progress.ReportProgress(written + skipped, totalUnits, safeName);
                }
                catch (Exception ex) { errors++; progress.Log("Error", ex.Message); }
                finally { VcfExport.DeleteIfTemp(vpath, temp); }
            }
        }
        // The combined file is written only when at least one contact was kept.
        if (single && sbDedup != null && sbDedup.Length > 0)
        {
            var singlePath = VcfExport.SingleOutputPath(job.Output, "deduped_contacts");
            VcfExport.WriteVcfFile(singlePath, sbDedup.ToString());
            bytesWritten += new FileInfo(singlePath).Length;
        }
        if (skipped > 0) progress.Log("Info", $"Skipped {skipped} duplicate contact(s)");
        sw.Stop();
        // Files counts kept contacts, and Warnings carries the number of skipped duplicates.
        return new JobResult { OutputPath = job.Output, Files = written, DurationMs = sw.ElapsedMilliseconds, InputBytes = bytesRead, OutputBytes = bytesWritten, Warnings = skipped, Errors = errors };
    }

    /// <summary>
    /// Builds the key that decides whether two contacts are the same; the prefix keeps an e-mail
    /// key from ever matching a name key with equal text. The fallback is the card's own path,
    /// the name key of a contact that has no name at all.
    /// </summary>
    private static string DedupKey(MapiContact contact, string fallback, string match)
    {
        // The e-mail is Email1, or else the default address, trimmed and lower-cased.
        var email = (contact.ElectronicAddresses?.Email1?.EmailAddress ?? contact.ElectronicAddresses?.DefaultEmailAddress?.EmailAddress ?? "").Trim().ToLowerInvariant();
        // With no display name, given name and surname are joined; if both are missing too, the
        // card's path stands in, so nameless contacts are never taken for one another.
        var display = (contact.NameInfo?.DisplayName ?? (contact.NameInfo?.GivenName + " " + contact.NameInfo?.Surname)).Trim().ToLowerInvariant();
        var name = display.Length > 0 ? "name:" + display : "card:" + fallback;
        var first = (contact.NameInfo?.GivenName ?? "").Trim().ToLowerInvariant();
        var last = (contact.NameInfo?.Surname ?? "").Trim().ToLowerInvariant();
        // The mobile number falls back to the primary number.
        var mobile = (contact.Telephones?.MobileTelephoneNumber ?? contact.Telephones?.PrimaryTelephoneNumber ?? "").Trim().ToLowerInvariant();
        return match switch
        {
            "email" => !string.IsNullOrEmpty(email) ? "email:" + email : name,
            "name" => name,
            "first_last" => "fl:" + first + "|" + last,
            "mobile" => string.IsNullOrEmpty(mobile) ? name : "mob:" + mobile,
            "all" => "all:" + email + "|" + first + "|" + last + "|" + mobile + "|" + display,
            _ => !string.IsNullOrEmpty(email) ? "email:" + email : name,
        };
    }
}
