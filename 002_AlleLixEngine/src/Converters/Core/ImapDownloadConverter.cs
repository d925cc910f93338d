/*
 * Downloads messages from one or more IMAP folders and writes each one through a
 * MailOutputSession, and can also pass each one to a side-export session that extracts data from
 * it. Validate checks the credentials and creates the output directory. It also rejects an
 * extract-only target when no extract option is enabled. Run connects once and walks the resolved
 * folders in order. It fetches each message by its unique id and counts writes, warnings and
 * errors under the demo limit and the invalid-message policy. Afterwards the session may produce a
 * TGZ or a split PST, and the reported path and size follow whichever file exists, else the whole
 * output directory.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Aspose.Email;
using Aspose.Email.Clients.Imap;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>IMAP download — single folder (legacy) or multiple folders (UI checkboxes).</summary>
public sealed class ImapDownloadConverter : IConverter
{
    /// <summary>
    /// Chooses the kind of output the session writes, and makes Validate demand extract options
    /// when it is ExtractOnly.
    /// </summary>
    private readonly MailTargetKind _target;

    public ImapDownloadConverter(string name, MailTargetKind target)
    {
        Name = name;
        _target = target;
    }

    public string Name { get; }

    public void Validate(ConversionJob job)
    {
        ImapPresets.EnsureCredentials(job.Options);
        Directory.CreateDirectory(job.Output);
        if (_target == MailTargetKind.ExtractOnly && !SideExportSession.IsEnabled(job.Options))
        {
            throw new InvalidOperationException(
                "Extract data requires at least one extract option (attachments, calendars, contacts, or email addresses).");
        }
    }

    /// <summary>
    /// Returns 0 without contacting the server, because message counts are only known once Run
    /// lists each folder.
    /// </summary>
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
        // A DemoLimit of zero or less means no limit, and int.MaxValue marks that case for the
        // total calculation below.
        var limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        // A null policy falls back to "continue", and case and surrounding spaces are ignored. Any
        // value other than "stop" or "log_only" counts a failed fetch as an error and goes on.
        var policy = (job.Options.OnInvalidMessage ?? "continue").Trim().ToLowerInvariant();
        var sources = ResolveImapSourceFolders(job.Options);

        using var client = ImapPresets.Connect(job.Options);
        progress.Log("Info", $"Connected IMAP — {sources.Count} folder(s)");

        using var session = new MailOutputSession(job.Output, _target, job.Options);
        outPath = session.PrimaryOutputPath ?? job.Output;
        using var sideExport = SideExportSession.TryCreate(job.Output, job.Options);
        var grandTotal = 0;
        // Sends a first report with zero totals before any folder has been listed.
        progress.ReportProgress(0, 0, null!);
        var limitReached = false;
        for (var fi = 0; fi < sources.Count; fi++)
        {
            var folder = sources[fi];
            ct.ThrowIfCancellationRequested();
            progress.Log("Info", $"Folder {fi + 1}/{sources.Count}: {folder}");

            try
            {
                client.SelectFolder(folder);
            }
            catch (Exception ex)
            {
                // A folder that cannot be selected adds one warning, and its messages are never
                // listed or counted in the totals.
                warn++;
                progress.Log("Warning", $"Skip folder '{folder}': {ex.Message}");
                continue;
            }

            var messages = client.ListMessages();
            grandTotal += messages.Count;
            // The total is cumulative across folders and capped at the limit. For example, with a
            // limit of 50 and folders holding 30 and 40 messages, the total reads 30 and then 50.
            var total = limit < int.MaxValue ? Math.Min(grandTotal, limit) : grandTotal;

            progress.ReportProgress(ok, total, folder);
            foreach (var messageInfo in messages)
            {
                ct.ThrowIfCancellationRequested();
                // Only written messages raise ok, so skipped and failed ones do not use up the
                // limit. Reaching the limit adds one warning and sets limitReached so the folder
                // loop stops too.
                if (ok >= limit)
                {
                    warn++;
                    progress.Log("Warning", $"Demo limit {limit}");
                    limitReached = true;
                    break;
                }

                try
                {
                    using (var mail = client.FetchMessage(messageInfo.UniqueId))
                    {
                        // The server's message size, so InputBytes is the size downloaded.
                        inputBytes += messageInfo.Size;
                        // A side-export failure is logged and counted as a warning, so an
                        // attachment or contact extract problem never blocks the main write.
                        try { sideExport?.ProcessMailMessage(mail, folder, ok); }
                        catch (Exception ex)
                        {
                            warn++;
                            progress.Log("Warning", "Extract failed: " + ex.Message);
                        }
                        // The side export and the main write see the same ok value, because ok
                        // changes only after this call. A Skipped outcome counts as a warning
                        // rather than a written file.
                        var outcome = session.Write(mail, folder, ok);
                        if (outcome == MessageWriteOutcome.Skipped)
                            warn++;
                        else
                            ok++;
                    }

                    progress.ReportProgress(ok, Math.Max(total, ok), messageInfo.Subject);
                }
                catch (Exception ex)
                {
                    // Rethrowing ends Run. The using declarations still dispose the client,
                    // session and side export, but the TGZ and PST finalization below is never
                    // reached.
                    if (policy == "stop")
                    {
                        err++;
                        progress.Log("Error", "Stopping — IMAP fetch failed: " + ex.Message);
                        throw;
                    }

                    if (policy == "log_only")
                    {
                        warn++;
                        progress.Log("Warning", "IMAP fetch skipped: " + ex.Message);
                    }
                    else
                    {
                        err++;
                        progress.Log("Error", "IMAP fetch failed: " + ex.Message);
                    }
                }
            }

            if (limitReached)
                break;
        }

        // Runs TGZ finalization first and then PST splitting. If both return a path, the PST path
        // becomes the reported output.
        var tgzPath = session.FinalizeTgzIfNeeded();
        if (!string.IsNullOrEmpty(tgzPath))
            outPath = tgzPath;
        var pstPath = session.FinalizePstSizeSplit(msg => progress.Log("Info", msg));
        if (!string.IsNullOrEmpty(pstPath))
            outPath = pstPath;

        var size = 0L;
        // Reports the length of the output file when one exists. Otherwise it sums every file
        // under the output directory, recursively, and reports the directory itself.
        if (outPath is not null && File.Exists(outPath))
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

    /// <summary>Folder list from UI; empty / whitespace-only / missing <see cref="JobOptions.SelectedFolderIds"/> uses single <see cref="JobOptions.ImapFolder"/>.</summary>
    internal static List<string> ResolveImapSourceFolders(JobOptions options)
    {
        // Trims the ids, drops blank ones and removes case-insensitive duplicates, keeping the
        // first spelling. For example, [" Inbox", "INBOX", ""] becomes ["Inbox"].
        var fromPick = options.SelectedFolderIds
            ?.Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (fromPick is { Count: > 0 })
            return fromPick;

        // The fallback folder is used as given, without trimming.
        var single = string.IsNullOrWhiteSpace(options.ImapFolder) ? "Inbox" : options.ImapFolder!;
        return new List<string> { single };
    }
}
