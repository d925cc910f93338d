namespace AlleLix.Engine.Host;

using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using AlleLix.Engine.Converters;
using AlleLix.Engine.Converters.Core;
using AlleLix.Engine.Explorer;
using AlleLix.Engine.Contracts;
using AlleLix.Engine.Jobs;
using AlleLix.Engine.Licensing;

internal static class Program
{
    private static readonly object StdOutGate = new();
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> OpenSourceCancellations = new(StringComparer.Ordinal);
    private static TextWriter? ProtocolOut;

    public static bool isDemo = false;

    [STAThread]
    private static int Main(string[] args)
    {
        // This hook runs only when normal probing fails. It handles exactly two assembly names and
        // looks for each beside the executable first, then in a "libs" subfolder. Any other name,
        // or any exception, returns null so the runtime raises its usual load failure.
        AppDomain.CurrentDomain.AssemblyResolve += static (_, e) =>
        {
            try
            {
                var simple = new System.Reflection.AssemblyName(e.Name).Name;
                if (string.IsNullOrEmpty(simple))
                    return null;

                string[]? fileNames = null;
                if (string.Equals(simple, "Interop.Domino", StringComparison.OrdinalIgnoreCase))
                    fileNames = new[] { "Interop.Domino.dll" };
                else if (string.Equals(simple, "ChilkatDotNet4", StringComparison.OrdinalIgnoreCase))
                    fileNames = new[] { "ChilkatDotNet4.dll" };

                if (fileNames is null)
                    return null;

                var baseDir = AppContext.BaseDirectory;
                foreach (var f in fileNames)
                {
                    foreach (var p in new[] { Path.Combine(baseDir, f), Path.Combine(baseDir, "libs", f) })
                    {
                        if (File.Exists(p))
                            return System.Reflection.Assembly.LoadFrom(p);
                    }
                }
            }
            catch
            {
                // ignore
            }

            return null;
        };

        // Only the first "--license=" argument counts; later ones are ignored.
        var licenseArg = args.FirstOrDefault(a => a.StartsWith("--license=", StringComparison.OrdinalIgnoreCase));
        string? licenseOverride =
            licenseArg is null ? null : licenseArg[10..];

        // Third-party licences and mail internationalisation are bootstrapped before anything
        // below touches the libraries that depend on them.
        ThirdPartyLicenseBootstrap.EnsureAll(licenseOverride);
        MailInternational.EnsureBootstrapped();

        // Notes COM must init before the console stream reads: some APIs call CoInitializeEx(MULTITHREADED) and
        // poison the input pipe for .NET's synchronous Console reads, hanging stdin forever.
        try
        {
            DominoCom.TryApplyNotesEnvironment();
        }
        catch
        {
            // ignore
        }

        Console.InputEncoding = Encoding.UTF8;
        Console.OutputEncoding = Encoding.UTF8;
        // This must run after the output encoding is set, so the isolated protocol writer is built
        // from a UTF-8 console. Events emitted from here on go to ProtocolOut rather than whatever
        // Console.Out later becomes.
        ProtocolOut = ProtocolStdout.Isolate();

        // The edition flag is resolved from arguments and environment before the licence service
        // initialises, because ApplyDeveloperFlags must be applied first for Initialize to see it.
        var flagLayoutDemo = ResolveEditionIsDemo(args);
        ProductLicenseService.Instance.ApplyDeveloperFlags(args, flagLayoutDemo);
        ProductLicenseService.Instance.Initialize();

        var probeFactory = new ConverterFactory();
        var sink = new StdOutEventSink();
        var dispatcher = new JobDispatcher(probeFactory, sink);

        sink.Emit(EngineEvents.Log("Info", LicenseManager.Instance.StatusMessage));
        sink.Emit(LicenseManager.Instance.GetStatusPayload());

        var lic = ProductLicenseService.Instance;
        sink.Emit(EngineEvents.Log(
            "Info",
            lic.DeveloperForceFull
                ? "AlleLix: QA --full override (all unlocked)"
                : lic.CodeForceDemo
                    ? "AlleLix: Evaluation build (edition sealed DEMO / isDemo)"
                    : lic.PurchasedLicenses.Count > 0
                        ? "AlleLix: licensed — " + lic.PurchasedLicenses.Count + " feature(s) activated"
                        : "AlleLix: licensed build — no keys yet (25-item trial on all converters)"));

        sink.Emit(EngineEvents.Log(
            "Info",
            "Edition seal: DEMO (Host EXE) — deleting isDemo.txt cannot unlock activation"));

        sink.Emit(EngineEvents.Log(
            "Info",
            lic.DeveloperForceFull
                ? "QA full — no trial limit"
                : lic.IsPureEvaluation()
                    ? "Evaluation — max 25 items per converter"
                    : "Licensed — only activated features available (full use)"));

        sink.Emit(EngineEvents.Ready());
        sink.Emit(lic.GetStatusPayload(probeFactory.SupportedConverters));

        try
        {
            var notes = DominoCom.Probe();
            sink.Emit(DominoCom.GetStatusPayload());
            sink.Emit(EngineEvents.Log(notes.Ready ? "Info" : "Warning", notes.Message));
        }
        catch (Exception ex)
        {
            sink.Emit(EngineEvents.Log("Warning", $"Notes probe failed: {ex.Message}"));
        }

        string? line;
        while (true)
        {
            try
            {
                // A read failure is treated the same as end of input: the loop ends and the
                // process goes through its normal drain and exit path.
                line = Console.In.ReadLine();
            }
            catch
            {
                break;
            }

            // A null line means stdin was closed by the parent. This is the only way, besides
            // "shutdown", that the loop ends normally.
            if (line is null)
                break;
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // A byte-order mark can arrive at the start of the first line when the parent writes
            // UTF-8 with a preamble. It is stripped here so the JSON parser does not reject the
            // line.
            if (line.Length > 0 && line[0] == '\uFEFF')
                line = line.TrimStart('\uFEFF');

            IncomingCommand? cmd;
            try
            {
                cmd = JsonSerializer.Deserialize<IncomingCommand>(line, ProtocolJson.Options);
            }
            catch (Exception ex)
            {
                sink.Emit(EngineEvents.Log("Error", $"Invalid JSON: {ex.Message}"));
                continue;
            }

            // A command that parses but has no type is reported and skipped. Because of this
            // check, cmd is known to be non-null inside the switch.
            if (cmd?.Type is null)
            {
                sink.Emit(EngineEvents.Log("Warning", "Missing command type"));
                continue;
            }

            try
            {
                switch (cmd.Type)
                {
                case "ping":
                    sink.Emit(EngineEvents.Pong());
                    break;

                case "workerInfo":
                    sink.Emit(new
                    {
                        type = "workerInfo",
                        workerProtocol = 1,
                        workerApi = 1,
                        version = "1.0.0",
                        converters = probeFactory.SupportedConverters.ToArray(),
                        liveConverters = probeFactory.LiveConverters.ToArray(),
                        date = ProtocolJson.TimestampUtc()
                    });
                    break;

                case "licenseInfo":
                    sink.Emit(ProductLicenseService.Instance.GetStatusPayload(probeFactory.SupportedConverters));
                    break;

                case "notesStatus":
                    sink.Emit(DominoCom.GetStatusPayload());
                    break;

                case "activateLicense":
                    HandleActivateLicense(cmd, probeFactory, sink);
                    break;

                case "startJob":
                    HandleStartJob(cmd, dispatcher, sink);
                    break;

                case "startBatchJob":
                    HandleStartBatchJob(cmd, dispatcher, sink);
                    break;

                case "cancelJob":
                    if (string.IsNullOrWhiteSpace(cmd.JobId))
                        sink.Emit(EngineEvents.Log("Warning", "cancelJob requires jobId"));
                    else if (!dispatcher.Cancel(cmd.JobId))
                        sink.Emit(EngineEvents.Log("Warning", $"No active job {cmd.JobId}", cmd.JobId));
                    break;

                case "cancelActiveJob":
                    dispatcher.CancelActive();
                    sink.Emit(EngineEvents.Log("Info", "Cancel active job + clear batch queue"));
                    break;

                case "pauseJob":
                case "resumeJob":
                    sink.Emit(EngineEvents.Log("Warning", $"Command '{cmd.Type}' is reserved and not implemented in POC"));
                    break;

                case "openSource":
                    HandleOpenSourceDispatch(cmd, sink);
                    break;

                case "cancelOpenSource":
                    HandleCancelOpenSource(cmd, sink);
                    break;

                case "analyzeSource":
                    HandleAnalyzeSource(cmd, sink);
                    break;

                case "listFolders":
                    HandleListFolders(cmd, sink);
                    break;

                case "listItems":
                    HandleListItems(cmd, sink);
                    break;

                case "searchItems":
                    HandleSearchItems(cmd, sink);
                    break;

                case "getItem":
                    HandleGetItem(cmd, sink);
                    break;

                case "getAttachment":
                    HandleGetAttachment(cmd, sink);
                    break;

                case "closeSource":
                    HandleCloseSource(cmd, sink);
                    break;

                case "peekTgzFolders":
                    HandlePeekTgzFolders(cmd, sink);
                    break;

                case "peekTabularHeaders":
                    HandlePeekTabularHeaders(cmd, sink);
                    break;

                case "testImap":
                    HandleTestImap(cmd, sink);
                    break;

                case "listGraphFolders":
                    HandleListGraphFolders(cmd, sink);
                    break;

                case "peekGraphFolder":
                    HandlePeekGraphFolder(cmd, sink);
                    break;

                case "peekImapFolder":
                    HandlePeekImapFolder(cmd, sink);
                    break;

                case "shutdown":
                    dispatcher.CancelActive();
                    ExplorerSessionManager.Instance.CloseAll();
                    // On "shutdown" the active job is cancelled first, so waiting for idle here is
                    // bounded by 30 seconds. The end-of-input path below waits up to 60 minutes
                    // instead, letting queued work finish.
                    dispatcher.WaitForIdleAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
                    // Returning here skips the CloseAll and the long wait after the loop, because
                    // both were already done above.
                    return 0;

                default:
                    sink.Emit(EngineEvents.Log("Warning", $"Unknown command: {cmd.Type}"));
                    break;
                }
            }
            catch (Exception ex)
            {
                sink.Emit(EngineEvents.Log("Error", $"Unhandled command error ({cmd.Type}): {ex.Message}"));
                // An explorer error is sent only when a requestId exists, since without one the
                // client has no request to match it to. The log line above is always sent.
                if (!string.IsNullOrWhiteSpace(cmd.RequestId))
                    sink.Emit(ExplorerError(cmd, "UNHANDLED", ex.Message));
            }
        }

        // Sessions are closed before waiting for jobs, so explorer handles such as pinned NSF
        // files are released while conversions drain.
        ExplorerSessionManager.Instance.CloseAll();
        dispatcher.WaitForIdleAsync(TimeSpan.FromMinutes(60)).GetAwaiter().GetResult();

        return 0;
    }

