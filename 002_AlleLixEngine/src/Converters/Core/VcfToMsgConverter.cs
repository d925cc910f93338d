/*
 * Saves each vCard contact as an Outlook .msg contact file. Input files come from
 * VcfToPstConverter.EnumerateVcf and are split into single cards by VcfExport.ExpandCards. Each
 * card is loaded as a MapiContact and saved with ContactSaveFormat.Msg. Temporary card files from
 * the split are deleted on every path, and progress counts cards, not files.
 */
using System.Diagnostics;
using Aspose.Email.Mapi;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>Enterprise VCF TO MSG Converter — VCF cards as Outlook <see cref="ContactSaveFormat.Msg"/> contacts.</summary>
public sealed class VcfToMsgConverter : IConverter
{
    public string Name => "VCF_TO_MSG";

    public void Validate(ConversionJob job)
    {
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input)) throw new InvalidOperationException("Input not found: " + job.Input);
        Directory.CreateDirectory(job.Output);
    }

    public int Estimate(ConversionJob job, CancellationToken cancellationToken)
        => VcfToPstConverter.EnumerateVcf(job.Input, job.Options.Recursive, job.Options.SelectedPaths, cancellationToken)
            .Sum(VcfExport.CountCards);

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct)
        => Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var vcfFiles = VcfToPstConverter.EnumerateVcf(job.Input, job.Options.Recursive, job.Options.SelectedPaths, ct).ToList();
        // For example, files with 2 and 5 cards give a total of 7; no cards give 1.
        int total = Math.Max(vcfFiles.Sum(VcfExport.CountCards), 1);
        int ok = 0, errors = 0;
        long inputBytes = 0;
        // Counts only the files this job writes; the output folder may hold others.
        long outputBytes = 0;
        int targetCount = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;

        progress.ReportProgress(0, total);
        progress.Log("Info", "VCF → MSG — multi-card files auto-expanded (Bellano MultiCard)");

        foreach (var file in vcfFiles)
        {
            ct.ThrowIfCancellationRequested();
            // The cap is checked for each file and again for each card below, so a multi-card file
            // stops partway.
            if (ok >= targetCount) break;
            try { inputBytes += new FileInfo(file).Length; } catch { }

            foreach (var (card, temp) in VcfExport.ExpandCards(file))
            {
                // A cancel leaves before the finally below, so the temp split file is removed
                // first.
                if (ct.IsCancellationRequested)
                {
                    // The card is deleted before leaving because the finally only covers cards
                    // that enter the try.
                    VcfExport.DeleteIfTemp(card, temp);
                    ct.ThrowIfCancellationRequested();
                }
                if (ok >= targetCount)
                {
                    VcfExport.DeleteIfTemp(card, temp);
                    break;
                }

                try
                {
                    var contact = VcfExport.LoadContact(card);
                    // The display name is used if present, otherwise the VCF file name; either way
                    // it is sanitized for use as a file name.
                    string name = MailPipeline.Sanitize(contact.NameInfo?.DisplayName ?? Path.GetFileNameWithoutExtension(file));
                    // The suffix is the number of earlier successes, so "Ann" as the first card
                    // gives Ann_0.msg, and a failed card leaves its index to the next one.
                    string outPath = Path.Combine(job.Output, $"{name}_{ok}.msg");

                    contact.Save(outPath, ContactSaveFormat.Msg);
                    outputBytes += new FileInfo(outPath).Length;

                    ok++;
                    progress.ReportProgress(ok, total, Path.GetFileName(outPath));
                }
                catch (Exception x)
                {
                    // A failed card counts one error and the loop goes on to the next card.
                    errors++;
                    progress.Log("Error", x.Message);
                }
                finally
                {
                    // Each temporary card is deleted whether the save succeeded or failed.
                    VcfExport.DeleteIfTemp(card, temp);
                }
            }
        }

        sw.Stop();
        // OutputBytes adds up only the .msg files written in this run.
        return new JobResult
        {
            OutputPath = job.Output,
            Files = ok,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = inputBytes,
            OutputBytes = outputBytes,
            Warnings = 0,
            Errors = errors
        };
    }
}
