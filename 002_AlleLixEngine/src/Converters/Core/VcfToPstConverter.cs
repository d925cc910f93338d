/*
 * Turns vCard files into contacts in one new Unicode PST file, expanding files that hold several
 * cards into one item each. EnumerateVcf picks the input files, and both Estimate and Run count
 * cards through VcfExport. Run adds each loaded contact to the store's Contacts folder while
 * reporting progress, stopping at a demo cap or on cancellation.
 */
using System.Linq;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
///   convert vCard contacts into a PST contacts folder
/// </summary>
public sealed class VcfToPstConverter : IConverter
{
    public string Name { get; }
    public VcfToPstConverter(string name = "VCF_TO_PST") => Name = name;

    public void Validate(ConversionJob job)
    {
        // Accepts either a file or a directory, and creates the output directory up front so Run
        // can place the PST there.
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input))
            throw new InvalidOperationException("Input not found: " + job.Input);
        Directory.CreateDirectory(job.Output);
    }
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) =>
        EnumerateVcf(job.Input, job.Options.Recursive, job.Options.SelectedPaths, cancellationToken).Sum(VcfExport.CountCards);

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct) =>
        Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var cards = EnumerateVcf(job.Input, job.Options.Recursive, job.Options.SelectedPaths, ct).ToList();
        // Kept at 1 or more, so progress is reported against a nonzero total even when no cards
        // are found.
        var total = Math.Max(cards.Sum(VcfExport.CountCards), 1);
        int converted = 0, failed = 0;
        long inputBytes = 0;
        // A DemoLimit of zero or less means no cap. With DemoLimit 5 the loops stop once five
        // contacts are added, and skipped or failed cards do not count toward that limit.
        var demoCap = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;

        // The name is contacts_ plus the first 8 hex digits of a fresh GUID, so each run writes a
        // new file beside any earlier ones.
        var outPath = Path.Combine(job.Output, "contacts_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pst");
        using var pst = Aspose.Email.Storage.Pst.PersonalStorage.Create(outPath, Aspose.Email.Storage.Pst.FileFormatVersion.Unicode);
        // Uses the store's predefined Contacts folder, and creates it when the lookup returns
        // null.
        var contacts = pst.GetPredefinedFolder(Aspose.Email.Storage.Pst.StandardIpmFolder.Contacts)
                       ?? pst.CreatePredefinedFolder("Contacts", Aspose.Email.Storage.Pst.StandardIpmFolder.Contacts);

        progress.ReportProgress(0, total);
        progress.Log("Info", $"VCF → PST — {cards.Count} file(s), multi-card files auto-expanded (Bellano MultiCard)");

        foreach (var file in cards)
        {
            ct.ThrowIfCancellationRequested();
            if (converted >= demoCap) break;
            // Input size is best effort: a file whose length cannot be read is still converted.
            try { inputBytes += new FileInfo(file).Length; } catch { /* ignore */ }

            foreach (var (path, isTemp) in VcfExport.ExpandCards(file))
            {
                // A cancel also leaves before the finally below, so the temporary split file is
                // deleted here first.
                if (ct.IsCancellationRequested) { VcfExport.DeleteIfTemp(path, isTemp); ct.ThrowIfCancellationRequested(); }
                if (converted >= demoCap) { VcfExport.DeleteIfTemp(path, isTemp); break; }
                try
                {
                    var contact = VcfExport.LoadContact(path);
                    // A card that loads without contact data counts as failed; the continue still
                    // runs the finally, so a temporary split file is removed.
                    if (!VcfExport.HasContactPayload(contact))
                    {
                        failed++;
                        progress.Log("Warning", $"Empty contact after FromVCard — skipped ({Path.GetFileName(file)})");
                        continue;
                    }
                    VcfExport.AddContactToPstFolder(contacts, contact);
                    converted++;
                    // Split cards get a #count suffix so each reported item is distinct; for
                    // example, team.vcf#3 when it is the third contact added in the run.
                    progress.ReportProgress(converted, total, isTemp ? $"{Path.GetFileName(file)}#{converted}" : Path.GetFileName(file));
                }
                catch (Exception ex) { failed++; progress.Log("Error", $"VCF failed {file}: {ex.Message}"); }
                finally { VcfExport.DeleteIfTemp(path, isTemp); }
            }
        }

        // The store is closed before its size is read, so the reported bytes include all it wrote.
        pst.Dispose();
        sw.Stop();
        return new JobResult
        {
            OutputPath = outPath,
            Files = converted,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = inputBytes,
            OutputBytes = File.Exists(outPath) ? new FileInfo(outPath).Length : 0,
            Warnings = 0,
            Errors = failed,
        };
    }

    internal static IEnumerable<string> EnumerateVcf(string input, bool recursive, CancellationToken ct) =>
        EnumerateVcf(input, recursive, null, ct);

    /// <summary>
    /// Selected paths take priority: if any entry is a non-blank, existing .vcf path (duplicates
    /// ignoring case are dropped), only those are returned and input is ignored. Otherwise input is
    /// used as one .vcf file or as a directory searched for *.vcf, and anything else yields
    /// nothing. The method is lazy, so cancellation is checked as each file is pulled.
    /// </summary>
    internal static IEnumerable<string> EnumerateVcf(
        string input,
        bool recursive,
        IEnumerable<string>? selectedPaths,
        CancellationToken ct)
    {
        var selected = selectedPaths?
            .Where(p => !string.IsNullOrWhiteSpace(p) && p.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase) && File.Exists(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (selected is not null && selected.Count > 0)
        {
            foreach (var file in selected)
            {
                ct.ThrowIfCancellationRequested();
                yield return file;
            }
            yield break;
        }

        if (File.Exists(input) && input.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase)) { yield return input; yield break; }
        if (!Directory.Exists(input)) yield break;
        var opt = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        foreach (var file in Directory.EnumerateFiles(input, "*.vcf", opt))
        {
            ct.ThrowIfCancellationRequested();
            yield return file;
        }
    }
}
