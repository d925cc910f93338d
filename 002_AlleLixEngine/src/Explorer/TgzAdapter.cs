/*
 * Extracts a .tgz archive into a temporary directory in the constructor, then walks it once to
 * build a folder tree from relative directories and a flat index of summary rows. The rows cover
 * Zimbra .meta contacts and appointments, .ics events, .vcf cards and loose .eml/.emlx/.msg files.
 * Mailbox store files only get a folder node at that point; their messages are read into the index
 * the first time ListItems asks for that folder. Item and attachment calls find a row by id and
 * re-read its file, caching built details up to a cap. One lock guards the shared collections, and
 * Dispose clears them and deletes the extracted tree.
 */
using System.Net;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using AlleLix.Engine.Converters.Core;
using AlleLix.Engine.Mbox;
using Aspose.Email.Calendar;

namespace AlleLix.Engine.Explorer;

/// <summary>
/// Read-only view of .tgz/.tar.gz archives. The archive is extracted to temp; loose mail files
/// (.eml/.emlx/.msg), embedded mailbox stores, Zimbra .meta contact/appointment sidecars and
/// .ics / .vcf files are indexed under folders that mirror their path inside the archive.
/// </summary>
public sealed class TgzAdapter : ISourceAdapter
{
    /// <summary>
    /// Upper bound on _detailCache entries; once this many are held, CacheDetail evicts one entry
    /// before adding a new id.
    /// </summary>
    private const int MaxCachedDetails = 3000;
    /// <summary>
    /// Temporary directory the archive is extracted into. Every indexed file path lies under it,
    /// and Dispose deletes it recursively, so paths held in the index stop resolving after
    /// disposal.
    /// </summary>
    private readonly string _extractRoot;
    /// <summary>
    /// Archive file size in bytes, or 0 when it could not be read; reported as TotalBytes and
    /// passed to LargeMailboxHelper.
    /// </summary>
    private long _archiveBytes;
    /// <summary>
    /// Flat list of every indexed row across all folders; folder filtering scans it by FolderId,
    /// and lookups by item id are linear scans.
    /// </summary>
    private readonly List<IndexedMail> _index = new();
    /// <summary>
    /// Folder id to node for every node in the tree, including "root" and mailbox store nodes; ids
    /// compare case-insensitively.
    /// </summary>
    private readonly Dictionary<string, FolderNode> _folders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a mailbox store folder id ("mbx_…") to its file path; an entry means that folder's
    /// messages are read lazily by EnsureMboxIndexed.
    /// </summary>
    private readonly Dictionary<string, string> _mboxFolderToPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Mailbox paths whose messages have already been enumerated into _index, so listing the same
    /// store again adds no duplicate rows.
    /// </summary>
    private readonly HashSet<string> _indexedMbox = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built details keyed by item id, filled by GetItem and eagerly by EnsureMboxIndexed, bounded
    /// by MaxCachedDetails.
    /// </summary>
    private readonly Dictionary<string, MailItemDetail> _detailCache = new();
    /// <summary>
    /// Single lock for all the collections above. File reading in GetItem and GetAttachment happens
    /// outside it, while mailbox enumeration triggered by ListItems happens inside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Messages collected during discovery and lazy mailbox reads; each SourceAnalysis gets a copy.
    /// </summary>
    private readonly List<string> _warnings = new();

    /// <summary>
    /// Starts from the archive size alone and is recomputed with item and folder counts on each
    /// Analyze call.
    /// </summary>
    public ExplorerSessionOptions SessionOptions { get; private set; } = new();

    public TgzAdapter(string path, CancellationToken cancellationToken = default,
        Action<int, int?>? extractProgress = null)
    {
        // Existence and extension are checked before any extraction work; TgzHelper decides what
        // counts as a .tgz path.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("TGZ not found", path);
        if (!TgzHelper.IsTgzPath(path))
            throw new InvalidOperationException("Path is not a .tgz / .tar.gz archive");

        Kind = ExplorerSourceKind.TgzArchive;
        Path = path;
        // A fresh random id per instance, so two sessions over the same archive are told apart.
        SessionId = Guid.NewGuid().ToString("N");
        // A size that cannot be read becomes 0 instead of failing construction.
        try { _archiveBytes = new FileInfo(path).Length; } catch { _archiveBytes = 0; }
        SessionOptions = LargeMailboxHelper.Detect(_archiveBytes, 0, 0);

        try
        {
            // Extraction runs synchronously inside the constructor and reports progress through
            // extractProgress; a cancellation passes through unchanged, while any other failure is
            // wrapped with the extractor's message.
            _extractRoot = TgzHelper.ExtractToTemp(path, cancellationToken, extractProgress);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to extract TGZ: " + ex.Message, ex);
        }

        // The token is checked again after a successful extraction, so a cancel that arrives late
        // still stops the session before indexing starts; no instance exists to Dispose then, so
        // the extracted directory is removed here.
        if (cancellationToken.IsCancellationRequested)
        {
            try { Directory.Delete(_extractRoot, recursive: true); } catch { }
            cancellationToken.ThrowIfCancellationRequested();
        }
        // Everything except mailbox store contents is indexed before the constructor returns, so a
        // new instance already has its folder tree.
        Discover();
    }

    public string SessionId { get; }
    public ExplorerSourceKind Kind { get; }
    public string Path { get; }

    public SourceAnalysis Analyze()
    {
        // Recomputing under the lock also refreshes SessionOptions from the current counts.
        lock (_gate) return ComputeAnalysis();
    }

    public IReadOnlyList<FolderNode> ListFolders(string? parentId = null, int depth = 0)
    {
        lock (_gate)
        {
            // Without a "root" node there is nothing to list, and callers get an empty list.
            if (!_folders.TryGetValue("root", out var root))
                return Array.Empty<FolderNode>();
            // A null, blank, "root" or "all" parent returns the root itself as the single top
            // entry, not its children; any other known id returns a copy of that node's direct
            // children.
            if (string.IsNullOrWhiteSpace(parentId) || parentId.Equals("root", StringComparison.OrdinalIgnoreCase) ||
                parentId.Equals("all", StringComparison.OrdinalIgnoreCase))
                return new[] { root };
            if (_folders.TryGetValue(parentId, out var node))
                return node.Children.ToList();
            return Array.Empty<FolderNode>();
        }
    }

