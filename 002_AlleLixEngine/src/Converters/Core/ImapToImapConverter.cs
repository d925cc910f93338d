/*
 * Copies messages from a source IMAP account into a target IMAP account, folder by folder. Run
 * opens both connections and gets the source folder list from CloudFolderMigrate. It maps each
 * folder to a destination path, creates that path and appends each fetched message there. With
 * SkipExistingMessages set, the ids already in each destination are loaded once and cached per
 * path. Each appended message is then added to that set, so later duplicates in the same run are
 * skipped. Skips are reported as warnings, and no output path or byte counts are produced.
 */
using System.Diagnostics;
using Aspose.Email.Clients.Imap;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

public sealed class ImapToImapConverter : IConverter
{
    /// <summary>
    /// When set, this replaces the default converter name.
    /// </summary>
    public string? ForcedName { get; set; }
    public string Name => ForcedName ?? "IMAP_TO_IMAP";

    public void Validate(ConversionJob job)
    {
        ImapPresets.EnsureCredentials(job.Options);
        if (string.IsNullOrWhiteSpace(job.Options.TargetImapUser))
            throw new InvalidOperationException("targetImapUser/targetImapPassword required");
    }

    /// <summary>
    /// Returns 0 without contacting either server.
    /// </summary>
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) => 0;

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct) =>
        Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var ok = 0;
        var err = 0;
        var skipped = 0;
        var limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;

        ImapPresets.UploadFolder(job.Options);

        using var src = ImapPresets.Connect(job.Options);
        using var dst = ImapPresets.ConnectTarget(job.Options);

        var destFolders = CloudFolderMigrate.ResolveImapMigrationFolders(src, job.Options);
        progress.Log(
            "Info",
            $"IMAP → IMAP: {destFolders.Count} folder(s) → mode={job.Options.CloudFolderMode ?? (job.Options.PreserveFolderStructure ? "preserveUnder" : "flat")}, skipExisting={job.Options.SkipExistingMessages}");

        // Keys ignore case, so source folders that map to destination paths differing only in case
        // share one set, and that set is loaded only once.
        var existingIdsByDest = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var totalEnum = 0;
        progress.ReportProgress(0, 0, null!);

        foreach (var folder in destFolders)
        {
            ct.ThrowIfCancellationRequested();
            // Checks the limit before selecting the next folder, so no further folders are opened
            // once enough messages have been copied.
            if (ok >= limit)
                break;

            try
            {
                src.SelectFolder(folder);
            }
            catch (Exception ex)
            {
                // Unlike the download converter, a source folder that cannot be selected counts as
                // an error here.
                err++;
                progress.Log("Warning", $"Skip source folder '{folder}': {ex.Message}");
                continue;
            }

            var dstPath = CloudFolderMigrate.ResolveCloudDestPath(job.Options, folder);
            CloudFolderMigrate.EnsureImapFolder(dst, dstPath);
            progress.Log("Info", $"Folder: {folder} → {dstPath}");

            if (!existingIdsByDest.TryGetValue(dstPath, out var existing))
            {
                // With skipping off, an empty ordinal set is used, so the later checks start with
                // nothing remembered.
                existing = job.Options.SkipExistingMessages
                    ? CloudUploadSkip.LoadImapExistingIds(dst, dstPath, progress)
                    : new HashSet<string>(StringComparer.Ordinal);
                existingIdsByDest[dstPath] = existing;
            }

            ImapMessageInfoCollection? messages;
            try
            {
                messages = src.ListMessages();
            }
            catch (Exception ex)
            {
                err++;
                progress.Log("Error", $"ListMessages failed for '{folder}': {ex.Message}");
                continue;
            }

            // An empty folder is passed over, but its destination folder has already been created
            // above.
            if (messages is null || messages.Count == 0)
                continue;

            totalEnum += messages.Count;
            // The total is cumulative across folders and capped at the limit, in the same way as
            // the download converter.
            var total = limit < int.MaxValue ? Math.Min(totalEnum, limit) : totalEnum;

            foreach (var info in messages)
            {
                ct.ThrowIfCancellationRequested();
                if (ok >= limit)
                    break;
                try
                {
                    // This first check uses the listed Message-ID, so a message already known here
                    // is skipped without being downloaded. The second check runs on the fetched
                    // message.
                    if (CloudUploadSkip.ShouldSkipId(job.Options, existing, info.MessageId))
                    {
                        skipped++;
                        continue;
                    }

                    using var mail = src.FetchMessage(info.UniqueId);
                    if (CloudUploadSkip.ShouldSkip(job.Options, existing, mail))
                    {
                        skipped++;
                        continue;
                    }

                    dst.AppendMessage(dstPath, mail);
                    // Remembering the message after the append lets a copy met later under the
                    // same destination path be skipped.
                    CloudUploadSkip.Remember(existing, mail);
                    ok++;
                    progress.ReportProgress(ok, Math.Max(total, ok), $"{folder}: {info.Subject}");
                }
                catch (Exception ex)
                {
                    // A failure on one message counts as an error and the loop goes on; this
                    // converter has no stop policy.
                    err++;
                    progress.Log("Error", ex.Message);
                }
            }
        }
        if (skipped > 0)
            progress.Log("Info", $"Skipped {skipped} existing message(s) (Message-ID / fingerprint)");

        sw.Stop();
        // Warnings carry only skipped messages, while folder-select, listing and per-message
        // failures are all counted in Errors.
        return new JobResult
        {
            OutputPath = null,
            Files = ok,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = 0,
            OutputBytes = 0,
            Warnings = skipped,
            Errors = err
        };
    }
}
