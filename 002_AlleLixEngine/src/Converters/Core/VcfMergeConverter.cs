/*
 * Joins the cards of all matching vCard files into one new file in the output folder. Each source
 * is read, split into cards, rewritten to the chosen vCard version and appended to a single
 * StringBuilder. That builder is written once after the loop. Cards are counted as they are
 * appended, and that count drives both the demo limit and progress.
 */
using System.Diagnostics;
using System.Text;
using Aspose.Email.Mapi;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>Merge VCF files into a single vCard file.</summary>
public sealed class VcfMergeConverter : IConverter
{
    public string Name => "VCF_MERGE";
    public void Validate(ConversionJob job)
    {
        // Input may be a folder or a single file; the output folder is created up front.
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input))
            throw new InvalidOperationException($"Input not found: {job.Input}");
        Directory.CreateDirectory(job.Output);
    }
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) =>
        VcfToPstConverter.EnumerateVcf(job.Input, job.Options.Recursive, job.Options.SelectedPaths, cancellationToken).Count();

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct) => Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var sources = VcfToPstConverter.EnumerateVcf(job.Input, job.Options.Recursive, job.Options.SelectedPaths, ct).ToList();
        // The first 8 hex digits of a new GUID make the name differ from run to run, e.g.
        // merged_3f9a1c0b.vcf.
        var merged = Path.Combine(job.Output, "merged_" + Guid.NewGuid().ToString("N")[..8] + ".vcf");
        var sb = new StringBuilder();
        int contacts = 0, errors = 0;
        long bytesRead = 0;
        int limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        var version = VcfExport.NormalizeVersion(job.Options);
        // Progress is measured in cards; the total is clamped to at least 1 so an empty input
        // never reports progress against zero.
        int totalUnits = Math.Max(sources.Sum(VcfExport.CountCards), 1);
        progress.ReportProgress(0, totalUnits);
        progress.Log("Info", $"VCF merge — vCard {version}");
        foreach (var file in sources)
        {
            ct.ThrowIfCancellationRequested();
            // The limit counts cards, not source files, so a multi-card file stops at it too.
            if (contacts >= limit) break;
            try
            {
                // Here the size read sits inside the try, so a file whose size cannot be read is
                // counted as an error and skipped whole.
                bytesRead += new FileInfo(file).Length;
                foreach (var card in VcfExport.SplitVcards(VcfExport.ReadAllTextSniff(file)))
                {
                    if (contacts >= limit) break;
                    // Each card is trimmed before its version is set, and trailing whitespace is
                    // trimmed again before it is appended.
                    var text = VcfExport.ApplyVersion(card.Trim(), version);
                    sb.AppendLine(text.TrimEnd());
                    // A blank line separates the cards in the merged text.
                    sb.AppendLine();
                    contacts++;
                    progress.ReportProgress(contacts, totalUnits, Path.GetFileName(file));
                }
            }
            catch (Exception ex)
            {
                errors++;
                progress.Log("Error", ex.Message);
            }
        }
        // The file is written even when no card was read, so an empty input still yields a merged
        // file.
        VcfExport.WriteVcfFile(merged, sb.ToString());
        sw.Stop();
        // OutputPath points at the merged file rather than the folder, and Files is the number of
        // cards merged.
        return new JobResult { OutputPath = merged, Files = contacts, DurationMs = sw.ElapsedMilliseconds, InputBytes = bytesRead, OutputBytes = File.Exists(merged) ? new FileInfo(merged).Length : 0, Warnings = 0, Errors = errors };
    }
}
