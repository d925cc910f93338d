using System.Diagnostics;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Every file and archive conversion X_TO_Y: reads each input with the source reader, writes
/// through one MailOutputSession, runs the side exports, and stops at the trial limit.
/// </summary>
public sealed class PipelineConverter : IConverter
{
    private readonly MailPipelineSourceReader _reader;
    private readonly MailTargetKind _target;
    // The dispatcher estimates before it runs; the count is kept so Run does not scan twice.
    private int? _estimate;

    public PipelineConverter(string name, MailPipelineSourceReader reader, MailTargetKind target)
    {
        Name = name;
        _reader = reader;
        _target = target;
    }

    public string Name { get; }

    public void Validate(ConversionJob job)
    {
        if (string.IsNullOrWhiteSpace(job.Input) || (!Directory.Exists(job.Input) && !File.Exists(job.Input)))
            throw new InvalidOperationException("Input not found: " + job.Input);
        Directory.CreateDirectory(job.Output);
        if (_target == MailTargetKind.ExtractOnly && !SideExportSession.IsEnabled(job.Options))
            throw new InvalidOperationException(
                "Extract data requires at least one extract option (attachments, calendars, contacts, or email addresses).");
    }

    /// <summary>
    /// Messages over all inputs, capped at the trial limit so the progress bar can reach its end
    /// under the cap.
    /// </summary>
    public int Estimate(ConversionJob job, CancellationToken cancellationToken)
    {
        var total = 0;
        foreach (var input in _reader.EnumerateInputs(job.Input, job.Options.Recursive, cancellationToken, job.Options))
            total += _reader.CountMessages(input, cancellationToken, job.Options);
        if (job.Options.DemoLimit > 0)
            total = Math.Min(total, job.Options.DemoLimit);
        _estimate = total;
        return total;
    }

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct) =>
        Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var ok = 0;
        var err = 0;
        var warn = 0;
        var inputBytes = 0L;
        // A DemoLimit of zero or below means unlimited.
        var limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        var policy = (job.Options.OnInvalidMessage ?? "continue").Trim().ToLowerInvariant();
        var inputs = _reader.EnumerateInputs(job.Input, job.Options.Recursive, ct, job.Options).ToList();
        if (inputs.Count == 0)
            throw new InvalidOperationException($"No {_reader.Kind} input found in: {job.Input}");
        var total = _estimate ?? Estimate(job, ct);
        // Loose files in sub-folders of a folder input keep those sub-folders as their folder;
        // mailbox, PST and TGZ sources name their folders themselves.
        var relativeRoot = Directory.Exists(job.Input) ? job.Input : null;

        string outPath;
        using (var session = new MailOutputSession(job.Output, _target, job.Options))
        {
            outPath = session.PrimaryOutputPath;
            using var sideExport = SideExportSession.TryCreate(job.Output, job.Options);
            if (sideExport != null)
                progress.Log("Info", sideExport.DescribeOptions());
            // One printer switch for the whole PDF batch instead of one per message.
            using var printerScope = _target == MailTargetKind.PdfAsHtml ? HtmlPdfRenderer.BeginPrinterSafeScope() : null;
            progress.Log("Info", $"{Name}: {inputs.Count} input(s), about {total} message(s)");
            progress.ReportProgress(0, total, null);

            string? folder = null;
            var folderIndex = 0;
            var limitReached = false;
            foreach (var input in inputs)
            {
                ct.ThrowIfCancellationRequested();
                inputBytes += SizeOf(input);
                var pstState = new PstConversionState();
                // The reader hands on an item before the limit check below sees it, so no side
                // export runs once the limit is reached.
                foreach (var (rel, sourceId, message) in _reader.LoadMessages(input, ct, job.Options, pstState, relativeRoot,
                             sideExport == null ? null : (mapi, f, i) => { if (ok < limit) sideExport.ProcessMapiMessage(mapi, f, i); }))
                {
                    using (message)
                    {
                        ct.ThrowIfCancellationRequested();
                        // The limit counts written messages only, so skipped and failed ones do
                        // not use it up.
                        if (ok >= limit)
                        {
                            warn++;
                            progress.Log("Warning",
                                $"As you are using Trial version, so maximum {limit} files/messages will get processed. Activate license for full version.");
                            limitReached = true;
                            break;
                        }

                        if (!IsSelected(job, rel, sourceId))
                            continue;

                        if (!string.Equals(folder, rel ?? "", StringComparison.Ordinal))
                        {
                            folder = rel ?? "";
                            folderIndex++;
                            // A PST reports its own folder position (it enters empty folders too).
                            var isPst = _reader.Kind == MailSourceKind.PstFile;
                            var report = new ProgressReport
                            {
                                Processed = ok,
                                Total = Math.Max(total, ok),
                                FolderIndex = isPst ? pstState.FolderIndex : folderIndex,
                                FolderTotal = isPst ? pstState.FolderTotal : null,
                                FolderName = isPst ? pstState.FolderName : folder,
                                Phase = "converting"
                            };
                            progress.ReportProgress(report);
                            progress.Log("Info", $"Folder {report.FolderIndex}{(isPst ? "/" + report.FolderTotal : "")}: " +
                                                 (folder.Length == 0 ? "(top level)" : folder));
                        }

                        try
                        {
                            var outcome = session.Write(message, rel, ok);
                            if (outcome == MessageWriteOutcome.Skipped)
                                warn++;
                            else
                            {
                                // Side exports run only for a written message, and are
                                // best-effort: an attachment or contact problem never fails it,
                                // but is logged and counted as a warning.
                                try { sideExport?.ProcessMailMessage(message, rel, ok); }
                                catch (Exception sideEx)
                                {
                                    warn++;
                                    progress.Log("Warning", "Extract failed: " + sideEx.Message);
                                }
                                ok++;
                            }
                            progress.ReportProgress(ok, Math.Max(total, ok), message.Subject);
                        }
                        catch (Exception ex)
                        {
                            if (policy == "stop")
                            {
                                err++;
                                progress.Log("Error", "Stopping — message failed: " + ex.Message);
                                throw;
                            }

                            if (policy == "log_only")
                            {
                                warn++;
                                progress.Log("Warning", "Message skipped: " + ex.Message);
                            }
                            else
                            {
                                err++;
                                progress.Log("Error", "Message failed: " + ex.Message);
                            }
                        }
                    }
                }

                if (limitReached)
                    break;
            }

            // The archive is finalized before the size split; each call that returns a path
            // replaces outPath, so the later one wins.
            var tgzPath = session.FinalizeTgzIfNeeded();
            if (!string.IsNullOrEmpty(tgzPath))
                outPath = tgzPath;
            var pstPath = session.FinalizePstSizeSplit(msg => progress.Log("Info", msg));
            if (!string.IsNullOrEmpty(pstPath))
                outPath = pstPath;
            if (sideExport != null)
                progress.Log("Info", sideExport.Summarize());
        }

        // Sizes are read after the session closed its stores. Without a single output file the
        // output folder is reported, with the size of everything under it.
        var size = 0L;
        if (File.Exists(outPath))
            size = new FileInfo(outPath).Length;
        else if (Directory.Exists(job.Output))
        {
            size = SizeOf(job.Output);
            outPath = job.Output;
        }

        sw.Stop();
        return new JobResult
        {
            OutputPath = outPath,
            Files = ok,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = inputBytes,
            OutputBytes = size,
            Warnings = warn,
            Errors = err
        };
    }

    /// <summary>
    /// Explorer selections (items, folders, folder paths): MailPipeline already applies them to
    /// PST messages and mailbox stores while reading; TGZ messages match by their folder inside
    /// the archive, the rest by file path under the input.
    /// </summary>
    private bool IsSelected(ConversionJob job, string? rel, string? sourceId)
    {
        if (sourceId == null || !SelectionFilter.HasSelection(job.Options))
            return true;
        return _reader.Kind switch
        {
            MailSourceKind.PstFile => true,
            MailSourceKind.TgzArchive => SelectionFilter.IncludeTgzMessage(job.Options, rel ?? "", sourceId),
            _ => SelectionFilter.IncludeFile(job.Options, sourceId, job.Input)
        };
    }

    private static long SizeOf(string path)
    {
        try
        {
            if (File.Exists(path))
                return new FileInfo(path).Length;
            return Directory.Exists(path)
                ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)
                : 0;
        }
        catch
        {
            return 0;
        }
    }
}
