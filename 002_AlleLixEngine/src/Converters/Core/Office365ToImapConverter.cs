using System.Diagnostics;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Copies messages folder by folder from an Office 365 mailbox to an IMAP account, skipping ones
/// judged already present, under the demo limit.
/// </summary>
public sealed class Office365ToImapConverter : IConverter
{
    public string Name => "OFFICE365_TO_IMAP";

    public void Validate(ConversionJob job)
    {
        Office365BackupConverter.EnsureSourceToken(job.Options);
        // There is no source IMAP account here, so a blank target host would fall back to the
        // preset default (imap.gmail.com); only a named preset may stand in for the host.
        if (string.IsNullOrWhiteSpace(job.Options.TargetImapHost) && string.IsNullOrWhiteSpace(job.Options.CloudPreset))
            throw new InvalidOperationException("Target IMAP host required: set options.targetImapHost.");
        if (string.IsNullOrWhiteSpace(job.Options.TargetImapUser) || string.IsNullOrWhiteSpace(job.Options.TargetImapPassword))
            throw new InvalidOperationException(
                "Target IMAP credentials required: targetImapUser / targetImapPassword.");
    }

    public int Estimate(ConversionJob job, CancellationToken cancellationToken) => 0;

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct) =>
        Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var ok = 0;
        var err = 0;
        var skipped = 0;
        var inputBytes = 0L;
        // A DemoLimit of zero or below means unlimited.
        var limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;

        using var src = Office365BackupConverter.ConnectSource(job.Options);
        GraphUploadPresets.WarmToken(src, progress, ct);
        using var dst = ImapPresets.ConnectTarget(job.Options);

        var sourceFolders = Office365BackupConverter.ResolveGraphSourceFolders(src, job.Options, progress, ct);
        progress.Log(
            "Info",
            $"Office 365 → IMAP ({job.Options.TargetImapUser}): {sourceFolders.Count} folder(s) → mode={job.Options.CloudFolderMode ?? (job.Options.PreserveFolderStructure ? "preserveUnder" : "flat")}, skipExisting={job.Options.SkipExistingMessages}");

        // Several source folders can map to one destination (flat mode), so known ids are cached
        // per destination path and shared.
        var existingByDest = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Graph lists every folder's size up front, so the total is known before the first copy.
        var total = Math.Min(sourceFolders.Sum(f => f.TotalItemCount), limit);
        var limitReached = false;
        progress.ReportProgress(0, total, null!);

        foreach (var folder in sourceFolders)
        {
            ct.ThrowIfCancellationRequested();
            if (ok >= limit)
            {
                progress.Log("Warning", $"Demo limit {limit}");
                break;
            }

            var dstPath = CloudFolderMigrate.ResolveCloudDestPath(job.Options, folder.DisplayPath);
            CloudFolderMigrate.EnsureImapFolder(dst, dstPath);
            progress.Log("Info", $"Folder: {folder.DisplayPath} → {dstPath}");

            if (!existingByDest.TryGetValue(dstPath, out var existing))
            {
                existing = job.Options.SkipExistingMessages
                    ? CloudUploadSkip.LoadImapExistingIds(dst, dstPath, progress)
                    : new HashSet<string>(StringComparer.Ordinal);
                existingByDest[dstPath] = existing;
            }

            // Graph ids say nothing about the Message-ID, so the skip check runs on the fetched
            // message.
            foreach (var (id, subject) in src.EnumerateMessageIdsAsync(folder.Id, 50, ct).ToBlockingEnumerable(ct))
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
                    var mime = src.GetMessageMimeAsync(id, ct).GetAwaiter().GetResult()
                               ?? throw new InvalidOperationException($"message '{subject}' could not be downloaded");
                    inputBytes += mime.Length;
                    using var mail = Office365BackupConverter.LoadMime(mime);
                    if (CloudUploadSkip.ShouldSkip(job.Options, existing, mail))
                    {
                        skipped++;
                        continue;
                    }

                    dst.AppendMessage(dstPath, mail);
                    CloudUploadSkip.Remember(existing, mail);
                    ok++;
                    progress.ReportProgress(ok, Math.Max(total, ok), $"{folder.DisplayPath}: {subject}");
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
        return new JobResult
        {
            OutputPath = null,
            Files = ok,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = inputBytes,
            OutputBytes = 0,
            Warnings = skipped,
            Errors = err
        };
    }
}
