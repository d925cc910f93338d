/*
 * Converts Notes .nsf databases into mail output through Notes COM objects from DominoCom.
 * Validate checks paths and options, Estimate counts databases, and RunAsync passes the blocking
 * Run to StaRunner.Run. Run opens one session and, for each database, pulls messages lazily from
 * EnumerateMailMessagesWithFolders and writes them through one shared MailOutputSession and an
 * optional SideExportSession. Enumeration uses selected views, then all structure views, then a
 * whole-database walk, and each path fills a shared EnumStats that Run reads after the loop.
 * SideExportAmbient and job.Options.PreserveFolderStructure are changed during the run and reset
 * in Run's outer finally.
 */
using System.Runtime.CompilerServices;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Platform analyzers flag any use of this type from code that is not guarded for Windows.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NsfSourceConverter : IConverter
{
    /// <summary>
    /// Output kind for every database in the job; Pst and Mbox also decide whether several
    /// databases get separate containers.
    /// </summary>
    private readonly MailTargetKind _target;

    public NsfSourceConverter(string name, MailTargetKind target)
    {
        Name = name;
        _target = target;
    }

    public string Name { get; }

    /// <summary>
    /// Fails before any conversion starts: DominoCom.EnsureReady runs first, the input may be a
    /// file or a folder, and the output folder is created (CreateDirectory does nothing when it
    /// already exists).
    /// </summary>
    public void Validate(ConversionJob job)
    {
        DominoCom.EnsureReady();
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input))
            throw new InvalidOperationException("Input not found: " + job.Input);
        Directory.CreateDirectory(job.Output);
        // An ExtractOnly job is refused unless SideExportSession.IsEnabled reports at least one
        // extract option.
        if (_target == MailTargetKind.ExtractOnly && !SideExportSession.IsEnabled(job.Options))
            throw new InvalidOperationException(
                "Extract data requires at least one extract option (attachments, calendars, contacts, or email addresses).");
    }

    /// <summary>
    /// Counts databases, not messages, using the same rules as Run: a single .nsf file gives 1, and
    /// a folder gives its .nsf files, searched below only when Recursive is set.
    /// </summary>
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) =>
        EnumerateNsfFiles(job.Input, job.Options.Recursive, cancellationToken).Count();

    /// <summary>
    /// Run blocks until done; the returned task carries its JobResult or its exception, and the
    /// token goes to both StaRunner.Run and Run.
    /// </summary>
    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct) =>
        StaRunner.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Listed once so that the same count drives the empty check, the
        // one-container-per-database choice and the progress total.
        var nsfFiles = EnumerateNsfFiles(job.Input, job.Options.Recursive, ct).ToList();
        if (nsfFiles.Count == 0)
            throw new InvalidOperationException("No .nsf files found");

        var files = 0;
        var errors = 0;
        var warnings = 0;
        long inputBytes = 0;
        var outPath = job.Output;
        // DemoLimit of 0 or less means no cap; a cap applies per database, e.g. DemoLimit 100 with
        // 3 databases allows up to 300 written messages.
        var limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        // Compared after trimming and lower-casing: "stop" ends the run at the first failed
        // message, "log_only" counts failures as warnings, and any other value, including null
        // which becomes "continue", counts them as errors.
        var invalidPolicy = (job.Options.OnInvalidMessage ?? "continue").Trim().ToLowerInvariant();
        var multiNsfSeparateOutputs = nsfFiles.Count > 1 &&
                                      (_target is MailTargetKind.Pst or MailTargetKind.Mbox);

        object? session = null;
        // Selecting folders forces PreserveFolderStructure on for this run; the caller's value is
        // kept here and restored in the outer finally because the options object belongs to the
        // job.
        var preserveFoldersBeforeRun = job.Options.PreserveFolderStructure;
        var hasViewSelection = job.Options.SelectedFolderIds is { Count: > 0 };
        if (hasViewSelection)
            job.Options.PreserveFolderStructure = true;
        try
        {
            // If creating the session throws, session stays null and the outer finally still
            // passes it to TryRelease.
            session = DominoCom.CreateSession(job.Options.NotesIdPath, job.Options.NotesIdPassword);
            progress.Log("Info", "Notes session ready — preparing output…");
            if (_target == MailTargetKind.PdfAsHtml)
                progress.Log("Info", "PDF mode (InstallProject SavePDF) — wkhtmltopdf: " + HtmlPdfRenderer.ResolveToolPath());

            // output and sideExports are disposed when the try block ends, which happens before
            // the finally clears the ambient state and releases the session.
            using var output = new MailOutputSession(job.Output, _target, job.Options);
            outPath = output.PrimaryOutputPath ?? job.Output;
            using var sideExports = SideExportSession.TryCreate(job.Output, job.Options);
            // Published in SideExportAmbient so code reached during enumeration can find the
            // current side-export session; it is null when no side option is on.
            SideExportAmbient.Current = sideExports;
            if (sideExports != null)
            {
                progress.Log("Info", "Side-export enabled (attachments / calendars / contacts / email addresses)");
                progress.Log("Info", sideExports.DescribeOptions());
            }

            var progressTotal = Math.Max(nsfFiles.Count, 1);
            progress.ReportProgress(0, progressTotal, null);
            progress.Log("Info", $"NSF source — {nsfFiles.Count} database(s)");
            if (multiNsfSeparateOutputs)
                progress.Log("Info", "Multi-NSF → one output container per database (InstallProject style)");
            if (limit != int.MaxValue)
                progress.Log("Info", $"Trial limit: {limit} message(s) per NSF database (not per whole job)");

            var nsfIndex = 0;
            var stopping = false;
            // Each database has its own try, so an open or enumeration failure costs one error and
            // the next database still runs, unless the stop policy has set stopping.
            foreach (var nsfPath in nsfFiles)
            {
                ct.ThrowIfCancellationRequested();
                nsfIndex++;
                // Input size counts every database file, including ones that later fail to open.
                inputBytes += new FileInfo(nsfPath).Length;
                var perDbWritten = 0;
                object? dbObj = null;
                try
                {
                    if (multiNsfSeparateOutputs)
                    {
                        // Starts a container named after the database, e.g. "mail01" for
                        // mail01.nsf; outPath then follows the newest container.
                        output.BeginNewContainer(Path.GetFileNameWithoutExtension(nsfPath));
                        outPath = output.PrimaryOutputPath ?? outPath;
                    }

                    progress.Log("Info", "Opening NSF '" + Path.GetFileName(nsfPath) + "'…");
                    dbObj = DominoCom.OpenDatabase(session!, nsfPath);

                    progress.Log("Info", "Reading documents from '" + Path.GetFileName(nsfPath) + "'…");
                    var stats = new EnumStats();
                    // The same cap as a nullable value, so the enumerator itself stops yielding
                    // once that many documents have been mapped.
                    int? mapLimit = limit == int.MaxValue ? null : limit;
                    // Folder name used only when enumeration falls back to the whole-database
                    // walk; a prefix such as "Archive\" is trimmed to "Archive".
                    var fallbackFolder = string.IsNullOrWhiteSpace(job.Options.OutputFolderPrefix)
                        ? Path.GetFileNameWithoutExtension(nsfPath)
                        : job.Options.OutputFolderPrefix!.Trim().TrimEnd('\\', '/');
                    // The enumerator is lazy: Notes documents are read and mapped only as this
                    // loop asks for them, and stats fills as it goes, so it is read only after the
                    // loop. Leaving the loop early disposes the enumerator, whose finally blocks
                    // release the current document and view.
                    foreach (var nsfItem in EnumerateMailMessagesWithFolders(dbObj, progress, ct, stats, mapLimit, job.Options, fallbackFolder))
                    {
                        // Once limit messages of this database have been written, one warning is
                        // counted and the loop moves on to the next database.
                        if (perDbWritten >= limit)
                        {
                            warnings++;
                            progress.Log("Warning",
                                $"Demo limit {limit} for '{Path.GetFileName(nsfPath)}' — continuing next NSF");
                            break;
                        }

                        try
                        {
                            // Disposed at the end of each pass, whether the write succeeds or
                            // throws.
                            using var msg = nsfItem.Message;
                            try
                            {
                                // Set again here, over what the enumerator set, so side-export
                                // code sees the job-wide written count as its index.
                                SideExportAmbient.RelativeFolder = nsfItem.RelativeFolder;
                                SideExportAmbient.Index = files;
                                sideExports?.ProcessMailMessage(msg, nsfItem.RelativeFolder, files);
                            }
                            catch (Exception sideEx)
                            {
                                // A side-export failure does not fail the message, but is shown.
                                warnings++;
                                progress.Log("Warning", "Side export failed: " + sideEx.Message);
                            }

                            // A Skipped outcome counts a warning and does not advance files, so
                            // files is both the written total across all databases and the index
                            // for the next write.
                            var outcome = output.Write(msg, nsfItem.RelativeFolder, files);
                            if (outcome != MessageWriteOutcome.Skipped)
                            {
                                files++;
                                perDbWritten++;
                            }
                            else
                            {
                                warnings++;
                            }

                            // The total is raised to files once files passes the database count,
                            // e.g. 2 databases and 10 written messages report 10 of 10.
                            progress.ReportProgress(files, Math.Max(files, progressTotal),
                                Path.GetFileName(nsfPath));
                        }
                        catch (Exception ex)
                        {
                            // Only write and side-export failures reach this catch; mapping
                            // failures are caught inside the enumerator and never count here.
                            if (invalidPolicy == "stop")
                            {
                                errors++;
                                progress.Log("Error", "Stopping — NSF item failed: " + ex.Message);
                                // Rethrowing ends the run; the database's catch below lets it pass.
                                stopping = true;
                                throw;
                            }

                            if (invalidPolicy == "log_only")
                            {
                                warnings++;
                                progress.Log("Warning", "NSF item skipped: " + ex.Message);
                            }
                            else
                            {
                                errors++;
                                progress.Log("Error", "NSF item failed: " + ex.Message);
                            }
                        }
                    }

                    // stats describes only the enumeration path that ran, because each path resets
                    // it; zero mapped documents is a warning, not an error.
                    if (stats.Mapped == 0)
                    {
                        warnings++;
                        progress.Log("Warning",
                            $"NSF '{Path.GetFileName(nsfPath)}' scanned {stats.Scanned} document(s), converted 0. " +
                            "Check Form/Subject fields or open the NSF in Notes.");
                    }
                    else
                    {
                        progress.Log("Info",
                            $"NSF '{Path.GetFileName(nsfPath)}' scanned {stats.Scanned}, mapped {stats.Mapped}, written {perDbWritten}");
                    }
                }
                catch (Exception dbEx) when (!stopping)
                {
                    // Counts open failures and exceptions raised while enumerating, such as no
                    // usable listing mode, as one error for this database.
                    errors++;
                    progress.Log("Error", "NSF open failed " + nsfPath + ": " + dbEx.Message);
                }
                finally
                {
                    // Releases the database in every outcome, after the enumerator has already
                    // released its own documents.
                    DominoCom.TryRelease(dbObj);
                }
            }

            // Finalization runs once after all databases; a returned tgz path becomes the reported
            // output.
            var tgz = output.FinalizeTgzIfNeeded();
            if (!string.IsNullOrEmpty(tgz))
                outPath = tgz!;
            // A size-split list replaces outPath only with a single container; with one container
            // per database the output folder is reported instead.
            var splitList = output.FinalizePstSizeSplit(msg => progress.Log("Info", msg));
            if (!string.IsNullOrEmpty(splitList) && !multiNsfSeparateOutputs)
                outPath = splitList!;

            if (multiNsfSeparateOutputs)
                outPath = job.Output;

            if (sideExports != null)
                progress.Log("Info", sideExports.Summarize());
        }
        finally
        {
            // Cleared so nothing reads this run's disposed side-export session or its last folder
            // once the run has ended.
            SideExportAmbient.Current = null;
            SideExportAmbient.RelativeFolder = null;
            job.Options.PreserveFolderStructure = preserveFoldersBeforeRun;
            DominoCom.TryRelease(session);
        }

        // Output size comes from the single file at outPath when it exists; otherwise every file
        // under the output folder is summed and the folder becomes the reported path.
        long outputBytes = 0;
        if (!string.IsNullOrEmpty(outPath) && File.Exists(outPath))
            outputBytes = new FileInfo(outPath).Length;
        else if (Directory.Exists(job.Output))
        {
            outputBytes = Directory.EnumerateFiles(job.Output, "*.*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length);
            outPath = job.Output;
        }

        sw.Stop();
        return new JobResult
        {
            OutputPath = outPath,
            Files = files,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = inputBytes,
            OutputBytes = outputBytes,
            Warnings = warnings,
            Errors = errors
        };
    }

    /// <summary>
    /// An existing .nsf file yields only itself; an existing file with another extension or a
    /// missing path yields nothing; a folder yields its *.nsf files.
    /// </summary>
    internal static IEnumerable<string> EnumerateNsfFiles(string input, bool recursive, CancellationToken ct)
    {
        if (File.Exists(input) && input.EndsWith(".nsf", StringComparison.OrdinalIgnoreCase))
        {
            yield return input;
            yield break;
        }

        if (!Directory.Exists(input))
            yield break;

        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        foreach (var file in Directory.EnumerateFiles(input, "*.nsf", option))
        {
            // Checked between files, and only while the caller keeps iterating, since the method
            // is lazy.
            ct.ThrowIfCancellationRequested();
            yield return file;
        }
    }

    /// <summary>
    /// Mutable counters shared between Run and the enumerators: Scanned counts documents visited,
    /// Mapped counts messages yielded and is the value caps compare against, and MapFailures counts
    /// mapping exceptions and limits warning logs. Each path resets all three before walking.
    /// </summary>
    internal sealed class EnumStats
    {
        public int Scanned;
        public int Mapped;
        public int MapFailures;
    }

    /// <summary>NSF document plus destination folder (view name) for PST/EML/MBOX export.</summary>
    internal readonly record struct NsfMailItem(Aspose.Email.MailMessage Message, string RelativeFolder);

    /// <summary>
    /// Tries three paths in order: views from NsfSelection.ResolveViewNames, then every structure
    /// view when folder structure is preserved (null options count as preserved), then a
    /// whole-database walk under fallbackFolder. Each view path uses one seen-documents set, so a
    /// document listed in several views is yielded once, under the first view that lists it.
    /// </summary>
    internal static IEnumerable<NsfMailItem> EnumerateMailMessagesWithFolders(
        object dbObj,
        IProgressReporter progress,
        CancellationToken ct,
        EnumStats stats,
        int? maxMapped,
        JobOptions options,
        string fallbackFolder)
    {
        // A cap of zero or less yields nothing; null means no cap.
        if (maxMapped is <= 0)
            yield break;

        var viewNames = NsfSelection.ResolveViewNames(dbObj, options);
        // Folders were selected but none resolved to a view and no single items were selected, so
        // the database is skipped rather than falling through to export everything.
        if (viewNames is { Count: 0 } &&
            options?.SelectedFolderIds is { Count: > 0 } &&
            (options.SelectedItemIds == null || options.SelectedItemIds.Count == 0))
        {
            progress.Log("Warning", "NSF selection matched 0 views — nothing to convert for this database");
            yield break;
        }

        if (viewNames is { Count: > 0 })
        {
            // The __ALL_DOCUMENTS__ marker is logged as "All Documents".
            var display = viewNames.Select(v =>
                NsfSelection.ToDisplayFolderName(v.Equals("__ALL_DOCUMENTS__", StringComparison.OrdinalIgnoreCase)
                    ? "All Documents"
                    : v)).ToList();
            progress.Log("Info", $"NSF enumerate via selection ({viewNames.Count} view(s)): {string.Join(", ", display)}");
            stats.Scanned = 0;
            stats.Mapped = 0;
            stats.MapFailures = 0;
            var seenDocs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var viewName in viewNames)
            {
                // Every message from this view gets this folder, and it is published to
                // SideExportAmbient before the view is read.
                var rel = NsfSelection.OutputRelativeFolder(options?.OutputFolderPrefix, viewName);
                SideExportAmbient.RelativeFolder = rel;
                foreach (var msg in EnumerateMailMessagesFromView(dbObj, progress, ct, viewName, stats, maxMapped, options, seenDocs))
                {
                    // Mapped is incremented before each message is yielded, so this index starts
                    // at 1; Run overwrites it with its own count.
                    SideExportAmbient.Index = stats.Mapped;
                    yield return new NsfMailItem(msg, rel);
                }
            }

            progress.Log("Info", $"NSF enumerate via selection: scanned {stats.Scanned}, mapped {stats.Mapped}");
            yield break;
        }

        if (options?.PreserveFolderStructure ?? true)
        {
            var viewNamesAll = NsfSelection.ListStructureViews(dbObj);
            if (viewNamesAll.Count > 0)
            {
                var display = viewNamesAll.Select(v =>
                    NsfSelection.ToDisplayFolderName(v.Equals("__ALL_DOCUMENTS__", StringComparison.OrdinalIgnoreCase)
                        ? "All Documents"
                        : v)).ToList();
                progress.Log("Info", $"NSF enumerate all views ({viewNamesAll.Count}): {string.Join(", ", display)}");
                stats.Scanned = 0;
                stats.Mapped = 0;
                stats.MapFailures = 0;
                var seenDocsAll = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var viewName in viewNamesAll)
                {
                    var rel = NsfSelection.OutputRelativeFolder(options?.OutputFolderPrefix, viewName);
                    SideExportAmbient.RelativeFolder = rel;
                    foreach (var msg in EnumerateMailMessagesFromView(dbObj, progress, ct, viewName, stats, maxMapped, options, seenDocsAll))
                    {
                        SideExportAmbient.Index = stats.Mapped;
                        yield return new NsfMailItem(msg, rel);
                    }

                    // Stops before the next view once the cap is met; without this, each later
                    // view would still open and test the cap at its first document.
                    if (maxMapped is { } cap && stats.Mapped >= cap)
                        yield break;
                }

                progress.Log("Info", $"NSF enumerate all views: scanned {stats.Scanned}, mapped {stats.Mapped}");
                yield break;
            }
        }

        // No view applies, so every message goes to the single fallback folder.
        foreach (var msg in EnumerateMailMessages(dbObj, progress, ct, stats, maxMapped, options))
            yield return new NsfMailItem(msg, fallbackFolder);
    }

    /// <summary>
    /// Same selection handling as EnumerateMailMessagesWithFolders, without folders; otherwise it
    /// probes AllDocuments, then Search, then RawWalk, and walks with the first mode whose probe
    /// finds a document. RawWalk is taken even when its probe finds nothing, so an empty database
    /// yields zero messages instead of throwing.
    /// </summary>
    internal static IEnumerable<Aspose.Email.MailMessage> EnumerateMailMessages(
        object dbObj,
        IProgressReporter progress,
        CancellationToken ct,
        EnumStats stats,
        int? maxMapped = null,
        JobOptions? options = null)
    {
        if (maxMapped is <= 0)
            yield break;

        var viewNames = NsfSelection.ResolveViewNames(dbObj, options);
        if (viewNames is { Count: 0 } &&
            options?.SelectedFolderIds is { Count: > 0 } &&
            (options.SelectedItemIds == null || options.SelectedItemIds.Count == 0))
        {
            progress.Log("Warning", "NSF selection matched 0 views — nothing to convert for this database");
            yield break;
        }

        if (viewNames is { Count: > 0 })
        {
            progress.Log("Info", $"NSF enumerate via selection ({viewNames.Count} view(s))…");
            stats.Scanned = 0;
            stats.Mapped = 0;
            stats.MapFailures = 0;
            var seenDocs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var viewName in viewNames)
            {
                foreach (var msg in EnumerateMailMessagesFromView(dbObj, progress, ct, viewName, stats, maxMapped,
                             options, seenDocs))
                    yield return msg;
            }

            progress.Log("Info", $"NSF enumerate via selection: scanned {stats.Scanned}, mapped {stats.Mapped}");
            yield break;
        }

        // Keeps the latest probe exception so the final error can carry it as inner exception and
        // message.
        Exception? probeError = null;
        string? chosenMode = null;
        foreach (var candidate in new[] { "AllDocuments", "Search", "RawWalk" })
        {
            try
            {
                progress.Log("Info", "NSF enumerate probe via " + candidate + "…");
                if (!ProbeEnumerateMode(dbObj, candidate))
                {
                    if (candidate == "RawWalk")
                    {
                        chosenMode = candidate;
                        break;
                    }

                    progress.Log("Warning", "NSF enumerate via " + candidate + " returned 0 documents — trying fallback");
                    continue;
                }

                chosenMode = candidate;
                break;
            }
            catch (Exception ex)
            {
                probeError = ex;
                progress.Log("Warning", "NSF enumerate via " + candidate + " failed: " + ex.Message);
            }
        }

        // Reached only when the RawWalk probe itself throws, after the earlier modes failed or
        // found nothing.
        if (chosenMode == null)
        {
            throw new InvalidOperationException(
                "Notes COM failed listing NSF documents. Restart AlleLix without closing Notes mid-job. " +
                probeError?.Message, probeError);
        }

        // Reset so that counts from an earlier path do not carry over into this walk.
        stats.Scanned = 0;
        stats.Mapped = 0;
        stats.MapFailures = 0;
        var enumerationMode = chosenMode;
        progress.Log("Info", "NSF enumerate via " + enumerationMode + "…");
        // No seen-documents set is passed, so this whole-database walk does no duplicate checks.
        foreach (var msg in EnumerateMailMessagesMode(dbObj, progress, ct, enumerationMode, stats, maxMapped, options))
            yield return msg;

        progress.Log("Info", $"NSF enumerate via {enumerationMode}: scanned {stats.Scanned}, mapped {stats.Mapped}");
    }

    /// <summary>
    /// Walks one view in order, releasing each document after its successor is fetched. The
    /// __ALL_DOCUMENTS__ marker is sent to the AllDocuments collection with the shared seen set. A
    /// missing or failing view is skipped with a warning, and a failure fetching the next document
    /// ends the view quietly.
    /// </summary>
    private static IEnumerable<Aspose.Email.MailMessage> EnumerateMailMessagesFromView(
        object dbObj,
        IProgressReporter progress,
        CancellationToken ct,
        string viewName,
        EnumStats stats,
        int? maxMapped,
        JobOptions options,
        HashSet<string> seenDocs)
    {
        dynamic db = dbObj;
        if (viewName == "__ALL_DOCUMENTS__")
        {
            foreach (var msg in EnumerateMailMessagesMode(dbObj, progress, ct, "AllDocuments", stats, maxMapped, options, seenDocs))
                yield return msg;
            yield break;
        }

        dynamic? view = null;
        dynamic? doc = null;
        try
        {
            try
            {
                view = db.GetView(viewName);
            }
            catch
            {
                view = null;
            }

            if (view == null)
            {
                progress.Log("Warning", "NSF view '" + viewName + "' not found — skipped");
                yield break;
            }

            try
            {
                doc = view.GetFirstDocument();
            }
            catch
            {
                doc = null;
            }

            while (doc != null)
            {
                ct.ThrowIfCancellationRequested();
                // Tested before Scanned is raised, so once Mapped reaches the cap no further
                // document is counted as scanned.
                if (maxMapped is { } maxView && (maxView <= 0 || stats.Mapped >= maxView))
                    yield break;

                stats.Scanned++;
                Aspose.Email.MailMessage? mailViewCandidate = null;
                try
                {
                    var noteIdView = TryDocId(doc, "NoteID");
                    var uniqueViewId = TryDocId(doc, "UniversalID");
                    // A document with neither ID gets a fresh GUID key and so is never treated as
                    // a duplicate.
                    var dedupeViewKey = uniqueViewId ?? noteIdView ?? Guid.NewGuid().ToString("N");
                    // Add runs first, so a document is marked seen even when selection or the form
                    // check rejects it; later views will not consider it again.
                    if (seenDocs.Add(dedupeViewKey) &&
                        NsfSelection.IncludeDocument(options, noteIdView, uniqueViewId) &&
                        ShouldExportDocument(doc))
                    {
                        mailViewCandidate = NsfDocumentMapper.ToMailMessage(doc);
                    }
                }
                catch (Exception mapEx)
                {
                    stats.MapFailures++;
                    // Only the first five mapping failures in this path are logged; later ones are
                    // counted silently.
                    if (stats.MapFailures <= 5)
                        progress.Log("Warning", "NSF document map skipped: " + mapEx.Message);
                    mailViewCandidate = null;
                }

                if (mailViewCandidate != null)
                {
                    stats.Mapped++;
                    yield return mailViewCandidate;
                }

                dynamic? nextDoc;
                try
                {
                    // The next document must be fetched before the current one is released,
                    // because GetNextDocument takes it as its position.
                    nextDoc = view.GetNextDocument(doc);
                }
                catch
                {
                    nextDoc = null;
                }

                DominoCom.TryRelease(doc);
                doc = nextDoc;
            }
        }
        finally
        {
            // Covers early exits: when the consumer stops or an exception occurs, the current
            // document and the view are released here; after a normal end doc is already null.
            DominoCom.TryRelease(doc);
            DominoCom.TryRelease(view);
        }
    }

    /// <summary>
    /// Reads NoteID for that name and UniversalID for any other prop; blank values and any COM or
    /// cast failure give null, and other values are trimmed.
    /// </summary>
    private static string? TryDocId(object docObj, string prop)
    {
        try
        {
            dynamic doc = docObj;
            string? v;
            if (prop == "NoteID")
                v = (string?)doc.NoteID;
            else
                v = (string?)doc.UniversalID;
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true only when the mode yields a first document. A throwing GetFirstDocument counts
    /// as false, while a failing AllDocuments property or a null Search result throws to the
    /// caller, which logs it and tries the next mode.
    /// </summary>
    private static bool ProbeEnumerateMode(object dbObj, string mode)
    {
        dynamic db = dbObj;
        dynamic? coll = null;
        dynamic? probeDoc = null;
        try
        {
            if (mode == "AllDocuments")
            {
                coll = db.AllDocuments;
                try
                {
                    probeDoc = coll.GetFirstDocument();
                }
                catch
                {
                    probeDoc = null;
                }
            }
            else if (mode == "Search")
            {
                coll = TrySearchAll(dbObj);
                if (coll == null)
                    throw new InvalidOperationException("Search(@All) returned no collection.");
                try
                {
                    probeDoc = coll.GetFirstDocument();
                }
                catch
                {
                    probeDoc = null;
                }
            }
            else
            {
                try
                {
                    probeDoc = db.GetFirstDocument();
                }
                catch
                {
                    probeDoc = null;
                }
            }

            // The probe document is released in the finally; the real walk later starts again from
            // the first document.
            return probeDoc != null;
        }
        finally
        {
            DominoCom.TryRelease(probeDoc);
            DominoCom.TryRelease(coll);
        }
    }

    /// <summary>
    /// Lists NSF documents via AllDocuments, Search(@All) or a raw database walk (RawWalk).
    /// </summary>
    private static IEnumerable<Aspose.Email.MailMessage> EnumerateMailMessagesMode(
        object dbObj,
        IProgressReporter progress,
        CancellationToken ct,
        string mode,
        EnumStats stats,
        int? maxMapped,
        JobOptions? options = null,
        HashSet<string>? seenDocs = null)
    {
        // useDbWalk sends GetNextDocument to the database for RawWalk and to the collection for
        // the other two modes.
        dynamic db = dbObj;
        dynamic? coll = null;
        dynamic? doc = null;
        var useDbWalk = false;

        try
        {
            if (mode == "AllDocuments")
            {
                coll = db.AllDocuments;
                try
                {
                    doc = coll.GetFirstDocument();
                }
                catch
                {
                    doc = null;
                }
            }
            else if (mode == "Search")
            {
                coll = TrySearchAll(dbObj);
                if (coll == null)
                    throw new InvalidOperationException("Search(@All) returned no collection.");
                try
                {
                    doc = coll.GetFirstDocument();
                }
                catch
                {
                    doc = null;
                }
            }
            else
            {
                useDbWalk = true;
                try
                {
                    doc = db.GetFirstDocument();
                }
                catch
                {
                    doc = null;
                }
            }

            while (doc != null)
            {
                ct.ThrowIfCancellationRequested();

                // Tested before Scanned is raised; with no cap this check never ends the walk.
                if (maxMapped is { } maxDb && (maxDb <= 0 || stats.Mapped >= maxDb))
                    yield break;

                stats.Scanned++;
                // Logs on the first document and on every 50th, e.g. at 1, 50 and 100, reporting
                // mapped over itself because the total is unknown.
                if (stats.Scanned == 1 || stats.Scanned % 50 == 0)
                {
                    progress.Log("Info", $"NSF scanning… {stats.Scanned} doc(s), mapped {stats.Mapped}");
                    progress.ReportProgress(stats.Mapped, Math.Max(stats.Mapped, 1), null);
                }

                Aspose.Email.MailMessage? mailCandidate = null;
                try
                {
                    var noteId = TryDocId(doc, "NoteID");
                    var uniqueId = TryDocId(doc, "UniversalID");
                    // With no ID the key is null and the duplicate check is skipped; with no seen
                    // set there is no check at all.
                    var dedupeKey = uniqueId ?? noteId;
                    if (dedupeKey != null && seenDocs != null && !seenDocs.Add(dedupeKey))
                        mailCandidate = null;
                    else if (!NsfSelection.IncludeDocument(options, noteId, uniqueId))
                        mailCandidate = null;
                    else if (ShouldExportDocument(doc))
                        mailCandidate = NsfDocumentMapper.ToMailMessage(doc);
                }
                catch (Exception mapEx)
                {
                    stats.MapFailures++;
                    // Up to five failures are logged in full, then one suppression note at the
                    // sixth, and nothing after that.
                    if (stats.MapFailures <= 5)
                        progress.Log("Warning", "NSF document map skipped: " + mapEx.Message);
                    else if (stats.MapFailures == 6)
                        progress.Log("Warning", "NSF document map skipped: further errors suppressed…");
                    mailCandidate = null;
                }

                if (mailCandidate != null)
                {
                    stats.Mapped++;
                    yield return mailCandidate;
                }

                dynamic? nextDoc;
                try
                {
                    // A failure moving on ends the walk as if the last document had been reached.
                    nextDoc = useDbWalk
                        ? db.GetNextDocument(doc)
                        : coll!.GetNextDocument(doc);
                }
                catch
                {
                    nextDoc = null;
                }

                DominoCom.TryRelease(doc);
                doc = nextDoc;
            }
        }
        finally
        {
            DominoCom.TryRelease(doc);
            DominoCom.TryRelease(coll);
        }
    }

    private static object? TrySearchAll(object dbObj)
    {
        dynamic db = dbObj;
        // Queries are tried in order and the first non-null collection is returned; a throwing
        // query moves on to the next, and null comes back when all four fail.
        string[] queries = { "SELECT @All", "@All", "SELECT Form != \"\"", "(Form != \"\")" };
        foreach (var q in queries)
        {
            try
            {
                var coll = db.Search(q, null, 0);
                if (coll != null)
                    return coll;
            }
            catch
            {
                // try next query
            }
        }

        return null;
    }

    /// <summary>
    /// Skips Domino system notes (icon, about, ACL and blank forms); every other document is exported.
    /// </summary>
    private static bool ShouldExportDocument(object docObj)
    {
        // Form is compared trimmed and lower-cased, a missing item counting as empty.
        var form = (DominoCom.ItemText(docObj, "Form") ?? "").Trim().ToLowerInvariant();
        // These four values are the only ones rejected; e.g. " (Blank) " becomes "(blank)" and is
        // skipped, while "Memo " becomes "memo" and is exported.
        if (form == "icon" || form == "aboutdatabase" || form == "acladdentry" || form == "(blank)")
            return false;

        switch (form)
        {
            case "person":
            case "group":
            case "contact":
            case "meeting":
            case "persondoc":
            case "contactdoc":
            case "appointment":
            case "calendarentry":
            case "appointmentdoc":
                return true;
        }

        if (string.IsNullOrEmpty(form))
            return true;

        switch (form)
        {
            case "memo":
            case "reply":
            case "draft":
            case "reply with history":
            case "phone message":
            case "notice":
            case "return receipt":
            case "delivery report":
            case "stationery":
            case "nonmimememo":
                return true;
            default:
                return true;
        }
    }
}