    public ItemPage ListItems(string folderId, int offset, int limit, string? query,
        bool? hasAttachment = null, string? kind = null)
    {
        // A non-positive limit becomes 200 and a negative offset 0, so a request with offset -5
        // and limit 0 returns the first 200 rows.
        if (limit <= 0) limit = 200;
        if (offset < 0) offset = 0;

        lock (_gate)
        {
            // Reading a mailbox store's messages is deferred to the first listing of its folder
            // and happens while the lock is held.
            EnsureMboxIndexed(folderId);
            IEnumerable<IndexedMail> rows = _index;
            // "root", "all" or blank list every row in the index, including rows from any mailbox
            // stores already read; other ids match only rows filed directly in that folder, not in
            // its subfolders.
            if (!string.IsNullOrWhiteSpace(folderId) && !folderId.Equals("root", StringComparison.OrdinalIgnoreCase) &&
                !folderId.Equals("all", StringComparison.OrdinalIgnoreCase))
                rows = rows.Where(m => m.FolderId.Equals(folderId, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(kind) && !kind.Equals("all", StringComparison.OrdinalIgnoreCase))
                rows = rows.Where(m => KindMatches(m.Summary.Kind, kind!));

            // A null value leaves attachment state unfiltered; true and false keep only rows with
            // or without attachments.
            if (hasAttachment == true)
                rows = rows.Where(m => m.Summary.HasAttachment);
            else if (hasAttachment == false)
                rows = rows.Where(m => !m.Summary.HasAttachment);

            // The trimmed query is a case-insensitive substring match against subject, sender or
            // recipients; a null field fails only its own part of the test.
            if (!string.IsNullOrWhiteSpace(query))
            {
                var q = query.Trim();
                rows = rows.Where(m =>
                    (m.Summary.Subject?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (m.Summary.From?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                    (m.Summary.To?.Contains(q, StringComparison.OrdinalIgnoreCase) == true));
            }

            // Total is counted after all filters but before paging, so it is the filtered row
            // count.
            var list = rows.ToList();
            var page = list.Skip(offset).Take(limit).ToList();
            // Headers are peeked only for rows on the returned page, which bounds file reads per
            // call by the limit; the peeked values are written into the shared summaries and
            // remain there for later calls and filters.
            foreach (var row in page)
                EnrichLooseMailListRow(row);
            return new ItemPage
            {
                Items = page.Select(m => m.Summary).ToList(),
                Offset = offset,
                Limit = limit,
                Total = list.Count
            };
        }
    }

    /// <summary>
    /// Searching is the same filtered listing as ListItems.
    /// </summary>
    public ItemPage SearchItems(string folderId, int offset, int limit, string? query,
        bool? hasAttachment = null, string? kind = null) => ListItems(folderId, offset, limit, query, hasAttachment, kind);

    /// <summary>
    /// A null item kind counts as "Email". The filter "Email" accepts every kind except Contact,
    /// Calendar and Appointment; "Calendar", "Appointment" or "appointments" accept Calendar and
    /// Appointment rows; "contacts" accepts Contact; any other filter, including "Contact", must
    /// equal the item kind ignoring case.
    /// </summary>
    private static bool KindMatches(string itemKind, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) return true;
        var ik = (itemKind ?? "Email").Trim();
        if (filter.Equals("Email", StringComparison.OrdinalIgnoreCase))
            return !ik.Equals("Contact", StringComparison.OrdinalIgnoreCase) &&
                   !ik.Equals("Calendar", StringComparison.OrdinalIgnoreCase) &&
                   !ik.Equals("Appointment", StringComparison.OrdinalIgnoreCase);
        if (filter.Equals("Calendar", StringComparison.OrdinalIgnoreCase) ||
            filter.Equals("Appointment", StringComparison.OrdinalIgnoreCase) ||
            filter.Equals("appointments", StringComparison.OrdinalIgnoreCase))
            return ik.Equals("Calendar", StringComparison.OrdinalIgnoreCase) ||
                   ik.Equals("Appointment", StringComparison.OrdinalIgnoreCase);
        if (filter.Equals("contacts", StringComparison.OrdinalIgnoreCase))
            return ik.Equals("Contact", StringComparison.OrdinalIgnoreCase);
        return ik.Equals(filter, StringComparison.OrdinalIgnoreCase);
    }

    public MailItemDetail? GetItem(string itemId)
    {
        IndexedMail? hit;
        lock (_gate)
        {
            // A cache hit returns the stored detail at once; otherwise the row is found under the
            // lock, and all file reading below happens after the lock is released.
            if (_detailCache.TryGetValue(itemId, out var cached))
                return cached;
            hit = _index.FirstOrDefault(m => m.Summary.Id.Equals(itemId, StringComparison.Ordinal));
        }

        // Unknown ids return null rather than a placeholder.
        if (hit == null) return null;

        try
        {
            // A mailbox message has no file of its own, so the whole store is read from its start;
            // the callback skips messages before MboxIndex by returning true and returns false
            // once the target message is converted.
            if (hit.Kind == IndexedKind.MboxMessage)
            {
                MailItemDetail? detail = null;
                MailboxReadPipeline.ReadMailMessages(hit.FilePath, (mail, msgIndex) =>
                {
                    if (msgIndex < hit.MboxIndex)
                        return true;
                    detail = ToExplorerDetail(itemId, mail, hit.FilePath, inStore: true);
                    return false;
                });
                // A store with fewer messages than MboxIndex leaves detail null, and that null is
                // returned uncached.
                if (detail != null)
                    lock (_gate) CacheDetail(itemId, detail);
                return detail;
            }

            if (hit.Kind == IndexedKind.MetaContact || hit.Kind == IndexedKind.MetaAppointment)
            {
                var meta = ZimbraMetaParser.TryParse(hit.FilePath);
                // A .meta file that no longer parses gives a placeholder, which is not cached, so
                // the next call parses again.
                if (meta == null)
                    return FallbackDetail(itemId, hit);
                var detail = MetaToDetail(itemId, hit, meta);
                lock (_gate) CacheDetail(itemId, detail);
                return detail;
            }

            if (hit.Kind == IndexedKind.IcsEvent)
            {
                var detail = LoadIcsDetail(itemId, hit);
                // ICS and vCard details are cached only when built; a null result falls back to
                // the uncached placeholder.
                if (detail != null)
                    lock (_gate) CacheDetail(itemId, detail);
                return detail ?? FallbackDetail(itemId, hit);
            }

            if (hit.Kind == IndexedKind.VcfContact)
            {
                var detail = LoadVcfDetail(itemId, hit);
                if (detail != null)
                    lock (_gate) CacheDetail(itemId, detail);
                return detail ?? FallbackDetail(itemId, hit);
            }

            // The loader kind comes only from the extension: ".msg" and ".emlx" are recognised and
            // anything else is loaded as EML.
            var kind = hit.FilePath.EndsWith(".msg", StringComparison.OrdinalIgnoreCase)
                ? MailSourceKind.MsgFiles
                : hit.FilePath.EndsWith(".emlx", StringComparison.OrdinalIgnoreCase)
                    ? MailSourceKind.EmlxFiles
                    : MailSourceKind.EmlFiles;

            // The loaded message is disposed at the end of this branch, after conversion and
            // caching.
            using var mail = MailFileLoader.Load(hit.FilePath, kind);
            var out2 = ToExplorerDetail(itemId, mail, hit.FilePath);
            lock (_gate) CacheDetail(itemId, out2);
            return out2;
        }
        catch
        {
            // Any failure while loading or converting yields the placeholder built from the index
            // summary, which is not cached.
            return FallbackDetail(itemId, hit);
        }
    }

    /// <summary>
    /// Attachments are read fresh from the file on each call; the detail cache is not consulted.
    /// </summary>
    public AttachmentPayload? GetAttachment(string itemId, int attachmentIndex)
    {
        IndexedMail? hit;
        lock (_gate)
            hit = _index.FirstOrDefault(m => m.Summary.Id.Equals(itemId, StringComparison.Ordinal));
        if (hit == null) return null;

        try
        {
            // Same positional scan as GetItem: the store is read from its start up to message
            // MboxIndex, whose attachment at attachmentIndex is returned; a shorter store leaves
            // payload null.
            if (hit.Kind == IndexedKind.MboxMessage)
            {
                AttachmentPayload? payload = null;
                MailboxReadPipeline.ReadMailMessages(hit.FilePath, (mail, msgIndex) =>
                {
                    if (msgIndex < hit.MboxIndex)
                        return true;
                    payload = MailPresentation.ReadAttachment(mail, attachmentIndex);
                    return false;
                });
                return payload;
            }

            // Contact and calendar rows carry no attachments, so these kinds always return null.
            if (hit.Kind == IndexedKind.MetaContact || hit.Kind == IndexedKind.MetaAppointment
                || hit.Kind == IndexedKind.IcsEvent || hit.Kind == IndexedKind.VcfContact)
                return null;

            var kind = hit.FilePath.EndsWith(".msg", StringComparison.OrdinalIgnoreCase)
                ? MailSourceKind.MsgFiles
                : hit.FilePath.EndsWith(".emlx", StringComparison.OrdinalIgnoreCase)
                    ? MailSourceKind.EmlxFiles
                    : MailSourceKind.EmlFiles;

            using var mail = MailFileLoader.Load(hit.FilePath, kind);
            return MailPresentation.ReadAttachment(mail, attachmentIndex);
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException from loading or reading the attachment reaches the caller,
            // while any other failure becomes a null payload.
            throw;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Collections are cleared under the lock so concurrent calls see an empty source; the
        // directory removal after it runs outside the lock.
        lock (_gate)
        {
            _index.Clear();
            _folders.Clear();
            _mboxFolderToPath.Clear();
            _indexedMbox.Clear();
            _detailCache.Clear();
        }

        try
        {
            // Deletion is skipped when the directory was never set or is already gone.
            if (!string.IsNullOrEmpty(_extractRoot) && Directory.Exists(_extractRoot))
                Directory.Delete(_extractRoot, recursive: true);
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Runs once from the constructor without taking the lock, as no other caller can reach the
    /// instance yet. folderMap is local: it maps relative directory paths (backslash-separated,
    /// case-insensitive) to nodes, with "" standing for the root.
    /// </summary>
    private void Discover()
    {
        var root = new FolderNode { Id = "root", Name = System.IO.Path.GetFileName(Path), ParentId = null };
        _folders["root"] = root;

        var folderMap = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase)
        {
            [""] = root
        };

        // The indexing order sets the order in which child folders are created under each parent:
        // .meta folders first, then .ics/.vcf directories, loose mail directories and finally
        // store nodes.
        IndexZimbraMeta(_extractRoot, root, folderMap);
        IndexLooseIcsAndVcf(_extractRoot, root, folderMap);

        var looseMail = TgzHelper.FindLooseMailFiles(_extractRoot).ToList();
        foreach (var f in looseMail)
        {
            // A file that throws is skipped and the remaining files are still indexed.
            try { IndexLooseMail(f, root, folderMap); }
            catch { /* one bad message voids nothing */ }
        }

        var mboxFiles = TgzHelper.FindMailboxStores(_extractRoot).ToList();
        foreach (var f in mboxFiles)
        {
            // Registration only adds a folder node; a store that cannot be registered is skipped
            // silently.
            try { RegisterMboxStore(f, root, folderMap); }
            catch { }
        }

        // The warning is raised only when there are neither indexed rows nor mailbox stores; a
        // store counts even though its messages are not read yet.
        if (_index.Count == 0 && _mboxFolderToPath.Count == 0)
        {
            _warnings.Add("TGZ extracted but no mail (.eml/.emlx/.msg/.mbox/.mbx), calendar (.ics/.meta), or contacts (.vcf/.meta) were found. " +
                          "This archive may not be a mailbox export (e.g. installer package).");
        }

        // Counts incremented during indexing are replaced here by the recount from _index.
        RecountFolders(root);
    }

    /// <summary>
    /// Every *.meta file in the tree is parsed. EML sidecars and message sidecars are skipped,
    /// folder entries only create the matching folder, and contact or appointment entries become
    /// one index row each. A failure to enumerate the tree skips .meta indexing altogether, while a
    /// failure on one file skips only that file.
    /// </summary>
    private void IndexZimbraMeta(string extractRoot, FolderNode root, Dictionary<string, FolderNode> folderMap)
    {
        IEnumerable<string> metaFiles;
        try
        {
            metaFiles = Directory.EnumerateFiles(extractRoot, "*.meta", SearchOption.AllDirectories);
        }
        catch
        {
            return;
        }

        foreach (var metaPath in metaFiles)
        {
            try
            {
                if (ZimbraMetaParser.IsEmlSidecarMeta(metaPath))
                    continue;
                var info = ZimbraMetaParser.TryParse(metaPath);
                if (info == null)
                    continue;

                if (info.Kind == ZimbraMetaParser.MetaKind.Folder)
                {
                    var rel = ZimbraMetaParser.FolderRelFromZimbraPath(info.Path);
                    if (!string.IsNullOrEmpty(rel))
                        EnsureFolder(folderMap, root, rel);
                    continue;
                }

                if (info.Kind == ZimbraMetaParser.MetaKind.MessageSidecar)
                    continue;

                // A meta of another kind is reclassified from its Zimbra path: a path containing
                // "Contact" becomes a contact, one containing "Calendar" or recognised by
                // IsAppointmentMeta becomes an appointment, and anything else is dropped. The new
                // MetaInfo copies every field and changes only Kind.
                if (info.Kind != ZimbraMetaParser.MetaKind.Contact && info.Kind != ZimbraMetaParser.MetaKind.Appointment)
                {
                    var zimPath = info.Path.Replace('\\', '/');
                    if (zimPath.Contains("Contact", StringComparison.OrdinalIgnoreCase))
                        info = new ZimbraMetaParser.MetaInfo
                        {
                            Kind = ZimbraMetaParser.MetaKind.Contact,
                            Path = info.Path,
                            Sender = info.Sender,
                            Subject = info.Subject,
                            DateIso = info.DateIso,
                            TypeCode = info.TypeCode,
                            Raw = info.Raw,
                            Fields = info.Fields
                        };
                    else if (zimPath.Contains("Calendar", StringComparison.OrdinalIgnoreCase) ||
                             ZimbraMetaParser.IsAppointmentMeta(metaPath))
                        info = new ZimbraMetaParser.MetaInfo
                        {
                            Kind = ZimbraMetaParser.MetaKind.Appointment,
                            Path = info.Path,
                            Sender = info.Sender,
                            Subject = info.Subject,
                            DateIso = info.DateIso,
                            TypeCode = info.TypeCode,
                            Raw = info.Raw,
                            Fields = info.Fields
                        };
                    else
                        continue;
                }

                var relDir = ZimbraMetaParser.FolderRelFromZimbraPath(info.Path);
                // Layout may differ from Zimbra path; prefer extract-relative directory when set.
                try
                {
                    // The directory under the extract root wins unless it is shorter than the
                    // Zimbra-derived path and does not end with it: a file under "export\Contacts"
                    // with Zimbra folder "Contacts" goes to "export\Contacts", while a file under
                    // "x" keeps "Contacts". A file directly in the extract root keeps the Zimbra
                    // path.
                    var fileDir = System.IO.Path.GetDirectoryName(metaPath) ?? extractRoot;
                    var relFromExtract = System.IO.Path.GetRelativePath(extractRoot, fileDir);
                    // GetRelativePath gives "." for the root itself; ".." is treated the same, so
                    // nothing is filed above the root.
                    if (relFromExtract is "." or "..")
                        relFromExtract = "";
                    if (!string.IsNullOrWhiteSpace(relFromExtract))
                    {
                        var normRel = relFromExtract.Replace('/', '\\').Trim('\\');
                        var normZim = (relDir ?? "").Replace('/', '\\').Trim('\\');
                        if (string.IsNullOrEmpty(normZim) || normRel.EndsWith(normZim, StringComparison.OrdinalIgnoreCase) ||
                            normRel.Length >= normZim.Length)
                            relDir = normRel;
                    }
                }
                catch { /* keep zimbra-derived path */ }

                var folder = EnsureFolder(folderMap, root, relDir.TrimEnd(System.IO.Path.DirectorySeparatorChar, '/'));
                folder.MessageCount++;
                long size = 0;
                try { size = new FileInfo(metaPath).Length; } catch { }

                // Item ids are the first 16 hex characters (64 bits) of the SHA-256 of the file
                // path, so the same path always yields the same id.
                var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(metaPath))).Substring(0, 16);

                var isContact = info.Kind == ZimbraMetaParser.MetaKind.Contact;
                // For contacts the "email" field, when present, fills both sender and recipient
                // columns; appointments show the sender and no recipient.
                info.Fields.TryGetValue("email", out var contactEmail);
                var summary = new MailItemSummary
                {
                    Id = id,
                    Kind = isContact ? "Contact" : "Calendar",
                    FolderId = folder.Id,
                    Subject = string.IsNullOrWhiteSpace(info.Subject)
                        ? System.IO.Path.GetFileNameWithoutExtension(metaPath)
                        : info.Subject,
                    From = isContact ? (contactEmail ?? info.Sender ?? "") : (info.Sender ?? ""),
                    To = isContact ? (contactEmail ?? "") : "",
                    Date = info.DateIso,
                    Size = size,
                    HasAttachment = false,
                    Path = metaPath
                };

                // Meta rows keep the .meta path itself, which GetItem parses again when the item
                // is opened.
                _index.Add(new IndexedMail(summary, metaPath, folder.Id,
                    isContact ? IndexedKind.MetaContact : IndexedKind.MetaAppointment, 0));
            }
            catch
            {
                /* skip unreadable sidecar */
            }
        }
    }

    /// <summary>
    /// .ics and .vcf files are found anywhere in the tree; a failing enumeration abandons the
    /// remaining files of that extension, while a failing file is skipped alone.
    /// </summary>
    private void IndexLooseIcsAndVcf(string extractRoot, FolderNode root, Dictionary<string, FolderNode> folderMap)
    {
        try
        {
            foreach (var icsPath in Directory.EnumerateFiles(extractRoot, "*.ics", SearchOption.AllDirectories))
            {
                try
                {
                    IndexIcsFile(icsPath, root, folderMap);
                }
                catch { /* skip */ }
            }
        }
        catch { /* ignore */ }

        try
        {
            foreach (var vcfPath in Directory.EnumerateFiles(extractRoot, "*.vcf", SearchOption.AllDirectories))
            {
                try
                {
                    IndexVcfFile(vcfPath, root, folderMap);
                }
                catch { /* skip */ }
            }
        }
        catch { /* ignore */ }
    }

    private void IndexIcsFile(string file, FolderNode root, Dictionary<string, FolderNode> folderMap)
    {
        // Standalone .ics outside Zimbra meta — list as calendar rows pointing at the file.
        var relDir = RelDirUnderExtract(file);
        var folder = EnsureFolder(folderMap, root, relDir);
        // The whole file is read into memory, and each VEVENT block becomes its own row in the
        // same folder.
        var text = File.ReadAllText(file);
        var blocks = EnumerateIcsVEventBlocks(text).ToList();
        // A file with no complete VEVENT block still gets one row, named after the file, at event
        // index 0.
        if (blocks.Count == 0)
        {
            AddIcsIndexEntry(file, folder, 0, System.IO.Path.GetFileNameWithoutExtension(file), null, null, null);
            return;
        }

        // At most the first 500 events of a file are indexed; a file with 600 events lists events
        // 0 to 499.
        var max = Math.Min(blocks.Count, 500);
        for (var i = 0; i < max; i++)
        {
            var block = blocks[i];
            var summaryText = GetIcsProp(block, "SUMMARY");
            var organizer = GetIcsOrganizer(block);
            var location = GetIcsProp(block, "LOCATION");
            var whenIso = ParseIcsDateToIso(GetIcsProp(block, "DTSTART"));
            // An event without SUMMARY is named by its 1-based position, so the third block
            // becomes "Event 3".
            if (string.IsNullOrWhiteSpace(summaryText))
                summaryText = $"Event {i + 1}";
            AddIcsIndexEntry(file, folder, i, summaryText, whenIso, organizer, location);
        }
    }

    /// <summary>
    /// Every event row of a file reports the whole file's size. The id hashes "path#ics#index", so
    /// events of one file get distinct ids; ORGANIZER fills the From column and LOCATION the To
    /// column.
    /// </summary>
    private void AddIcsIndexEntry(string file, FolderNode folder, int eventIndex, string subject, string? dateIso, string? organizer, string? location)
    {
        folder.MessageCount++;
        long size = 0;
        try { size = new FileInfo(file).Length; } catch { }
        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{file}#ics#{eventIndex}"))).Substring(0, 16);
        var summary = new MailItemSummary
        {
            Id = id,
            Kind = "Calendar",
            FolderId = folder.Id,
            Subject = string.IsNullOrWhiteSpace(subject) ? System.IO.Path.GetFileNameWithoutExtension(file) : subject,
            From = organizer ?? "",
            To = location ?? "",
            Date = dateIso,
            Size = size,
            HasAttachment = false,
            Path = file
        };
        _index.Add(new IndexedMail(summary, file, folder.Id, IndexedKind.IcsEvent, eventIndex));
    }

    /// <summary>
    /// Each .vcf file becomes one contact row, even if it holds several cards; the first FN gives
    /// the name and the first EMAIL fills both From and To. If reading fails, the file name is used
    /// and the email stays empty.
    /// </summary>
    private void IndexVcfFile(string file, FolderNode root, Dictionary<string, FolderNode> folderMap)
    {
        var relDir = RelDirUnderExtract(file);
        var folder = EnsureFolder(folderMap, root, relDir);
        folder.MessageCount++;
        long size = 0;
        try { size = new FileInfo(file).Length; } catch { }

        string display = System.IO.Path.GetFileNameWithoutExtension(file);
        var contactEmail = "";
        try
        {
            var text = File.ReadAllText(file);
            var fn = GetVcardProp(text, "FN");
            if (!string.IsNullOrWhiteSpace(fn))
                display = fn;
            var email = GetVcardProp(text, "EMAIL");
            if (!string.IsNullOrWhiteSpace(email))
                contactEmail = email;
        }
        catch { /* keep display name from filename */ }

        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(file))).Substring(0, 16);
        var summary = new MailItemSummary
        {
            Id = id,
            Kind = "Contact",
            FolderId = folder.Id,
            Subject = display,
            From = contactEmail,
            To = contactEmail,
            Date = null,
            Size = size,
            HasAttachment = false,
            Path = file
        };
        _index.Add(new IndexedMail(summary, file, folder.Id, IndexedKind.VcfContact, 0));
    }

