using System.Diagnostics;
using Aspose.Email;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Office 365 mailbox backup through Graph: every picked folder (or the whole mailbox) is read as
/// MIME and written to the target format, keeping the mailbox folder paths.
/// </summary>
public sealed class Office365BackupConverter : IConverter
{
    private readonly MailTargetKind _target;

    public Office365BackupConverter(string name, MailTargetKind target)
    {
        Name = name;
        _target = target;
    }

    public string Name { get; }

    public void Validate(ConversionJob job)
    {
        EnsureSourceToken(job.Options);
        Directory.CreateDirectory(job.Output);
        if (_target == MailTargetKind.ExtractOnly && !SideExportSession.IsEnabled(job.Options))
        {
            throw new InvalidOperationException(
                "Extract data requires at least one extract option (attachments, calendars, contacts, or email addresses).");
        }
    }

    // Folder sizes are only known after signing in, so the estimate is left to the run.
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) => 0;

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct) =>
        Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var ok = 0;
        var err = 0;
        var warn = 0;
        var inputBytes = 0L;
        var outPath = job.Output;
        // A DemoLimit of zero or below means unlimited.
        var limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        var policy = (job.Options.OnInvalidMessage ?? "continue").Trim().ToLowerInvariant();

        using var graph = ConnectSource(job.Options);
        GraphUploadPresets.WarmToken(graph, progress, ct);
        var sources = ResolveGraphSourceFolders(graph, job.Options, progress, ct);
        progress.Log("Info", $"Connected Office 365 — {sources.Count} folder(s)");

        using var session = new MailOutputSession(job.Output, _target, job.Options);
        outPath = session.PrimaryOutputPath;
        using var sideExport = SideExportSession.TryCreate(job.Output, job.Options);
        // Graph reports each folder's size with the listing, so the whole total is known up front;
        // it is capped at the limit so the bar can reach 100% under a demo cap.
        var grandTotal = sources.Sum(f => f.TotalItemCount);
        var total = Math.Min(grandTotal, limit);
        progress.ReportProgress(0, total, null!);
        var limitReached = false;
        for (var fi = 0; fi < sources.Count && !limitReached; fi++)
        {
            var folder = sources[fi];
            ct.ThrowIfCancellationRequested();
            progress.Log("Info", $"Folder {fi + 1}/{sources.Count}: {folder.DisplayPath}");

            foreach (var (id, subject) in graph.EnumerateMessageIdsAsync(folder.Id, 50, ct).ToBlockingEnumerable(ct))
            {
                ct.ThrowIfCancellationRequested();
                // The limit counts written messages only, so skipped and failed messages do not
                // use it up.
                if (ok >= limit)
                {
                    warn++;
                    progress.Log("Warning", $"Demo limit {limit}");
                    limitReached = true;
                    break;
                }

                try
                {
                    var mime = graph.GetMessageMimeAsync(id, ct).GetAwaiter().GetResult()
                               ?? throw new InvalidOperationException($"message '{subject}' could not be downloaded");
                    inputBytes += mime.Length;
                    using (var mail = LoadMime(mime))
                    {
                        // A side-export failure is logged and counted as a warning, so an extract
                        // problem never blocks the main write.
                        try { sideExport?.ProcessMailMessage(mail, folder.DisplayPath, ok); }
                        catch (Exception ex)
                        {
                            warn++;
                            progress.Log("Warning", "Extract failed: " + ex.Message);
                        }
                        var outcome = session.Write(mail, folder.DisplayPath, ok);
                        if (outcome == MessageWriteOutcome.Skipped)
                            warn++;
                        else
                            ok++;
                    }

                    progress.ReportProgress(ok, Math.Max(total, ok), subject);
                }
                catch (Exception ex)
                {
                    if (policy == "stop")
                    {
                        err++;
                        progress.Log("Error", "Stopping — Office 365 fetch failed: " + ex.Message);
                        throw;
                    }

                    if (policy == "log_only")
                    {
                        warn++;
                        progress.Log("Warning", "Office 365 fetch skipped: " + ex.Message);
                    }
                    else
                    {
                        err++;
                        progress.Log("Error", "Office 365 fetch failed: " + ex.Message);
                    }
                }
            }
        }

        // The archive is finalized before the size split; the later path wins, as in the IMAP
        // download.
        var tgzPath = session.FinalizeTgzIfNeeded();
        if (!string.IsNullOrEmpty(tgzPath))
            outPath = tgzPath;
        var pstPath = session.FinalizePstSizeSplit(msg => progress.Log("Info", msg));
        if (!string.IsNullOrEmpty(pstPath))
            outPath = pstPath;

        var size = 0L;
        if (File.Exists(outPath))
            size = new FileInfo(outPath).Length;
        else if (Directory.Exists(job.Output))
        {
            size = Directory.EnumerateFiles(job.Output, "*.*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length);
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

    internal static void EnsureSourceToken(JobOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.GraphAccessToken))
            throw new InvalidOperationException(
                "Office 365 sign-in required: set options.graphAccessToken.");
    }

    internal static GraphMailClient ConnectSource(JobOptions options)
    {
        EnsureSourceToken(options);
        return new GraphMailClient(options.GraphAccessToken!, options.GraphRefreshToken);
    }

    /// <summary>
    /// Picks are Graph folder ids as listGraphFolders returns them; a display path such as
    /// "Inbox/Projects" is accepted too. No pick, or the single "*" (AllFoldersSentinel),
    /// takes every folder of the mailbox.
    /// </summary>
    internal static List<GraphMailFolder> ResolveGraphSourceFolders(
        GraphMailClient graph, JobOptions options, IProgressReporter progress, CancellationToken ct)
    {
        var all = graph.ListAllMailFoldersAsync(ct).GetAwaiter().GetResult();
        var picks = options.SelectedFolderIds
            ?.Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (picks is not { Count: > 0 } || (picks.Count == 1 && picks[0] == CloudFolderMigrate.AllFoldersSentinel))
            return all;

        var chosen = new List<GraphMailFolder>();
        foreach (var pick in picks)
        {
            // Graph ids are case-sensitive; display paths are matched as Graph matches names.
            var folder = all.FirstOrDefault(f => f.Id == pick)
                         ?? all.FirstOrDefault(f => f.DisplayPath.Equals(pick, StringComparison.OrdinalIgnoreCase));
            if (folder == null)
            {
                progress.Log("Warning", $"Skip folder '{pick}': not found in the mailbox");
                continue;
            }

            if (!chosen.Contains(folder))
                chosen.Add(folder);
        }

        return chosen;
    }

    internal static MailMessage LoadMime(byte[] mime)
    {
        using var ms = new MemoryStream(mime);
        return MailMessage.Load(ms, MailInternational.EmlLoadOptions());
    }
}
