using System.Diagnostics;
using System.Runtime.Versioning;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>Direct NSF → IMAP upload (plain IMAP and the provider presets), no PST bridge.</summary>
[SupportedOSPlatform("windows")]
public sealed class NsfToImapConverter : IConverter
{
    public NsfToImapConverter(string name) => Name = name;
    public string Name { get; }

    public void Validate(ConversionJob job)
    {
        DominoCom.EnsureReady();
        ImapPresets.EnsureUploadCredentials(job.Options);
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input))
            throw new InvalidOperationException("Input not found: " + job.Input);
    }

    // Counts databases, not messages, as the other NSF sources do.
    public int Estimate(ConversionJob job, CancellationToken cancellationToken)
        => NsfSourceConverter.EnumerateNsfFiles(job.Input, job.Options.Recursive, cancellationToken).Count();

    /// <summary>
    /// The whole run, including the Domino COM session and database handles, executes inside
    /// StaRunner.Run.
    /// </summary>
    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct)
        => StaRunner.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var nsfs = NsfSourceConverter.EnumerateNsfFiles(job.Input, job.Options.Recursive, ct).ToList();
        if (nsfs.Count == 0)
            throw new InvalidOperationException("No .nsf files found");

        int ok = 0, err = 0, warn = 0, skipped = 0;
        long inB = 0;
        // A DemoLimit of zero or below means unlimited; int.MaxValue marks "no limit" and is
        // tested for below.
        var limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        // Any policy other than "stop" or "log_only" behaves as "continue": the failure is counted
        // as an error and the run goes on.
        var invalidPolicy = (job.Options.OnInvalidMessage ?? "continue").Trim().ToLowerInvariant();
        object? session = null;

        using var client = ImapPresets.ConnectUpload(job.Options);
        var basePath = CloudFolderMigrate.ResolveCloudDestPath(job.Options, null);
        // The base folder is created even if no message is ever uploaded.
        CloudFolderMigrate.EnsureImapFolder(client, basePath);
        // Each destination folder is created and its existing ids read once per run, lazily on
        // its first message.
        var existingByFolder = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> ExistingFor(string path)
        {
            if (existingByFolder.TryGetValue(path, out var cached))
                return cached;
            CloudFolderMigrate.EnsureImapFolder(client, path);
            // Without SkipExistingMessages an empty set is cached. Remember still fills it during
            // the run.
            var set = job.Options.SkipExistingMessages
                ? CloudUploadSkip.LoadImapExistingIds(client, path, progress)
                : new HashSet<string>(StringComparer.Ordinal);
            existingByFolder[path] = set;
            return set;
        }

        using var exportSession = SideExportSession.TryCreate(job.Output, job.Options);
        try
        {
            // The ambient export state is set before any message and cleared in the outer finally,
            // even on a stop.
            SideExportAmbient.Current = exportSession;
            session = DominoCom.CreateSession(job.Options.NotesIdPath, job.Options.NotesIdPassword);
            progress.Log("Info",
                $"NSF → IMAP — {nsfs.Count} database(s) → {basePath} (mode={job.Options.CloudFolderMode ?? (job.Options.PreserveFolderStructure ? "preserveUnder" : "flat")}, skipExisting={job.Options.SkipExistingMessages})");
            // The progress total starts as the database count, not a message count.
            progress.ReportProgress(0, Math.Max(nsfs.Count, 1), null);
            if (limit != int.MaxValue)
                progress.Log("Info", $"Trial limit: {limit} message(s) per NSF database (not per whole job)");

            var stopping = false;
            foreach (var nsf in nsfs)
            {
                ct.ThrowIfCancellationRequested();
                // Input bytes are counted before opening, so a database that fails to open still
                // adds its size.
                inB += new FileInfo(nsf).Length;
                var produced = 0;
                object? db = null;
                try
                {
                    progress.Log("Info", $"Opening NSF '{Path.GetFileName(nsf)}'…");
                    db = DominoCom.OpenDatabase(session, nsf);
                    var stats = new NsfSourceConverter.EnumStats();
                    // The same cap goes to the enumerator, so it can stop reading a database
                    // early.
                    int? demoLimitPerDb = limit == int.MaxValue ? null : limit;
                    // A custom prefix loses its trailing slashes. Without one, the database file
                    // name without extension is used.
                    var outPrefix = string.IsNullOrWhiteSpace(job.Options.OutputFolderPrefix)
                        ? Path.GetFileNameWithoutExtension(nsf)
                        : job.Options.OutputFolderPrefix!.Trim().TrimEnd('\\', '/');
                    foreach (var item in NsfSourceConverter.EnumerateMailMessagesWithFolders(db, progress, ct, stats, demoLimitPerDb, job.Options, outPrefix))
                    {
                        // The trial limit applies per database, as in the other NSF jobs.
                        if (produced >= limit)
                        {
                            // Hitting the limit is one warning per database; the next database
                            // starts with produced at 0.
                            warn++;
                            progress.Log("Warning", $"Demo limit {limit} for '{Path.GetFileName(nsf)}' — continuing next NSF");
                            break;
                        }

                        try
                        {
                            using (item.Message)
                            {
                                try
                                {
                                    SideExportAmbient.RelativeFolder = item.RelativeFolder;
                                    // The side-export index is the upload count so far; skipped
                                    // messages do not advance it.
                                    SideExportAmbient.Index = ok;
                                    exportSession?.ProcessMailMessage(item.Message, item.RelativeFolder, ok);
                                }
                                catch (Exception sideEx)
                                {
                                    // A side-export failure does not fail the message, but is shown.
                                    warn++;
                                    progress.Log("Warning", "Side export failed: " + sideEx.Message);
                                }

                                var dest = CloudFolderMigrate.ResolveCloudDestPath(job.Options, item.RelativeFolder);
                                var existing = ExistingFor(dest);
                                if (CloudUploadSkip.ShouldSkip(job.Options, existing, item.Message))
                                {
                                    // Skipped messages advance neither ok nor produced, so they do
                                    // not use up the trial limit. The using block still disposes
                                    // the message.
                                    skipped++;
                                    continue;
                                }

                                client.AppendMessage(dest, item.Message);
                                // The id is recorded after the append, so a later copy of the same
                                // message in this run can be skipped too.
                                CloudUploadSkip.Remember(existing, item.Message);
                            }

                            ok++;
                            produced++;
                            // Messages are reported against the larger of the count and the
                            // database count. With 3 databases, the 10th upload reports 10 of 10.
                            progress.ReportProgress(ok, Math.Max(ok, nsfs.Count), Path.GetFileName(nsf));
                        }
                        catch (Exception ex)
                        {
                            if (invalidPolicy == "stop")
                            {
                                err++;
                                progress.Log("Error", "Stopping — IMAP append failed: " + ex.Message);
                                // Rethrowing ends the run; the database's catch below lets it pass.
                                stopping = true;
                                throw;
                            }

                            if (invalidPolicy == "log_only")
                            {
                                warn++;
                                progress.Log("Warning", "IMAP append skipped: " + ex.Message);
                            }
                            else
                            {
                                err++;
                                progress.Log("Error", "IMAP append failed: " + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex) when (!stopping)
                {
                    // Open and enumeration failures cost one error for the database, and the run
                    // moves on to the next one.
                    err++;
                    progress.Log("Error", "NSF open failed " + nsf + ": " + ex.Message);
                }
                finally
                {
                    // Each database handle is released even when a stop is being rethrown.
                    DominoCom.TryRelease(db);
                }
            }
        }
        finally
        {
            SideExportAmbient.Current = null;
            SideExportAmbient.RelativeFolder = null;
            DominoCom.TryRelease(session);
        }

        if (skipped > 0)
            progress.Log("Info", $"Skipped {skipped} existing message(s)");
        sw.Stop();
        // Skipped messages are reported as warnings. OutputBytes is 0 because nothing is written
        // locally.
        return new JobResult
        {
            OutputPath = null,
            Files = ok,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = inB,
            OutputBytes = 0,
            Warnings = warn + skipped,
            Errors = err
        };
    }
}