    /// <summary>
    /// Returns the file's directory relative to the extract root, or "" for files directly in the
    /// root or when the path cannot be resolved, which EnsureFolder maps to the root folder.
    /// </summary>
    private string RelDirUnderExtract(string file)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(file) ?? _extractRoot;
            var rel = System.IO.Path.GetRelativePath(_extractRoot, dir);
            if (rel is "." or "..") return "";
            return rel;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Blocks are found by case-insensitive text search from each "BEGIN:VEVENT" to the next
    /// "END:VEVENT" after it, and the search resumes after that end. A BEGIN with no later END
    /// stops enumeration, so a truncated last event is dropped.
    /// </summary>
    private static IEnumerable<string> EnumerateIcsVEventBlocks(string icsText)
    {
        if (string.IsNullOrEmpty(icsText))
            yield break;
        var start = 0;
        for (;;)
        {
            var begin = icsText.IndexOf("BEGIN:VEVENT", start, StringComparison.OrdinalIgnoreCase);
            if (begin < 0)
                yield break;
            var end = icsText.IndexOf("END:VEVENT", begin, StringComparison.OrdinalIgnoreCase);
            if (end < 0)
                yield break;
            end += "END:VEVENT".Length;
            yield return icsText[begin..end].Trim();
            start = end;
        }
    }

