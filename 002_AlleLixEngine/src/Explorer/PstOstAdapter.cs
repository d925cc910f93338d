/*
 * Exposes a PST or OST mailbox to the explorer: it opens the store, builds a folder tree that
 * expands on demand, lists and searches message rows, and loads full item details and attachments.
 * Each folder gets a positional id such as "root/2/1", and _folderMap ties that id to its
 * FolderInfo. Listing either pages one folder or walks a whole subtree, depending on filters and
 * counts. Storage reads are wrapped so that damage sets OpenedWithDamage and returns partial
 * results. Analyze counts the store once and, for large mailboxes, opens a metadata store that
 * listings fill and text search reads.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using AlleLix.Engine.Converters.Core;
using AlleLix.Engine.Licensing;

namespace AlleLix.Engine.Explorer;

/// <summary>
/// Folder ids are paths of child indexes under "root". They are only valid for this session,
/// because they depend on the order in which GetSubFolders enumerates the children.
/// </summary>
public sealed class PstOstAdapter : ISourceAdapter, IDisposable
{
    /// <summary>
    /// Upper bound on matches for large-mailbox search. It is the read limit for metadata-store
    /// hits and the cap on the subtree walk when a filter is set.
    /// </summary>
    private const int MaxSearchMatchesLarge = 10000;

    /// <summary>
    /// Open store handle that every folder and message read goes through. Dispose releases it.
    /// </summary>
    private readonly PersonalStorage _pst;
    /// <summary>
    /// Null until Analyze finds a large mailbox and opening the store succeeds. While it is set,
    /// ToSummaryLight upserts every listed row into it and SearchItemsCore queries it.
    /// </summary>
    private ExplorerMetadataStore? _metadata;
    /// <summary>
    /// File size in bytes, or 0 when it cannot be read. It feeds LargeMailboxHelper.Detect and the
    /// TotalBytes figure of both analyses.
    /// </summary>
    private readonly long _fileBytes;
    private SourceAnalysis? _analysis;
    /// <summary>
    /// Set only at the end of a finished Analyze, so later calls return the cached _analysis
    /// instead of recounting.
    /// </summary>
    private bool _analysisComplete;
    /// <summary>
    /// Root of the explorer tree. Only nodes whose parents have been expanded exist below it, so
    /// FindNode can reach only those nodes.
    /// </summary>
    private FolderNode? _rootNode;
    /// <summary>
    /// Serializes Analyze, GetItem and GetAttachment so that only one of them uses the store at a
    /// time.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Maps positional folder ids ("root", "root/0", "root/0/3") to storage folders. It is filled
    /// by CreateStubNode and by the fallback branch of EnumerateSubtreeMessages.
    /// </summary>
    private readonly Dictionary<string, FolderInfo> _folderMap = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps message entry ids to the positional id of the folder they were listed from.
    /// TryExtractMessage uses it to search one folder before scanning them all.
    /// </summary>
    private readonly Dictionary<string, string> _entryToFolder = new(StringComparer.Ordinal);
    /// <summary>
    /// Finished item details keyed by item id. CacheDetail keeps the size at or below
    /// SessionOptions.MaxDetailCache.
    /// </summary>
    private readonly Dictionary<string, MailItemDetail> _detailCache = new(StringComparer.Ordinal);

    public PstOstAdapter(ExplorerSourceKind kind, string path, string? password = null)
    {
        // Fails fast on a missing file, before any timing or session state is set up.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("PST/OST not found", path);
        }

        var totalSw = Stopwatch.StartNew();
        Kind = kind;
        Path = path;
        SessionId = Guid.NewGuid().ToString("N");
        try
        {
            // A size that cannot be read is treated as 0 and does not stop the open. Detection
            // then relies on the counts that Analyze supplies later.
            _fileBytes = new FileInfo(path).Length;
        }
        catch
        {
            _fileBytes = 0;
        }

        // First classification uses the file size only, because message and folder counts are
        // unknown until Analyze runs.
        SessionOptions = LargeMailboxHelper.Detect(_fileBytes, 0, 0);

        var sw = Stopwatch.StartNew();
        // Opening the store is not wrapped, so a file that cannot be opened at all makes the
        // constructor throw. Only tree building below this point degrades softly.
        _pst = PersonalStorageOpener.OpenRead(path, password);
        ExplorerTiming.Log("PST Handle Open", sw.ElapsedMilliseconds, System.IO.Path.GetFileName(path));

        sw.Restart();
        try
        {
            // Reads only the root and its direct children. Deeper levels load when ListFolders or
            // ListItems asks for them.
            BuildShallowRoot();
        }
        catch (Exception ex) when (IsCorruptPstPageError(ex))
        {
            ExplorerTiming.Log("Root Folder damaged — soft open", sw.ElapsedMilliseconds, ex.Message);
            // Both failure paths end with a root node, so the session always has a tree to show,
            // marked "(partial)" with no children.
            BuildMinimalRoot();
        }
        catch (Exception ex)
        {
            ExplorerTiming.Log("Root Folder failed — soft open", sw.ElapsedMilliseconds, ex.Message);
            BuildMinimalRoot();
        }

        ExplorerTiming.Log("Root Folder + Children", sw.ElapsedMilliseconds,
            $"children={_rootNode?.Children.Count ?? 0}");
        ExplorerTiming.Log("PST Session Ready", totalSw.ElapsedMilliseconds, SessionId[..8]);
    }

    public bool OpenedWithDamage { get; private set; }

    public string SessionId { get; }
    public ExplorerSourceKind Kind { get; }
    public string Path { get; }
    public ExplorerSessionOptions SessionOptions { get; private set; }

    /// <summary>Light snapshot — never runs Analyze (no full PST message count on open).</summary>
    public SourceAnalysis CreateOpenSnapshot() => new()
    {
        Valid = true,
        SourceKind = Kind.ToString(),
        Path = Path,
        MessageCount = 0,
        FolderCount = _rootNode?.Children.Count ?? 0,
        AttachmentCount = 0,
        TotalBytes = _fileBytes,
        CorruptedCount = OpenedWithDamage ? 1 : 0,
        Warnings = OpenedWithDamage
            ? new List<string>
            {
                PstCorruptPageGuard.SoftWarning,
                "Analyzing mailbox in background…",
            }
            : new List<string> { "Analyzing mailbox in background…" },
        Ready = true,
        UnicodePst = true,
        LargeMailboxMode = SessionOptions.LargeMailboxMode,
        RecommendedPageSize = SessionOptions.RecommendedPageSize,
        PerformanceHint = SessionOptions.LargeMailboxMode
            ? "Large file — performance mode (messages load on demand)."
            : "Explorer ready — statistics loading in background.",
    };

    public SourceAnalysis Analyze()
    {
        // The whole count runs under the lock. A second caller waits and then receives the cached
        // result, without starting a second walk.
        lock (_gate)
        {
            if (_analysisComplete && _analysis is not null)
            {
                return _analysis;
            }

            var sw = Stopwatch.StartNew();
            int folders = 0;
            int messages = 0;
            try
            {
                // Walks every folder of the store. This is the costly step that the open path
                // avoids.
                CountPstStorage(_pst.RootFolder, ref folders, ref messages);
            }
            catch (Exception exCount)
            {
                // A failed walk keeps whatever folders and messages were counted before the
                // failure and reports the store as damaged.
                OpenedWithDamage = true;
                ExplorerTiming.Log("PST Count soft-stop", sw.ElapsedMilliseconds, exCount.Message);
            }

            ExplorerTiming.Log("PST Count (Analyze)", sw.ElapsedMilliseconds, $"folders={folders} messages={messages}");

            // Classifies again, now with real counts. This can switch on large-mailbox mode, page
            // sizes and the detail-cache cap for the rest of the session.
            SessionOptions = LargeMailboxHelper.Detect(_fileBytes, messages, folders);

            // The metadata store opens at most once per session. If opening fails, the adapter
            // works without it and search falls back to walking folders.
            if (SessionOptions.LargeMailboxMode && _metadata is null)
            {
                sw.Restart();
                try
                {
                    _metadata = ExplorerMetadataStore.OpenForSession(SessionId, Path);
                    ExplorerTiming.Log("SQLite metadata", sw.ElapsedMilliseconds);
                }
                catch (Exception ex)
                {
                    ExplorerTiming.Log("SQLite metadata failed", sw.ElapsedMilliseconds, ex.Message);
                }
            }

            var warnings = new List<string>();

            _analysis = new SourceAnalysis
            {
                Valid = true,
                SourceKind = Kind.ToString(),
                Path = Path,
                MessageCount = Math.Max(0, messages),
                FolderCount = Math.Max(0, folders),
                AttachmentCount = 0,
                TotalBytes = _fileBytes,
                CorruptedCount = OpenedWithDamage ? 1 : 0,
                Warnings = warnings,
                Ready = messages > 0 || folders > 0 || (_rootNode?.Children.Count ?? 0) > 0,
                UnicodePst = true,
            };
            LargeMailboxHelper.ApplyToAnalysis(_analysis, SessionOptions);
            if (SessionOptions.LargeMailboxMode)
            {
                _analysis.Warnings.Add("Large mailbox mode: list rows use metadata only; preview loads on demand.");
            }

            if (OpenedWithDamage)
            {
                // Inserted at index 0 so the damage warning appears before the large-mailbox
                // warning.
                _analysis.Warnings.Insert(0, PstCorruptPageGuard.SoftWarning);
                // Ensures a damaged open reports at least one corrupted item, even if
                // CorruptedCount was 0 when the analysis was built.
                _analysis.CorruptedCount = Math.Max(1, _analysis.CorruptedCount);
            }

            _analysisComplete = true;
            ExplorerTiming.Log("PST Analyze complete", sw.ElapsedMilliseconds);
            return _analysis;
        }
    }

    public IReadOnlyList<FolderNode> ListFolders(string? parentId = null, int depth = 0)
    {
        try
        {
            // Any failure while expanding is turned into a result built from the tree already in
            // memory, so callers never see an exception from folder listing.
            return ListFoldersCore(parentId, depth);
        }
        catch (Exception ex) when (IsCorruptPstPageError(ex))
        {
            OpenedWithDamage = true;
            ExplorerTiming.Log("ListFolders soft-fail (corrupt page)", 0, ex.Message);
            return SoftFolderListResult(parentId);
        }
        catch (Exception ex)
        {
            OpenedWithDamage = true;
            ExplorerTiming.Log("ListFolders soft-fail", 0, ex.Message);
            return SoftFolderListResult(parentId);
        }
    }

    /// <summary>
    /// Answers from nodes that are already loaded and reads nothing from storage. An id that has
    /// not been expanded yet gives an empty list.
    /// </summary>
    private IReadOnlyList<FolderNode> SoftFolderListResult(string? parentId)
    {
        if (_rootNode is null)
        {
            return Array.Empty<FolderNode>();
        }

        // An empty id or "root" in any letter case means the top of the tree. The result is then
        // the root node itself, not its children.
        if (string.IsNullOrEmpty(parentId) || parentId.Equals("root", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { _rootNode };
        }

        var folder = FindNode(_rootNode, parentId);
        // Returns a copy of the child list, so callers cannot change the shared tree through the
        // result.
        return folder?.Children.Count > 0
            ? folder.Children.ToList()
            : Array.Empty<FolderNode>();
    }

    private IReadOnlyList<FolderNode> ListFoldersCore(string? parentId, int depth)
    {
        if (_rootNode is null)
        {
            return Array.Empty<FolderNode>();
        }

        // A positive depth first expands the tree below the anchor: at most 64 levels and 12,000
        // nodes, with depth 100 clamped to 64. A failure stops the expansion and keeps the nodes
        // loaded so far.
        if (depth > 0)
        {
            var sw = Stopwatch.StartNew();
            var loaded = 0;
            var anchorId = string.IsNullOrEmpty(parentId) || parentId.Equals("root", StringComparison.OrdinalIgnoreCase)
                ? "root"
                : parentId;
            try
            {
                EnsureSubtreeLoaded(anchorId, Math.Min(depth, 64), 12_000, ref loaded);
            }
            catch (Exception ex)
            {
                OpenedWithDamage = true;
                ExplorerTiming.Log("Expand all soft-stop", sw.ElapsedMilliseconds, ex.Message);
            }

            ExplorerTiming.Log("Expand all folders", sw.ElapsedMilliseconds, $"{anchorId} nodes={loaded}");
        }

        // As in the soft path, the root request returns the root node. Its children are already
        // loaded, either by the constructor or by the expansion above.
        if (string.IsNullOrEmpty(parentId) || parentId.Equals("root", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { _rootNode };
        }

        // Only ids already registered can be expanded. An id whose ancestors were never expanded
        // returns empty here; ListItems is the call that loads the path first.
        if (!_folderMap.ContainsKey(parentId))
        {
            return Array.Empty<FolderNode>();
        }

        EnsureChildrenLoaded(parentId);
        var parent = FindNode(_rootNode, parentId);
        return parent?.Children.Count > 0 ? parent.Children.ToList() : Array.Empty<FolderNode>();
    }

    /// <summary>
    /// Depth-first expansion. loaded is shared through the recursion, so the node cap applies to
    /// the whole walk and not to each branch.
    /// </summary>
    private void EnsureSubtreeLoaded(string parentId, int remainingDepth, int maxNodes, ref int loaded)
    {
        if (remainingDepth <= 0 || loaded >= maxNodes)
        {
            return;
        }

        try
        {
            EnsureChildrenLoaded(parentId);
        }
        catch (Exception ex)
        {
            OpenedWithDamage = true;
            ExplorerTiming.Log("Subtree load soft-stop", 0, ex.Message);
            return;
        }

        var parent = FindNode(_rootNode, parentId);
        if (parent is null)
        {
            return;
        }

        foreach (var child in parent.Children)
        {
            if (loaded >= maxNodes)
            {
                break;
            }

            // Every visited child counts toward the cap, including leaves that need no further
            // loading.
            loaded++;
            // Unexpanded stubs always have HasChildren set, so they are recursed into. Only nodes
            // already expanded and found empty are skipped.
            if (!child.HasChildren && (child.Children?.Count ?? 0) == 0)
            {
                continue;
            }

            // The child's own loading happens inside the recursive call, which then goes one level
            // deeper with one less unit of depth.
            EnsureSubtreeLoaded(child.Id, remainingDepth - 1, maxNodes, ref loaded);
        }
    }

    public ItemPage ListItems(string folderId, int offset, int limit, string? query, bool? hasAttachment = null, string? kind = null)
    {
        try
        {
            return ListItemsCore(folderId, offset, limit, query, hasAttachment, kind);
        }
        catch (Exception ex) when (IsCorruptPstPageError(ex))
        {
            ExplorerTiming.Log("ListItems skipped corrupt page", 0, ex.Message);
            return new ItemPage
            {
                Offset = Math.Max(0, offset),
                Limit = limit > 0 ? limit : 200,
                Total = 0,
            };
        }
    }

    private ItemPage ListItemsCore(string folderId, int offset, int limit, string? query, bool? hasAttachment, string? kind)
    {
        // A limit of zero or less means "use the session's recommended page size", and a negative
        // offset is read as 0.
        if (limit <= 0)
        {
            limit = SessionOptions.RecommendedPageSize;
        }

        if (offset < 0)
        {
            offset = 0;
        }

        // Makes sure the ancestors of a nested id are expanded, so the id can be found in
        // _folderMap even if the tree was never opened down to it.
        EnsureFolderPathLoaded(folderId);

        if (!_folderMap.TryGetValue(folderId, out var folder))
        {
            ExplorerTiming.Log("ListItems unknown folder", 0, folderId);
            return new ItemPage { Offset = offset, Limit = limit, Total = 0 };
        }

        var subtreeTotal = TryGetSubtreeMessageCount(folder);
        var ownCount = TryGetFolderCount(folder);
        // A folder with no messages of its own but messages below it (for example own 0, subtree
        // 25) is listed by walking the subtree rather than by paging its empty contents.
        var hasSubtree = Math.Max(0, ownCount) == 0 && subtreeTotal > 0;
        var kindNorm = NormalizeKindFilter(kind);
        var folderKindHint = KindHintFromFolder(folder);
        // Kind filtering can use the fast paged read only when the folder's own kind (from
        // container class or name) already matches the filter and no text or attachment filter is
        // set. In that case every item is assumed to match and the filter is dropped.
        var useSubtree = kindNorm is not null && folderKindHint is not null && KindMatches(folderKindHint, kindNorm);
        var hasTextOrAttachment = !string.IsNullOrWhiteSpace(query) || hasAttachment.HasValue;
        var hasQueryOrFilter = hasTextOrAttachment || kindNorm is not null;

        // For example, a "contacts" filter on a folder hinted as Contact, with no query, reads one
        // page directly and reports the folder's own count as the total.
        if (useSubtree && !hasSubtree && !hasTextOrAttachment)
        {
            var fastKind = TryListItemsPagedSoftaken(folder, folderId, offset, limit, kindFilter: null);
            if (fastKind is not null)
            {
                return fastKind;
            }
        }

        // A text or attachment filter, a container folder, or a kind filter that the folder hint
        // does not prove all require checking each message, which the subtree walk does.
        if (hasSubtree || hasTextOrAttachment || (hasQueryOrFilter && !useSubtree))
        {
            return ListItemsSubtree(folder, folderId, offset, limit, query, hasAttachment, subtreeTotal, kindNorm);
        }

        if (useSubtree && hasSubtree)
        {
            return ListItemsSubtree(folder, folderId, offset, limit, query, hasAttachment, subtreeTotal, kindNorm);
        }

        // Plain listing: no filters, or the kind fast path above returned nothing. When a kind
        // filter does reach this point, ListItemsPaged applies it row by row.
        var page = TryListItemsPagedSoftaken(folder, folderId, offset, limit, kindNorm);
        if (page is not null)
        {
            return page;
        }

        // Reached only when every content read failed. The caller still gets the folder's count,
        // so paging controls can show how many items exist.
        return new ItemPage
        {
            Offset = offset,
            Limit = limit,
            Total = Math.Max(0, ownCount),
        };
    }

    private ItemPage? TryListItemsPagedSoftaken(
        FolderInfo folder,
        string folderId,
        int offset,
        int limit,
        string? kindFilter)
    {
        // Three reads are tried in turn: the paged read, GetContents(true), then GetContents().
        // The first one that succeeds is used.
        MessageInfoCollection? contents = null;
        var contentsPaged = false;

        try
        {
            contents = folder.GetContents(offset, limit);
            // Records that the collection already starts at offset, so ListItemsPaged must not
            // skip offset rows again.
            contentsPaged = true;
        }
        catch (Exception exPaged)
        {
            ExplorerTiming.Log("GetContents(offset,limit) failed", 0, exPaged.Message);
            contents = null;
        }

        if (contents is null)
        {
            try
            {
                contents = folder.GetContents(true);
            }
            catch (Exception exAll)
            {
                ExplorerTiming.Log("GetContents(true) failed", 0, exAll.Message);
                contents = null;
            }
        }

        if (contents is null)
        {
            try
            {
                contents = folder.GetContents();
            }
            catch (Exception exHeads)
            {
                ExplorerTiming.Log("GetContents() failed", 0, exHeads.Message);
                return null;
            }
        }

        // The fallback reads return the whole folder. ListItemsPaged then skips the first offset
        // rows itself.
        return ListItemsPaged(folder, folderId, contents, offset, limit, kindFilter, alreadyPaged: contentsPaged);
    }

    /// <summary>Populate parent folder maps when a nested folder was requested without prior tree expansion.</summary>
    private void EnsureFolderPathLoaded(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        // "root" needs only its direct children, and those are already marked loaded after
        // construction.
        if (folderId.Equals("root", StringComparison.OrdinalIgnoreCase))
        {
            EnsureChildrenLoaded("root");
            return;
        }

        if (_folderMap.ContainsKey(folderId))
        {
            return;
        }

        // Example for "root/2/1": parts are [root, 2, 1]. The root's children are loaded. At i=1,
        // "root/2" has owner "root", which is already loaded. At i=2, unless "root/2/1" is now
        // known, the children of owner "root/2" are loaded, which registers "root/2/1".
        var parts = folderId.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return;
        }

        // A first segment other than "root" is used as the top id as written. If that id is not in
        // the map, the loading calls below do nothing.
        var parentId = parts[0].Equals("root", StringComparison.OrdinalIgnoreCase) ? "root" : parts[0];
        EnsureChildrenLoaded(parentId);
        for (var i = 1; i < parts.Length; i++)
        {
            parentId = parentId + "/" + parts[i];
            // Stops at the last segment once its id is registered. Earlier segments always cause
            // their owner to be expanded.
            if (i >= parts.Length - 1 && _folderMap.ContainsKey(parentId))
            {
                break;
            }

            var ownerId = parentId.Contains('/') ? parentId[..parentId.LastIndexOf('/')] : "root";
            EnsureChildrenLoaded(ownerId);
        }
    }

    public ItemPage SearchItems(string folderId, int offset, int limit, string query, bool? hasAttachment = null, string? kind = null)
    {
        try
        {
            return SearchItemsCore(folderId, offset, limit, query, hasAttachment, kind);
        }
        catch (Exception ex) when (IsCorruptPstPageError(ex))
        {
            ExplorerTiming.Log("SearchItems skipped corrupt page", 0, ex.Message);
            return new ItemPage
            {
                Offset = Math.Max(0, offset),
                Limit = limit > 0 ? limit : 200,
                Total = 0,
            };
        }
    }

    private ItemPage SearchItemsCore(string folderId, int offset, int limit, string query, bool? hasAttachment, string? kind)
    {
        var kindNorm = NormalizeKindFilter(kind);
        // With no query, attachment flag or kind, this is an ordinary listing. "all" counts as no
        // kind, because NormalizeKindFilter maps it to null.
        if (string.IsNullOrWhiteSpace(query) && !hasAttachment.HasValue && kindNorm is null)
        {
            return ListItems(folderId, offset, limit, null);
        }

        if (_metadata is not null && !string.IsNullOrWhiteSpace(query))
        {
            // In large-mailbox mode, text search goes to the metadata store first. It holds only
            // summaries that earlier listings upserted. Every hit up to the cap is read, so the
            // total counts them all and the page is cut from the filtered hits.
            var hits = _metadata.SearchSummaries(folderId, query.Trim(), 0, MaxSearchMatchesLarge, MaxSearchMatchesLarge);
            // If the store holds any summaries, its answer is final even with zero hits, and the
            // folders are not walked. Messages that were never listed are therefore missing from
            // these results.
            if (hits.Count > 0 || _metadata.CountSummaries() > 0)
            {
                // Attachment and kind filters are applied to the store's hits before paging.
                IEnumerable<MailItemSummary> filtered = hits;
                if (hasAttachment == true)
                {
                    filtered = filtered.Where(s => s.HasAttachment);
                }
                else if (hasAttachment == false)
                {
                    filtered = filtered.Where(s => !s.HasAttachment);
                }

                if (kindNorm is not null)
                {
                    filtered = filtered.Where(s => KindMatches(s.Kind, kindNorm));
                }

                var all = filtered.ToList();
                // Offset and limit are used here as given, without the normalization that
                // ListItemsCore applies.
                return new ItemPage
                {
                    Items = all.Skip(offset).Take(limit).ToList(),
                    Offset = offset,
                    Limit = limit,
                    Total = all.Count,
                };
            }
        }

        // Passes the normalized kind on. Calling NormalizeKindFilter again on "Email" or "Contact"
        // returns the same value.
        return ListItems(folderId, offset, limit, query, hasAttachment, kindNorm);
    }

    private static bool IsCorruptPstPageError(Exception ex) => PstCorruptPageGuard.IsCorruptPageError(ex);

    /// <summary>
    /// Maps filter spellings to canonical kinds. For example, " Mails " becomes "Email",
    /// "appointments" becomes "Calendar", "all" becomes null (no filter), and "Task" passes through
    /// trimmed.
    /// </summary>
    private static string? NormalizeKindFilter(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            return null;
        }

        var trimmed = kind.Trim();
        if (trimmed.Equals("all", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("mail", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("mails", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("email", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("emails", StringComparison.OrdinalIgnoreCase))
        {
            // "all" goes through the same branch as the mail spellings but returns null, meaning
            // no kind filter at all.
            return trimmed.Equals("all", StringComparison.OrdinalIgnoreCase) ? null : "Email";
        }

        if (trimmed.Equals("contact", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("contacts", StringComparison.OrdinalIgnoreCase))
        {
            return "Contact";
        }

        if (trimmed.Equals("calendar", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("appointment", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("appointments", StringComparison.OrdinalIgnoreCase))
        {
            return "Calendar";
        }

        return trimmed;
    }

    private static bool KindMatches(string? itemKind, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        // An item with no kind is treated as Email. "Email" matches anything that is not a contact
        // or calendar item, so a "Task" item counts as Email.
        var item = (itemKind ?? "Email").Trim();
        if (filter.Equals("Email", StringComparison.OrdinalIgnoreCase))
        {
            return !item.Equals("Contact", StringComparison.OrdinalIgnoreCase)
                   && !item.Equals("Calendar", StringComparison.OrdinalIgnoreCase)
                   && !item.Equals("Appointment", StringComparison.OrdinalIgnoreCase);
        }

        if (filter.Equals("Calendar", StringComparison.OrdinalIgnoreCase))
        {
            // Calendar filters also match the "Appointment" kind.
            return item.Equals("Calendar", StringComparison.OrdinalIgnoreCase)
                   || item.Equals("Appointment", StringComparison.OrdinalIgnoreCase);
        }

        return item.Equals(filter, StringComparison.OrdinalIgnoreCase);
    }

    private ItemPage ListItemsPaged(
        FolderInfo folder,
        string folderId,
        MessageInfoCollection contents,
        int offset,
        int limit,
        string? kindFilter,
        bool alreadyPaged = false)
    {
        // matched counts the rows that pass the kind filter in the order read. When the contents
        // were not pre-paged, it also covers the skipped offset rows, so a full read yields an
        // exact filtered total.
        var items = new List<MailItemSummary>(limit);
        var matched = 0;
        var filterByKind = !string.IsNullOrWhiteSpace(kindFilter);
        var folderHint = KindHintFromFolder(folder);

        foreach (var info in PstCorruptPageGuard.SafeEnumerate(contents, false))
        {
            try
            {
                // The kind is resolved for each row only when a filter is set, using the folder's
                // hint so that a row without a class can inherit the folder's kind.
                if (filterByKind && !KindMatches(ResolveItemKind(info, folder, folderHint), kindFilter!))
                {
                    continue;
                }

                // When the collection holds the whole folder, the first offset matching rows are
                // counted and skipped. This is how paging works on the fallback reads.
                if (!alreadyPaged && matched < offset)
                {
                    matched++;
                    continue;
                }

                if (items.Count < limit)
                {
                    items.Add(ToSummaryLight(info, folderId, folder, folderHint));
                }

                matched++;
                // A pre-paged collection holds only one page, so reading stops once it is full. A
                // full read keeps going, to finish counting matches for the total.
                if (alreadyPaged && items.Count >= limit)
                {
                    break;
                }
            }
            catch
            {
                // skip malformed PST message rows (soft open)
            }
        }

        int total;
        if (filterByKind)
        {
            // With a pre-paged read only one page was seen. The total is then at least offset plus
            // that page's matches, or the folder's count if larger: offset 100 with 30 matches and
            // a folder count of 500 gives 500.
            total = alreadyPaged
                ? Math.Max(matched + offset, TryGetFolderCount(folder))
                : matched;
        }
        else
        {
            // Without a kind filter the folder's own count is the total, raised to cover the rows
            // actually returned. Offset 200, 50 rows and a count of 0 gives 250.
            total = TryGetFolderCount(folder);
            if (total < 0)
            {
                total = alreadyPaged
                    ? offset + items.Count
                    : items.Count >= limit
                        ? offset + items.Count + 1
                        : offset + items.Count;
            }
            else if (!filterByKind && total < offset + items.Count)
            {
                total = offset + items.Count;
            }
        }

        // A paged read that returned nothing while the count says the folder has items is treated
        // as a failed read. At offset 0 the whole folder is read once more and paged in memory; at
        // any other offset the total is reset to 0.
        if (items.Count == 0 && !filterByKind && total > 0 && alreadyPaged)
        {
            if (offset == 0)
            {
                MessageInfoCollection? retry = null;
                try
                {
                    retry = folder.GetContents(true);
                }
                catch
                {
                    retry = null;
                }

                if (retry is null)
                {
                    try
                    {
                        retry = folder.GetContents();
                    }
                    catch
                    {
                        retry = null;
                    }
                }

                if (retry is not null)
                {
                    // The retry is not pre-paged, so this recursive call cannot reach this branch
                    // again.
                    return ListItemsPaged(folder, folderId, retry, 0, limit, kindFilter, alreadyPaged: false);
                }
            }

            total = 0;
        }

        return new ItemPage
        {
            Items = items,
            Offset = offset,
            Limit = limit,
            Total = total,
        };
    }

    private ItemPage ListItemsSubtree(
        FolderInfo folder,
        string folderId,
        int offset,
        int limit,
        string? query,
        bool? hasAttachment,
        int subtreeTotal,
        string? kindFilter)
    {
        // Loads the direct children first, so the walk below can follow the folder's stub children
        // in the tree.
        EnsureChildrenLoaded(folderId);

        var items = new List<MailItemSummary>(limit);
        var matched = 0;
        var searchQuery = query?.Trim() ?? "";
        // Any filter makes the walk read every message so the total is exact. Without filters the
        // walk stops at the end of the requested page.
        var anyFilter = !string.IsNullOrEmpty(searchQuery) || hasAttachment.HasValue || !string.IsNullOrWhiteSpace(kindFilter);
        var searchCapped = false;

        foreach (var (info, itemFolderId) in EnumerateSubtreeMessages(folder, folderId))
        {
            // In large-mailbox mode a filtered walk gives up after MaxSearchMatchesLarge matches
            // and marks the result as capped.
            if (SessionOptions.LargeMailboxMode && anyFilter && matched >= MaxSearchMatchesLarge)
            {
                searchCapped = true;
                break;
            }

            try
            {
                if (!string.IsNullOrEmpty(searchQuery))
                {
                    var subject = info.Subject ?? "";
                    var to = info.DisplayTo ?? "";
                    var from = PstMessageInfoHelper.GetSenderDisplay(info);
                    // Plain case-insensitive substring match on subject, recipients and sender;
                    // the body is not searched. A query of "smi" matches a sender shown as "J.
                    // Smith".
                    if (!subject.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)
                        && !to.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)
                        && !from.Contains(searchQuery, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                if (hasAttachment.HasValue)
                {
                    // The attachment state is a guess from the row data, not from reading the
                    // message, so the filter is only as good as that guess.
                    var hasAtt = PstMessageInfoHelper.GuessHasAttachment(info);
                    if (hasAttachment == true && !hasAtt)
                    {
                        continue;
                    }

                    if (hasAttachment == false && hasAtt)
                    {
                        continue;
                    }
                }

                FolderInfo? owner = null;
                string? ownerHint = null;
                // Rows from subfolders take their kind hint from their own folder. A folder id
                // missing from the map leaves only the message class to decide.
                if (_folderMap.TryGetValue(itemFolderId, out var ownerFolder))
                {
                    owner = ownerFolder;
                    ownerHint = KindHintFromFolder(ownerFolder);
                }

                if (!string.IsNullOrWhiteSpace(kindFilter) && !KindMatches(ResolveItemKind(info, owner, ownerHint), kindFilter))
                {
                    continue;
                }

                // Rows are added only after offset matches have been passed and while the page has
                // room. matched keeps counting after the page is full.
                if (matched >= offset && items.Count < limit)
                {
                    items.Add(ToSummaryLight(info, itemFolderId, owner, ownerHint));
                }

                matched++;
                // Without filters the walk stops after offset + limit rows. Offset 50 and limit 50
                // stop at row 100.
                if (!anyFilter && items.Count >= limit && matched >= offset + limit)
                {
                    break;
                }
            }
            catch
            {
                // skip malformed PST message rows (soft open)
            }
        }

        // Filtered totals are the exact match count. Unfiltered totals prefer the precomputed
        // subtree count, because an unfiltered walk stops early. If that count is 0, the total is
        // the number of rows walked.
        var total = anyFilter ? matched : (subtreeTotal > 0 ? subtreeTotal : matched);
        if (!anyFilter && items.Count == 0 && matched == 0)
        {
            total = 0;
        }

        // Unfiltered totals are never below the rows already shown. Offset 50 with 20 rows and a
        // subtree count of 0 reports 70.
        if (!anyFilter && total < offset + items.Count)
        {
            total = offset + items.Count;
        }

        if (searchCapped)
        {
            total = Math.Min(total, MaxSearchMatchesLarge);
        }

        return new ItemPage
        {
            Items = items,
            Offset = offset,
            Limit = limit,
            Total = total,
        };
    }

    /// <summary>Enumerate messages in a folder and all descendant folders (shallow stub children).</summary>
    private IEnumerable<(MessageInfo Info, string FolderId)> EnumerateSubtreeMessages(FolderInfo folder, string folderId)
    {
        // The iterator is lazy: the folder's own messages are yielded before any child is expanded
        // or read.
        MessageInfoCollection? direct = null;
        try
        {
            direct = folder.GetContents();
        }
        catch
        {
            direct = null;
        }

        if (direct is not null)
        {
            foreach (var info in PstCorruptPageGuard.SafeEnumerate(direct, false))
            {
                yield return (info, folderId);
            }
        }

        // Children found in the loaded tree are walked by their node ids. The tree may have been
        // expanded by an earlier call.
        EnsureChildrenLoaded(folderId);
        var node = FindNode(_rootNode, folderId);
        if (node is not null && node.Children.Count > 0)
        {
            foreach (var child in node.Children)
            {
                if (!_folderMap.TryGetValue(child.Id, out var childFolder))
                {
                    continue;
                }

                foreach (var nested in EnumerateSubtreeMessages(childFolder, child.Id))
                {
                    yield return nested;
                }
            }

            // Stops here so the storage read of subfolders below runs only for folders with no
            // loaded children in the tree.
            yield break;
        }

        FolderInfoCollection? subs = null;
        try
        {
            subs = folder.GetSubFolders();
        }
        catch
        {
            subs = null;
        }

        if (subs is null)
        {
            yield break;
        }

        var index = 0;
        foreach (var sub in PstCorruptPageGuard.SafeEnumerate(subs))
        {
            // Folders reached this way get positional ids and map entries but no tree nodes. The
            // ids follow the same pattern, so EnsureChildrenLoaded later registers the same ids
            // for the same folders.
            var subId = folderId + "/" + index++;
            if (!_folderMap.ContainsKey(subId))
            {
                _folderMap[subId] = sub;
            }

            foreach (var nested in EnumerateSubtreeMessages(sub, subId))
            {
                yield return nested;
            }
        }
    }

    private static string? KindHintFromFolder(FolderInfo? folder)
    {
        if (folder is null)
        {
            return null;
        }

        string? containerClass = null;
        string? name = null;
        try
        {
            // Container class and display name are read separately, so a failure in one does not
            // lose the other.
            containerClass = folder.ContainerClass;
        }
        catch
        {
            // ignore
        }

        try
        {
            name = folder.DisplayName;
        }
        catch
        {
            // ignore
        }

        // The container class decides first. The folder name is used only when the class gives no
        // kind.
        return PstMessageInfoHelper.ClassifyFromContainerClass(containerClass)
               ?? PstMessageInfoHelper.ClassifyFromFolderName(name);
    }

    private static string ResolveItemKind(MessageInfo info, FolderInfo? folder, string? folderHint = null)
    {
        // The message's own class wins when it names a non-mail kind. Mail-like classes (IPM.Note,
        // IPM.Post, REPORT, IPM.Sharing) are always "Email". Any other class defers to the folder
        // hint.
        var fromMessage = PstMessageInfoHelper.GetMessageClass(info);
        if (!string.IsNullOrWhiteSpace(fromMessage))
        {
            var fromClass = PstMessageInfoHelper.ClassifyKind(fromMessage);
            if (!fromClass.Equals("Email", StringComparison.OrdinalIgnoreCase))
            {
                return fromClass;
            }

            if (fromMessage.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase)
                || fromMessage.StartsWith("IPM.Post", StringComparison.OrdinalIgnoreCase)
                || fromMessage.StartsWith("REPORT", StringComparison.OrdinalIgnoreCase)
                || fromMessage.StartsWith("IPM.Sharing", StringComparison.OrdinalIgnoreCase))
            {
                return "Email";
            }

            if (!string.IsNullOrWhiteSpace(folderHint))
            {
                return folderHint;
            }
        }
        else if (!string.IsNullOrWhiteSpace(folderHint))
        {
            return folderHint;
        }

        // With no decisive class and no hint, the class, container class and folder name are
        // resolved together by the helper.
        string? containerClass = null;
        string? name = null;
        if (folder is not null)
        {
            try
            {
                containerClass = folder.ContainerClass;
            }
            catch
            {
                // ignore
            }

            try
            {
                name = folder.DisplayName;
            }
            catch
            {
                // ignore
            }
        }

        return PstMessageInfoHelper.ResolveKind(fromMessage, containerClass, name);
    }

    private MailItemSummary ToSummaryLight(MessageInfo info, string folderId, FolderInfo? folder = null, string? folderHint = null)
    {
        // A row without an entry id gets a new random id each time it is listed.
        var entryId = info.EntryIdString ?? Guid.NewGuid().ToString("N");
        // Records where the row was listed from, so GetItem can look in that folder first.
        _entryToFolder[entryId] = folderId;
        if (folder is null)
        {
            _folderMap.TryGetValue(folderId, out folder);
        }

        // An explicit hint from the caller takes precedence over one derived from the folder here.
        var kind = ResolveItemKind(info, folder, folderHint ?? KindHintFromFolder(folder));
        var batch = new MailItemSummary
        {
            Id = entryId,
            Kind = kind,
            FolderId = folderId,
            Subject = info.Subject ?? (kind == "Contact" ? "(no name)" : "(no subject)"),
            To = info.DisplayTo ?? "",
            From = PstMessageInfoHelper.GetSenderDisplay(info),
            Date = PstMessageInfoHelper.GetDateIso(info),
            Size = PstMessageInfoHelper.GetMessageSize(info),
            HasAttachment = PstMessageInfoHelper.GuessHasAttachment(info),
        };
        // In large-mailbox mode each listed row is stored. This is the only way the metadata store
        // used by text search gets its content.
        _metadata?.UpsertSummary(folderId, batch);
        return batch;
    }

    public MailItemDetail? GetItem(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return null;
        }

        // Takes the session lock first, then the cache lock. CacheDetail takes only the cache
        // lock.
        lock (_gate)
        {
            lock (_detailCache)
            {
                if (_detailCache.TryGetValue(itemId, out var cached))
                {
                    return cached;
                }
            }

            try
            {
                using MapiMessage? mapi = TryExtractMessage(itemId);
                if (mapi is null)
                {
                    return null;
                }

                LicenseManager.Instance.EnsureLoaded();
                // The kind here comes from the message class alone, so it can differ from the kind
                // shown on the list row, which may come from the folder.
                var kind = PstMessageInfoHelper.ClassifyKind(mapi.MessageClass);

                // If conversion fails, mail stays null and the fields fall back to raw MAPI
                // properties. HTML, headers, raw source and attachments are then empty.
                global::Aspose.Email.MailMessage? mail = null;
                try
                {
                    mail = mapi.ToMailMessage(MailInternational.PstToMailOptions());
                }
                catch
                {
                    mail = null; // fall back to raw MAPI below
                }

                // Disposed on every way out of this block, also when filling the detail throws.
                using var ownedMail = mail;

                var detail = new MailItemDetail
                {
                    Id = itemId,
                    Kind = kind,
                    Subject = FirstNonEmpty(mail?.Subject, mapi.Subject) ?? "",
                    From = FirstNonEmpty(mail?.From?.ToString(), mapi.SenderEmailAddress, mapi.SenderName) ?? "",
                    To = FirstNonEmpty(mail?.To?.ToString(), mapi.DisplayTo) ?? "",
                    Cc = mail?.CC?.ToString() ?? "",
                    Date = mail is not null && mail.Date != default ? mail.Date.ToUniversalTime().ToString("O")
                         : mapi.ClientSubmitTime != default ? mapi.ClientSubmitTime.ToUniversalTime().ToString("O") : "",
                    HtmlBody = mail is not null ? AsposeEvaluationWatermark.Strip(mail.HtmlBody) : "",
                    TextBody = mail is not null ? AsposeEvaluationWatermark.Strip(mail.Body) : mapi.Body ?? "",
                    Headers = mail is not null ? MailPresentation.FormatHeaders(mail) : "",
                    RawSource = mail is not null ? MailPresentation.CaptureRawSource(mail) : "",
                };

                // Resolve cid: inline images so embedded images render in the detail view.
                if (!string.IsNullOrEmpty(detail.HtmlBody) &&
                    MailInlineImageRewriter.NeedsInlineResolution(detail.HtmlBody))
                {
                    try
                    {
                        // Uses both the converted message and the raw MAPI message, because the
                        // converted message may be null at this point.
                        detail.HtmlBody = MailInlineImageRewriter.Resolve(detail.HtmlBody, mail, mapi);
                    }
                    catch
                    {
                        // leave the cid: markup as-is if rewriting fails
                    }
                }

                if (mail is not null)
                {
                    MailPresentation.FillAttachments(detail, mail);
                    MailPresentation.FillStandardProperties(
                        detail,
                        mail,
                        new Dictionary<string, string>
                        {
                            ["messageClass"] = mapi.MessageClass ?? "",
                            ["entryId"] = itemId,
                            ["kind"] = kind,
                            ["source"] = Kind == ExplorerSourceKind.OstFile ? "ost" : "pst",
                        });
                }
                else
                {
                    // Without a converted message, only the four identifying properties are set.
                    detail.Properties["messageClass"] = mapi.MessageClass ?? "";
                    detail.Properties["entryId"] = itemId;
                    detail.Properties["kind"] = kind;
                    detail.Properties["source"] = Kind == ExplorerSourceKind.OstFile ? "ost" : "pst";
                }

                // May rebuild subject, sender and bodies for contacts and calendar items. For
                // other kinds it does nothing.
                EnrichSpecialItemPreview(detail, mapi, kind);

                // A contact or calendar item still without HTML, for example because enrichment
                // failed, gets a card built from the fields gathered so far.
                if (string.IsNullOrWhiteSpace(detail.HtmlBody)
                    && (kind.Equals("Calendar", StringComparison.OrdinalIgnoreCase)
                        || kind.Equals("Contact", StringComparison.OrdinalIgnoreCase)))
                {
                    if (kind.Equals("Calendar", StringComparison.OrdinalIgnoreCase))
                    {
                        ApplyCalendarFallbackFromMapi(detail, mapi);
                    }
                    else
                    {
                        detail.HtmlBody = BuildContactHtml(
                            FirstNonEmpty(detail.Subject, "(no name)") ?? "(no name)",
                            detail.From ?? "",
                            "",
                            "",
                            "");
                        detail.TextBody = StripTags(detail.HtmlBody);
                    }
                }

                // Ensures the preview never comes back fully blank: the subject becomes the text
                // body.
                if (string.IsNullOrWhiteSpace(detail.HtmlBody) && string.IsNullOrWhiteSpace(detail.TextBody))
                {
                    detail.TextBody = detail.Subject;
                }

                // Only successful details are cached. A null result is recomputed on every
                // request.
                CacheDetail(itemId, detail);
                return detail;
            }
            catch (Exception ex)
            {
                // Logs at most the first 24 characters of the id, so long entry ids do not flood
                // the log.
                ExplorerTiming.Log("PST GetItem failed", 0, itemId[..Math.Min(24, itemId.Length)] + "… " + ex.Message);
                return null;
            }
        }
    }

    public AttachmentPayload? GetAttachment(string itemId, int attachmentIndex)
    {
        // A negative index is rejected before the store is touched.
        if (string.IsNullOrWhiteSpace(itemId) || attachmentIndex < 0)
        {
            return null;
        }

        lock (_gate)
        {
            try
            {
                using var mapi = TryExtractMessage(itemId);
                if (mapi is null)
                {
                    return null;
                }

                // Unlike GetItem there is no fallback when conversion fails. Any error other than
                // InvalidOperationException returns null.
                using var mail = mapi.ToMailMessage(MailInternational.PstToMailOptions());
                return MailPresentation.ReadAttachment(mail, attachmentIndex);
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException is passed to the caller unchanged. All other failures
                // become null.
                throw;
            }
            catch
            {
                return null;
            }
        }
    }

    private MapiMessage? TryExtractMessage(string itemId)
    {
        try
        {
            // The direct lookup by entry id is tried first; the folder scans below run only if it
            // throws or returns nothing.
            var direct = _pst.ExtractMessage(itemId);
            if (direct is not null)
            {
                return direct;
            }
        }
        catch
        {
            // fall through to folder scan
        }

        // Next, the folder the row was listed from, if both the id and that folder are known.
        if (_entryToFolder.TryGetValue(itemId, out var folderId) && _folderMap.TryGetValue(folderId, out var folder))
        {
            var found = ExtractFromFolderContents(folder, itemId);
            if (found is not null)
            {
                return found;
            }
        }

        // Finally every known folder's contents are scanned in turn. The cost grows with the
        // number of folders expanded or walked so far.
        foreach (var f in _folderMap.Values)
        {
            var found = ExtractFromFolderContents(f, itemId);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    private MapiMessage? ExtractFromFolderContents(FolderInfo folder, string itemId)
    {
        MessageInfoCollection? contents = null;
        try
        {
            contents = folder.GetContents();
        }
        catch
        {
            contents = null;
        }

        if (contents is null)
        {
            return null;
        }

        foreach (var info in PstCorruptPageGuard.SafeEnumerate(contents, false))
        {
            // Ordinal comparison, so the id must match the stored entry id string exactly, letter
            // case included.
            if (!string.Equals(info.EntryIdString, itemId, StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                // Returns on the first match. A failed extraction ends the search of this folder
                // without trying later rows.
                return _pst.ExtractMessage(info);
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    public void Dispose()
    {
        try
        {
            // Disposal errors are ignored, so the cleanup steps that follow always run.
            _pst.Dispose();
        }
        catch
        {
            // ignore disposal errors
        }

        PersonalStorageOpener.ReleaseTempCopy(_pst);
        _folderMap.Clear();
        _entryToFolder.Clear();
        _detailCache.Clear();
        // The metadata store is closed last, after the in-memory maps are cleared.
        _metadata?.Dispose();
    }

    private void CacheDetail(string id, MailItemDetail detail)
    {
        lock (_detailCache)
        {
            // At the cap, one existing key (the first the dictionary enumerates) is removed before
            // a new id is added. Replacing an id already present does not evict anything.
            if (_detailCache.Count >= SessionOptions.MaxDetailCache && !_detailCache.ContainsKey(id))
            {
                var oldest = _detailCache.Keys.FirstOrDefault();
                if (oldest is not null)
                {
                    _detailCache.Remove(oldest);
                }
            }

            _detailCache[id] = detail;
        }
    }

    private static void EnrichSpecialItemPreview(MailItemDetail detail, MapiMessage mapi, string kind)
    {
        // A contact is rebuilt into a card of name, email, company, title and phone. If the cast
        // or any read throws, the earlier MAPI-based fields stay.
        if (kind.Equals("Contact", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var contact = (MapiContact)mapi.ToMapiMessageItem();
                // Name order: display name, then given name plus surname, then the current
                // subject. Given "Ann" and "Lee" with no display name, the name is "Ann Lee".
                var name = FirstNonEmpty(
                               contact.NameInfo?.DisplayName,
                               JoinName(contact.NameInfo?.GivenName, contact.NameInfo?.Surname),
                               detail.Subject)
                           ?? "(no name)";
                var email = FirstNonEmpty(
                                contact.ElectronicAddresses?.Email1?.EmailAddress,
                                contact.ElectronicAddresses?.DefaultEmailAddress?.EmailAddress,
                                detail.From)
                            ?? "";
                var company = contact.ProfessionalInfo?.CompanyName ?? "";
                var title = contact.ProfessionalInfo?.Title ?? "";
                var phone = FirstNonEmpty(
                                contact.Telephones?.BusinessTelephoneNumber,
                                contact.Telephones?.MobileTelephoneNumber,
                                contact.Telephones?.HomeTelephoneNumber)
                            ?? "";

                // The contact name becomes the subject, so list-style headers show the person. The
                // email replaces From only when one was found.
                detail.Subject = name;
                if (!string.IsNullOrWhiteSpace(email))
                {
                    detail.From = email;
                }

                detail.Properties["displayName"] = name;
                if (!string.IsNullOrWhiteSpace(email))
                {
                    detail.Properties["email"] = email;
                }

                if (!string.IsNullOrWhiteSpace(company))
                {
                    detail.Properties["company"] = company;
                }

                if (!string.IsNullOrWhiteSpace(title))
                {
                    detail.Properties["title"] = title;
                }

                if (!string.IsNullOrWhiteSpace(phone))
                {
                    detail.Properties["phone"] = phone;
                }

                detail.HtmlBody = BuildContactHtml(name, email, company, title, phone);
                detail.TextBody = StripTags(detail.HtmlBody);
            }
            catch
            {
                // keep MAPI-only preview
            }

            // Contacts stop here, so the calendar handling below never runs for them.
            return;
        }

        if (!kind.Equals("Calendar", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // Any failure in the typed calendar conversion falls back to reading raw MAPI
            // properties.
            ApplyCalendarFromMapiCalendar(detail, mapi);
        }
        catch
        {
            // Calendar conversion failed — use raw MAPI props in ApplyCalendarFallbackFromMapi
            ApplyCalendarFallbackFromMapi(detail, mapi);
        }
    }

    private static void ApplyCalendarFromMapiCalendar(MailItemDetail detail, MapiMessage mapi)
    {
        // The cast throws when the item is not a calendar, and the caller's catch then moves to
        // the fallback.
        var cal = (MapiCalendar)mapi.ToMapiMessageItem();
        var subject = FirstNonEmpty(cal.Subject, detail.Subject) ?? "(no subject)";
        var location = cal.Location ?? "";
        var organizer = FirstNonEmpty(mapi.SenderName, mapi.SenderEmailAddress, detail.From) ?? "";

        // Display labels use local time in the short "g" pattern. The stored Date below uses UTC
        // round-trip format.
        var start = cal.StartDate == default ? "" : cal.StartDate.ToLocalTime().ToString("g");
        var end = cal.EndDate == default ? "" : cal.EndDate.ToLocalTime().ToString("g");
        var body = FirstNonEmpty(cal.Body, mapi.Body, detail.TextBody) ?? "";

        detail.Subject = subject;
        if (!string.IsNullOrWhiteSpace(organizer))
        {
            detail.From = organizer;
        }

        if (!string.IsNullOrWhiteSpace(location))
        {
            // For calendar items, the To field carries the location, because the detail has no
            // separate location slot outside Properties.
            detail.To = location;
        }

        if (cal.StartDate != default)
        {
            detail.Date = cal.StartDate.ToUniversalTime().ToString("O");
        }

        // Location and organizer are always written, even when empty. Start and end are written
        // only when known.
        detail.Properties["location"] = location;
        detail.Properties["organizer"] = organizer;
        if (!string.IsNullOrWhiteSpace(start))
        {
            detail.Properties["start"] = start;
        }

        if (!string.IsNullOrWhiteSpace(end))
        {
            detail.Properties["end"] = end;
        }

        detail.HtmlBody = BuildCalendarHtml(subject, location, organizer, start, end, body);
        detail.TextBody = StripTags(detail.HtmlBody);
    }

    private static void ApplyCalendarFallbackFromMapi(MailItemDetail detail, MapiMessage mapi)
    {
        // Same output as the typed path, but every value is read from raw properties, each with
        // its own fallback.
        var subject = FirstNonEmpty(mapi.Subject, detail.Subject) ?? "(no subject)";
        var organizer = FirstNonEmpty(mapi.SenderName, mapi.SenderEmailAddress, detail.From) ?? "";

        // A location already stored in Properties by an earlier step is the last resort.
        var location = FirstNonEmpty(
            TryMapiString(mapi, MapiPropertyTag.PR_LOCATION),
            TryMapiString(mapi, KnownPropertyList.Location),
            detail.Properties.TryGetValue("location", out var locProp) ? locProp : null) ?? "";

        // Tries the appointment start, then the generic start date, then the common start. The
        // first that reads as a real date is used.
        var start = TryMapiDate(mapi, KnownPropertyList.AppointmentStartWhole)
                    ?? TryMapiDate(mapi, MapiPropertyTag.PR_START_DATE)
                    ?? TryMapiDate(mapi, KnownPropertyList.CommonStart);
        var end = TryMapiDate(mapi, KnownPropertyList.AppointmentEndWhole)
                  ?? TryMapiDate(mapi, MapiPropertyTag.PR_END_DATE)
                  ?? TryMapiDate(mapi, KnownPropertyList.CommonEnd);

        // A missing or default date gives an empty label, which hides the "When" row if both
        // labels are empty.
        var startLabel = start is null || start == default ? "" : start.Value.ToLocalTime().ToString("g");
        var endLabel = end is null || end == default ? "" : end.Value.ToLocalTime().ToString("g");

        // The card encodes the body as text, so an HTML body is used only with its tags stripped.
        var body = FirstNonEmpty(
            mapi.Body,
            WebUtility.HtmlDecode(StripTags(mapi.BodyHtml)),
            detail.TextBody) ?? "";

        detail.Subject = subject;
        if (!string.IsNullOrWhiteSpace(organizer))
        {
            detail.From = organizer;
        }

        if (!string.IsNullOrWhiteSpace(location))
        {
            detail.To = location;
        }

        if (start is not null && start != default)
        {
            detail.Date = start.Value.ToUniversalTime().ToString("O");
        }

        detail.Properties["location"] = location;
        detail.Properties["organizer"] = organizer;
        if (!string.IsNullOrWhiteSpace(startLabel))
        {
            detail.Properties["start"] = startLabel;
        }

        if (!string.IsNullOrWhiteSpace(endLabel))
        {
            detail.Properties["end"] = endLabel;
        }

        detail.HtmlBody = BuildCalendarHtml(subject, location, organizer, startLabel, endLabel, body);
        detail.TextBody = StripTags(detail.HtmlBody);
    }

    private static string? TryMapiString(MapiMessage mapi, long propertyTag)
    {
        try
        {
            // A read that throws is treated as an absent property, so one damaged property cannot
            // stop the fallback chain.
            return mapi.TryGetPropertyString(propertyTag);
        }
        catch
        {
            return null;
        }
    }

    private static string? TryMapiString(MapiMessage mapi, global::Aspose.Email.Mapi.PropertyDescriptor propertyDescriptor)
    {
        try
        {
            return mapi.GetProperty(propertyDescriptor)?.GetString();
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? TryMapiDate(MapiMessage mapi, long propertyTag)
    {
        try
        {
            DateTime date = default;
            // A date that reads as default counts as missing, the same as a failed read.
            if (mapi.TryGetPropertyDateTime(propertyTag, ref date) && date != default)
            {
                return date;
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    private static DateTime? TryMapiDate(MapiMessage mapi, global::Aspose.Email.Mapi.PropertyDescriptor propertyDescriptor)
    {
        try
        {
            var prop = mapi.GetProperty(propertyDescriptor);
            if (prop is null)
            {
                return null;
            }

            var date = prop.GetDateTime();
            // The same default-means-missing rule as the tag overload, so both overloads can be
            // chained with ??.
            return date == default ? null : date;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every value passes through Html, so names and addresses containing markup characters are
    /// shown as text. Blank fields add no row.
    /// </summary>
    private static string BuildContactHtml(string name, string email, string company, string title, string phone)
    {
        var sb = new StringBuilder();
        sb.Append("<div style=\"font-family:Segoe UI,sans-serif;font-size:13px;line-height:1.5;padding:4px\">");
        sb.Append("<div style=\"font-size:18px;font-weight:600;margin-bottom:10px\">").Append(Html(name)).Append("</div>");
        AppendHtmlRow(sb, "Email", email);
        AppendHtmlRow(sb, "Company", company);
        AppendHtmlRow(sb, "Title", title);
        AppendHtmlRow(sb, "Phone", phone);
        sb.Append("</div>");

        return sb.ToString();
    }

    private static string BuildCalendarHtml(string subject, string location, string organizer, string start, string end, string body)
    {
        var sb = new StringBuilder();
        sb.Append("<div style=\"font-family:Segoe UI,sans-serif;font-size:13px;line-height:1.5;padding:4px\">");
        sb.Append("<div style=\"font-size:18px;font-weight:600;margin-bottom:10px\">").Append(Html(subject)).Append("</div>");
        // With both labels the row reads "start – end". With only a start it shows the start. With
        // only an end the trimmed value is "– end". With neither, the row is skipped.
        AppendHtmlRow(sb, "When", string.IsNullOrWhiteSpace(end) ? start : $"{start} – {end}");
        AppendHtmlRow(sb, "Location", location);
        AppendHtmlRow(sb, "Organizer", organizer);
        if (!string.IsNullOrWhiteSpace(body))
        {
            // The body is encoded and shown with pre-wrap, so its line breaks are kept without
            // being turned into markup.
            sb.Append("<div style=\"margin-top:12px;padding-top:10px;border-top:1px solid #e5e7eb;white-space:pre-wrap\">")
              .Append(Html(body))
              .Append("</div>");
        }

        sb.Append("</div>");

        return sb.ToString();
    }

    private static void AppendHtmlRow(StringBuilder sb, string label, string value)
    {
        // Blank or whitespace values produce no row. Non-blank values are trimmed before encoding.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        sb.Append("<div style=\"margin:4px 0\"><span style=\"color:#64748b;display:inline-block;min-width:88px\">")
          .Append(Html(label))
          .Append("</span> ")
          .Append(Html(value.Trim()))
          .Append("</div>");
    }

    /// <summary>
    /// Null is encoded as an empty string, so callers can pass possibly-missing values directly.
    /// </summary>
    private static string Html(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static string StripTags(string? html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return "";
        }

        // Each tag becomes a space and the ends are trimmed: "<b>Hi</b>" gives "Hi". Entities are
        // not decoded, so "&amp;" stays as written.
        return Regex.Replace(html, "<[^>]+>", " ").Trim();
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        // Returns the first value that is not null or whitespace, trimmed. FirstNonEmpty(" ", " a
        // ") gives "a", and all-blank input gives null.
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                return v.Trim();
            }
        }

        return null;
    }

    private static string? JoinName(params string?[] parts)
    {
        // Joins the non-blank parts with single spaces. Given (" Ann", null) it returns "Ann", and
        // all-blank parts give null.
        var joined = string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!.Trim()));
        return string.IsNullOrWhiteSpace(joined) ? null : joined;
    }

    private void BuildShallowRoot()
    {
        FolderInfo? rootFolder = null;
        try
        {
            rootFolder = _pst.RootFolder;
        }
        catch (Exception ex)
        {
            // When the root cannot be read, a minimal root is used. Damage is marked after
            // BuildMinimalRoot, which also sets it.
            ExplorerTiming.Log("RootFolder access failed", 0, ex.Message);
            BuildMinimalRoot();
            OpenedWithDamage = true;
            return;
        }

        if (rootFolder is null)
        {
            BuildMinimalRoot();
            return;
        }

        _rootNode = new FolderNode
        {
            Id = "root",
            Name = System.IO.Path.GetFileName(Path),
            ParentId = null,
            MessageCount = 0,
            HasChildren = false,
        };
        _folderMap["root"] = rootFolder;
        _rootNode.MessageCount = 0;

        FolderInfoCollection? subfolders = null;
        try
        {
            subfolders = rootFolder.GetSubFolders();
        }
        catch (Exception ex)
        {
            ExplorerTiming.Log("Root GetSubFolders failed", 0, ex.Message);
            OpenedWithDamage = true;
            subfolders = null;
        }

        if (subfolders is not null)
        {
            var index = 0;
            foreach (var sub in PstCorruptPageGuard.SafeEnumerate(subfolders))
            {
                try
                {
                    // Children get ids by enumeration position, "root/0", "root/1" and so on. The
                    // index goes up only when a stub is created, so a skipped child does not leave
                    // a gap.
                    _rootNode.Children.Add(CreateStubNode(sub, "root", $"root/{index++}"));
                }
                catch (Exception ex)
                {
                    OpenedWithDamage = true;
                    ExplorerTiming.Log("Skip damaged root child", 0, ex.Message);
                }
            }
        }

        // Set from the children actually created, so a root whose children all failed shows as a
        // leaf.
        _rootNode.HasChildren = _rootNode.Children.Count > 0;

        // Marks the root as expanded, so EnsureChildrenLoaded does not read its children a second
        // time.
        _loadedChildParents.Add("root");
    }

    private void BuildMinimalRoot()
    {
        OpenedWithDamage = true;
        _rootNode = new FolderNode
        {
            Id = "root",
            Name = System.IO.Path.GetFileName(Path) + " (partial)",
            ParentId = null,
            MessageCount = 0,
            HasChildren = false,
        };

        try
        {
            // The root folder is still registered when it can be read, so item listing on "root"
            // can work even though the tree shows no children.
            _folderMap["root"] = _pst.RootFolder;
        }
        catch
        {
            // ignore
        }

        // The partial root counts as expanded, so its missing children are never retried.
        _loadedChildParents.Add("root");
    }

    private FolderNode CreateStubNode(FolderInfo folder, string parentId, string id)
    {
        string? containerClass = null;
        try
        {
            containerClass = folder.ContainerClass;
        }
        catch
        {
            containerClass = null;
        }

        // A blank or unreadable display name is shown as "Folder". An unreadable name also marks
        // the store as damaged.
        var name = "Folder";
        try
        {
            var displayName = folder.DisplayName;
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                name = displayName;
            }
        }
        catch
        {
            OpenedWithDamage = true;
        }

        // Registering here is what makes the new id usable by ListItems, EnsureChildrenLoaded and
        // TryExtractMessage.
        _folderMap[id] = folder;
        return new FolderNode
        {
            Id = id,
            Name = name,
            ParentId = parentId,
            MessageCount = 0,
            HasChildren = true,
            ContainerClass = containerClass,
        };
    }

    private void EnsureChildrenLoaded(string parentId)
    {
        // Each parent is expanded at most once per session, whether the expansion succeeded or
        // failed.
        if (!_shallowTree || _loadedChildParents.Contains(parentId))
        {
            return;
        }

        if (!_folderMap.TryGetValue(parentId, out var parentFolder))
        {
            return;
        }

        // Children can only be attached to a node already in the tree. An id known only from a
        // subtree walk is left unexpanded.
        var node = FindNode(_rootNode, parentId);
        if (node is null)
        {
            return;
        }

        var sw = Stopwatch.StartNew();
        try
        {
            // Cleared first, so a partial failure cannot leave duplicate children next to older
            // stubs.
            node.Children.Clear();

            FolderInfoCollection? subfolders = null;
            try
            {
                subfolders = parentFolder.GetSubFolders();
            }
            catch (Exception ex)
            {
                OpenedWithDamage = true;
                ExplorerTiming.Log("GetSubFolders soft-fail", 0, ex.Message);
                subfolders = null;
            }

            if (subfolders is not null)
            {
                var childIndex = 0;
                foreach (var sub in PstCorruptPageGuard.SafeEnumerate(subfolders))
                {
                    try
                    {
                        // Child ids extend the parent id by position: expanding "root/2" yields
                        // "root/2/0", "root/2/1" and so on.
                        node.Children.Add(CreateStubNode(sub, parentId, $"{parentId}/{childIndex++}"));
                    }
                    catch (Exception ex)
                    {
                        OpenedWithDamage = true;
                        ExplorerTiming.Log("Skip damaged child folder", 0, ex.Message);
                    }
                }
            }

            node.HasChildren = node.Children.Count > 0;
            try
            {
                // The node's message count is filled in only when the node is expanded. Unexpanded
                // stubs keep 0.
                node.MessageCount = TryGetFolderCount(parentFolder);
            }
            catch
            {
                node.MessageCount = 0;
            }
        }
        catch (Exception ex)
        {
            OpenedWithDamage = true;
            ExplorerTiming.Log("EnsureChildrenLoaded soft-fail", sw.ElapsedMilliseconds, ex.Message);
            node.HasChildren = node.Children.Count > 0;
        }

        // Recorded even after a failure, so a damaged folder is not read again on every request.
        _loadedChildParents.Add(parentId);
        ExplorerTiming.Log("Expand folder", sw.ElapsedMilliseconds, parentId);
    }

    private static bool FolderHasSubfolders(FolderInfo folder)
    {
        try
        {
            var subs = folder.GetSubFolders();
            // A subfolder read that fails counts as having no subfolders.
            return subs is not null && subs.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Subtree totals keyed by folder entry id, filled by TryGetSubtreeMessageCount and kept for
    /// the session.
    /// </summary>
    private readonly Dictionary<string, int> _subtreeCountCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-folder counts keyed by folder entry id. Folders without an entry id are never cached.
    /// </summary>
    private readonly Dictionary<string, int> _folderCountCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Positional ids of parents whose children have been read. It covers failed expansions as
    /// well.
    /// </summary>
    private readonly HashSet<string> _loadedChildParents = new(StringComparer.Ordinal);

    /// <summary>
    /// Guard checked by EnsureChildrenLoaded. Only while it is true does that method expand nodes.
    /// </summary>
    private readonly bool _shallowTree = true;

    /// <summary>Analyze-only — counts every PST folder/message once per session (never on open).</summary>
    private static void CountPstStorage(FolderInfo folder, ref int folders, ref int messages)
    {
        // The starting folder counts too, so a store with only a root and two subfolders reports 3
        // folders.
        folders++;
        try
        {
            // A folder whose count cannot be read adds no messages, but its subfolders are still
            // counted.
            messages += Math.Max(0, folder.ContentCount);
        }
        catch
        {
            // some PST folders do not expose ContentCount reliably
        }

        FolderInfoCollection? subs = null;
        try
        {
            subs = folder.GetSubFolders();
        }
        catch
        {
            subs = null;
        }

        if (subs is null)
        {
            return;
        }

        // Damaged entries in the subfolder list are passed over by SafeEnumerate, so one bad child
        // does not end the count.
        foreach (var sub in PstCorruptPageGuard.SafeEnumerate(subs))
        {
            CountPstStorage(sub, ref folders, ref messages);
        }
    }

    private int TryGetFolderCount(FolderInfo folder)
    {
        string entryId;
        try
        {
            entryId = folder.EntryIdString ?? "";
        }
        catch
        {
            entryId = "";
        }

        // The cache is checked before any content read, so repeated listings of the same folder
        // read its count once.
        if (!string.IsNullOrEmpty(entryId) && _folderCountCache.TryGetValue(entryId, out var cached))
        {
            return cached;
        }

        var count = 0;
        try
        {
            count = Math.Max(0, folder.ContentCount);
        }
        catch
        {
            count = 0;
        }

        // A zero count is checked by reading the contents, but only in leaf folders. For a
        // container with subfolders, zero is taken as the true count of its own items.
        if (count == 0 && !FolderHasSubfolders(folder))
        {
            try
            {
                var contents = folder.GetContents();
                if (contents is not null)
                {
                    try
                    {
                        // If Count throws, the rows are counted one by one. A 40-row folder whose
                        // Count fails still reports 40, less any rows skipped as damaged.
                        count = Math.Max(0, contents.Count);
                    }
                    catch
                    {
                        count = 0;
                        foreach (var _ in PstCorruptPageGuard.SafeEnumerate(contents, false))
                        {
                            count++;
                        }
                    }
                }
            }
            catch
            {
                count = 0;
            }
        }

        if (!string.IsNullOrEmpty(entryId))
        {
            _folderCountCache[entryId] = count;
        }

        return count;
    }

    /// <summary>Sum of folder message counts across this folder and all descendants (stub children).</summary>
    private int TryGetSubtreeMessageCount(FolderInfo folder)
    {
        string entryId;
        try
        {
            entryId = folder.EntryIdString ?? "";
        }
        catch
        {
            entryId = "";
        }

        if (!string.IsNullOrEmpty(entryId) && _subtreeCountCache.TryGetValue(entryId, out var cachedSubtree))
        {
            return cachedSubtree;
        }

        // Own count plus the recursive totals of every subfolder from storage, not from the loaded
        // tree. A folder with 0 own items and subfolders of 10 and 15 gives 25.
        var total = TryGetFolderCount(folder);
        if (total < 0)
        {
            total = 0;
        }

        FolderInfoCollection? subs = null;
        try
        {
            subs = folder.GetSubFolders();
        }
        catch
        {
            subs = null;
        }

        if (subs is not null)
        {
            foreach (var sub in PstCorruptPageGuard.SafeEnumerate(subs))
            {
                total += TryGetSubtreeMessageCount(sub);
            }
        }

        if (!string.IsNullOrEmpty(entryId))
        {
            // Cached per entry id, so a later call on any ancestor reuses this subtree's total
            // instead of walking it again.
            _subtreeCountCache[entryId] = total;
        }

        return total;
    }

    private static FolderNode? FindNode(FolderNode? root, string id)
    {
        if (root is null)
        {
            return null;
        }

        // Ids match without regard to letter case, and the search is depth-first over loaded nodes
        // only.
        if (root.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
        {
            return root;
        }

        foreach (var child in root.Children)
        {
            var found = FindNode(child, id);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Copies the tree down to the given depth: depth 1 returns copies of the children with empty
    /// child lists, and depth 2 also copies their children.
    /// </summary>
    private static List<FolderNode> SliceChildren(FolderNode node, int depth)
    {
        var result = new List<FolderNode>();
        foreach (var child in node.Children)
        {
            if (depth <= 1)
            {
                result.Add(CloneShallow(child));
                continue;
            }

            var clone = CloneShallow(child);
            clone.Children = SliceChildren(child, depth - 1);
            result.Add(clone);
        }

        return result;
    }

    /// <summary>
    /// Copies the node's fields with a new, empty child list, so changes to the copy never reach
    /// the shared tree.
    /// </summary>
    private static FolderNode CloneShallow(FolderNode n) => new()
    {
        Id = n.Id,
        Name = n.Name,
        ParentId = n.ParentId,
        MessageCount = n.MessageCount,
        HasChildren = n.HasChildren,
        ContainerClass = n.ContainerClass,
        Children = new List<FolderNode>(),
    };
}
