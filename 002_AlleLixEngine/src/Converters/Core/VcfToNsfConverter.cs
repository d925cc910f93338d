/*
 * Converts vCard files into contact documents in a single newly created NSF database, counting
 * each card that is saved. Validate checks the template and input and creates the output folder.
 * Estimate and Run enumerate files through VcfToPstConverter.EnumerateVcf with the same options,
 * so the estimate matches the progress total. Run opens one COM session and one output database,
 * and releases both in its finally block. Files with several cards are split by
 * VcfExport.ExpandCards, and each card is loaded, checked and written in turn.
 */
using System.Diagnostics;
using Aspose.Email.Mapi;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class VcfToNsfConverter : IConverter
{
    public string Name => "VCF_TO_NSF";

    public void Validate(ConversionJob job)
    {
        // The template check comes first, so a missing template fails the job before the input
        // path is even examined.
        DominoCom.EnsureTemplate("names");

        if (!Directory.Exists(job.Input) && !File.Exists(job.Input))
            throw new InvalidOperationException("Input not found: " + job.Input);

        Directory.CreateDirectory(job.Output);
    }

    /// <summary>
    /// Counts cards, not files, because a single vCard file can expand into several contacts.
    /// </summary>
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) =>
        VcfToPstConverter.EnumerateVcf(
            job.Input,
            job.Options.Recursive,
            job.Options.SelectedPaths,
            cancellationToken
        ).Sum(VcfExport.CountCards);

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct) =>
        StaRunner.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var files = VcfToPstConverter.EnumerateVcf(
            job.Input,
            job.Options.Recursive,
            job.Options.SelectedPaths,
            ct).ToList();

        var done = 0;
        var errors = 0;
        long inBytes = 0;
        // A DemoLimit of zero or less means no limit. With a DemoLimit of 5, the loops stop once
        // five contacts have been saved; skipped and failed cards do not count toward it.
        var cap = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        dynamic? session = null;
        dynamic? nsf = null;
        string? outputPath = null;
        try
        {
            session = DominoCom.CreateSession(job.Options.NotesIdPath, job.Options.NotesIdPassword);
            dynamic opened = DominoCom.CreateAndOpenOutputNsf(
                session,
                job.Output,
                "NSF_Contacts",
                "names");
            outputPath = (string)opened.Path;
            nsf = opened.Database;
            progress.Log("Info", $"Writing NSF {outputPath}");
            progress.Log(
                "Info",
                "VCF → NSF — multi-card files auto-expanded (Bellano MultiCard)");

            // The floor of 1 keeps the progress total above zero when no cards are found.
            var total = Math.Max(files.Sum(VcfExport.CountCards), 1);
            progress.ReportProgress(0, total, null);

            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                if (done >= cap)
                    break;
                try
                {
                    // A file whose size cannot be read is still converted; its bytes are simply
                    // left out of InputBytes.
                    inBytes += new FileInfo(f).Length;
                }
                catch
                {
                    /* ignore */
                }

                // Each card is processed one at a time; temporary per-card files are deleted in
                // the finally block, and also when the cap or a cancellation stops the loop early,
                // so none are left behind.
                foreach (var (path, isTemp) in VcfExport.ExpandCards(f))
                {
                    if (done >= cap || ct.IsCancellationRequested)
                    {
                        VcfExport.DeleteIfTemp(path, isTemp);
                        // Cancellation rethrows as an exception, while reaching the cap only
                        // breaks the inner loop; the outer check then stops the file loop.
                        ct.ThrowIfCancellationRequested();
                        break;
                    }
                    try
                    {
                        MapiContact contact = VcfExport.LoadContact(path);
                        if (!VcfExport.HasContactPayload(contact))
                        {
                            // Cards with no usable contact data are counted in Errors, not
                            // Warnings, which the result always reports as zero.
                            errors++;
                            progress.Log(
                                "Warning",
                                "Empty contact after FromVCard — skipped (" + Path.GetFileName(f) + ")");
                            continue;
                        }

                        dynamic person = nsf.CreateDocument();
                        try
                        {
                            VcfExport.WriteContactToNotesPersonDoc(person, contact);
                            person.Save(true, false);
                        }
                        finally
                        {
                            // Each person document is released whether or not its save succeeded.
                            DominoCom.TryRelease(person);
                        }

                        done++;
                        progress.ReportProgress(done, total, Path.GetFileName(f));
                    }
                    catch (Exception ex)
                    {
                        // A failure on one card is logged and counted, and conversion continues
                        // with the next card.
                        errors++;
                        progress.Log("Error", ex.Message);
                    }
                    finally
                    {
                        VcfExport.DeleteIfTemp(path, isTemp);
                    }
                }
            }
        }
        finally
        {
            // The database is released before the session it was opened from.
            DominoCom.TryRelease(nsf);
            DominoCom.TryRelease(session);
        }

        sw.Stop();
        return new JobResult
        {
            OutputPath = outputPath ?? job.Output,
            Files = done,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = inBytes,
            OutputBytes = File.Exists(outputPath) ? new FileInfo(outputPath).Length : 0,
            Warnings = 0,
            Errors = errors
        };
    }
}