    private static void HandleOpenSourceDispatch(IncomingCommand cmd, StdOutEventSink sink)
    {
        var pathHint = cmd.Path ?? cmd.Input;
        // A source counts as TGZ if the declared kind contains "tgz" or if the path looks like a
        // TGZ archive. Only TGZ opens run in the background and can be cancelled; every other kind
        // opens synchronously on the command loop.
        if ((cmd.SourceKind ?? "").Trim().ToLowerInvariant().Contains("tgz", StringComparison.Ordinal) ||
            (!string.IsNullOrWhiteSpace(pathHint) && TgzHelper.IsTgzPath(pathHint)))
        {
            HandleOpenTgzSourceBackground(cmd, sink);
            return;
        }

        HandleOpenSource(cmd, sink);
    }

    private static void HandleCancelOpenSource(IncomingCommand cmd, StdOutEventSink sink)
    {
        var rid = cmd.RequestId;
        if (string.IsNullOrWhiteSpace(rid))
        {
            sink.Emit(ExplorerError(cmd, "INVALID_REQUEST", "cancelOpenSource requires requestId"));
            return;
        }

        // Cancellation works only while the background open is still registered. Its finally block
        // removes the entry, so a cancel that arrives after completion falls through to the
        // warning below.
        if (OpenSourceCancellations.TryGetValue(rid, out var cts))
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
                // ignore
            }

