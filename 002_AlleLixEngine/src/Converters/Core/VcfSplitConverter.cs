/*
 * Writes every card of the matching vCard files to its own file in the output folder. The files
 * are numbered contact_0.vcf, contact_1.vcf and so on by one counter that runs across all source
 * files. Each card is trimmed and rewritten to the chosen vCard version before it is written, and
 * the demo limit caps the number of files.
 */
using System.Diagnostics;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>Split VCF files into one file per contact.</summary>
public sealed class VcfSplitConverter : IConverter
{
    public string Name => "VCF_SPLIT";
    public void Validate(ConversionJob job)
    {
        // Input may be a folder or a single file; the output folder is created here.
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input)) throw new InvalidOperationException($"Input not found: {job.Input}");
        Directory.CreateDirectory(job.Output);
    }
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) =>
        VcfToPstConverter.EnumerateVcf(job.Input, job.Options.Recursive, job.Options.SelectedPaths, cancellationToken).Sum(VcfExport.CountCards);

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct) => Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var sources = VcfToPstConverter.EnumerateVcf(job.Input, job.Options.Recursive, job.Options.SelectedPaths, ct).ToList();
        int written = 0, errors = 0;
        long bytesRead = 0;
        int limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        var version = VcfExport.NormalizeVersion(job.Options);
        int totalUnits = Math.Max(sources.Sum(VcfExport.CountCards), 1);
        progress.ReportProgress(0, totalUnits);
        progress.Log("Info", $"VCF split — vCard {version}");
        // Set when the limit stops the inner loop, so the outer loop stops too once the catch is
        // past.
        bool limitReached = false;
        foreach (var file in sources)
        {
            ct.ThrowIfCancellationRequested();
            // A failing size read is ignored, and the file is still split.
            try { bytesRead += new FileInfo(file).Length; } catch { }
            try
            {
                foreach (var card in VcfExport.SplitVcards(VcfExport.ReadAllTextSniff(file)))
                {
                    if (written >= limit) { limitReached = true; break; }
                    // The shared counter names the file, so names never depend on the card's
                    // contents.
                    var path = Path.Combine(job.Output, $"contact_{written}.vcf");
                    var text = VcfExport.ApplyVersion(card.Trim(), version);
                    VcfExport.WriteVcfFile(path, text);
                    written++;
                    progress.ReportProgress(written, totalUnits, Path.GetFileName(path));
                }
            }
            catch (Exception ex) { errors++; progress.Log("Error", ex.Message); }
            if (limitReached) break;
        }
        sw.Stop();
        // OutputBytes sums every .vcf file now in the output folder, whatever wrote it.
        return new JobResult { OutputPath = job.Output, Files = written, DurationMs = sw.ElapsedMilliseconds, InputBytes = bytesRead, OutputBytes = Directory.EnumerateFiles(job.Output, "*.vcf").Sum(f => new FileInfo(f).Length), Warnings = 0, Errors = errors };
    }
}
