using System.Diagnostics;
using Aspose.Email.Clients.Imap;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Copies messages folder by folder from an IMAP account into an Office 365 mailbox, skipping ones
/// judged already present, under the demo limit.
/// </summary>
public sealed class ImapToOffice365Converter : IConverter
{
    /// <summary>
    /// A single converter id; source and destination are both accounts in the options, not file
    /// paths.
    /// </summary>
    public string Name => "IMAP_TO_OFFICE365";

    public void Validate(ConversionJob job)
    {
        ImapPresets.EnsureCredentials(job.Options);
        GraphUploadPresets.EnsureTargetCredentials(job.Options);
    }

    /// <summary>
    /// Returns 0 because the total is unknown until the folders are listed; Run builds it folder by
    /// folder.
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
        // A DemoLimit of zero or below means unlimited.
        var limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;

        // Both connections are disposed when Run ends, in reverse order of opening.
        using var src = ImapPresets.Connect(job.Options);
        using var dst = GraphUploadPresets.ConnectTarget(job.Options);
        GraphUploadPresets.WarmToken(dst, progress, ct);

        var sourceFolders = CloudFolderMigrate.ResolveImapMigrationFolders(src, job.Options);
        progress.Log(
            "Info",
            $"IMAP → Office 365 ({job.Options.TargetOffice365User ?? "target mailbox"}): {sourceFolders.Count} folder(s) → mode={job.Options.CloudFolderMode ?? (job.Options.PreserveFolderStructure ? "preserveUnder" : "flat")}, skipExisting={job.Options.SkipExistingMessages}");

        // Several source folders can map to one destination (flat mode), so the folder id and its
        // known ids are cached per destination path and shared.
        var folderIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var existingByDest = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var totalEnum = 0;
        var limitReached = false;
        // Progress starts at 0 of 0, with no label.
        progress.ReportProgress(0, 0, null!);

        foreach (var folder in sourceFolders)
        {
            ct.ThrowIfCancellationRequested();
            // Checked before the next folder is opened, so nothing is read past the limit; the
            // trial message is logged only when more mail was waiting.
            if (ok >= limit)
            {
                progress.Log("Warning", $"Demo limit {limit}");
                break;
            }

            ImapMessageInfoCollection? messages;
            string? folderId;
            // This is resolved outside the try, so a failure here ends the whole job instead of
            // skipping the folder.
            var dstPath = CloudFolderMigrate.ResolveCloudDestPath(job.Options, folder);
            // A folder that cannot be selected, listed or given a destination counts as one error
            // and is skipped whole.
            try
            {
                src.SelectFolder(folder);
                messages = src.ListMessages();
                if (!folderIds.TryGetValue(dstPath, out folderId))
                {
                    folderId = dst.ResolveOrCreateFolderPathAsync(dstPath, ct).GetAwaiter().GetResult();
                    folderIds[dstPath] = folderId;
                    existingByDest[dstPath] = job.Options.SkipExistingMessages
                        ? CloudUploadSkip.LoadGraphExistingIds(dst, folderId, ct, progress)
                        : new HashSet<string>(StringComparer.Ordinal);
                }
            }
            catch (Exception ex)
            {
                err++;
                progress.Log("Warning", $"Skip source folder '{folder}': {ex.Message}");
                continue;
            }

            progress.Log("Info", $"Folder: {folder} → {dstPath}");
            if (messages.Count == 0)
                continue;

            var existing = existingByDest[dstPath];
            totalEnum += messages.Count;
            // The total grows as folders are listed and is clipped to the limit. For example, with
            // a limit of 50, folders of 30 and 40 messages give totals of 30, then 50.
            var total = limit < int.MaxValue ? Math.Min(totalEnum, limit) : totalEnum;

            foreach (var info in messages)
            {
                ct.ThrowIfCancellationRequested();
                if (ok >= limit)
                {
                    progress.Log("Warning", $"Demo limit {limit}");
                    limitReached = true;
                    break;
                }

                try
                {
                    // The Message-ID check runs before the fetch, so known messages are never
                    // downloaded.
                    if (CloudUploadSkip.ShouldSkipId(job.Options, existing, info.MessageId))
                    {
                        skipped++;
                        continue;
                    }

                    // The using declaration disposes the fetched message at the end of each
                    // iteration, also on continue.
                    using var mail = src.FetchMessage(info.UniqueId);
                    // A second check after the fetch catches messages with no usable Message-ID,
                    // which the id check cannot match.
                    if (CloudUploadSkip.ShouldSkip(job.Options, existing, mail))
                    {
                        skipped++;
                        continue;
                    }

                    dst.UploadMailMessageAsync(mail, folderId, ct).GetAwaiter().GetResult();
                    CloudUploadSkip.Remember(existing, mail);
                    ok++;
                    // Math.Max keeps the done count from ever exceeding the reported total.
                    progress.ReportProgress(ok, Math.Max(total, ok), $"{folder}: {info.Subject}");
                }
                catch (Exception ex)
                {
                    err++;
                    progress.Log("Error", ex.Message);
                }
            }

            if (limitReached)
                break;
        }

        if (skipped > 0)
            progress.Log("Info", $"Skipped {skipped} existing message(s) (Message-ID / fingerprint)");

        sw.Stop();
        // InputBytes stays 0 because source message sizes are never measured.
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