            sink.Emit(EngineEvents.Log("Info", $"cancelOpenSource {rid}"));
            return;
        }

        sink.Emit(EngineEvents.Log("Warning", $"cancelOpenSource: no in-flight open for {rid}"));
    }

    private static void HandleOpenTgzSourceBackground(IncomingCommand cmd, StdOutEventSink sink)
    {
        var path = cmd.Path ?? cmd.Input;
        if (string.IsNullOrWhiteSpace(path))
        {
            sink.Emit(ExplorerError(cmd, "INVALID_REQUEST", "openSource requires path"));
            return;
        }

        // Without a requestId, a fresh GUID keys the cancellation entry. The client never learns
        // that GUID until progress events arrive, so it cannot send cancelOpenSource in time.
        var rid = string.IsNullOrWhiteSpace(cmd.RequestId) ? Guid.NewGuid().ToString("N") : cmd.RequestId!;
        var cts = new CancellationTokenSource();
        // The indexer overwrites an existing entry with the same requestId. The earlier open's
        // token is then no longer reachable for cancellation.
        OpenSourceCancellations[rid] = cts;

        sink.Emit(new
        {
            type = "sourceOpenProgress",
            requestId = rid,
            processed = 0,
            total = (int?)null,
            progressPercent = 2,
            message = "Extracting TGZ…",
            date = ProtocolJson.TimestampUtc()
        });

        _ = Task.Run(() =>
        {
            try
            {
                var swOpen = System.Diagnostics.Stopwatch.StartNew();
                var lastEmit = 0L;
                Action<int, int?> onProgress = (done, total) =>
                {
                    // Progress is throttled to one event per 200 ms, but done == 0 always passes
                    // so the first report is never dropped. lastEmit is captured by the closure,
                    // so the throttle assumes OpenTgz reports from a single thread.
                    if (swOpen.ElapsedMilliseconds - lastEmit < 200 && done > 0)
                        return;
                    lastEmit = swOpen.ElapsedMilliseconds;
                    // The bar runs from 5 to 90 percent while a total is known. For example,
                    // done=50 and total=100 gives 5 + 42 = 47. With no total it grows one point
                    // per 40 entries and is capped at 85, so done=2000 gives 55. The final 100 is
                    // sent only when the snapshot is ready.
                    var pct = total is > 0
                        ? Math.Min(90, 5 + (int)(85.0 * done / total.Value))
                        : Math.Min(85, 5 + done / 40);
                    sink.Emit(new
                    {
                        type = "sourceOpenProgress",
                        requestId = rid,
                        processed = done,
                        total,
                        progressPercent = pct,
                        message = total is > 0 ? $"Extracting… {done}/{total}" : $"Extracting… {done} entries",
                        date = ProtocolJson.TimestampUtc()
                    });
                };

                var adapter = ExplorerSessionManager.Instance.OpenTgz(path, cts.Token, onProgress);
                sink.Emit(EngineEvents.Log("Info", $"[explorer-timing] openSource TGZ adapter create: {swOpen.ElapsedMilliseconds} ms"));
                // This check catches a cancel that lands after extraction but before analysis, so
                // no "sourceOpened" is sent for a cancelled request.
                cts.Token.ThrowIfCancellationRequested();
                swOpen.Restart();
                var analysis = adapter.Analyze();
                sink.Emit(EngineEvents.Log("Info", $"[explorer-timing] openSource TGZ snapshot: {swOpen.ElapsedMilliseconds} ms"));

                sink.Emit(new
                {
                    type = "sourceOpenProgress",
                    requestId = rid,
                    processed = 1,
                    total = 1,
                    progressPercent = 100,
                    message = "Ready",
                    date = ProtocolJson.TimestampUtc()
                });

                sink.Emit(new
                {
                    type = "sourceOpened",
                    requestId = rid,
                    sessionId = adapter.SessionId,
                    kind = adapter.Kind.ToString(),
                    path = adapter.Path,
                    analysis,
                    date = ProtocolJson.TimestampUtc()
                });
            }
            catch (OperationCanceledException)
            {
                // ExplorerError uses cmd.RequestId, not rid. When the requestId was generated, the
                // error's requestId is null.
                sink.Emit(ExplorerError(cmd, "CANCELLED", "TGZ open cancelled"));
            }
            catch (Exception ex)
            {
                sink.Emit(ExplorerError(cmd, "OPEN_FAILED", FriendlyExplorerMessage(ex)));
            }
            finally
            {
                // The entry is removed before Dispose, so HandleCancelOpenSource cannot fetch a
                // source that is already disposed after this point. Only this open's own entry is
                // removed: a later open with the same requestId keeps its source.
                OpenSourceCancellations.TryRemove(new KeyValuePair<string, CancellationTokenSource>(rid, cts));
                try
                {
                    cts.Dispose();
                }
                catch
                {
                    // ignore
                }
            }
        });
    }

    private static void HandleOpenSource(IncomingCommand cmd, StdOutEventSink sink)
    {
        try
        {
            var path = cmd.Path ?? cmd.Input;
            if (string.IsNullOrWhiteSpace(path))
            {
                sink.Emit(ExplorerError(cmd, "INVALID_REQUEST", "openSource requires path"));
                return;
            }

            var opts = cmd.Options;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var adapter = ExplorerSessionManager.Instance.Open(
                cmd.SourceKind ?? "",
                path,
                cmd.Recursive ?? opts?.Recursive ?? true,
                opts?.NotesIdPath,
                opts?.NotesIdPassword,
                opts?.PstPassword,
                opts?.SelectedPaths);
            sink.Emit(EngineEvents.Log("Info", $"[explorer-timing] openSource adapter create: {sw.ElapsedMilliseconds} ms"));
            sw.Restart();
            // PST/OST and NSF adapters build a cheaper snapshot on open, and other kinds run a
            // full Analyze. The "analyzeSource" command always runs the full Analyze.
            SourceAnalysis analysis = adapter is PstOstAdapter pstAdapter
                ? pstAdapter.CreateOpenSnapshot()
                : adapter is NsfAdapter nsfAdapter
                    ? nsfAdapter.CreateOpenSnapshot()
                    : adapter.Analyze();
            sink.Emit(EngineEvents.Log("Info", $"[explorer-timing] openSource snapshot: {sw.ElapsedMilliseconds} ms"));

            sink.Emit(new
            {
                type = "sourceOpened",
                requestId = cmd.RequestId,
                sessionId = adapter.SessionId,
                kind = adapter.Kind.ToString(),
                path = adapter.Path,
                analysis,
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            // Error code precedence is: a password error first, then NSF-specific classification
            // when the declared kind contains "nsf", then the generic OPEN_FAILED.
            var code = PersonalStorageOpener.IsPasswordError(ex)
                ? PersonalStorageOpener.ErrorCodeFor(ex)
                : (cmd.SourceKind ?? "").Trim().ToLowerInvariant().Contains("nsf", StringComparison.Ordinal)
                    ? NsfAccessFailureClassifier.ErrorCodeFor(NsfAccessFailureClassifier.ClassifyException(ex), ex.Message)
                    : "OPEN_FAILED";
            sink.Emit(ExplorerError(cmd, code, FriendlyExplorerMessage(ex)));
        }
    }

    private static string FriendlyExplorerMessage(Exception ex)
    {
        if (PstCorruptPageGuard.IsCorruptPageError(ex))
            return PstCorruptPageGuard.UserMessage;
        return ex.Message;
    }

    private static void HandleAnalyzeSource(IncomingCommand cmd, StdOutEventSink sink)
    {
        try
        {
            var sid = RequireSession(cmd);
            var adapter = ExplorerSessionManager.Instance.Get(sid);
            sink.Emit(new
            {
                type = "sourceAnalysis",
                requestId = cmd.RequestId,
                sessionId = adapter.SessionId,
                analysis = adapter.Analyze(),
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex) when (PstCorruptPageGuard.IsCorruptPageError(ex))
        {
            sink.Emit(EngineEvents.Log("Warning", PstCorruptPageGuard.SoftWarning));
            sink.Emit(new
            {
                type = "sourceAnalysis",
                requestId = cmd.RequestId,
                sessionId = cmd.SessionId ?? "",
                analysis = new
                {
                    supported = true,
                    readOnly = true,
                    warnings = new[] { PstCorruptPageGuard.SoftWarning },
                    folderCount = 1,
                    totalItems = 0,
                    totalAttachments = 0
                },
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            sink.Emit(ExplorerError(cmd, "ANALYZE_FAILED", FriendlyExplorerMessage(ex)));
        }
    }

    private static void HandleListFolders(IncomingCommand cmd, StdOutEventSink sink)
    {
        try
        {
            var adapter = ExplorerSessionManager.Instance.Get(RequireSession(cmd));
            sink.Emit(new
            {
                type = "folderList",
                requestId = cmd.RequestId,
                sessionId = adapter.SessionId,
                folders = adapter.ListFolders(cmd.ParentId, cmd.Depth ?? 0),
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex) when (PstCorruptPageGuard.IsCorruptPageError(ex))
        {
            sink.Emit(EngineEvents.Log("Warning", PstCorruptPageGuard.SoftWarning));
            sink.Emit(new
            {
                type = "folderList",
                requestId = cmd.RequestId,
                sessionId = cmd.SessionId ?? "",
                folders = Array.Empty<object>(),
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            sink.Emit(ExplorerError(cmd, "LIST_FOLDERS_FAILED", FriendlyExplorerMessage(ex)));
        }
    }

    private static void HandleListItems(IncomingCommand cmd, StdOutEventSink sink)
    {
        try
        {
            var adapter = ExplorerSessionManager.Instance.Get(RequireSession(cmd));
            var page = adapter.ListItems(
                cmd.FolderId ?? "root",
                cmd.Offset ?? 0,
                cmd.Limit ?? 200,
                cmd.Query,
                cmd.HasAttachment,
                cmd.Kind);
            sink.Emit(new
            {
                type = "itemList",
                requestId = cmd.RequestId,
                sessionId = adapter.SessionId,
                folderId = cmd.FolderId ?? "root",
                items = page.Items,
                offset = page.Offset,
                limit = page.Limit,
                total = page.Total,
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex) when (PstCorruptPageGuard.IsCorruptPageError(ex))
        {
            sink.Emit(EngineEvents.Log("Warning", PstCorruptPageGuard.SoftWarning));
            sink.Emit(new
            {
                type = "itemList",
                requestId = cmd.RequestId,
                sessionId = cmd.SessionId ?? "",
                folderId = cmd.FolderId ?? "root",
                items = Array.Empty<object>(),
                offset = cmd.Offset ?? 0,
                limit = cmd.Limit ?? 200,
                total = 0,
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            sink.Emit(ExplorerError(cmd, "LIST_ITEMS_FAILED", FriendlyExplorerMessage(ex)));
        }
    }

    private static void HandleSearchItems(IncomingCommand cmd, StdOutEventSink sink)
    {
        try
        {
            var adapter = ExplorerSessionManager.Instance.Get(RequireSession(cmd));
            var page = adapter.SearchItems(
                cmd.FolderId ?? "root",
                cmd.Offset ?? 0,
                cmd.Limit ?? 200,
                cmd.Query,
                cmd.HasAttachment,
                cmd.Kind);
            sink.Emit(new
            {
                type = "searchResults",
                requestId = cmd.RequestId,
                sessionId = adapter.SessionId,
                folderId = cmd.FolderId ?? "root",
                items = page.Items,
                offset = page.Offset,
                limit = page.Limit,
                total = page.Total,
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            sink.Emit(ExplorerError(cmd, "SEARCH_ITEMS_FAILED", ex.Message));
        }
    }

    private static void HandleGetItem(IncomingCommand cmd, StdOutEventSink sink)
    {
        try
        {
            var adapter = ExplorerSessionManager.Instance.Get(RequireSession(cmd));
            if (string.IsNullOrWhiteSpace(cmd.ItemId))
            {
                sink.Emit(ExplorerError(cmd, "INVALID_REQUEST", "getItem requires itemId"));
                return;
            }

            var detail = adapter.GetItem(cmd.ItemId);
            if (detail is null)
            {
                sink.Emit(ExplorerError(cmd, "NOT_FOUND", $"Item not found: {cmd.ItemId}"));
                return;
            }

            sink.Emit(new
            {
                type = "itemDetail",
                requestId = cmd.RequestId,
                sessionId = adapter.SessionId,
                item = detail,
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            sink.Emit(ExplorerError(cmd, "GET_ITEM_FAILED", ex.Message));
        }
    }

    private static void HandleGetAttachment(IncomingCommand cmd, StdOutEventSink sink)
    {
        try
        {
            var adapter = ExplorerSessionManager.Instance.Get(RequireSession(cmd));
            if (string.IsNullOrWhiteSpace(cmd.ItemId))
            {
                sink.Emit(ExplorerError(cmd, "INVALID_REQUEST", "getAttachment requires itemId"));
                return;
            }

            // A missing index becomes -1, so it is rejected by the same check as a negative value.
            var idx = cmd.AttachmentIndex ?? -1;
            if (idx < 0)
            {
                sink.Emit(ExplorerError(cmd, "INVALID_REQUEST", "getAttachment requires attachmentIndex >= 0"));
                return;
            }

            var payload = adapter.GetAttachment(cmd.ItemId, idx);
            if (payload is null)
            {
                sink.Emit(ExplorerError(cmd, "NOT_FOUND", $"Attachment not found: index {idx}"));
                return;
            }

            sink.Emit(new
            {
                type = "attachmentResult",
                requestId = cmd.RequestId,
                sessionId = adapter.SessionId,
                itemId = cmd.ItemId,
                attachmentIndex = idx,
                name = payload.Name,
                contentType = payload.ContentType,
                size = payload.Data.Length,
                dataBase64 = Convert.ToBase64String(payload.Data),
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            sink.Emit(ExplorerError(cmd, "GET_ATTACHMENT_FAILED", ex.Message));
        }
    }

    private static void HandleCloseSource(IncomingCommand cmd, StdOutEventSink sink)
    {
        try
        {
            var sid = cmd.SessionId;
            if (string.IsNullOrWhiteSpace(sid))
            {
                sink.Emit(ExplorerError(cmd, "INVALID_REQUEST", "closeSource requires sessionId"));
                return;
            }

            // The reply carries Close's result in "closed", so closing an unknown session gives
            // closed=false rather than an error.
            var closed = ExplorerSessionManager.Instance.Close(sid);
            sink.Emit(new
            {
                type = "sourceClosed",
                requestId = cmd.RequestId,
                sessionId = sid,
                closed,
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            sink.Emit(ExplorerError(cmd, "CLOSE_FAILED", ex.Message));
        }
    }

    private static void HandlePeekTgzFolders(IncomingCommand cmd, StdOutEventSink sink)
    {
        try
        {
            var path = cmd.Path ?? cmd.Input;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                sink.Emit(ExplorerError(cmd, "INVALID_REQUEST", "peekTgzFolders requires an existing .tgz path"));
                return;
            }

            if (!TgzHelper.IsTgzPath(path))
            {
                sink.Emit(ExplorerError(cmd, "INVALID_REQUEST", "Path is not a .tgz / .tar.gz archive"));
                return;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var folders = TgzHelper.PeekFolderTree(path);
            sink.Emit(EngineEvents.Log("Info", $"[explorer-timing] peekTgzFolders: {sw.ElapsedMilliseconds} ms ({folders.Count} top folders)"));
            sink.Emit(new
            {
                type = "tgzFolderPeek",
                requestId = cmd.RequestId,
                path,
                folders,
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            sink.Emit(ExplorerError(cmd, "PEEK_FAILED", ex.Message));
        }
    }

    private static void HandlePeekTabularHeaders(IncomingCommand cmd, StdOutEventSink sink)
    {
        try
        {
            var path = cmd.Path?.Trim();
            if (string.IsNullOrWhiteSpace(path))
            {
                sink.Emit(new
                {
                    type = "tabularHeaders",
                    requestId = cmd.RequestId,
                    ok = false,
                    message = "peekTabularHeaders requires path",
                    date = ProtocolJson.TimestampUtc()
                });
                return;
            }

            var wantExcel =
                path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase);
            // An existing file path is used as is. Otherwise the path is searched for a tabular
            // file, preferring Excel when the path has an Excel extension.
            string? filePath = File.Exists(path) ? path : TabularContactMap.FindFirstTabularFile(path, wantExcel);
            // For a directory with no match, the role picks which format to try first: "excel"
            // means Excel first, and anything else means CSV first. The other format is tried as a
            // fallback.
            if (string.IsNullOrEmpty(filePath) && Directory.Exists(path))
            {
                var byRole = string.Equals(cmd.Role, "excel", StringComparison.OrdinalIgnoreCase);
                filePath = TabularContactMap.FindFirstTabularFile(path, byRole)
                           ?? TabularContactMap.FindFirstTabularFile(path, !byRole);
            }

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                sink.Emit(new
                {
                    type = "tabularHeaders",
                    requestId = cmd.RequestId,
                    ok = false,
                    message = "No CSV/Excel file found",
                    date = ProtocolJson.TimestampUtc()
                });
                return;
            }

            // The format is chosen by extension, so a .xls file is read through the same Excel
            // path as .xlsx.
            var isXlsx =
                filePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ||
                filePath.EndsWith(".xls", StringComparison.OrdinalIgnoreCase);
            var headers = TabularContactMap.PeekHeaders(filePath, isXlsx);
            var mapping = TabularContactMap.AutoMap(headers);
            sink.Emit(new
            {
                type = "tabularHeaders",
                requestId = cmd.RequestId,
                ok = true,
                path = filePath,
                isExcel = isXlsx,
                headers,
                mapping,
                bellanoFields = TabularContactMap.BellanoFields,
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            sink.Emit(new
            {
                type = "tabularHeaders",
                requestId = cmd.RequestId,
                ok = false,
                message = ex.Message,
                date = ProtocolJson.TimestampUtc()
            });
        }
    }

    // --- Mailbox test / explorer (IMAP + Graph) ---

    private static void HandleTestImap(IncomingCommand cmd, StdOutEventSink sink)
    {
        // Any role other than "target", including a missing one, tests the source account.
        var role = (cmd.Role ?? "source").Trim().ToLowerInvariant();
        var opts = cmd.Options ?? new JobOptions();
        try
        {
            Aspose.Email.Clients.Imap.ImapClient client;
            string user;
            string resolvedHost;
            if (role == "target")
            {
                client = ImapPresets.ConnectTarget(opts);
                user = opts.TargetImapUser ?? "";
                // The target host reported back is the explicit target host if one is given.
                // Otherwise it is the host resolved from the preset.
                resolvedHost = string.IsNullOrWhiteSpace(opts.TargetImapHost)
                    ? ImapPresets.Resolve(opts).Host
                    : opts.TargetImapHost!;
            }
            else
            {
                client = ImapPresets.Connect(opts);
                user = opts.ImapUser ?? "";
                resolvedHost = ImapPresets.Resolve(opts).Host;
            }

            // The client is disposed even when folder listing throws. The catch below still
            // reports the failure as an authentication failure.
            using (client)
            {
                var folders = ListImapFolderRows(client);
                sink.Emit(new
                {
                    type = "imapTestResult",
                    requestId = cmd.RequestId,
                    role,
                    ok = true,
                    user,
                    host = resolvedHost,
                    folderCount = folders.Count,
                    folders,
                    message = $"Authenticated · {folders.Count} folder(s) on {resolvedHost}",
                    date = ProtocolJson.TimestampUtc()
                });
            }
        }
        catch (Exception ex)
        {
            sink.Emit(new
            {
                type = "imapTestResult",
                requestId = cmd.RequestId,
                role,
                ok = false,
                message = ex.Message,
                errorDetail = "Authentication failed: " + ex.Message,
                date = ProtocolJson.TimestampUtc()
            });
        }
    }

    private static List<object> ListImapFolderRows(Aspose.Email.Clients.Imap.ImapClient client)
    {
        var rows = new List<object>();
        // Folder names are deduplicated without regard to case. The recursive walk can return the
        // same folder both under its parent and from the top-level list, and this keeps each one
        // only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(Aspose.Email.Clients.Imap.ImapFolderInfo info)
        {
            var path = info.Name?.Trim();
            if (string.IsNullOrEmpty(path))
                return;
            // Consumer Gmail virtual unified folder — not a conversion source.
            if (path.Equals("[Gmail]/All Mail", StringComparison.OrdinalIgnoreCase))
                return;
            if (!seen.Add(path))
                return;
            rows.Add(new
            {
                id = path,
                displayName = path,
                path,
                totalItemCount = info.TotalMessageCount
            });
        }

        // Listing errors below the top level are swallowed, so one unreadable subtree only trims
        // the result. The client logs in on first use, so a failing top level (login refused,
        // no connection) is the test's answer and goes to the caller. Recursion depth follows the
        // server's folder nesting; each folder is walked once, so a server that lists a folder
        // again under itself or another parent does not loop.
        var walked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Walk(string? parent)
        {
            Aspose.Email.Clients.Imap.ImapFolderInfoCollection collection;
            try
            {
                // A null parent lists the top level. Otherwise ListFolders is called with the
                // parent name and true.
                collection = string.IsNullOrEmpty(parent)
                    ? client.ListFolders()
                    : client.ListFolders(parent, true);
            }
            catch when (!string.IsNullOrEmpty(parent))
            {
                return;
            }

            if (collection is null)
                return;

            foreach (Aspose.Email.Clients.Imap.ImapFolderInfo info in collection)
            {
                Add(info);
                if (!string.IsNullOrWhiteSpace(info.Name) && walked.Add(info.Name.Trim()))
                    Walk(info.Name);
            }
        }

        Walk(null);
        return rows;
    }

    private static void HandleListGraphFolders(IncomingCommand cmd, StdOutEventSink sink)
    {
        var opts = cmd.Options ?? new JobOptions();
        try
        {
            if (string.IsNullOrWhiteSpace(opts.GraphAccessToken))
                throw new InvalidOperationException("graphAccessToken is required");

            using var client = new GraphMailClient(opts.GraphAccessToken, opts.GraphRefreshToken);
            var email = opts.Office365User;
            if (string.IsNullOrWhiteSpace(email))
            {
                // Looking up the user's e-mail is best-effort: on failure, "user" is sent as null
                // and listing still proceeds.
                try { email = client.GetUserEmailAsync(CancellationToken.None).GetAwaiter().GetResult(); }
                catch { }
            }

            var folders = client.ListAllMailFoldersAsync(CancellationToken.None).GetAwaiter().GetResult();
            sink.Emit(new
            {
                type = "graphFolderList",
                requestId = cmd.RequestId,
                ok = true,
                user = email,
                folderCount = folders.Count,
                folders = folders.Select(f => new
                {
                    id = f.Id,
                    displayName = f.DisplayPath,
                    path = f.DisplayPath,
                    totalItemCount = f.TotalItemCount
                }).ToArray(),
                message = $"Listed {folders.Count} folder(s)",
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            sink.Emit(new
            {
                type = "graphFolderList",
                requestId = cmd.RequestId,
                ok = false,
                message = ex.Message,
                errorDetail = "Failed to list Graph folders: " + ex.Message,
                date = ProtocolJson.TimestampUtc()
            });
        }
    }

    private static void HandlePeekGraphFolder(IncomingCommand cmd, StdOutEventSink sink)
    {
        var opts = cmd.Options ?? new JobOptions();
        var folderId = cmd.FolderId ?? cmd.ParentId;
        try
        {
            if (string.IsNullOrWhiteSpace(opts.GraphAccessToken))
                throw new InvalidOperationException("graphAccessToken is required");
            if (string.IsNullOrWhiteSpace(folderId))
                throw new InvalidOperationException("folderId is required");

            using var client = new GraphMailClient(opts.GraphAccessToken, opts.GraphRefreshToken);
            // The preview is capped at the first 20 messages of the folder. IMAP peek below uses
            // the same cap.
            var previews = client.PeekFolderMessagesAsync(folderId, 20, CancellationToken.None)
                .GetAwaiter().GetResult();
            sink.Emit(new
            {
                type = "mailboxFolderPeek",
                requestId = cmd.RequestId,
                ok = true,
                folderId,
                previews = previews.Select(m => new
                {
                    id = m.Id,
                    subject = m.Subject,
                    from = m.From,
                    received = m.Received
                }).ToArray(),
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            sink.Emit(new
            {
                type = "mailboxFolderPeek",
                requestId = cmd.RequestId,
                ok = false,
                folderId,
                message = ex.Message,
                date = ProtocolJson.TimestampUtc()
            });
        }
    }

    private static void HandlePeekImapFolder(IncomingCommand cmd, StdOutEventSink sink)
    {
        var opts = cmd.Options ?? new JobOptions();
        // The IMAP folder falls back through folderId, parentId and the configured folder, then
        // "Inbox".
        var folderPath = cmd.FolderId ?? cmd.ParentId ?? opts.ImapFolder ?? "Inbox";
        try
        {
            using var client = ImapPresets.Connect(opts);
            client.SelectFolder(folderPath);
            var previews = client.ListMessages()
                .Take(20)
                .Select(m => new
                {
                    id = m.UniqueId.ToString(),
                    subject = m.Subject,
                    from = m.From?.ToString(),
                    received = m.Date
                })
                .ToArray();
            sink.Emit(new
            {
                type = "mailboxFolderPeek",
                requestId = cmd.RequestId,
                ok = true,
                folderId = folderPath,
                previews,
                date = ProtocolJson.TimestampUtc()
            });
        }
        catch (Exception ex)
        {
            sink.Emit(new
            {
                type = "mailboxFolderPeek",
                requestId = cmd.RequestId,
                ok = false,
                folderId = folderPath,
                message = ex.Message,
                date = ProtocolJson.TimestampUtc()
            });
        }
    }

    private static string RequireSession(IncomingCommand cmd)
    {
        if (string.IsNullOrWhiteSpace(cmd.SessionId))
            throw new InvalidOperationException("sessionId is required");
        return cmd.SessionId;
    }

    /// <summary>
    /// Every explorer failure has this shape: requestId and sessionId echoed from the command, and
    /// an error object with a code and a message.
    /// </summary>
    private static object ExplorerError(IncomingCommand cmd, string code, string message) => new
    {
        type = "explorerError",
        requestId = cmd.RequestId,
        sessionId = cmd.SessionId,
        error = new { code, message },
        date = ProtocolJson.TimestampUtc()
    };

    /// <summary>
    /// The host runs as the demo edition unless <c>ALLELIX_ALLOW_QA_FULL=1</c> is set together with
    /// an explicit <c>--full</c> argument or <c>ALLELIX_FULL</c>.
    /// </summary>
    private static bool ResolveEditionIsDemo(string[] args)
    {
        // Both conditions are required for a full edition: the QA gate variable, plus either
        // --full or ALLELIX_FULL. Anything else, including --full alone, yields demo.
        if (TruthyEnv("ALLELIX_ALLOW_QA_FULL") &&
            (args.Any(a => a.Equals("--full", StringComparison.OrdinalIgnoreCase)) || TruthyEnv("ALLELIX_FULL")))
            return false;

        return true;
    }

    private static bool ResolveEditionIsDemoFromFiles(string[] args)
    {
        // Precedence for this file-based resolution is: the QA full override, then an explicit
        // demo flag, then the sealed bundle, then the AppData file, then the file beside the
        // executable, and finally the static isDemo field.
        if (TruthyEnv("ALLELIX_ALLOW_QA_FULL") &&
            (args.Any(a => a.Equals("--full", StringComparison.OrdinalIgnoreCase)) || TruthyEnv("ALLELIX_FULL")))
        {
            return false;
        }

        if (args.Any(a => a.Equals("--demo", StringComparison.OrdinalIgnoreCase)) ||
            TruthyEnv("ALLELIX_DEMO"))
        {
            return true;
        }

        var dir = AppContext.BaseDirectory;
        var beside = Path.Combine(dir, "isDemo.txt");
        var isSealed = File.Exists(Path.Combine(dir, "edition.locked"));

        // Desktop ships are sealed: activation shows DEMO-only by default (_checkdb alone must NOT trigger FULL).
        if (isSealed)
        {
            // A sealed bundle reads only the file beside the executable, and if that is missing or
            // unreadable it falls back to demo. The AppData file is never consulted when sealed.
            if (TryReadIsDemoFile(beside, out var bundledEdition))
                return bundledEdition;
            return true;
        }

        if (TryReadIsDemoFile(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "_checkdb",
                "isDemo.txt"), out var appDataEdition))
        {
            return appDataEdition;
        }

        if (TryReadIsDemoFile(beside, out var devEdition))
            return devEdition;

        return isDemo;
    }

    private static bool TryReadIsDemoFile(string path, out bool isDemoEdition)
    {
        isDemoEdition = false;
        try
        {
            if (!File.Exists(path))
                return false;
            // Only the first line that is neither blank nor a comment ("#" or "//") is read. For
            // example, "# note\nfull" yields "full".
            var line = File.ReadAllText(path)
                .Trim()
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#') && !l.StartsWith("//"));
            if (string.IsNullOrEmpty(line))
                return false;
            // The accepted values are true/1/demo/evaluation for demo and false/0/full/licensed
            // for full, with case ignored for the words. Any other value returns false, so the
            // caller moves on to its next source.
            if (line.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("1") ||
                line.Equals("demo", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("evaluation", StringComparison.OrdinalIgnoreCase))
            {
                isDemoEdition = true;
                return true;
            }

            if (line.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("0") ||
                line.Equals("full", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("licensed", StringComparison.OrdinalIgnoreCase))
            {
                isDemoEdition = false;
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    private static bool TruthyEnv(string name)
    {
        var v = Environment.GetEnvironmentVariable(name);
        // Only "1", "true" or "yes" count as set, with case ignored. Values such as "on" or "2"
        // are treated as unset.
        return string.Equals(v, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase);
    }

    private static void HandleActivateLicense(
        IncomingCommand cmd,
        ConverterFactory factory,
        StdOutEventSink sink)
    {
        // When activation is not allowed, the key is never passed to Activate. The client still
        // gets a current status payload and a failed licenseResult, so its UI stays in sync.
        if (!ProductLicenseService.Instance.AllowLicenseActivation)
        {
            sink.Emit(EngineEvents.Log("Warning",
                "Evaluation build — license activation is not available."));
            sink.Emit(ProductLicenseService.Instance.GetStatusPayload(factory.SupportedConverters));
            sink.Emit(new
            {
                type = "licenseResult",
                success = false,
                message = "Evaluation build — license activation is not available.",
                date = ProtocolJson.TimestampUtc()
            });
            return;
        }

        var (ok, message) = ProductLicenseService.Instance.Activate(cmd.Key ?? "");
        sink.Emit(EngineEvents.Log(ok ? "Info" : "Error", message));
        // Status is emitted before the result whether activation succeeds or fails, so the
        // client's feature list is already up to date when it handles the licenseResult.
        sink.Emit(ProductLicenseService.Instance.GetStatusPayload(factory.SupportedConverters));
        if (!ok)
        {
            sink.Emit(new
            {
                type = "licenseResult",
                success = false,
                message,
                date = ProtocolJson.TimestampUtc()
            });
            return;
        }

        sink.Emit(new
        {
            type = "licenseResult",
            success = true,
            message,
            date = ProtocolJson.TimestampUtc()
        });
    }

    private static void HandleStartJob(IncomingCommand cmd, JobDispatcher dispatcher, StdOutEventSink sink)
    {
        if (string.IsNullOrWhiteSpace(cmd.JobId) ||
            string.IsNullOrWhiteSpace(cmd.Converter) ||
            string.IsNullOrWhiteSpace(cmd.Input) ||
            string.IsNullOrWhiteSpace(cmd.Output))
        {
            sink.Emit(EngineEvents.JobState(
                cmd.JobId ?? "unknown",
                "Failed",
                error: new JobError { Code = "INVALID_REQUEST", Message = "startJob requires jobId, converter, input, output" }));
            return;
        }

        // The licence check runs after validation, so a rejected job always has a non-empty jobId
        // to report against.
        if (!ProductLicenseService.Instance.IsConverterAllowed(cmd.Converter))
        {
            sink.Emit(EngineEvents.JobState(
                cmd.JobId,
                "Failed",
                error: new JobError
                {
                    Code = "LICENSE_REQUIRED",
                    Message =
                        $"{cmd.Converter} is not licensed. Activate the matching AlleLix key " +
                        $"(same AppData\\_checkdb\\licW.db model as InstallProject)."
                }));
            return;
        }

        var options = cmd.Options ?? new JobOptions();
        var cap = ProductLicenseService.Instance.GetDemoLimitForConverter(cmd.Converter);
        // The demo limit always overrides any DemoLimit the client sent, so a caller cannot raise
        // its own trial cap.
        options.DemoLimit = cap;
        if (cap > 0)
            sink.Emit(EngineEvents.Log(
                "Warning",
                $"Trial limit: {cap} item(s) for {cmd.Converter}. Activate matching license for full use.",
                cmd.JobId));
        else if (options.DemoLimit < 0)
            options.DemoLimit = 0;

        // Domino COM converters require the Notes NSF handle; release pinned NSF explorer sessions first.
        if (StaRunner.IsDominoConverter(cmd.Converter))
        {
            // Explorer NSF sessions are closed before the job is queued, not when it starts.
            // Opening a new NSF source while the job waits in the queue is not blocked here.
            var released = ExplorerSessionManager.Instance.CloseAllNsf();
            if (released > 0)
                sink.Emit(EngineEvents.Log(
                    "Info",
                    $"Closed {released} NSF explorer session(s) before convert (Notes COM single-session).",
                    cmd.JobId));
        }

        var job = new ConversionJob
        {
            JobId = cmd.JobId,
            Converter = cmd.Converter,
            Input = cmd.Input,
            Output = cmd.Output,
            Options = options
        };

        dispatcher.Enqueue(job);
    }

    private static void HandleStartBatchJob(IncomingCommand cmd, JobDispatcher dispatcher, StdOutEventSink sink)
    {
        // Invalid or unlicensed entries are skipped one by one, and only the valid remainder is
        // queued. Unlike startJob, invalid entries produce a log line rather than a Failed job
        // state.
        if (cmd.Jobs is null || cmd.Jobs.Count == 0)
        {
            sink.Emit(EngineEvents.Log("Warning", "startBatchJob requires jobs array"));
            return;
        }

        var jobs = new List<ConversionJob>();
        foreach (var payload in cmd.Jobs)
        {
            if (string.IsNullOrWhiteSpace(payload.JobId) ||
                string.IsNullOrWhiteSpace(payload.Converter) ||
                string.IsNullOrWhiteSpace(payload.Input) ||
                string.IsNullOrWhiteSpace(payload.Output))
            {
                sink.Emit(EngineEvents.Log("Warning",
                    $"Skipping invalid batch job {payload.JobId ?? "?"}"));
                continue;
            }

            if (!ProductLicenseService.Instance.IsConverterAllowed(payload.Converter))
            {
                sink.Emit(EngineEvents.JobState(payload.JobId, "Failed", error: new JobError
                {
                    Code = "LICENSE_REQUIRED",
                    Message = $"{payload.Converter} is not licensed."
                }));
                continue;
            }

            var opts = payload.Options ?? new JobOptions();
            // In batches the limit is copied as returned, without the clamp to 0 that startJob
            // applies.
            opts.DemoLimit = ProductLicenseService.Instance.GetDemoLimitForConverter(payload.Converter);
            jobs.Add(new ConversionJob
            {
                JobId = payload.JobId,
                Converter = payload.Converter,
                Input = payload.Input,
                Output = payload.Output,
                Options = opts
            });
        }

        if (jobs.Count == 0)
        {
            sink.Emit(EngineEvents.Log("Warning", "No valid jobs in startBatchJob"));
            return;
        }

        // All valid jobs are queued in one call, so "cancelActiveJob" clears the rest of this
        // batch along with the running job.
        dispatcher.EnqueueBatch(jobs);
        sink.Emit(EngineEvents.Log("Info", $"Batch queued: {jobs.Count} job(s)"));
    }

    private sealed class StdOutEventSink : IEngineEventSink
    {
        public void Emit(object payload)
        {
            // Serialization happens outside the lock so slow payloads do not hold up other
            // writers; only the write and flush of one finished line are serialized.
            var json = JsonSerializer.Serialize(payload, ProtocolJson.Options);
            // Serialize ALL stdout writes: concurrent writers would tear JSON lines.
            lock (StdOutGate)
            {
                // ProtocolOut is set once in Main before any event is emitted. Falling back to
                // Console.Out covers the unset case, so this method never needs a null check from
                // callers.
                var stream = ProtocolOut ?? Console.Out;
                stream.WriteLine(json);
                // Flushing after every line lets the reader on the other end of the pipe see each
                // event at once, instead of waiting for a buffer to fill.
                stream.Flush();
            }
        }
    }
}
