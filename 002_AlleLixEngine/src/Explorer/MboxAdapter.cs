/*
 * Presents a single mailbox path, either a file or a directory holding mailbox stores, as a folder
 * tree of email rows, and builds the message list lazily. The constructor finds the source files
 * once and builds the FolderNode tree with message-count badges. ListItems and SearchItems index
 * only as many messages of the chosen source as the requested page needs, or the whole source when
 * a search or attachment filter is given. Each indexed row keeps its source path and ordinal, so
 * GetItem and GetAttachment re-read that source up to the target message instead of holding
 * decoded mail in memory. Most access to the shared lists and dictionaries goes through one lock
 * object, and Dispose clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using AlleLix.Engine.Converters.Core;
using AlleLix.Engine.Mbox;

namespace AlleLix.Engine.Explorer;

/// <summary>MBOX/MBX preview: streaming block scan with lazy, paged indexing.</summary>
public sealed class MboxAdapter : ISourceAdapter
{
    /// <summary>
    /// Cap on discovered mailbox inputs: DiscoverSources keeps only the first 2500 in enumeration
    /// order and adds a warning that gives the full count found.
    /// </summary>
    private const int MaxMailboxFiles = 2500;
    /// <summary>
    /// Upper bound on _detailCache entries: once it is reached, CacheDetail removes one existing
    /// key before it adds a new id.
    /// </summary>
    private const int MaxCachedDetails = 3000;
    /// <summary>Keep first connect fast; grow index when UI pages forward.</summary>
    private const int InitialLazyMessages = 200;
    /// <summary>
    /// Summaries of every message read so far, from all sources, in read order. Each source's rows
    /// are appended in ascending ordinal because indexing resumes from the count already loaded for
    /// that source.
    /// </summary>
    private readonly List<IndexedMessage> _index = new();
    /// <summary>
    /// Maps a folder id to its node. The "root" entry is added during construction, and its
    /// Children form the tree that ListFolders hands out.
    /// </summary>
    private readonly Dictionary<string, FolderNode> _folders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a folder id to the mailbox path it reads from. A .sbd parent node gets an entry only
    /// when its path exists, so EnsureFolderIndexed does nothing for the others.
    /// </summary>
    private readonly Dictionary<string, string> _folderToSource = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sources read to the end: EnsureSourceIndexed never reads these again.
    /// </summary>
    private readonly HashSet<string> _indexedSources = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-source detection result, created in DiscoverSources or on demand by GetMailboxAnalysis.
    /// IndexOneSource updates its Recovered, Skipped and Complete fields, which drive display
    /// totals and the Properties tab.
    /// </summary>
    private readonly Dictionary<string, MailboxAnalysis> _mailboxAnalysis = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built message details keyed by item id, compared ordinally to match the upper-case hex ids.
    /// </summary>
    private readonly Dictionary<string, MailItemDetail> _detailCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Paths that Analyze sums bytes over and counts for its Valid and Ready flags. This includes
    /// .sbd parent mailboxes added by TryResolveSbdParentFolderId.
    /// </summary>
    private readonly List<string> _sources = new();
    /// <summary>
    /// Messages gathered during discovery and indexing. ComputeAnalysis copies them, so the list is
    /// never handed out directly.
    /// </summary>
    private readonly List<string> _warnings = new();
    /// <summary>
    /// Guards the index, the caches and the analysis records. Indexing in ListItems runs while
    /// holding it, but the mailbox reads in GetItem and GetAttachment run outside it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Replaced on every Analyze call with what LargeMailboxHelper.Detect returns for the current
    /// byte, message and folder counts.
    /// </summary>
    public ExplorerSessionOptions SessionOptions { get; private set; } = new();

    public MboxAdapter(string path)
    {
        // Accepts either an existing file or an existing directory; anything else fails before any
        // state is built.
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("path is required", nameof(path));
        if (!File.Exists(path) && !Directory.Exists(path))
            throw new FileNotFoundException("MBOX/MBX path not found", path);

        Kind = ExplorerSourceKind.MboxFiles;
        Path = path;
        // A fresh GUID for each adapter, written as 32 hex digits with no dashes ("N" format).
        SessionId = Guid.NewGuid().ToString("N");
        // Builds the folder tree and source maps up front, so ListFolders works before any message
        // is indexed.
        DiscoverSources();
    }

    public string SessionId { get; }

    public ExplorerSourceKind Kind { get; }

    public string Path { get; }

    public SourceAnalysis Analyze()
    {
        // Computed under the lock from whatever has been indexed so far, so repeated calls can
        // report growing counts.
        lock (_gate) return ComputeAnalysis();
    }

    /// <summary>
    /// Returns only the root node, whatever parentId and depth are; callers walk the rest through
    /// its Children. It reads _folders without taking the lock.
    /// </summary>
    public IReadOnlyList<FolderNode> ListFolders(string? parentId = null, int depth = 0)
    {
        if (_folders.TryGetValue("root", out var root))
            return new[] { root };
        return Array.Empty<FolderNode>();
    }

    /// <summary>
    /// Returns one page of email summaries. With no query or attachment filter, EnsureFolderIndexed
    /// loads at least offset+limit rows (and never fewer than 200), and GetDisplayTotal supplies
    /// Total. With either filter, the source is indexed in full and Total is the filtered count.
    /// For example, offset 400 and limit 50 with no query require 450 rows.
    /// </summary>
    public ItemPage ListItems(string folderId, int offset, int limit,
        string? query, bool? hasAttachment = null, string? kind = null)
    {
        // A limit of zero or less falls back to 200, and a negative offset is clamped to zero.
        if (limit <= 0) limit = InitialLazyMessages;
        if (offset < 0) offset = 0;

        // Mailbox sources hold email rows only.
        // Contact/calendar kind browsing must show an empty folder — never scan emails.
        if (!KindAllowsEmailOnly(kind))
            return new ItemPage { Offset = offset, Limit = limit, Total = 0 };

        lock (_gate)
        {
            // An attachment filter of true or false counts as a search, just like a non-blank
            // query.
            var needsSearch = !string.IsNullOrWhiteSpace(query) || hasAttachment.HasValue;
            // Filter/search: load full MBOX so totals and results are correct.
            // Plain folder page (no search): load just enough for this page.
            var required = needsSearch ? int.MaxValue : Math.Max(InitialLazyMessages, offset + limit);
            // Indexing runs while the lock is held, so a first search over a large source blocks
            // other callers until the whole source has been read.
            EnsureFolderIndexed(folderId, required);

            // For "root", "all" or a blank id no folder filter is applied, so rows from every
            // source indexed so far are returned, not just the rows EnsureFolderIndexed just
            // loaded.
            IEnumerable<IndexedMessage> q = _index;
            if (!string.IsNullOrWhiteSpace(folderId) &&
                !folderId.Equals("root", StringComparison.OrdinalIgnoreCase) &&
                !folderId.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                q = q.Where(m => m.Summary.FolderId.Equals(folderId, StringComparison.OrdinalIgnoreCase));
            }
            if (hasAttachment == true)
                q = q.Where(m => m.Summary.HasAttachment);
            else if (hasAttachment == false)
                q = q.Where(m => !m.Summary.HasAttachment);
            if (!string.IsNullOrWhiteSpace(query))
            {
                // The trimmed needle is matched case-insensitively as a substring of subject,
                // sender or recipients; body text is not searched.
                var needle = query.Trim();
                q = q.Where(m =>
                    (m.Summary.Subject?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (m.Summary.From?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (m.Summary.To?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            if (!needsSearch)
            {
                // Counts the loaded rows in this folder, not the whole mailbox; GetDisplayTotal
                // may replace this with the exact count or add one so the pager offers another
                // page.
                var loaded = q.Count();
                var total = GetDisplayTotal(folderId, loaded);
                return new ItemPage
                {
                    Items = q.Skip(offset).Take(limit).Select(m => m.Summary).ToList(),
                    Offset = offset,
                    Limit = limit,
                    Total = total
                };
            }

            // Materialized once, so the page and Total come from the same pass over the index.
            var filtered = q.ToList();
            return new ItemPage
            {
                Items = filtered.Skip(offset).Take(limit).Select(m => m.Summary).ToList(),
                Offset = offset,
                Limit = limit,
                Total = filtered.Count
            };
        }
    }

    /// <summary>
    /// Same behaviour as ListItems, including the full read of the source whenever a query or
    /// attachment filter is given.
    /// </summary>
    public ItemPage SearchItems(string folderId, int offset, int limit,
        string? query, bool? hasAttachment = null, string? kind = null) =>
        ListItems(folderId, offset, limit, query, hasAttachment, kind);

    /// <summary>
    /// Mailbox rows are emails only — calendar/contact kinds must stay empty.
    /// </summary>
    private static bool KindAllowsEmailOnly(string? kind)
    {
        // A blank kind or "all" allows email. The five contact and calendar spellings below are
        // rejected case-insensitively, and any other value, unknown ones included, is allowed.
        if (string.IsNullOrWhiteSpace(kind))
            return true;
        var k = kind.Trim();
        if (k.Equals("all", StringComparison.OrdinalIgnoreCase))
            return true;
        if (k.Equals("contact", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("contacts", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("calendar", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("appointment", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("appointments", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    /// <summary>
    /// Returns the cached detail when there is one. Otherwise it finds the row by exact id,
    /// re-reads its source outside the lock, and builds the detail from the first message at or
    /// past the stored ordinal. An unknown id gives null, and a read failure becomes an
    /// InvalidOperationException that names the 1-based message number.
    /// </summary>
    public MailItemDetail? GetItem(string itemId)
    {
        IndexedMessage? hit;
        lock (_gate)
        {
            if (_detailCache.TryGetValue(itemId, out var cached))
                return cached;
            hit = _index.FirstOrDefault(m => m.Summary.Id.Equals(itemId, StringComparison.Ordinal));
        }
        if (hit is null) return null;

        try
        {
            MailItemDetail? detail = null;
            MailboxReadPipeline.ReadMailMessages(hit.SourcePath, (mail, msgIndex) =>
            {
                // Returning true keeps the scan moving past earlier messages; false is returned
                // once the target has been converted.
                if (msgIndex < hit.MessageIndex)
                    return true;
                detail = ToExplorerDetail(itemId, mail, hit.SourcePath, hit.MessageIndex);
                return false;
            });
            // The lock is taken again only to store the result; if two calls for the same id both
            // miss the cache, both read the file and the later one overwrites the entry.
            if (detail is not null)
                lock (_gate) { CacheDetail(itemId, detail); }
            return detail;
        }
        catch (Exception ex)
        {
            // For example, MessageIndex 4 in inbox.mbox gives "Failed reading message 5 from
            // inbox.mbox: …".
            throw new InvalidOperationException(
                $"Failed reading message {hit.MessageIndex + 1} from {System.IO.Path.GetFileName(hit.SourcePath)}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Extract one attachment by index. Re-parses the target message
    /// from the source mailbox instead of keeping decoded attachments in memory.
    /// </summary>
    public AttachmentPayload? GetAttachment(string itemId, int attachmentIndex)
    {
        // No detail cache is consulted here: every call re-reads the source up to the target
        // message.
        IndexedMessage? hit;
        lock (_gate)
        {
            hit = _index.FirstOrDefault(m => m.Summary.Id.Equals(itemId, StringComparison.Ordinal));
        }
        if (hit is null)
            return null;

        try
        {
            AttachmentPayload? payload = null;
            MailboxReadPipeline.ReadMailMessages(hit.SourcePath, (mail, msgIndex) =>
            {
                if (msgIndex < hit.MessageIndex)
                    return true;
                payload = MailPresentation.ReadAttachment(mail, attachmentIndex);
                return false;
            });
            return payload;
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException reaches the caller unchanged; any other failure during
            // the read returns null, the same result as an unknown id.
            throw;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        // After this runs, the index is empty and there is no root folder, so ListFolders returns
        // an empty list and root paging indexes nothing.
        lock (_gate)
        {
            _index.Clear();
            _folders.Clear();
            _folderToSource.Clear();
            _indexedSources.Clear();
            _mailboxAnalysis.Clear();
            _detailCache.Clear();
            _sources.Clear();
            _warnings.Clear();
        }
    }

    /// <summary>
    /// Builds the folder tree once from the enumerated inputs. A source becomes the root itself
    /// (when it is the given path, or the only readable store of the given directory), a child of a
    /// .sbd parent mailbox, or a direct child of root. Badges come from the exact count in the
    /// analysis, or from a quick count when there is only one source; root is then summed from its
    /// children.
    /// </summary>
    private void DiscoverSources()
    {
        var root = new FolderNode
        {
            Id = "root",
            Name = RootDisplayName(Path),
            ParentId = null
        };
        _folders["root"] = root;

        var all = EnumerateMailboxInputs(Path).ToList();
        // Over the cap, the sources after the first 2500 get no folder node and are never indexed.
        if (all.Count > MaxMailboxFiles)
        {
            _warnings.Add($"Found {all.Count} mailbox files; listing first {MaxMailboxFiles}.");
            all = all.Take(MaxMailboxFiles).ToList();
        }
        if (all.Count == 0)
            _warnings.Add("No mailbox stores found (RFC MBOX, Thunderbird, Apple Mail packages, Maildir, or .mbx).");

        var pathToFolderId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in all)
        {
            _sources.Add(f);
            // Analysis is stored for every source. Unsupported proprietary formats still get a
            // folder node after their warning.
            var info = MailboxDetector.Analyze(f);
            _mailboxAnalysis[f] = info;
            var kind = info.Kind;
            if (MailboxDetector.IsUnsupportedProprietary(kind))
            {
                var reason = MailboxDetector.UnsupportedUserMessage(kind)
                    ?? (MailboxDetector.Describe(kind) + " cannot be previewed as MBOX.");
                _warnings.Add(System.IO.Path.GetFileName(f) + ": " + reason);
            }

            // Root row must have exact message count when the root IS the store.
            if ((File.Exists(Path) || Directory.Exists(Path)) &&
                string.Equals(f, Path, StringComparison.OrdinalIgnoreCase))
            {
                // The store is mapped to the "root" id itself, so paging root reads this file
                // directly and no child node is created.
                _folderToSource["root"] = f;
                root.MessageCount = MailboxQuickCounter.Count(f);
                continue;
            }
            // A directory that resolves to exactly one readable store is shown as that store at
            // root, again without a child row.
            if (Directory.Exists(Path) &&
                string.Equals(
                    MailboxStoreEnumerator.ResolveReadablePath(Path), f, StringComparison.OrdinalIgnoreCase) &&
                all.Count == 1)
            {
                _folderToSource["root"] = f;
                root.MessageCount = MailboxQuickCounter.Count(f);
                continue;
            }

            var fid = FolderIdForSource(f);
            // With no exact count, a quick count is taken only when there is at most one source;
            // otherwise the badge starts at zero, and EnsureSourceIndexed raises it as rows load.
            var badge = info.ExactMessageCount ?? 0;
            if (badge == 0 && all.Count <= 1)
                badge = MailboxQuickCounter.Count(f);
            // A path already in pathToFolderId was created earlier, for example as a .sbd parent.
            // That node is reused and keeps the larger of its stored count and this badge, so no
            // duplicate child is made.
            if (pathToFolderId.TryGetValue(f, out var existingFid) && _folders.TryGetValue(existingFid, out var existingFolder))
            {
                _folderToSource[existingFid] = f;
                existingFolder.MessageCount = Math.Max(existingFolder.MessageCount, badge);
                continue;
            }

            var displayName = DisplayNameForSource(f, kind);
            // Resolving the parent may insert a new parent node under root before this node is
            // attached.
            var parentFid = TryResolveSbdParentFolderId(f, all, pathToFolderId, root);
            var parent = parentFid != null && _folders.TryGetValue(parentFid, out var ph)
                ? ph
                : root;
            // Nested under a parent mailbox: show the plain file name.
            if (parent != root)
                displayName = System.IO.Path.GetFileName(f.TrimEnd('\\', '/'));

            var node = new FolderNode
            {
                Id = fid,
                Name = displayName,
                ParentId = parent.Id,
                MessageCount = badge,
                HasChildren = false
            };
            // Setting HasChildren here keeps the parent expandable even before
            // RecalcRootMessageCount runs.
            parent.Children.Add(node);
            parent.HasChildren = true;
            _folders[fid] = node;
            _folderToSource[fid] = f;
            pathToFolderId[f] = fid;
        }

        // Badges are rolled up only after every source has been placed, so .sbd parents include
        // all their children.
        RecalcRootMessageCount(root);
    }

    private static string FolderIdForSource(string source)
    {
        return SelectionFilter.FolderIdForMailboxSource(source);
    }

    /// <summary>
    /// Appends a format tag to the file or directory name. For example, an Apple Mail package named
    /// "Inbox" becomes "Inbox (Apple Mail)", while "Inbox.mbox" keeps its name; a Maildir source
    /// always gets " (Maildir)". An empty name becomes "mailbox".
    /// </summary>
    private static string DisplayNameForSource(string source, MailboxKind kind)
    {
        var name = File.Exists(source)
            ? System.IO.Path.GetFileName(source)
            : System.IO.Path.GetFileName(source.TrimEnd('\\', '/'));
        if (string.IsNullOrWhiteSpace(name))
            name = "mailbox";
        if (kind == MailboxKind.AppleMailPackage && !name.EndsWith(".mbox", StringComparison.OrdinalIgnoreCase))
            return name + " (Apple Mail)";
        if (kind == MailboxKind.LooseEmlFolder && Directory.Exists(source))
            return name + " (EML/EMLX)";
        if (kind == MailboxKind.MaildirRoot)
            return name + " (Maildir)";
        return name;
    }

    /// <summary>Mailboxes inside &lt;stem&gt;.sbd → folder id of the &lt;stem&gt; parent mailbox.</summary>
    private string? TryResolveSbdParentFolderId(
        string source,
        List<string> allSources,
        Dictionary<string, string> pathToFolderId,
        FolderNode root)
    {
        // For example, a source at Local Folders/Inbox.sbd/Work sits in the directory Inbox.sbd,
        // which gives the stem Inbox. The parent is then looked for as Local Folders/Inbox, then
        // Inbox.mbox, then Inbox.mbx.
        try
        {
            var mailFolderDir = System.IO.Path.GetDirectoryName(source);
            if (string.IsNullOrEmpty(mailFolderDir))
                return null;
            var mailFolderName = System.IO.Path.GetFileName(mailFolderDir.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(mailFolderName) ||
                !mailFolderName.EndsWith(".sbd", StringComparison.OrdinalIgnoreCase))
                return null;

            // [..^4] drops the four characters ".sbd".
            var stem = mailFolderName[..^4];
            var parentOfSbd = System.IO.Path.GetDirectoryName(mailFolderDir);
            if (string.IsNullOrEmpty(parentOfSbd))
                return null;

            string[] candidates =
            {
                System.IO.Path.Combine(parentOfSbd, stem),
                System.IO.Path.Combine(parentOfSbd, stem + ".mbox"),
                System.IO.Path.Combine(parentOfSbd, stem + ".mbx")
            };

            string? parentSource = null;
            // Each candidate is checked first against the discovered sources and then on disk; the
            // first hit ends the search.
            foreach (var c in candidates)
            {
                if (allSources.Any(s => s.Equals(c, StringComparison.OrdinalIgnoreCase)))
                {
                    parentSource = allSources.First(s => s.Equals(c, StringComparison.OrdinalIgnoreCase));
                    break;
                }

                if (File.Exists(c) || Directory.Exists(c))
                {
                    parentSource = c;
                    break;
                }
            }

            // When no candidate is found, the bare stem path is used, which produces a parent node
            // with no source behind it.
            parentSource ??= System.IO.Path.Combine(parentOfSbd, stem);

            // Reuses a parent already resolved for an earlier sibling, so all mailboxes in one
            // .sbd directory share one node.
            if (pathToFolderId.TryGetValue(parentSource, out var byPath))
                return byPath;

            // A node with this id may already exist from the main loop, for example when the
            // parent mailbox was enumerated before its .sbd children.
            var parentFid = FolderIdForSource(parentSource);
            if (_folders.ContainsKey(parentFid))
            {
                pathToFolderId[parentSource] = parentFid;
                return parentFid;
            }

            // The parent's own messages are counted only when it is a known source or exists on
            // disk; otherwise it starts at zero and RecalcRootMessageCount adds its children
            // later.
            var cnt = _sources.Contains(parentSource) || File.Exists(parentSource) || Directory.Exists(parentSource)
                ? MailboxQuickCounter.Count(parentSource)
                : 0;

            // A parent that exists but is not yet in _sources is added here with its analysis, so
            // its bytes count in Analyze.
            if (!_sources.Contains(parentSource) && (File.Exists(parentSource) || Directory.Exists(parentSource)))
            {
                _sources.Add(parentSource);
                _mailboxAnalysis[parentSource] = MailboxDetector.Analyze(parentSource);
            }

            // The new parent always sits directly under root; deeper .sbd nesting is not
            // reproduced by this step.
            var pnode = new FolderNode
            {
                Id = parentFid,
                Name = stem,
                ParentId = root.Id,
                MessageCount = cnt,
                HasChildren = true
            };
            root.Children.Add(pnode);
            _folders[parentFid] = pnode;
            if (File.Exists(parentSource) || Directory.Exists(parentSource))
                _folderToSource[parentFid] = parentSource;
            pathToFolderId[parentSource] = parentFid;
            return parentFid;
        }
        catch
        {
            // Any path error leaves the source as a direct child of root.
            return null;
        }
    }

    private static void RecalcRootMessageCount(FolderNode root)
    {
        // Snapshot of each node's own badge, taken before any sum is written, so each total is the
        // node's own count plus its subtree and no child is counted twice.
        var own = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        void Walk(FolderNode n)
        {
            own[n.Id] = n.MessageCount;
            foreach (var c in n.Children)
                Walk(c);
        }

        Walk(root);
        // A leaf keeps its own count; an inner node becomes its own count plus its children's
        // totals and is marked HasChildren.
        int Sum(FolderNode n)
        {
            var here = own.GetValueOrDefault(n.Id);
            if (n.Children.Count == 0)
            {
                n.MessageCount = here;
                return here;
            }
            var below = n.Children.Sum(Sum);
            n.MessageCount = here + below;
            n.HasChildren = true;
            return n.MessageCount;
        }

        // Root's own count is dropped here: its badge is only the sum of its children, e.g.
        // children 10 and 5 (with one grandchild of 3 included) give 15. A root that is itself the
        // store and has no children keeps the exact count DiscoverSources gave it.
        if (root.Children.Count > 0)
            root.MessageCount = root.Children.Sum(Sum);
    }

    /// <summary>
    /// A file path shows its file name. A directory is labeled by the first format check that
    /// matches, in this order, with "All Mailboxes" as the fallback.
    /// </summary>
    private static string RootDisplayName(string path)
    {
        if (File.Exists(path))
            return System.IO.Path.GetFileName(path);
        if (MailboxStoreEnumerator.IsAppleMailEmlxPackage(path))
            return System.IO.Path.GetFileName(path.TrimEnd('\\', '/')) + " (Apple Mail)";
        if (MailboxStoreEnumerator.IsLooseEmlEmlxFolder(path))
            return System.IO.Path.GetFileName(path.TrimEnd('\\', '/')) + " (EML/EMLX)";
        if (MaildirMailboxReader.IsMaildirRoot(path))
            return "Maildir";
        if (MailboxDetector.LooksLikeThunderbirdMailFolder(path))
            return "Thunderbird";
        return "All Mailboxes";
    }

    /// <summary>
    /// Ensure enough messages are indexed for this folder.
    /// When page UI grows limit, index grows without reloading from zero.
    /// </summary>
    private void EnsureFolderIndexed(string folderId, int required)
    {
        // Blank and "all" ids resolve to root. Root indexes only when it is itself mapped to a
        // store; an aggregate root indexes nothing here.
        if (string.IsNullOrWhiteSpace(folderId) ||
            folderId.Equals("all", StringComparison.OrdinalIgnoreCase))
            folderId = "root";

        if (folderId.Equals("root", StringComparison.OrdinalIgnoreCase))
        {
            if (_folderToSource.TryGetValue("root", out var rootSource))
            {
                var rootFolder = _folders["root"];
                EnsureSourceIndexed(rootSource, rootFolder, required);
            }
            return;
        }

        // Ids with no mapped source, including .sbd parents without a file, return without
        // indexing.
        if (!_folderToSource.TryGetValue(folderId, out var sourcePath))
            return;
        if (!_folders.TryGetValue(folderId, out var f))
            return;

        EnsureSourceIndexed(sourcePath, f, required);
    }

    /// <summary>
    /// Does nothing for sources already read to the end or already holding the required number of
    /// rows; otherwise it resumes indexing from the current count and then updates the badges.
    /// </summary>
    private void EnsureSourceIndexed(string sourcePath, FolderNode folder, int required)
    {
        // Rows already loaded for this source; IndexOneSource treats this as the ordinal to resume
        // from.
        var indexedCount = _index.Count(m => m.SourcePath.Equals(sourcePath, StringComparison.OrdinalIgnoreCase));
        if (_indexedSources.Contains(sourcePath) || indexedCount >= required)
            return;

        IndexOneSource(sourcePath, folder, required, indexedCount);
        indexedCount = _index.Count(m => m.SourcePath.Equals(sourcePath, StringComparison.OrdinalIgnoreCase));

        // For example, with no exact count, a quick badge of 900 and 200 rows loaded of an
        // unfinished source, the badge stays 900; once the source is read to the end with 870
        // rows, it becomes 870.
        var a = GetMailboxAnalysis(sourcePath);
        // The exact count from analysis wins over the loaded count, so a partly indexed folder
        // keeps its full badge instead of shrinking to the rows read so far; without one, a
        // partly indexed folder keeps its quick count until the source is read to the end.
        folder.MessageCount = a.ExactMessageCount
            ?? (a.Complete ? indexedCount : Math.Max(folder.MessageCount, indexedCount));
        // Root's badge is the sum of its direct children, which already hold their subtrees; a
        // root with no children is the store itself and keeps the badge set just above.
        if (_folders.TryGetValue("root", out var rootNode) && rootNode.Children.Count > 0)
            rootNode.MessageCount = rootNode.Children.Sum(c => c.MessageCount);
    }

    /// <summary>
    /// Reads the source from the start, skips ordinals below alreadyLoaded, and appends summaries
    /// until index reaches required. It tries the full message parser first; if that never calls
    /// back, it falls back to a raw block scan that previews headers only. Afterwards it updates
    /// the source's analysis counters and marks it complete when the read was not cut short.
    /// </summary>
    private void IndexOneSource(string sourcePath, FolderNode folder, int required, int alreadyLoaded)
    {
        // Holds one past the last ordinal handled and is checked against required after each row;
        // for example, alreadyLoaded 200 and required 450 stop after ordinal 449.
        var index = alreadyLoaded;
        var corrupted = 0;
        var stoppedEarly = false;
        try
        {
            var done = false;
            MailboxReadPipeline.ReadMailMessages(sourcePath, (mail, msgIndex) =>
            {
                // Set on every callback, skipped ones too, so a parser that yields any message
                // rules out the block fallback.
                done = true;
                if (msgIndex < alreadyLoaded)
                    return true;
                index = msgIndex + 1;
                string? dateIso = null;
                // A default Date, or one that fails to convert, leaves the row with no date.
                if (mail.Date != default)
                {
                    try { dateIso = mail.Date.ToUniversalTime().ToString("O"); }
                    catch { dateIso = null; }
                }
                long size = 0;
                try
                {
                    // Estimated as attachment stream lengths plus body text length, or zero if any
                    // part throws; the block path uses raw byte length instead.
                    size = (mail.Attachments?.Sum(a => a.ContentStream?.Length ?? 0) ?? 0)
                        + (mail.Body?.Length ?? 0);
                }
                catch { size = 0; }
                // The id is the first 16 hex characters of a SHA-256 hash of "path#ordinal", so a
                // message gets the same id in every session and on both read paths, as long as the
                // path string is the same.
                var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{sourcePath}#{msgIndex}"))).Substring(0, 16);
                var summary = new MailItemSummary
                {
                    Id = id,
                    Kind = "Email",
                    FolderId = folder.Id,
                    Subject = string.IsNullOrWhiteSpace(mail.Subject) ? $"(message {msgIndex + 1})" : mail.Subject,
                    From = mail.From?.ToString() ?? "",
                    To = mail.To?.ToString() ?? "",
                    Date = dateIso,
                    Size = size,
                    HasAttachment = MailPresentation.HasFileAttachments(mail),
                    Path = $"{sourcePath}#{msgIndex}"
                };
                // Rows from the parser are never flagged as corrupted.
                _index.Add(new IndexedMessage(summary, sourcePath, msgIndex, false));
                if (index >= required)
                {
                    stoppedEarly = true;
                    return false;
                }
                return true;
            });

            // Fallback for when the parser produced nothing: unsupported proprietary formats stop
            // with a warning, and everything else is scanned as raw blocks.
            if (!done)
            {
                var kind = MailboxDetector.Detect(sourcePath);
                if (MailboxDetector.IsUnsupportedProprietary(kind))
                {
                    var reason = MailboxDetector.UnsupportedUserMessage(kind)
                        ?? (MailboxDetector.Describe(kind) + " cannot be read.");
                    _warnings.Add(System.IO.Path.GetFileName(sourcePath) + ": " + reason);
                    return;
                }
                // Preview rows load lazily like primary MBOX preview.
                var blockScanIndex = 0;
                // Block ordinals count from zero on each scan, so resuming from alreadyLoaded
                // works here just as it does for the parser.
                MailboxReadPipeline.ReadEmailBlocks(sourcePath, block =>
                {
                    var msgIndex = blockScanIndex++;
                    if (msgIndex < alreadyLoaded)
                        return true;

                    index = msgIndex + 1;
                    var raw = block.RawBytes;
                    // A block may carry bytes or the path of a prepared EML file; in the second
                    // case the file is read into memory for header preview.
                    if (raw is null && !string.IsNullOrWhiteSpace(block.PreparedEmlPath) && File.Exists(block.PreparedEmlPath))
                    {
                        try { raw = File.ReadAllBytes(block.PreparedEmlPath); }
                        catch { raw = null; }
                    }
                    var subject = MboxBlockLoader.PreviewSubject(raw);
                    var from = MboxBlockLoader.PreviewHeader(raw, "From");
                    var to = MboxBlockLoader.PreviewHeader(raw, "To");
                    var dateRaw = MboxBlockLoader.PreviewHeader(raw, "Date");
                    var hasAttachment = MboxBlockLoader.GuessHasAttachment(raw);

                    // The prepared EML file is deleted once its headers have been read, before the
                    // row is built.
                    CleanupBlock(block);
                    // A block with neither subject nor From counts as corrupted: it adds to
                    // Skipped and is flagged so that Analyze reports it.
                    var unreadable = string.IsNullOrWhiteSpace(subject) && string.IsNullOrWhiteSpace(from);
                    if (unreadable)
                    {
                        corrupted++;
                        subject = $"(unreadable message {msgIndex + 1})";
                    }
                    else if (string.IsNullOrWhiteSpace(subject))
                    {
                        subject = $"(message {msgIndex + 1})";
                    }

                    string? dateIso = null;
                    // A missing or unparseable Date header leaves the row with no date.
                    if (!string.IsNullOrWhiteSpace(dateRaw) &&
                        DateTimeOffset.TryParse(dateRaw, out var dto))
                        dateIso = dto.UtcDateTime.ToString("O");

                    var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{sourcePath}#{msgIndex}")))
                        .Substring(0, 16);
                    _index.Add(new IndexedMessage(new MailItemSummary
                    {
                        Id = id,
                        Kind = "Email",
                        FolderId = folder.Id,
                        Subject = subject ?? $"(message {msgIndex + 1})",
                        From = from ?? "",
                        To = to ?? "",
                        Date = dateIso,
                        Size = raw?.Length ?? 0,
                        HasAttachment = hasAttachment,
                        Path = $"{sourcePath}#{msgIndex}"
                    }, sourcePath, msgIndex, unreadable));

                    if (index >= required)
                    {
                        stoppedEarly = true;
                        return false;
                    }
                    return true;
                });
            }

            // Recovered is set to the total rows now held for this source, while Skipped keeps
            // adding up across resumed calls.
            var analysis = GetMailboxAnalysis(sourcePath);
            analysis.Recovered = _index.Count(m => m.SourcePath.Equals(sourcePath, StringComparison.OrdinalIgnoreCase));
            analysis.Skipped += corrupted;
            // Only a read that ran to the end marks the source complete; a page-sized read leaves
            // it open for a later call to continue.
            if (!stoppedEarly)
            {
                _indexedSources.Add(sourcePath);
                analysis.Complete = true;
            }
        }
        catch (Exception ex)
        {
            // A read error keeps the rows already appended and leaves the source incomplete, so
            // the next page request tries again from the loaded count.
            _warnings.Add($"Failed reading {System.IO.Path.GetFileName(sourcePath)}: {ex.Message}");
        }

        // Warns only when this call handled no message and the index holds none for this source.
        if (index == 0 && _index.Count(m => m.SourcePath.Equals(sourcePath, StringComparison.OrdinalIgnoreCase)) == 0)
            _warnings.Add($"No messages read from {System.IO.Path.GetFileName(sourcePath)} (InstallProject Mboxrd + fallbacks).");
    }

    /// <summary>
    /// Analysis is cached per path, so detection runs at most once for each source string.
    /// </summary>
    private MailboxAnalysis GetMailboxAnalysis(string sourcePath)
    {
        if (_mailboxAnalysis.TryGetValue(sourcePath, out var info))
            return info;
        info = MailboxDetector.Analyze(sourcePath);
        _mailboxAnalysis[sourcePath] = info;
        return info;
    }

    /// <summary>
    /// Total for a plain page: the exact count when analysis has one, the loaded count once the
    /// source is complete, and otherwise the loaded count plus one so the pager offers one more
    /// page. For example, 450 loaded from an unfinished source reports 451. Ids with no source,
    /// such as an aggregate root, report what is loaded.
    /// </summary>
    private int GetDisplayTotal(string folderId, int loaded)
    {
        if (_folderToSource.TryGetValue(folderId, out var sourcePath))
        {
            var a = GetMailboxAnalysis(sourcePath);
            if (a.ExactMessageCount.HasValue)
                return a.ExactMessageCount.Value;
            if (a.Complete)
                return loaded;
            return loaded + 1;
        }
        return loaded;
    }

    /// <summary>
    /// Builds the summary from current in-memory state. Bytes come from file lengths or directory
    /// sizes, and a failure on one source is ignored.
    /// </summary>
    private SourceAnalysis ComputeAnalysis()
    {
        var attachments = _index.Count(i => i.Summary.HasAttachment);
        var corrupted = _index.Count(i => i.Corrupted);
        long bytes = 0;
        foreach (var s in _sources)
        {
            try
            {
                if (File.Exists(s))
                    bytes += new FileInfo(s).Length;
                else if (Directory.Exists(s))
                    bytes += MaildirMailboxReader.GetTotalSizeBytes(s);
            }
            catch { }
        }

        var warn = new List<string>(_warnings);
        if (corrupted > 0)
            warn.Add($"{corrupted} message(s) could not be parsed");

        var indexed = _index.Count;
        var sources = _sources.Count;
        var rootCount = _folders.TryGetValue("root", out var rootNode) ? rootNode.MessageCount : 0;
        // Once anything is indexed, the indexed count wins over the root badge; for example, 200
        // rows indexed from a 5,000-message store report 200.
        var messageCount = indexed > 0 ? indexed : rootCount;

        var analysis = new SourceAnalysis
        {
            Valid = sources > 0,
            SourceKind = Kind.ToString(),
            Path = Path,
            MessageCount = messageCount,
            FolderCount = CountFolders(_folders.GetValueOrDefault("root") ?? new FolderNode()),
            AttachmentCount = attachments,
            TotalBytes = bytes,
            CorruptedCount = corrupted,
            Warnings = warn,
            Ready = sources > 0
        };
        // Replaces SessionOptions as a side effect, then lets the helper adjust the analysis that
        // is returned.
        SessionOptions = LargeMailboxHelper.Detect(bytes, messageCount, analysis.FolderCount);
        LargeMailboxHelper.ApplyToAnalysis(analysis, SessionOptions);
        return analysis;
    }

    /// <summary>
    /// Counts the node itself plus all its descendants, so a root with two leaf children gives 3.
    /// </summary>
    private static int CountFolders(FolderNode node)
    {
        var n = 1;
        foreach (var c in node.Children)
            n += CountFolders(c);
        return n;
    }

    internal static IEnumerable<string> EnumerateMailboxInputs(string path)
    {
        // The second argument is passed through unchanged to the enumerator.
        return MailboxStoreEnumerator.Enumerate(path, true);
    }

    private static void CleanupBlock(MboxEmailBlock block)
    {
        // Only blocks backed by a prepared file need cleanup; a failed delete is ignored.
        if (string.IsNullOrWhiteSpace(block.PreparedEmlPath))
            return;
        try
        {
            if (File.Exists(block.PreparedEmlPath))
                File.Delete(block.PreparedEmlPath);
        }
        catch { }
    }

    private void CacheDetail(string id, MailItemDetail detail)
    {
        // Keeps at most 3000 entries. When the cache is full and the id is new, the first key the
        // dictionary enumerates is removed; replacing an existing id never evicts anything.
        if (_detailCache.Count >= MaxCachedDetails && !_detailCache.ContainsKey(id))
        {
            var first = _detailCache.Keys.FirstOrDefault();
            if (first != null)
                _detailCache.Remove(first);
        }
        _detailCache[id] = detail;
    }

    /// <summary>
    /// Builds the detail from a fully parsed message. MailPresentation fills bodies, attachments
    /// and standard properties, and the mailbox analysis is added as extra properties.
    /// </summary>
    private MailItemDetail ToExplorerDetail(string id, Aspose.Email.MailMessage mail, string sourcePath, int index)
    {
        var detail = new MailItemDetail
        {
            Id = id,
            Subject = mail.Subject ?? "",
            From = mail.From?.ToString() ?? "",
            To = mail.To?.ToString() ?? "",
            Cc = mail.CC?.ToString() ?? "",
            Date = mail.Date == default ? null : mail.Date.ToUniversalTime().ToString("O")
        };
        MailPresentation.ApplyExplorerBodies(detail, mail);
        MailPresentation.FillAttachments(detail, mail);

        // Expose analysis fields in the Properties tab so the user can see
        // how the mailbox format was detected. GetItem calls this outside the lock, so the shared
        // analysis is read under it.
        lock (_gate)
        {
            // "messages" shows the exact count when known and otherwise the number of rows
            // recovered so far.
            var analysis = GetMailboxAnalysis(sourcePath);
            MailPresentation.FillStandardProperties(detail, mail, new Dictionary<string, string>
            {
                ["path"] = sourcePath,
                ["messageIndex"] = index.ToString(),
                ["source"] = "mailbox",
                ["detectedFormat"] = analysis.DisplayName,
                ["detection"] = analysis.Reason,
                ["confidence"] = $"{analysis.Confidence}%",
                ["reader"] = analysis.Reader,
                ["encoding"] = analysis.EncodingHint ?? "Per-message MIME charset",
                ["status"] = analysis.StatusLabel,
                ["messages"] = (analysis.ExactMessageCount ?? analysis.Recovered).ToString(),
                ["recovered"] = analysis.Recovered.ToString(),
                ["skipped"] = analysis.Skipped.ToString()
            });
        }
        return detail;
    }

    /// <summary>
    /// A summary plus what is needed to re-read the message: the source path and its zero-based
    /// ordinal. Corrupted marks block-scan rows that had no subject or sender.
    /// </summary>
    private sealed record IndexedMessage(MailItemSummary Summary, string SourcePath, int MessageIndex, bool Corrupted);
}
