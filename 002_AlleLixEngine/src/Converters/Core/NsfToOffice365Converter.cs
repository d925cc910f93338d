/*
 * Uploads the mail in Notes databases straight into an Office 365 mailbox through a Graph client.
 * Validate checks that Domino is ready, that target credentials exist and that the input path
 * exists. Estimate counts .nsf files. RunAsync hands the synchronous Run to StaRunner. Run opens
 * one Notes session and walks each database's messages together with their folder. It passes each
 * message to an optional side export, resolves the destination folder, skips messages it treats as
 * already present and uploads the rest. Folder ids and existing-id sets are cached per destination
 * path for the whole job, and the client, session and ambient export state are released in nested
 * finally blocks.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>Direct NSF → Office 365 mailbox upload via Graph.</summary>
[SupportedOSPlatform("windows")]
public sealed class NsfToOffice365Converter : IConverter
{
    public NsfToOffice365Converter(string name) => Name = name;
    public string Name { get; }

    public void Validate(ConversionJob job)
    {
        DominoCom.EnsureReady();
        GraphUploadPresets.EnsureTargetCredentials(job.Options);
        // The input may be a single file or a directory; either one passes this check.
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input))
            throw new InvalidOperationException("Input not found: " + job.Input);
    }

    /// <summary>
    /// Counts databases, not messages, which matches the unit of the initial progress total in Run.
    /// </summary>
    public int Estimate(ConversionJob job, CancellationToken cancellationToken)
        => NsfSourceConverter.EnumerateNsfFiles(job.Input, job.Options.Recursive, cancellationToken).Count();

    /// <summary>
    /// Every Graph call inside Run blocks with GetAwaiter().GetResult(), so the whole job runs on
    /// the thread StaRunner provides.
    /// </summary>
    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct)
        => StaRunner.Run(() => Run(job, progress, ct), ct);

    JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var nsfs = NsfSourceConverter.EnumerateNsfFiles(job.Input, job.Options.Recursive, ct).ToList();
        if (nsfs.Count == 0) throw new InvalidOperationException("No .nsf files found");

        int ok = 0, err = 0, warn = 0, skipped = 0;
        long inB = 0;
        // DemoLimit of zero or less means no cap. Because produced resets for each database,
        // DemoLimit 50 allows up to 50 uploads per database, not 50 for the whole job.
        int limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        // A null policy becomes "continue", and the value is trimmed and lowercased, so " Stop "
        // acts as "stop". Any value other than "stop" or "log_only" is handled like "continue".
        string invalidPolicy = (job.Options.OnInvalidMessage ?? "continue").Trim().ToLowerInvariant();
        string targetPath = GraphUploadPresets.TargetFolderPath(job.Options);
        dynamic session = null;

        var graph = GraphUploadPresets.ConnectTarget(job.Options);
        // Cache: folder path → resolved folder id.
        var folderIdCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Per-folder existing-id skip set, loaded lazily once per unique folder.
        var existingByFolder = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // The first lookup of a path costs one Graph call to resolve or create the folder; later
        // lookups of the same path, in any letter case, come from the cache.
        string ResolveFolder(string path)
        {
            if (folderIdCache.TryGetValue(path, out var cached)) return cached;
            var id = graph.ResolveOrCreateFolderPathAsync(path, ct).GetAwaiter().GetResult();
            folderIdCache[path] = id;
            return id;
        }
        // The set is cached by path rather than folder id. When SkipExistingMessages is off, an
        // empty set is stored so no Graph listing is made.
        HashSet<string> ExistingFor(string path, string folderId)
        {
            if (existingByFolder.TryGetValue(path, out var cached)) return cached;
            var set = job.Options.SkipExistingMessages
                ? CloudUploadSkip.LoadGraphExistingIds(graph, folderId, ct, progress)
                : new HashSet<string>(StringComparer.Ordinal);
            existingByFolder[path] = set;
            return set;
        }

        try
        {
            // The token is obtained before the Notes session is created.
            GraphUploadPresets.WarmToken(graph, progress, ct);
            using var exportSession = SideExportSession.TryCreate(job.Output, job.Options);
            try
            {
                // Ambient static state lets code reached during enumeration see the export
                // session; the outer finally clears it again.
                SideExportAmbient.Current = exportSession;
                session = DominoCom.CreateSession(job.Options.NotesIdPath, job.Options.NotesIdPassword);
                progress.Log("Info", $"NSF → Office 365 — {nsfs.Count} database(s) → {targetPath} (preserve={job.Options.PreserveFolderStructure})");
                progress.ReportProgress(0, Math.Max(nsfs.Count, 1), null);

                var stopping = false;
                foreach (var nsf in nsfs)
                {
                    ct.ThrowIfCancellationRequested();
                    // The database size is added before it is opened, so it also counts databases
                    // that fail to open.
                    inB += new FileInfo(nsf).Length;
                    int produced = 0;
                    dynamic db = null;
                    try
                    {
                        progress.Log("Info", $"Opening NSF '{Path.GetFileName(nsf)}'…");
                        db = DominoCom.OpenDatabase(session, nsf);
                        var stats = new NsfSourceConverter.EnumStats();
                        int? demoLimitPerDb = limit == int.MaxValue ? null : limit;
                        // A custom prefix loses trailing slashes, so "Archive/" becomes "Archive";
                        // without one, the database file name without extension is used.
                        var outPrefix = string.IsNullOrWhiteSpace(job.Options.OutputFolderPrefix)
                            ? Path.GetFileNameWithoutExtension(nsf)
                            : job.Options.OutputFolderPrefix!.Trim().TrimEnd('\\', '/');
                        System.Collections.IEnumerator e1 = ((System.Collections.IEnumerable)NsfSourceConverter.EnumerateMailMessagesWithFolders(db, progress, ct, stats, demoLimitPerDb, job.Options, outPrefix)).GetEnumerator();
                        try
                        {
                            while (e1.MoveNext())
                            {
                                dynamic envItem = e1.Current;
                                // The limit is checked after MoveNext, so one extra item is pulled
                                // before the loop breaks, and the warning is counted once per
                                // database.
                                if (produced >= limit) { warn++; progress.Log("Warning", $"Demo limit {limit} for '{Path.GetFileName(nsf)}' — continuing next NSF"); break; }
                                try
                                {
                                    // The using block also disposes the message when the skip path
                                    // leaves through continue.
                                    using (envItem.Message)
                                    {
                                        // A side-export failure only adds a warning; the upload
                                        // below still runs. Index is ok, the running upload count
                                        // across all databases.
                                        try
                                        {
                                            SideExportAmbient.RelativeFolder = envItem.RelativeFolder;
                                            SideExportAmbient.Index = ok;
                                            exportSession?.ProcessMailMessage(envItem.Message, envItem.RelativeFolder, ok);
                                        }
                                        catch (Exception sideEx) { warn++; progress.Log("Warning", "Side export failed: " + sideEx.Message); }
                                        var folderPath = CloudFolderMigrate.ResolveCloudDestPath(job.Options, envItem.RelativeFolder);
                                        string? folderId = ResolveFolder(folderPath);
                                        var existing = ExistingFor(folderPath, folderId);
                                        // Skipped messages leave before ok++, so they count
                                        // neither as files nor toward progress.
                                        if (CloudUploadSkip.ShouldSkip(job.Options, existing, envItem.Message))
                                        { skipped++; continue; }
                                        graph.UploadMailMessageAsync(envItem.Message, folderId, ct).GetAwaiter().GetResult();
                                        // Records the uploaded message in the cached set for this
                                        // destination folder.
                                        CloudUploadSkip.Remember(existing, envItem.Message);
                                    }
                                    ok++; produced++;
                                    // The total is max(ok, database count), so once uploads pass
                                    // the database count, the total follows ok.
                                    progress.ReportProgress(ok, Math.Max(ok, nsfs.Count), Path.GetFileName(nsf));
                                }
                                catch (Exception ex)
                                {
                                    // "stop" sets stopping and rethrows; the when filter on the
                                    // database-level catch then lets the exception leave the loop
                                    // while the finally blocks still release resources.
                                    if (invalidPolicy == "stop") { err++; progress.Log("Error", "Stopping — Graph upload failed: " + ex.Message); stopping = true; throw; }
                                    if (invalidPolicy == "log_only") { warn++; progress.Log("Warning", "Graph upload skipped: " + ex.Message); }
                                    else { err++; progress.Log("Error", "Graph upload failed: " + ex.Message); }
                                }
                            }
                        }
                        finally { (e1 as IDisposable)?.Dispose(); }
                    }
                    catch (Exception ex) when (!stopping)
                    {
                        // Failures while opening or enumerating a database are counted once here,
                        // and the loop moves on to the next database.
                        err++;
                        progress.Log("Error", "NSF open failed " + nsf + ": " + ex.Message);
                    }
                    finally { DominoCom.TryRelease(db); }
                }
            }
            finally
            {
                SideExportAmbient.Current = null;
                SideExportAmbient.RelativeFolder = null;
                DominoCom.TryRelease(session);
            }
        }
        finally { graph?.Dispose(); }

        if (skipped > 0) progress.Log("Info", $"Skipped {skipped} existing message(s)");
        sw.Stop();
        // Skipped messages are reported as warnings; OutputBytes is 0 because nothing is written
        // locally by the upload itself.
        return new JobResult { Files = ok, DurationMs = sw.ElapsedMilliseconds, InputBytes = inB, OutputBytes = 0, Warnings = warn + skipped, Errors = err };
    }
}
