using System.Diagnostics;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Copies messages folder by folder from one Office 365 mailbox to another, skipping ones judged
/// already present, under the demo limit. The MIME is uploaded as downloaded, byte for byte.
/// </summary>
public sealed class Office365ToOffice365Converter : IConverter
{
    /// <summary>
    /// Set to report this converter under another id; null gives the default id.
    /// </summary>
    public string? ForcedName { get; set; }
    public string Name => ForcedName ?? "OFFICE365_TO_OFFICE365";

    public void Validate(ConversionJob job)
    {
        Office365BackupConverter.EnsureSourceToken(job.Options);
        // The upload presets fall back to the source sign-in, which here would copy a mailbox
        // into itself, so the destination token is required explicitly.
        if (string.IsNullOrWhiteSpace(job.Options.TargetGraphAccessToken))
            throw new InvalidOperationException("targetGraphAccessToken required (destination Office 365 sign-in)");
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
        // Both tokens are warmed before folders are listed, so a failed sign-in on either side
        // stops the job before any upload.
        using var dst = GraphUploadPresets.ConnectTarget(job.Options);
        GraphUploadPresets.WarmToken(src, progress, ct);
        GraphUploadPresets.WarmToken(dst, progress, ct);

        var sourceFolders = Office365BackupConverter.ResolveGraphSourceFolders(src, job.Options, progress, ct);
        progress.Log(
            "Info",
            $"Office 365 → Office 365 ({job.Options.Office365User ?? "source"} → {job.Options.TargetOffice365User ?? "target"}): {sourceFolders.Count} folder(s) → mode={job.Options.CloudFolderMode ?? (job.Options.PreserveFolderStructure ? "preserveUnder" : "flat")}, skipExisting={job.Options.SkipExistingMessages}");

        // Several source folders can map to one destination (flat mode), so the folder id and its
        // known ids are cached per destination path and shared.
        var folderIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Filled together with folderIds, for the same destination path.
        var existingByDest = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Folder counts from Graph give the total up front, capped at the limit so the bar can
        // reach its end.
        var total = Math.Min(sourceFolders.Sum(f => f.TotalItemCount), limit);
        var limitReached = false;
        progress.ReportProgress(0, total, null!);

        foreach (var folder in sourceFolders)
        {
            ct.ThrowIfCancellationRequested();
            // Checked before folders are resolved, so no destination folder is created once the
            // limit is used up.
            if (ok >= limit)
            {
                progress.Log("Warning", $"Demo limit {limit}");
                break;
            }

            var dstPath = CloudFolderMigrate.ResolveCloudDestPath(job.Options, folder.DisplayPath);
            string? folderId;
            // Resolving or creating the folder, or loading its ids, failing skips the whole source
            // folder as one error; its messages are not tried.
            try
            {
                if (!folderIds.TryGetValue(dstPath, out folderId))
                {
                    // Resolved once per destination path; later source folders with the same path
                    // reuse the id.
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
                progress.Log("Warning", $"Skip source folder '{folder.DisplayPath}': {ex.Message}");
                continue;
            }

            progress.Log("Info", $"Folder: {folder.DisplayPath} → {dstPath}");
            // The set is shared, so a message uploaded from one source folder is skipped when met
            // again in another mapped to the same path.
            var existing = existingByDest[dstPath];
            foreach (var (id, subject) in src.EnumerateMessageIdsAsync(folder.Id, 50, ct).ToBlockingEnumerable(ct))
            {
                ct.ThrowIfCancellationRequested();
                if (ok >= limit)
                {
                    // limitReached lets the outer loop stop too, since this break leaves only the
                    // message loop.
                    progress.Log("Warning", $"Demo limit {limit}");
                    limitReached = true;
                    break;
                }

                try
                {
                    // A null download becomes an exception, so the catch below counts it as an
                    // error and the next message is tried.
                    var mime = src.GetMessageMimeAsync(id, ct).GetAwaiter().GetResult()
                               ?? throw new InvalidOperationException($"message '{subject}' could not be downloaded");
                    // Counts every downloaded message, including those then skipped or failing to
                    // upload.
                    inputBytes += mime.Length;
                    // Parsed only for the skip key; the upload sends the original bytes.
                    using var mail = Office365BackupConverter.LoadMime(mime);
                    if (CloudUploadSkip.ShouldSkip(job.Options, existing, mail))
                    {
                        skipped++;
                        continue;
                    }

                    dst.UploadMimeMessageAsync(mime, folderId, null, ct).GetAwaiter().GetResult();
                    // Remembered only after the upload returns, so a failed upload does not mark
                    // the message as present.
                    CloudUploadSkip.Remember(existing, mail);
                    ok++;
                    // Max keeps the total from falling below the written count.
                    progress.ReportProgress(ok, Math.Max(total, ok), $"{folder.DisplayPath}: {subject}");
                }
                catch (Exception ex)
                {
                    // One failing message is logged and counted; the rest of the folder carries
                    // on.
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
        // Skipped messages are reported as warnings; nothing is written locally, so OutputBytes is
        // 0.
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