    /// <summary>
    /// The block is unfolded on every call, and the value of the first matching line is returned
    /// for both "NAME:value" and "NAME;param=x:value". With parameters, the value starts after the
    /// first colon in the line, so "LOCATION;LANGUAGE=en:Room 4" gives "Room 4".
    /// </summary>
    private static string? GetIcsProp(string block, string name)
    {
        if (string.IsNullOrEmpty(block))
            return null;
        var lines = UnfoldIcsLines(block);
        var prefix = name + ":";
        foreach (var line in lines)
        {
            if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return UnescapeIcs(line[prefix.Length..].Trim());
            // Property with parameters: DTSTART;TZID=...:
            var pref2 = name + ";";
            if (line.StartsWith(pref2, StringComparison.OrdinalIgnoreCase))
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                    return UnescapeIcs(line[(colon + 1)..].Trim());
            }
        }
        return null;
    }

    /// <summary>
    /// Everything after the first "mailto:" (7 characters) is returned, so "mailto:x" gives "x"; a
    /// value without it is returned trimmed.
    /// </summary>
    private static string? GetIcsOrganizer(string block)
    {
        var v = GetIcsProp(block, "ORGANIZER");
        if (string.IsNullOrWhiteSpace(v)) return null;
        var idx = v.IndexOf("mailto:", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0) return v[(idx + 7)..].Trim();
        return v.Trim();
    }

    /// <summary>
    /// Lines starting with a space or tab continue the previous line and are appended without that
    /// first character; empty lines are dropped, and a continuation with no previous line is kept
    /// as a line of its own.
    /// </summary>
    private static List<string> UnfoldIcsLines(string block)
    {
        var raw = block.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var rawLines = raw.Split('\n');
        var outLines = new List<string>(rawLines.Length);
        foreach (var line in rawLines)
        {
            if (line.Length == 0) continue;
            if (line[0] is ' ' or '\t' && outLines.Count > 0)
            {
                outLines[^1] = outLines[^1] + line[1..];
                continue;
            }
            outLines.Add(line);
        }
        return outLines;
    }

    private static string UnescapeIcs(string s)
    {
        // Only the "\n" escape is matched ignoring case, so "\N" also becomes a newline. One pass
        // reads each escape once, so an escaped backslash before "n" stays a backslash and an "n".
        return Regex.Replace(s, @"\\([nN,;\\])", m => m.Groups[1].Value is "n" or "N" ? "\n" : m.Groups[1].Value);
    }

    /// <summary>
    /// Only basic forms are read. With 'T' at position 8, characters 0-3 are the year, 4-5 the
    /// month, 6-7 the day and 9-14 the time; otherwise the first eight digits give a date at
    /// midnight UTC. Unparseable or out-of-range parts return null.
    /// </summary>
    private static string? ParseIcsDateToIso(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();
        // UTC basic: 20260110T180000Z
        try
        {
            if (raw.Length >= 15 && raw[8] == 'T')
            {
                var y = int.Parse(raw[..4]);
                var mo = int.Parse(raw[4..6]);
                var d = int.Parse(raw[6..8]);
                var h = int.Parse(raw[9..11]);
                var mi = int.Parse(raw[11..13]);
                var s = int.Parse(raw[13..15]);
                // Without a trailing 'Z' the kind is Unspecified, and ToUniversalTime treats it as
                // this machine's local time; a TZID parameter never reaches this method because
                // GetIcsProp returns only the value.
                var utc = raw.EndsWith('Z');
                var dto = new DateTime(y, mo, d, h, mi, s, utc ? DateTimeKind.Utc : DateTimeKind.Unspecified);
                return dto.ToUniversalTime().ToString("O");
            }
            if (raw.Length >= 8 && char.IsDigit(raw[0]))
            {
                var y = int.Parse(raw[..4]);
                var mo = int.Parse(raw[4..6]);
                var d = int.Parse(raw[6..8]);
                return new DateTime(y, mo, d, 0, 0, 0, DateTimeKind.Utc).ToString("O");
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns the first line named NAME, with or without parameters, plus any folded continuation
    /// lines, each trimmed and joined without spaces; blank results return null.
    /// </summary>
    private static string? GetVcardProp(string text, string name)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var prefix = name + ":";
        var prefix2 = name + ";";
        string? continued = null;
        foreach (var raw in lines)
        {
            if (raw.Length == 0) continue;
            if (raw[0] is ' ' or '\t' && continued != null)
            {
                continued += raw.Trim();
                continue;
            }
            // Once a value has started, the next ordinary line ends the search.
            if (continued != null) break;
            if (raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continued = raw[prefix.Length..].Trim();
                continue;
            }
            if (raw.StartsWith(prefix2, StringComparison.OrdinalIgnoreCase))
            {
                var colon = raw.IndexOf(':');
                if (colon > 0)
                {
                    continued = raw[(colon + 1)..].Trim();
                    continue;
                }
            }
        }
        return string.IsNullOrWhiteSpace(continued) ? null : continued;
    }

    /// <summary>
    /// Unless the row carries a Payload block, the file is read again and the VEVENT block at
    /// MboxIndex is selected; a file with no blocks at all is used whole as the block.
    /// </summary>
    private MailItemDetail? LoadIcsDetail(string itemId, IndexedMail hit)
    {
        var rawBlock = hit.Payload;
        if (string.IsNullOrWhiteSpace(rawBlock))
        {
            try
            {
                var text = File.ReadAllText(hit.FilePath);
                var idx = 0;
                foreach (var block in EnumerateIcsVEventBlocks(text))
                {
                    if (idx == hit.MboxIndex) { rawBlock = block; break; }
                    idx++;
                }
                // idx stays 0 only when no block was enumerated, so a file whose blocks run out
                // before MboxIndex keeps rawBlock null instead of taking the whole text.
                if (string.IsNullOrWhiteSpace(rawBlock) && idx == 0)
                    rawBlock = text;
            }
            catch { }
        }

        // The text parse is tried first and its result returned whenever it produces one.
        if (!string.IsNullOrWhiteSpace(rawBlock))
        {
            var fromBlock = DetailFromIcsBlock(itemId, hit, rawBlock);
            if (fromBlock != null)
                return fromBlock;
        }

        string? tempPath = null;
        try
        {
            // Wrap the selected event in a minimal VCALENDAR in a temp file so only that event is loaded.
            Appointment appointment;
            if (!string.IsNullOrWhiteSpace(rawBlock))
            {
                // The temp file gets a unique name in the system temp folder and is deleted in
                // finally whether loading succeeds or not.
                tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wc_tgz_ics_prev_" + Guid.NewGuid().ToString("N") + ".ics");
                File.WriteAllText(tempPath,
                    "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//AlleLix//EN\r\n" + rawBlock + "\r\nEND:VCALENDAR\r\n",
                    Encoding.UTF8);
                appointment = Appointment.Load(tempPath);
            }
            else
            {
                // Without a block, the whole original file is given to Appointment.Load.
                appointment = Appointment.Load(hit.FilePath);
            }
            return AppointmentToDetail(itemId, hit, appointment);
        }
        catch
        {
            // Fall back to the text parse, then to a placeholder.
            return DetailFromIcsBlock(itemId, hit, rawBlock ?? "") ?? FallbackDetail(itemId, hit);
        }
        finally
        {
            try { if (tempPath != null && File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Each group of appointment properties is read inside its own try, so an accessor that throws
    /// drops only its own line of the HTML; all values are HTML-encoded, and dates use the current
    /// culture's short date-time format.
    /// </summary>
    private static MailItemDetail AppointmentToDetail(string itemId, IndexedMail hit, Appointment ap)
    {
        var sb = new StringBuilder();
        sb.Append("<div style=\"font-family:Segoe UI,sans-serif;font-size:13px;line-height:1.45\">");
        sb.Append("<h3 style=\"margin:0 0 8px\">").Append(WebUtility.HtmlEncode(ap.Summary ?? hit.Summary.Subject)).Append("</h3>");
        try
        {
            if (ap.StartDate != default)
                sb.Append("<p style=\"margin:2px 0\"><b>Start:</b> ").Append(WebUtility.HtmlEncode(ap.StartDate.ToString("g"))).Append("</p>");
            if (ap.EndDate != default)
                sb.Append("<p style=\"margin:2px 0\"><b>End:</b> ").Append(WebUtility.HtmlEncode(ap.EndDate.ToString("g"))).Append("</p>");
        }
        catch { }
        try
        {
            if (!string.IsNullOrWhiteSpace(ap.Location))
                sb.Append("<p style=\"margin:2px 0\"><b>Location:</b> ").Append(WebUtility.HtmlEncode(ap.Location)).Append("</p>");
        }
        catch { }
        try
        {
            if (!string.IsNullOrWhiteSpace(ap.Description))
                sb.Append("<p style=\"margin:8px 0\">").Append(WebUtility.HtmlEncode(ap.Description)).Append("</p>");
        }
        catch { }
        sb.Append("</div>");
        var when = hit.Summary.Date;
        // Date becomes the appointment start in UTC ISO form when set, otherwise it keeps the
        // index row's date.
        try { if (ap.StartDate != default) when = ap.StartDate.ToUniversalTime().ToString("O"); } catch { }
        return new MailItemDetail
        {
            Id = itemId,
            Kind = "Calendar",
            Subject = ap.Summary ?? hit.Summary.Subject,
            From = hit.Summary.From,
            To = "",
            Date = when,
            HtmlBody = sb.ToString(),
            TextBody = ap.Description ?? ap.Summary ?? hit.Summary.Subject,
            Headers = "X-AlleLix-Source: tgz-ics\r\n",
            Properties = { ["path"] = hit.FilePath, ["source"] = "tgz", ["kind"] = "Calendar", ["location"] = ap.Location ?? "" }
        };
    }

    /// <summary>
    /// Builds the detail from the block text alone and returns null only for a blank block. Missing
    /// SUMMARY, ORGANIZER and DTSTART fall back to the index row's values; DTEND is shown only when
    /// present.
    /// </summary>
    private static MailItemDetail? DetailFromIcsBlock(string itemId, IndexedMail hit, string block)
    {
        if (string.IsNullOrWhiteSpace(block)) return null;
        var summary = GetIcsProp(block, "SUMMARY") ?? hit.Summary.Subject;
        var location = GetIcsProp(block, "LOCATION");
        var desc = GetIcsProp(block, "DESCRIPTION");
        var organizer = GetIcsOrganizer(block) ?? hit.Summary.From;
        var start = ParseIcsDateToIso(GetIcsProp(block, "DTSTART")) ?? hit.Summary.Date;
        var end = ParseIcsDateToIso(GetIcsProp(block, "DTEND"));
        var sb = new StringBuilder();
        sb.Append("<div style=\"font-family:Segoe UI,sans-serif;font-size:13px;line-height:1.45\">");
        sb.Append("<h3 style=\"margin:0 0 8px\">").Append(WebUtility.HtmlEncode(summary ?? "(event)")).Append("</h3>");
        if (!string.IsNullOrWhiteSpace(start))
            sb.Append("<p style=\"margin:2px 0\"><b>Start:</b> ").Append(WebUtility.HtmlEncode(FormatIsoForDisplay(start))).Append("</p>");
        if (!string.IsNullOrWhiteSpace(end))
            sb.Append("<p style=\"margin:2px 0\"><b>End:</b> ").Append(WebUtility.HtmlEncode(FormatIsoForDisplay(end))).Append("</p>");
        if (!string.IsNullOrWhiteSpace(location))
            sb.Append("<p style=\"margin:2px 0\"><b>Location:</b> ").Append(WebUtility.HtmlEncode(location)).Append("</p>");
        if (!string.IsNullOrWhiteSpace(organizer))
            sb.Append("<p style=\"margin:2px 0\"><b>Organizer:</b> ").Append(WebUtility.HtmlEncode(organizer)).Append("</p>");
        if (!string.IsNullOrWhiteSpace(desc))
            sb.Append("<p style=\"margin:8px 0\">").Append(WebUtility.HtmlEncode(desc)).Append("</p>");
        sb.Append("</div>");
        return new MailItemDetail
        {
            Id = itemId,
            Kind = "Calendar",
            Subject = summary ?? hit.Summary.Subject,
            From = organizer ?? "",
            To = "",
            Date = start,
            HtmlBody = sb.ToString(),
            TextBody = desc ?? summary ?? hit.Summary.Subject,
            Headers = "X-AlleLix-Source: tgz-ics-text\r\n",
            Properties = { ["path"] = hit.FilePath, ["source"] = "tgz", ["kind"] = "Calendar", ["location"] = location ?? "" }
        };
    }

    /// <summary>
    /// Parsed ISO text is shown in local time with the short format; text that does not parse is
    /// shown as given.
    /// </summary>
    private static string FormatIsoForDisplay(string iso)
    {
        if (DateTimeOffset.TryParse(iso, out var dto))
            return dto.LocalDateTime.ToString("g");
        return iso;
    }

    /// <summary>
    /// The Aspose MAPI contact parser is tried first. Its display name replaces the row subject
    /// when non-blank, and the email prefers Email1, then the default address, then the row's From.
    /// If the parser fails, a plain-text parse shows FN, EMAIL and up to the first 8000 characters
    /// of the card; if that also fails, null makes GetItem use the placeholder.
    /// </summary>
    private MailItemDetail? LoadVcfDetail(string itemId, IndexedMail hit)
    {
        try
        {
            var contact = Aspose.Email.Mapi.MapiContact.FromVCard(hit.FilePath);
            var display = hit.Summary.Subject;
            try
            {
                var fn = contact.NameInfo?.DisplayName;
                if (!string.IsNullOrWhiteSpace(fn)) display = fn;
            }
            catch { }
            string email = hit.Summary.From;
            try
            {
                var ea = contact.ElectronicAddresses;
                var e1 = ea?.Email1?.EmailAddress;
                if (!string.IsNullOrEmpty(e1)) email = e1!;
                else
                {
                    var def = ea?.DefaultEmailAddress?.EmailAddress;
                    if (!string.IsNullOrEmpty(def)) email = def!;
                }
            }
            catch { }

            var sb = new StringBuilder();
            sb.Append("<div style=\"font-family:Segoe UI,sans-serif;font-size:13px;line-height:1.45\">");
            sb.Append("<h3 style=\"margin:0 0 8px\">").Append(WebUtility.HtmlEncode(display)).Append("</h3>");
            if (!string.IsNullOrWhiteSpace(email))
                sb.Append("<p style=\"margin:2px 0\"><b>Email:</b> ").Append(WebUtility.HtmlEncode(email)).Append("</p>");
            try
            {
                var org = contact.ProfessionalInfo?.CompanyName;
                if (!string.IsNullOrWhiteSpace(org))
                    sb.Append("<p style=\"margin:2px 0\"><b>Company:</b> ").Append(WebUtility.HtmlEncode(org)).Append("</p>");
            }
            catch { }
            sb.Append("</div>");

            return new MailItemDetail
            {
                Id = itemId,
                Kind = "Contact",
                Subject = display,
                From = email ?? "",
                To = email ?? "",
                HtmlBody = sb.ToString(),
                TextBody = display,
                Headers = "X-AlleLix-Source: tgz-vcf\r\n",
                Properties = { ["path"] = hit.FilePath, ["source"] = "tgz", ["kind"] = "Contact" }
            };
        }
        catch
        {
            try
            {
                var text = File.ReadAllText(hit.FilePath);
                var fn = GetVcardProp(text, "FN") ?? hit.Summary.Subject;
                var email = GetVcardProp(text, "EMAIL") ?? hit.Summary.From;
                var sb = new StringBuilder();
                sb.Append("<div style=\"font-family:Segoe UI,sans-serif;font-size:13px\">");
                sb.Append("<h3>").Append(WebUtility.HtmlEncode(fn)).Append("</h3>");
                if (!string.IsNullOrWhiteSpace(email))
                    sb.Append("<p><b>Email:</b> ").Append(WebUtility.HtmlEncode(email)).Append("</p>");
                sb.Append("<pre style=\"white-space:pre-wrap;font-size:12px\">").Append(
                    WebUtility.HtmlEncode(text.Length > 8000 ? text[..8000] : text)).Append("</pre></div>");
                return new MailItemDetail
                {
                    Id = itemId,
                    Kind = "Contact",
                    Subject = fn ?? "",
                    From = email ?? "",
                    To = email ?? "",
                    HtmlBody = sb.ToString(),
                    TextBody = fn,
                    Properties = { ["path"] = hit.FilePath, ["source"] = "tgz", ["kind"] = "Contact" }
                };
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Only the path is used at indexing time; the file is not opened, so the subject comes from
    /// the file name while sender, recipients and date stay empty until a listing page peeks the
    /// headers.
    /// </summary>
    private void IndexLooseMail(string file, FolderNode root, Dictionary<string, FolderNode> folderMap)
    {
        var relDir = "";
        try
        {
            var dir = System.IO.Path.GetDirectoryName(file) ?? _extractRoot;
            relDir = System.IO.Path.GetRelativePath(_extractRoot, dir);
            if (relDir is "." or "..") relDir = "";
        }
        catch { relDir = ""; }

        var folder = EnsureFolder(folderMap, root, relDir);
        folder.MessageCount++;
        long size = 0;
        try { size = new FileInfo(file).Length; } catch { }

        string? subject = null, from = null, to = null, dateIso = null;

        var id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(file))).Substring(0, 16);
        // A digits-only prefix before the first dash is removed: "3-Meeting notes.eml" gives
        // "Meeting notes", while "-abc", "12-" and "a1-b" keep their whole stem.
        if (string.IsNullOrWhiteSpace(subject))
        {
            var stem = System.IO.Path.GetFileNameWithoutExtension(file);
            subject = stem;
            // Strip a leading numeric index prefix ("3-name") for a readable Subject.
            var dash = stem.IndexOf('-');
            if (dash > 0 && dash < stem.Length - 1
                && stem[..dash].All(char.IsDigit))
                subject = stem[(dash + 1)..];
        }

        var summary = new MailItemSummary
        {
            Id = id,
            Kind = "Email",
            FolderId = folder.Id,
            Subject = subject ?? System.IO.Path.GetFileName(file),
            From = from ?? "",
            To = to ?? "",
            Date = dateIso,
            Size = size,
            HasAttachment = false,
            Path = file
        };

        // Loose rows report no attachments, since the file is not parsed here.
        _index.Add(new IndexedMail(summary, file, folder.Id, IndexedKind.LooseFile, 0));
    }

    /// <summary>List pages only read the file head for mail headers (bounded I/O).</summary>
    private static void EnrichLooseMailListRow(IndexedMail m)
    {
        // Only loose files are enriched, and only while one of From, To or Date is still blank;
        // rows with all three filled are not read again.
        if (m.Kind != IndexedKind.LooseFile)
            return;
        var row = m.Summary;
        if (!string.IsNullOrWhiteSpace(row.From) && !string.IsNullOrWhiteSpace(row.To) && !string.IsNullOrWhiteSpace(row.Date))
            return;
        var file = m.FilePath;
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            return;
        if (file.EndsWith(".msg", StringComparison.OrdinalIgnoreCase))
            return; // MSG not parsed here; open message for full headers
        try
        {
            PeekEmlHeaders(file, out var peekSubject, out var peekFrom, out var peekTo, out var peekDate);
            if (!string.IsNullOrWhiteSpace(peekFrom)) row.From = peekFrom;
            if (!string.IsNullOrWhiteSpace(peekTo)) row.To = peekTo;
            if (!string.IsNullOrWhiteSpace(peekDate)) row.Date = peekDate;
            // A header Subject replaces the subject derived from the file name.
            if (!string.IsNullOrWhiteSpace(peekSubject)) row.Subject = peekSubject;
        }
        catch
        {
            // Keep filename-based summary
        }
    }

    /// <summary>
    /// Reads at most the first 64 KiB and decodes it as UTF-8. The headers end at the first blank
    /// line (a CRLF pair, else an LF pair) or run to the end of what was read; values are returned
    /// as written, without decoding.
    /// </summary>
    private static void PeekEmlHeaders(string file, out string? subject, out string? from, out string? to, out string? dateIso)
    {
        subject = from = to = null;
        dateIso = null;
        const int maxBytes = 64 * 1024;
        byte[] buf;
        using (var fs = File.OpenRead(file))
        {
            var n = (int)Math.Min(maxBytes, fs.Length);
            buf = new byte[n];
            // A single Read may return fewer bytes than requested, so the buffer is shrunk to what
            // was read.
            var read = fs.Read(buf, 0, n);
            if (read <= 0)
                return;
            if (read < n)
                Array.Resize(ref buf, read);
        }

        var text = Encoding.UTF8.GetString(buf);
        var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (split < 0)
            split = text.IndexOf("\n\n", StringComparison.Ordinal);
        // When the text starts with the blank line (split 0) or has none, the whole text is
        // scanned; GetHeaderValue still stops at the first empty line.
        var headerBlock = split > 0 ? text[..split] : text;

        subject = GetHeaderValue(headerBlock, "Subject");
        from = GetHeaderValue(headerBlock, "From");
        to = GetHeaderValue(headerBlock, "To");
        var dateRaw = GetHeaderValue(headerBlock, "Date");
        // A Date that TryParse rejects leaves dateIso null, so the row keeps its empty date.
        if (!string.IsNullOrWhiteSpace(dateRaw) && DateTimeOffset.TryParse(dateRaw, out var dto))
            dateIso = dto.UtcDateTime.ToString("O");
    }

    /// <summary>
    /// Returns the first header whose line starts with "Name:" ignoring case; folded lines after it
    /// are appended with one space, so "Subject: Hello" followed by " world" gives "Hello world".
    /// Scanning stops at the first empty line or at the next header after a match.
    /// </summary>
    private static string? GetHeaderValue(string headers, string name)
    {
        var lines = headers.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        string? value = null;
        var prefix = name + ":";
        foreach (var line in lines)
        {
            if (line.Length == 0)
                break;
            if (line[0] is ' ' or '\t')
            {
                if (value != null)
                    value += " " + line.Trim();
                continue;
            }
            if (value != null)
                break;
            if (!line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            value = line[prefix.Length..].Trim();
        }
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Adds a store node under the folder of the file's directory without opening the file; its
    /// count stays 0 until the folder is first listed. Store nodes are not added to folderMap, so
    /// no folder is ever created beneath them.
    /// </summary>
    private void RegisterMboxStore(string mboxPath, FolderNode root, Dictionary<string, FolderNode> folderMap)
    {
        string relDir = "";
        try
        {
            var dir = System.IO.Path.GetDirectoryName(mboxPath) ?? _extractRoot;
            relDir = System.IO.Path.GetRelativePath(_extractRoot, dir);
            if (relDir is "." or "..") relDir = "";
        }
        catch { relDir = ""; }

        var parent = EnsureFolder(folderMap, root, relDir);
        var store = System.IO.Path.GetFileName(mboxPath);
        // The store id is "mbx_" plus 12 hex characters of the SHA-256 of the full path.
        var storeId = "mbx_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(mboxPath))).Substring(0, 12);

        var storeNode = new FolderNode
        {
            Id = storeId,
            Name = store,
            ParentId = parent.Id,
            MessageCount = 0
        };
        parent.Children.Add(storeNode);
        _folders[storeId] = storeNode;
        _mboxFolderToPath[storeId] = mboxPath;
    }

    /// <summary>
    /// Called with the lock held; does nothing for "root", "all", blank ids or folders that are not
    /// stores.
    /// </summary>
    private void EnsureMboxIndexed(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId) || folderId.Equals("root", StringComparison.OrdinalIgnoreCase) ||
            folderId.Equals("all", StringComparison.OrdinalIgnoreCase))
            return;
        if (!_mboxFolderToPath.TryGetValue(folderId, out var mboxPath))
            return;
        // The path is marked as read before reading starts, so a store that fails partway is not
        // retried and keeps the rows read so far.
        if (!_indexedMbox.Add(mboxPath))
            return;
        if (!_folders.TryGetValue(folderId, out var folder))
            return;

        var index = 0;
        try
        {
            MailboxReadPipeline.ReadMailMessages(mboxPath, (mail, msgIndex) =>
            {
                // index ends as the last message position plus one, the number of messages seen
                // when positions start at 0, and becomes the store's count.
                index = msgIndex + 1;

                string? dateIso = null;
                if (mail.Date != default)
                {
                    try { dateIso = mail.Date.ToUniversalTime().ToString("O"); }
                    catch { dateIso = null; }
                }

                long size = 0;
                try
                {
                    // Size is an estimate from attachment stream lengths plus body length in
                    // characters, not the message's bytes in the store.
                    size = (mail.Attachments?.Sum(a => a.ContentStream?.Length ?? 0) ?? 0)
                           + (mail.Body?.Length ?? 0);
                }
                catch { size = 0; }

                // The id hashes "path#position", so each message's id depends on its place in the
                // store; the summary's Path uses the same form.
                var id = Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(
                        Encoding.UTF8.GetBytes(mboxPath + "#" + msgIndex))).Substring(0, 16);

                var hasAtt = MailPresentation.HasFileAttachments(mail);

                _index.Add(new IndexedMail(
                    new MailItemSummary
                    {
                        Id = id,
                        Kind = "Email",
                        FolderId = folder.Id,
                        Subject = string.IsNullOrWhiteSpace(mail.Subject) ? $"(message {msgIndex + 1})" : mail.Subject,
                        From = mail.From?.ToString() ?? "",
                        To = mail.To?.ToString() ?? "",
                        Date = dateIso,
                        Size = size,
                        HasAttachment = hasAtt,
                        Path = mboxPath + "#" + msgIndex
                    },
                    mboxPath,
                    folder.Id,
                    IndexedKind.MboxMessage,
                    msgIndex));

                // Details are built and cached for every message during this pass, so GetItem can
                // usually skip reading the store again; once the cache is full, each addition
                // evicts another entry.
                try { CacheDetail(id, ToExplorerDetail(id, mail, mboxPath, inStore: true)); }
                catch { /* lazy load on demand */ }
                return true;
            });
        }
        catch (Exception ex)
        {
            // The warning appears in the next Analyze result.
            _warnings.Add("Failed reading embedded mailbox " + System.IO.Path.GetFileName(mboxPath) + ": " + ex.Message);
        }

        folder.MessageCount = index;
        // The whole tree is recounted so parent folders include the store's new count.
        if (_folders.TryGetValue("root", out var root))
            RecountFolders(root);
    }

    /// <summary>
    /// The path is normalised to backslashes without leading or trailing ones, and every missing
    /// level is created: "a/b/c" ensures "a", "a\b" and "a\b\c", each a child of the previous, and
    /// returns "a\b\c". Ids are "f_" plus 12 hex characters of the SHA-256 of "tgz:" and the path
    /// as first seen; a blank path returns the root.
    /// </summary>
    private FolderNode EnsureFolder(Dictionary<string, FolderNode> map, FolderNode root, string relDir)
    {
        if (string.IsNullOrWhiteSpace(relDir))
            return root;
        relDir = relDir.Replace('/', '\\').Trim('\\');
        if (map.TryGetValue(relDir, out var existing))
            return existing;

        var parts = relDir.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        FolderNode parent = root;
        var accum = "";
        foreach (var part in parts)
        {
            accum = string.IsNullOrEmpty(accum) ? part : accum + "\\" + part;
            if (!map.TryGetValue(accum, out var node))
            {
                node = new FolderNode
                {
                    Id = "f_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes("tgz:" + accum))).Substring(0, 12),
                    Name = part,
                    ParentId = parent.Id
                };
                parent.Children.Add(node);
                map[accum] = node;
                _folders[node.Id] = node;
            }

            parent = node;
        }

        return parent;
    }

    /// <summary>
    /// Folder counts must not double count: a mbox store node (id `mbx_*`) already has its
    /// full message count from MBOX enumeration, so for store folders only items that live
    /// directly under it (loose EML files etc.) are added on top.
    /// </summary>
    private void RecountFolders(FolderNode node)
    {
        // Leaves take the number of index rows filed directly in them, except store nodes, which
        // keep the count set by EnsureMboxIndexed; store nodes never get children, so they always
        // land here.
        if (node.Children.Count == 0)
        {
            if (!_mboxFolderToPath.ContainsKey(node.Id))
                node.MessageCount = _index.Count(i => i.FolderId == node.Id);
            return;
        }

        foreach (var c in node.Children)
            RecountFolders(c);
        // An inner folder sums its children and adds its own direct loose-file and
        // contact/calendar rows; mailbox message rows carry only store folder ids, so none are
        // filed on inner folders.
        node.MessageCount = node.Children.Sum(c => c.MessageCount) +
                            _index.Count(i => i.FolderId == node.Id &&
                                              (i.Kind == IndexedKind.LooseFile || KindIsGraphItem(i.Kind)));
    }

    /// <summary>
    /// MessageCount counts rows indexed so far, so a mailbox store adds to it only after it is
    /// listed; Ready is true once anything, including an unread store, was found.
    /// </summary>
    private SourceAnalysis ComputeAnalysis()
    {
        var att = _index.Count(i => i.Summary.HasAttachment);
        var total = _archiveBytes;
        var report = new SourceAnalysis
        {
            Valid = true,
            SourceKind = Kind.ToString(),
            Path = Path,
            MessageCount = _index.Count,
            FolderCount = CountFolders(_folders.GetValueOrDefault("root") ?? new FolderNode()),
            AttachmentCount = att,
            TotalBytes = total,
            CorruptedCount = 0,
            Warnings = new List<string>(_warnings),
            Ready = _index.Count > 0 || _mboxFolderToPath.Count > 0
        };
        // SessionOptions is replaced on every call with options based on size, row count and
        // folder count, and then applied to the report.
        SessionOptions = LargeMailboxHelper.Detect(total, _index.Count, report.FolderCount);
        LargeMailboxHelper.ApplyToAnalysis(report, SessionOptions);
        return report;
    }

    /// <summary>
    /// Counts the node itself plus all descendants, so a root with two children gives 3.
    /// </summary>
    private static int CountFolders(FolderNode node)
    {
        var c = 1;
        foreach (var ch in node.Children)
            c += CountFolders(ch);
        return c;
    }

    /// <summary>
    /// Callers hold the lock. Replacing an existing id never evicts; adding a new id to a full
    /// cache first removes the first key the dictionary enumerates.
    /// </summary>
    private void CacheDetail(string id, MailItemDetail detail)
    {
        if (_detailCache.Count >= MaxCachedDetails && !_detailCache.ContainsKey(id))
        {
            // Keep memory bounded.
            var oldest = _detailCache.Keys.FirstOrDefault();
            if (oldest != null) _detailCache.Remove(oldest);
        }

        _detailCache[id] = detail;
    }

    /// <summary>
    /// Header fields come straight from the message, with Date in UTC ISO form or null when unset;
    /// bodies, a possible rescue from disk, raw source, attachments and standard properties are
    /// then filled in that order.
    /// </summary>
    private static MailItemDetail ToExplorerDetail(string id, Aspose.Email.MailMessage mail, string path, bool inStore = false)
    {
        var detail = new MailItemDetail { Id = id };
        detail.Subject = mail.Subject ?? "";
        detail.From = mail.From?.ToString() ?? "";
        detail.To = mail.To?.ToString() ?? "";
        detail.Cc = mail.CC?.ToString() ?? "";
        detail.Date = mail.Date != default ? mail.Date.ToUniversalTime().ToString("O") : null;
        MailPresentation.ApplyExplorerBodies(detail, mail);
        RescueBodiesFromDiskIfNeeded(detail, mail, path);
        // A store message's file is the whole mailbox, so its source is taken from the message.
        if (inStore)
            detail.RawSource = MailPresentation.CaptureRawSource(mail);
        else
            TryAttachRawSourceFromFile(detail, path);
        MailPresentation.FillAttachments(detail, mail);
        MailPresentation.FillStandardProperties(detail, mail, new Dictionary<string, string>
        {
            ["path"] = path,
            ["source"] = "tgz"
        });
        return detail;
    }

    /// <summary>
    /// When the parsed body is empty, normalize MIME bodies from the file on disk and re-apply them.
    /// </summary>
    private static void RescueBodiesFromDiskIfNeeded(MailItemDetail detail, Aspose.Email.MailMessage mail, string path)
    {
        // The rescue runs only when the HTML body is blank or visually empty and the text body is
        // blank too.
        if (!string.IsNullOrWhiteSpace(detail.HtmlBody) && !MailPresentation.IsVisuallyEmptyHtml(detail.HtmlBody))
            return;
        if (!string.IsNullOrWhiteSpace(detail.TextBody))
            return;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;
        try
        {
            // The normalizer works from the file at path, and the bodies are applied again from
            // the updated message; a failure keeps the first result.
            EmlMimeBodyNormalizer.Normalize(mail, path);
            MailPresentation.ApplyExplorerBodies(detail, mail);
        }
        catch
        {
            // Keep parsed body.
        }
    }

    /// <summary>
    /// Keeps any source already set; otherwise files from 1 byte to 8 MiB are read whole, and text
    /// over 512,000 characters is cut there with a marker appended.
    /// </summary>
    private static void TryAttachRawSourceFromFile(MailItemDetail detail, string path)
    {
        if (!string.IsNullOrWhiteSpace(detail.RawSource))
            return;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;
        try
        {
            var info = new FileInfo(path);
            if (info.Length <= 0 || info.Length > 8 * 1024 * 1024)
                return;
            var text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text))
                return;
            detail.RawSource = text.Length <= 512_000
                ? text
                : text[..512_000] + "\n\n… [source truncated for preview] …";
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Contact and calendar rows of all four origins, which RecountFolders adds on inner folders.
    /// </summary>
    private static bool KindIsGraphItem(IndexedKind k) =>
        k == IndexedKind.MetaContact || k == IndexedKind.MetaAppointment || k == IndexedKind.IcsEvent || k == IndexedKind.VcfContact;

    /// <summary>
    /// Subject and body text come from the index row, the HTML is built by ZimbraMetaParser for the
    /// row's kind, and the raw .meta text is cut at 200,000 characters with a marker; the "email"
    /// property is added only for a non-empty contact email.
    /// </summary>
    private static MailItemDetail MetaToDetail(string id, IndexedMail hit, ZimbraMetaParser.MetaInfo info)
    {
        var isContact = hit.Kind == IndexedKind.MetaContact;
        info.Fields.TryGetValue("email", out var contactEmail);
        var detail = new MailItemDetail
        {
            Id = id,
            Kind = isContact ? "Contact" : "Calendar",
            Subject = hit.Summary.Subject,
            From = isContact ? (contactEmail ?? info.Sender ?? "") : (info.Sender ?? ""),
            To = isContact ? (contactEmail ?? "") : "",
            Date = info.DateIso ?? hit.Summary.Date,
            HtmlBody = isContact ? ZimbraMetaParser.BuildContactHtml(info) : ZimbraMetaParser.BuildAppointmentHtml(info),
            TextBody = hit.Summary.Subject,
            Headers = "X-AlleLix-Source: zimbra-meta\r\nX-Zimbra-Path: " + info.Path,
            RawSource = info.Raw.Length > 200_000 ? info.Raw[..200_000] + "\n… [truncated] …" : info.Raw
        };
        detail.Properties["path"] = hit.FilePath;
        detail.Properties["source"] = "tgz";
        detail.Properties["kind"] = detail.Kind;
        detail.Properties["zimbraPath"] = info.Path;
        if (!string.IsNullOrEmpty(contactEmail))
            detail.Properties["email"] = contactEmail;
        return detail;
    }

    /// <summary>
    /// Placeholder built only from the summary and flagged by parseError; GetItem never caches it.
    /// </summary>
    private static MailItemDetail FallbackDetail(string id, IndexedMail hit) => new()
    {
        Id = id,
        Kind = hit.Summary.Kind,
        Subject = hit.Summary.Subject,
        From = hit.Summary.From,
        To = hit.Summary.To,
        Date = hit.Summary.Date,
        TextBody = "(Could not parse this message from the TGZ archive.)",
        Properties = { ["path"] = hit.FilePath, ["parseError"] = "true" }
    };

    /// <summary>
    /// One index row: FilePath is the file to read again (the store itself for mailbox messages),
    /// MboxIndex is the message or VEVENT position within it and 0 otherwise, and Payload, when
    /// set, is VEVENT text that LoadIcsDetail uses before reading the file.
    /// </summary>
    private sealed record IndexedMail(
        MailItemSummary Summary,
        string FilePath,
        string FolderId,
        IndexedKind Kind,
        int MboxIndex,
        string? Payload = null);

    /// <summary>
    /// Origin of a row, which decides how GetItem and GetAttachment load it again.
    /// </summary>
    private enum IndexedKind
    {
        LooseFile,
        MboxMessage,
        MetaContact,
        MetaAppointment,
        IcsEvent,
        VcfContact
    }
}
