/*
 * Writes vCard contacts as CSV rows, either in one combined file or in one small file per contact.
 * Files come from VcfToPstConverter.EnumerateVcf, and VcfExport.ExpandCards splits each one into
 * single cards, some of which are temporary files that are deleted after use. Each card is loaded,
 * turned into a row by ContactsCsvExport for the chosen profile, and written with the chosen
 * delimiter and encoding. Estimate and the progress total both count cards rather than files.
 */
using System.Diagnostics;
using System.Text;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>Enterprise VCF TO CSV Converter — vCard contacts as CSV rows.</summary>
public sealed class VcfToCsvConverter : IConverter
{
    public string Name => "VCF_TO_CSV";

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
        // For example, two files with 3 and 4 cards give a total of 7; no cards at all still give
        // 1.
        int total = Math.Max(vcfFiles.Sum(VcfExport.CountCards), 1);
        int ok = 0, errors = 0;
        long inputBytes = 0;
        // Counts only the per-contact files this job writes; the output folder may hold others.
        long outputBytes = 0;
        int targetCount = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;

        string profile = ContactsCsvExport.NormalizeProfile(job.Options);
        bool singleFile = ContactsCsvExport.IsSingleFile(job.Options);
        char delim = ContactsCsvExport.Delimiter(job.Options);
        Encoding enc = ContactsCsvExport.EncodingOf(job.Options);
        var headers = ContactsCsvExport.HeadersFor(profile);

        progress.Log("Info", $"CSV export — {(singleFile ? "single file" : "multiple files")}, profile={profile}, delimiter={(delim == '\t' ? "tab" : delim.ToString())}; multi-card VCF auto-expanded");

        StringBuilder? combined = singleFile ? new StringBuilder() : null;
        // The header goes in once, at the top; in multi-file mode each file gets its own header
        // further down.
        if (singleFile) combined!.AppendLine(ContactsCsvExport.FormatLine(headers, delim));

        progress.ReportProgress(0, total);

        foreach (var file in vcfFiles)
        {
            ct.ThrowIfCancellationRequested();
            // The cap is checked here for each file and again below for each card, so it also
            // holds inside multi-card files.
            if (ok >= targetCount) break;
            // A file whose size cannot be read is still converted; it just adds nothing to
            // InputBytes.
            try { inputBytes += new FileInfo(file).Length; } catch { }

            foreach (var (card, temp) in VcfExport.ExpandCards(file))
            {
                // A cancel leaves before the finally below, so the temp split file is removed
                // first.
                if (ct.IsCancellationRequested)
                {
                    VcfExport.DeleteIfTemp(card, temp);
                    ct.ThrowIfCancellationRequested();
                }
                // The card is deleted before the break because the finally only covers cards that
                // enter the try.
                if (ok >= targetCount)
                {
                    VcfExport.DeleteIfTemp(card, temp);
                    break;
                }

                try
                {
                    var contact = VcfExport.LoadContact(card);
                    var row = ContactsCsvExport.RowFor(contact, profile);
                    string line = ContactsCsvExport.FormatLine(row, delim);
                    // The label is the display name if there is one, otherwise the VCF file name
                    // without its extension.
                    string label = contact.NameInfo?.DisplayName ?? Path.GetFileNameWithoutExtension(file) ?? $"contact_{ok}";

                    if (singleFile)
                    {
                        combined!.AppendLine(line);
                    }
                    else
                    {
                        string safe = ContactsCsvExport.SafeFileName(label, ok);
                        // The count suffix keeps names apart; for example, two cards both named
                        // Ann become Ann_0.csv and Ann_1.csv.
                        string outPath = Path.Combine(job.Output, $"{safe}_{ok}.csv");
                        var sb = new StringBuilder();
                        sb.AppendLine(ContactsCsvExport.FormatLine(headers, delim));
                        sb.AppendLine(line);
                        File.WriteAllText(outPath, sb.ToString(), enc);
                        outputBytes += new FileInfo(outPath).Length;
                    }

                    // Only successful cards advance ok, the demo cap and the progress.
                    ok++;
                    progress.ReportProgress(ok, total, Path.GetFileName(file));
                }
                catch (Exception x)
                {
                    errors++;
                    progress.Log("Error", x.Message);
                }
                finally
                {
                    // Each temporary card is deleted whether its row succeeded or failed.
                    VcfExport.DeleteIfTemp(card, temp);
                }
            }
        }

        string resultPath = job.Output;
        if (singleFile)
        {
            // Eight hex digits taken from a new GUID give each run its own file name; the file is
            // written even when it holds only the header.
            resultPath = Path.Combine(job.Output, $"contacts_{profile}_{Guid.NewGuid().ToString("N")[..8]}.csv");
            File.WriteAllText(resultPath, combined!.ToString(), enc);
        }

        sw.Stop();
        // OutputBytes is the combined file's size in single-file mode and the total of the
        // per-contact files otherwise.
        return new JobResult
        {
            OutputPath = resultPath,
            Files = ok,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = inputBytes,
            OutputBytes = singleFile && File.Exists(resultPath)
                ? new FileInfo(resultPath).Length
                : outputBytes,
            Warnings = 0,
            Errors = errors
        };
    }
}
