/*
 * Appends each message from a local mail source to folders on an IMAP server. Run enumerates the
 * input files, loads their messages, maps each message's source folder to a destination folder,
 * creates that folder on first use and appends the message through one shared client. When
 * SkipExistingMessages is set, each destination's existing message ids are loaded from the server
 * so duplicates can be skipped; every upload is added to that set. An optional side export
 * receives messages in the same pass, and the counts of uploaded, skipped and failed messages
 * become the JobResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using AlleLix.Engine.Contracts;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Converters.Imap;

/// <summary>
/// Uploads source emails to an IMAP server by appending them to the destination folders.
/// </summary>
public sealed class ImapUploadConverter : IConverter
{
    /// <summary>
    /// Kind of input, passed to enumeration and loading; PST inputs are exempt from per-file
    /// selection.
    /// </summary>
    private readonly MailSourceKind _source;

    public ImapUploadConverter(string name, MailSourceKind source)
    {
        Name = name;
        _source = source;
    }

    public string Name { get; }

    public void Validate(ConversionJob job)
    {
        // Fails before any connection when upload credentials are missing; the input may be a
        // folder or a single file.
        ImapPresets.EnsureUploadCredentials(job.Options);
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input))
            throw new InvalidOperationException($"Input not found: {job.Input}");
    }

    /// <summary>
    /// Counts input files, not messages, using the same enumeration as Run.
    /// </summary>
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) =>
        MailPipeline.EnumerateInputs(job.Input, _source, job.Options.Recursive, cancellationToken, job.Options)
            .Count();

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct)
        => Task.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var succeeded = 0;
        var failed = 0;
        var skipped = 0;

        // DemoLimit <= 0 or absent = full run; positive number caps for quick test runs.
        var cap = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        ImapPresets.UploadFolder(job.Options);

        long inputBytes = 0;

        // One connection for the whole job, disposed when Run exits.
        using var client = ImapPresets.ConnectUpload(job.Options);
        // Makes sure the base destination (folderPath null) exists before any message is sent.
        CloudFolderMigrate.EnsureImapFolder(client, CloudFolderMigrate.ResolveCloudDestPath(job.Options, null));
        progress.Log("Info",
            $"IMAP upload → mode={job.Options.CloudFolderMode ?? (job.Options.PreserveFolderStructure ? "preserveUnder" : "flat")}, " +
            $"skipExisting={job.Options.SkipExistingMessages}");
        // May return null; every later use is null-conditional.
        var sideExport = SideExportSession.TryCreate(job.Output, job.Options);

        try
        {

            // Message-id sets per destination, keyed case-insensitively by folder name, so each
            // folder is listed from the server at most once.
            var existingIdsByFolder = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var flatDest = CloudFolderMigrate.ResolveCloudDestPath(job.Options, null);
            // In flat mode every message goes to one folder, so its ids are loaded up front.
            if (job.Options.SkipExistingMessages &&
                string.Equals(job.Options.CloudFolderMode, "flat", StringComparison.OrdinalIgnoreCase))
            {
                existingIdsByFolder[flatDest] = CloudUploadSkip.LoadImapExistingIds(client, flatDest, progress);
            }

            var files = MailPipeline.EnumerateInputs(job.Input, _source, job.Options.Recursive, ct, job.Options).ToList();
            // At least 1, so progress never reports a zero total; it counts files, while progress
            // moves per message.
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
                    // The cap counts only successful uploads: with DemoLimit 5, the next message
                    // loaded after the fifth upload stops both loops, and skipped or failed
                    // messages do not use up the cap.
                    if (succeeded >= cap)
                    {
                        progress.Log("Warning", $"Demo limit {cap}");
                        capReached = true;
                        break;
                    }

                    try
                    {
                        // The message is disposed even on a skip, because continue leaves the
                        // using block.
                        using (mail)
                        {
                            if (ShouldDropByFileSelection(job, messagePath))
                            {
                                skipped++;
                                continue;
                            }

                            // Side export runs after the selection check but before the duplicate
                            // check, so messages already on the server are still exported.
                            try { sideExport?.ProcessMailMessage(mail, folderPath, succeeded); }
                            catch { /* side export is best-effort */ }

                            var dest = CloudFolderMigrate.ResolveCloudDestPath(job.Options, folderPath);
                            // First message for a destination: create the folder, then either load
                            // its existing ids or start an empty ordinal set.
                            if (!existingIdsByFolder.TryGetValue(dest, out var existing))
                            {
                                if (job.Options.SkipExistingMessages)
                                {
                                    CloudFolderMigrate.EnsureImapFolder(client, dest);
                                    existing = CloudUploadSkip.LoadImapExistingIds(client, dest, progress);
                                }
                                else
                                {
                                    CloudFolderMigrate.EnsureImapFolder(client, dest);
                                    existing = new HashSet<string>(StringComparer.Ordinal);
                                }

                                existingIdsByFolder[dest] = existing;
                            }

                            if (CloudUploadSkip.ShouldSkip(job.Options, existing, mail))
                            {
                                skipped++;
                                continue;
                            }

                            client.AppendMessage(dest, mail);
                            // Records the uploaded message, so a duplicate later in the same run
                            // is also skipped.
                            CloudUploadSkip.Remember(existing, mail);
                        }

                        succeeded++;
                        // The total grows with succeeded, so progress never passes 100% when
                        // messages outnumber files.
                        progress.ReportProgress(succeeded, Math.Max(approxTotal, succeeded), Path.GetFileName(messagePath));
                    }
                    catch (Exception exMail)
                    {
                        // An exception while handling one message is logged and counted, and the
                        // loop goes on.
                        failed++;
                        progress.Log("Error", $"Append failed: {exMail.Message}");
                    }
                }

                if (capReached)
                    break;
            }

            if (skipped > 0)
                progress.Log("Info", $"Skipped {skipped} message(s) (selection / existing)");

            sw.Stop();
            // Skipped messages are reported as Warnings and failures as Errors; nothing is written
            // locally, so OutputPath is null and OutputBytes is 0.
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
            // The side export is disposed even if the run throws or is cancelled.
            sideExport?.Dispose();
        }
    }

    private bool ShouldDropByFileSelection(ConversionJob job, string messagePath)
    {
        // Drops a message only when a selection exists, the input is not a PST, and the selection
        // excludes its path relative to job.Input.
        if (!SelectionFilter.HasSelection(job.Options))
            return false;
        if (_source == MailSourceKind.PstFile)
            return false;
        return !SelectionFilter.IncludeFile(job.Options, messagePath, job.Input);
    }
}
