using System.Diagnostics;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Uploads source emails into an Office 365 mailbox through Graph, one folder per source folder
/// as CloudFolderMigrate maps them.
/// </summary>
public sealed class GraphUploadConverter : IConverter
{
    private readonly MailSourceKind _source;

    /// <summary>
    /// The name is passed in, so one class can serve several converter ids, one per source kind.
    /// </summary>
    public GraphUploadConverter(string name, MailSourceKind source)
    {
        Name = name;
        _source = source;
    }

    public string Name { get; }

    public void Validate(ConversionJob job)
    {
        GraphUploadPresets.EnsureTargetCredentials(job.Options);
        // The input may be a folder or a single file.
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input))
            throw new InvalidOperationException($"Input not found: {job.Input}");
    }

    /// <summary>
    /// This counts input files, not messages: a PST counts as one, however many messages it holds.
    /// </summary>
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) =>
        MailPipeline.EnumerateInputs(job.Input, _source, job.Options.Recursive, cancellationToken, job.Options)
            .Count();

    /// <summary>
    /// Run blocks on Graph calls, so it is moved off the caller's thread.
    /// </summary>
    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct)
        => Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var succeeded = 0;
        var failed = 0;
        var skipped = 0;
        // Only paths that exist as files add to this; other inputs add no bytes.
        long inputBytes = 0;

        // DemoLimit <= 0 or absent = full run; positive number caps the uploads.
        var cap = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;

        using var graph = GraphUploadPresets.ConnectTarget(job.Options);
        GraphUploadPresets.WarmToken(graph, progress, ct);
        progress.Log("Info",
            $"Office 365 upload → {GraphUploadPresets.TargetFolderPath(job.Options)}, " +
            $"mode={job.Options.CloudFolderMode ?? (job.Options.PreserveFolderStructure ? "preserveUnder" : "flat")}, " +
            $"skipExisting={job.Options.SkipExistingMessages}");

        // Each destination folder is resolved (created if missing) and its existing ids are read
        // once per run; later messages for the same folder reuse both.
        var folderIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var existingByFolder = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Null when no side export is configured; then no MAPI callback is passed to the loader.
        var sideExport = SideExportSession.TryCreate(job.Output, job.Options);
        try
        {
            // Materialized so the input tree is walked only once, and its count serves as the
            // approximate total.
            var files = MailPipeline.EnumerateInputs(job.Input, _source, job.Options.Recursive, ct, job.Options).ToList();
            // Kept at least 1 so a job with no inputs does not report progress against a total of
            // 0.
            var approxTotal = Math.Max(files.Count, 1);
            progress.ReportProgress(0, approxTotal);

            var capReached = false;
            foreach (var path in files)
            {
                ct.ThrowIfCancellationRequested();
                if (File.Exists(path))
                    inputBytes += new FileInfo(path).Length;

                foreach (var (messagePath, folderPath, mail) in MailPipeline.LoadMessages(
                             path,
                             _source,
                             ct,
                             job.Options,
                             relativeRoot: job.Input,
                             onMapiMessage: sideExport is null ? null : (mapi, folder, idx) =>
                                 sideExport.ProcessMapiMessage(mapi, folder, idx)))
                {
                    // The cap counts only successful uploads; skipped and failed messages do not
                    // use it up.
                    if (succeeded >= cap)
                    {
                        progress.Log("Warning", $"Demo limit {cap}");
                        capReached = true;
                        break;
                    }

                    try
                    {
                        // The using block still disposes the message when a continue leaves it.
                        using (mail)
                        {
                            if (ShouldDropByFileSelection(job, messagePath))
                            {
                                skipped++;
                                continue;
                            }

                            // This runs before the skip-existing check, so messages later skipped
                            // as already present still get side exports.
                            try { sideExport?.ProcessMailMessage(mail, folderPath, succeeded); }
                            catch { /* side export is best-effort */ }

                            var dest = CloudFolderMigrate.ResolveCloudDestPath(job.Options, folderPath);
                            if (!folderIds.TryGetValue(dest, out var folderId))
                            {
                                // If this throws, the message counts as failed and nothing is
                                // cached, so the next message for the same folder tries again.
                                folderId = graph.ResolveOrCreateFolderPathAsync(dest, ct).GetAwaiter().GetResult();
                                folderIds[dest] = folderId;
                                existingByFolder[dest] = job.Options.SkipExistingMessages
                                    ? CloudUploadSkip.LoadGraphExistingIds(graph, folderId, ct, progress)
                                    : new HashSet<string>(StringComparer.Ordinal);
                            }

                            var existing = existingByFolder[dest];
                            if (CloudUploadSkip.ShouldSkip(job.Options, existing, mail))
                            {
                                skipped++;
                                continue;
                            }

                            // If the upload throws, Remember is never reached, so the same message
                            // is not treated as present later in the run.
                            graph.UploadMailMessageAsync(mail, folderId, ct).GetAwaiter().GetResult();
                            // A duplicate later in the same run is skipped too.
                            CloudUploadSkip.Remember(existing, mail);
                        }

                        // A message counts as succeeded only after its using block has ended
                        // without an exception.
                        succeeded++;
                        // The total grows with succeeded, since one input file can hold many
                        // messages.
                        progress.ReportProgress(succeeded, Math.Max(approxTotal, succeeded), Path.GetFileName(messagePath));
                    }
                    catch (Exception exMail)
                    {
                        failed++;
                        progress.Log("Error", $"Upload failed: {exMail.Message}");
                    }
                }

                // This stops the outer loop over input files once the cap has been hit.
                if (capReached)
                    break;
            }

            if (skipped > 0)
                progress.Log("Info", $"Skipped {skipped} message(s) (selection / existing)");

            sw.Stop();
            // Warnings carries the skipped count. OutputPath is null and OutputBytes is 0, because
            // everything went to the mailbox.
            return new JobResult
            {
                OutputPath = null,
                Files = succeeded,
                DurationMs = sw.ElapsedMilliseconds,
                InputBytes = inputBytes,
                OutputBytes = 0,
                Warnings = skipped,
                Errors = failed,
            };
        }
        finally
        {
            // The side export is disposed on every exit, including cancellation and a thrown
            // error.
            sideExport?.Dispose();
        }
    }

    /// <summary>
    /// True only when a file selection exists and excludes this message's path.
    /// </summary>
    private bool ShouldDropByFileSelection(ConversionJob job, string messagePath)
    {
        if (!SelectionFilter.HasSelection(job.Options))
            return false;
        // PST inputs bypass file selection; it applies only to per-message file paths.
        if (_source == MailSourceKind.PstFile)
            return false;
        return !SelectionFilter.IncludeFile(job.Options, messagePath, job.Input);
    }
}
