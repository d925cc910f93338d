/*
 * Presents a set of mail files on disk as a browsable explorer source. The constructor builds an
 * in-memory index straight away, without parsing any message: each file gets a summary made from
 * its path and file metadata, and a folder node that mirrors its directory under the source root.
 * Headers are parsed later through MailFileLoader, only for items on a returned page or an opened
 * item. The parsed values are written back into the same summary objects, so later filters and the
 * analysis see whatever has been enriched by then. Analyze builds its totals once, caches them,
 * and also sets SessionOptions.
 */
using System.Security.Cryptography;
using System.Text;
using Aspose.Email;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

public sealed class FileMailAdapter : ISourceAdapter, IDisposable
{
    /// <summary>
    /// Used both to enumerate inputs and to tell MailFileLoader how to open each file.
    /// </summary>
    private readonly MailSourceKind _mailKind;
    private readonly bool _recursive;
    /// <summary>
    /// Either null or a deduplicated array of trimmed paths that existed when the adapter was
    /// built; when non-empty it replaces directory enumeration.
    /// </summary>
    private readonly string[]? _selectedPaths;
    /// <summary>
    /// Filled by the first Analyze call and reused afterwards.
    /// </summary>
    private SourceAnalysis? _analysis;
    /// <summary>
    /// Kept in enumeration order, which is the order ListItems pages through.
    /// </summary>
    private readonly List<IndexedMail> _index = new();
    /// <summary>
    /// Holds only the "root" key; nested folders are reached through each node's Children list.
    /// </summary>
    private readonly Dictionary<string, FolderNode> _folders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds the defaults until Analyze runs, which replaces it with the result of
    /// LargeMailboxHelper.Detect.
    /// </summary>
    public ExplorerSessionOptions SessionOptions { get; private set; } = new();

    public FileMailAdapter(
        ExplorerSourceKind kind,
        MailSourceKind mailKind,
        string path,
        bool recursive,
        IReadOnlyList<string>? selectedPaths = null)
    {
        Kind = kind;
        _mailKind = mailKind;
        Path = path;
        _recursive = recursive;
        // Must run before BuildIndex, because ResolveFiles and the root naming read
        // _selectedPaths.
        _selectedPaths = NormalizeSelected(selectedPaths);
        SessionId = Guid.NewGuid().ToString("N");
        BuildIndex();
    }

    public string SessionId { get; }
    public ExplorerSourceKind Kind { get; }
    public string Path { get; }

    public SourceAnalysis Analyze()
    {
        // Computed once, so corrupted-file and attachment counts reflect only the enrichment done
        // before the first call.
        _analysis ??= ComputeAnalysis();
        return _analysis;
    }

    public IReadOnlyList<FolderNode> ListFolders(string? parentId = null, int depth = 0)
    {
        // Returns the root alone; the whole tree hangs off its Children, whatever parentId or
        // depth is passed.
        return _folders.TryGetValue("root", out var root)
            ? [root]
            : Array.Empty<FolderNode>();
    }

    /// <summary>
    /// Lists indexed email files. When <paramref name="kind"/> requests contacts or calendar,
    /// returns an empty page instead of listing hundreds of regular .eml/.msg rows.
    /// </summary>
    public ItemPage ListItems(
        string folderId,
        int offset,
        int limit,
        string? query,
        bool? hasAttachment = null,
        string? kind = null)
    {
        // Non-positive limits become 200 and negative offsets become 0, and the returned page
        // echoes these adjusted values.
        if (limit <= 0) limit = 200;
        if (offset < 0) offset = 0;

        // Contact and calendar requests get an empty page with Total 0, because this source
        // indexes only email.
        if (!IsEmailOrAllKind(kind))
        {
            return new ItemPage
            {
                Offset = offset,
                Limit = limit,
                Total = 0
            };
        }

        IEnumerable<IndexedMail> q = _index;
        // A blank id, "root" or "all" lists everything; any other id matches only files placed
        // directly in that folder, not in its subfolders.
        if (!string.IsNullOrWhiteSpace(folderId) &&
            !folderId.Equals("root", StringComparison.OrdinalIgnoreCase) &&
            !folderId.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            q = q.Where(m => m.FolderId.Equals(folderId, StringComparison.OrdinalIgnoreCase));
        }

        if (hasAttachment == true) q = q.Where(m => m.Summary.HasAttachment);
        else if (hasAttachment == false) q = q.Where(m => !m.Summary.HasAttachment);

        // Matches against the summary as it stands: an item not yet enriched still has its file
        // name as Subject and empty From and To, so sender searches miss it until it has been
        // shown on a page.
        if (!string.IsNullOrWhiteSpace(query))
        {
            var needle = query.Trim();
            q = q.Where(m =>
                (m.Summary.Subject?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (m.Summary.From?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (m.Summary.To?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // The whole filtered list is built to get Total, but only the page slice is parsed; for
        // example offset 200 and limit 50 over 1,000 hits enriches items 200 to 249.
        var ordered = q.ToList();
        var page = ordered.Skip(offset).Take(limit).ToList();
        foreach (var hit in page)
            EnrichSummaryIfNeeded(hit);

        return new ItemPage
        {
            Items = page.Select(m => m.Summary).ToList(),
            Offset = offset,
            Limit = limit,
            Total = ordered.Count
        };
    }

    public ItemPage SearchItems(
        string folderId,
        int offset,
        int limit,
        string query,
        bool? hasAttachment = null,
        string? kind = null) =>
        ListItems(folderId, offset, limit, query, hasAttachment, kind);

    /// <summary>
    /// Blank, "all" and any unrecognised kind count as email; only the five contact and calendar
    /// spellings are rejected.
    /// </summary>
    private static bool IsEmailOrAllKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind)) return true;
        var k = kind.Trim();
        if (k.Equals("all", StringComparison.OrdinalIgnoreCase)) return true;
        if (k.Equals("contact", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("contacts", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("calendar", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("appointment", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("appointments", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    public MailItemDetail? GetItem(string itemId)
    {
        // Linear scan by the hashed id; a file deleted since indexing yields null.
        var hit = _index.FirstOrDefault(m => m.Summary.Id.Equals(itemId, StringComparison.Ordinal));
        if (hit is null || !File.Exists(hit.FilePath)) return null;
        // A successful load also enriches the cached summary; any parse failure returns a
        // placeholder detail instead of throwing.
        try
        {
            using var mail = MailFileLoader.Load(hit.FilePath, _mailKind);
            EnrichSummaryFromMail(hit, mail);
            return ToDetail(itemId, mail, hit.FilePath);
        }
        catch
        {
            return FallbackDetail(itemId, hit.FilePath, hit.Summary);
        }
    }

    public AttachmentPayload? GetAttachment(string itemId, int attachmentIndex)
    {
        var hit = _index.FirstOrDefault(m => m.Summary.Id.Equals(itemId, StringComparison.Ordinal));
        if (hit is null || !File.Exists(hit.FilePath)) return null;
        try
        {
            using var mail = MailFileLoader.Load(hit.FilePath, _mailKind);
            return MailPresentation.ReadAttachment(mail, attachmentIndex);
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only empties the in-memory index and folder map; no files or mail objects are held open
    /// between calls.
    /// </summary>
    public void Dispose()
    {
        _index.Clear();
        _folders.Clear();
    }

    private void BuildIndex()
    {
        // The root always exists under the fixed id "root", even when no files are found.
        var root = new FolderNode { Id = "root", Name = "All Mail", ParentId = null };
        _folders["root"] = root;

        var files = ResolveFiles().ToList();
        // Maps a backslash-normalised relative directory to its node; the empty key stands for the
        // root.
        var byRel = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase) { ["" ] = root };

        // When Path is a file rather than a directory, folders are computed relative to that
        // file's parent directory.
        var treeRoot = !Directory.Exists(Path)
            ? System.IO.Path.GetDirectoryName(Path) ?? Path
            : Path;

        foreach (var file in files)
        {
            try
            {
                var rel = "";
                if (Directory.Exists(treeRoot))
                {
                    try
                    {
                        rel = System.IO.Path.GetRelativePath(treeRoot, System.IO.Path.GetDirectoryName(file) ?? treeRoot);
                        // Files directly in the tree root ("." result) land in the root node, as
                        // do ".." results.
                        if (rel == "." || rel == "..") rel = "";
                    }
                    catch
                    {
                        rel = "";
                    }
                }

                // Counts only files placed directly in this folder; descendants are not added to
                // their parents.
                var folder = EnsureFolder(byRel, root, rel);
                folder.MessageCount++;

                long size = 0;
                DateTime lastWrite;
                try
                {
                    var fi = new FileInfo(file);
                    size = fi.Length;
                    lastWrite = fi.LastWriteTimeUtc;
                }
                catch
                {
                    lastWrite = default;
                }

                // The id is the first 16 hex characters of a SHA-256 over the UTF-8 path, so the
                // same path gives the same id in every session.
                var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file))).Substring(0, 16);
                var summary = new MailItemSummary
                {
                    Id = id,
                    Kind = "Email",
                    FolderId = folder.Id,
                    Subject = System.IO.Path.GetFileNameWithoutExtension(file) ?? System.IO.Path.GetFileName(file),
                    From = "",
                    To = "",
                    Date = lastWrite == default ? null : lastWrite.ToString("O"),
                    Size = size,
                    HasAttachment = false,
                    Path = file
                };

                _index.Add(new IndexedMail(summary, file, folder.Id, corrupted: false, enriched: false));
            }
            catch
            {
                // skip bad selection entries
            }
        }

        // Overwrites the direct-file count so the root shows the total of every indexed file.
        root.MessageCount = _index.Count;
        // With a selection, the root is named after the single file or shows a count such as "3
        // selected files".
        if (_selectedPaths is { Length: > 0 })
            root.Name = _selectedPaths.Length == 1
                ? System.IO.Path.GetFileName(_selectedPaths[0])
                : $"{_selectedPaths.Length} selected files";
    }

    private IEnumerable<string> ResolveFiles()
    {
        // Selected paths are rechecked for existence; otherwise enumeration is delegated to
        // MailPipeline with no cancellation.
        if (_selectedPaths is { Length: > 0 })
        {
            foreach (var p in _selectedPaths)
                if (File.Exists(p)) yield return p;
            yield break;
        }

        foreach (var f in MailPipeline.EnumerateInputs(Path, _mailKind, _recursive, CancellationToken.None))
            yield return f;
    }

    private static string[]? NormalizeSelected(IReadOnlyList<string>? selectedPaths)
    {
        // Can return an empty array when no entry exists on disk; ResolveFiles then treats that
        // like no selection and enumerates Path.
        if (selectedPaths is null || selectedPaths.Count == 0) return null;
        return selectedPaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private void EnrichSummaryIfNeeded(IndexedMail hit)
    {
        // Already-enriched items are skipped; on failure the item is marked both corrupted and
        // enriched, so it is not parsed again.
        if (hit.Enriched || !File.Exists(hit.FilePath)) return;
        try
        {
            using var mail = MailFileLoader.Load(hit.FilePath, _mailKind);
            EnrichSummaryFromMail(hit, mail);
        }
        catch
        {
            hit.Corrupted = true;
            hit.Enriched = true;
        }
    }

    private static void EnrichSummaryFromMail(IndexedMail hit, Aspose.Email.MailMessage mail)
    {
        string? dateIso = null;
        // A default Date is treated as missing, and a failed UTC conversion leaves the date unset.
        if (mail.Date != default)
        {
            try
            {
                dateIso = mail.Date.ToUniversalTime().ToString("O");
            }
            catch
            {
                dateIso = null;
            }
        }

        // Falls back to the file name including its extension, whereas the index placeholder omits
        // the extension.
        hit.Summary.Subject = string.IsNullOrWhiteSpace(mail.Subject)
            ? System.IO.Path.GetFileName(hit.FilePath)
            : mail.Subject;
        hit.Summary.From = mail.From?.ToString() ?? "";
        hit.Summary.To = mail.To?.ToString() ?? "";
        // Keeps the file's write time when the message carries no usable date.
        if (dateIso is not null)
            hit.Summary.Date = dateIso;
        hit.Summary.HasAttachment = MailPresentation.HasFileAttachments(mail);
        hit.Enriched = true;
        hit.Corrupted = false;
    }

    /// <summary>
    /// Creates any missing ancestor nodes and returns the deepest one; for example "2023/Inbox"
    /// becomes "2023\Inbox", creating "2023" under the root and then "Inbox" under it, both cached
    /// in map.
    /// </summary>
    private static FolderNode EnsureFolder(Dictionary<string, FolderNode> map, FolderNode root, string relDir)
    {
        if (string.IsNullOrWhiteSpace(relDir)) return root;
        relDir = relDir.Replace('/', '\\').Trim('\\');
        if (map.TryGetValue(relDir, out var existing)) return existing;

        var parts = relDir.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var parent = root;
        var acc = "";
        foreach (var part in parts)
        {
            acc = string.IsNullOrEmpty(acc) ? part : acc + "\\" + part;
            if (!map.TryGetValue(acc, out var child))
            {
                child = new FolderNode
                {
                    Id = "f_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(acc))).Substring(0, 12),
                    Name = part,
                    ParentId = parent.Id
                };
                parent.Children.Add(child);
                map[acc] = child;
            }
            parent = child;
        }
        return parent;
    }

    private SourceAnalysis ComputeAnalysis()
    {
        // Corrupted and attachment flags only come from enrichment, so files never shown on a page
        // count as clean and without attachments.
        var errors = _index.Count(i => i.Corrupted);
        var attachments = 0;
        long bytes = 0;
        foreach (var item in _index)
        {
            bytes += item.Summary.Size;
            if (item.Summary.HasAttachment) attachments++;
        }

        // Includes the root, so an empty source still reports one folder.
        var folders = CountFolders(_folders["root"]);
        var warnings = new List<string>();
        if (errors > 0) warnings.Add($"{errors} file(s) could not be parsed");
        if (_selectedPaths is { Length: > 0 })
            warnings.Add($"Showing {_selectedPaths.Length} selected file(s) only (not the whole folder).");

        var analysis = new SourceAnalysis
        {
            Valid = _index.Count > 0 || Directory.Exists(Path) || File.Exists(Path),
            SourceKind = Kind.ToString(),
            Path = Path,
            MessageCount = _index.Count,
            FolderCount = folders,
            AttachmentCount = attachments,
            TotalBytes = bytes,
            CorruptedCount = errors,
            Warnings = warnings,
            Ready = _index.Count > 0
        };
        // Side effect: it also replaces SessionOptions, which the analysis then mirrors.
        SessionOptions = LargeMailboxHelper.Detect(bytes, _index.Count, folders);
        LargeMailboxHelper.ApplyToAnalysis(analysis, SessionOptions);
        return analysis;
    }

    /// <summary>
    /// Recursively counts this node plus every descendant.
    /// </summary>
    private static int CountFolders(FolderNode node)
    {
        var n = 1;
        foreach (var child in node.Children) n += CountFolders(child);
        return n;
    }

    /// <summary>
    /// Builds the full view from the parsed message; bodies, attachments and standard properties
    /// are added by MailPresentation, along with the file path and source markers.
    /// </summary>
    private static MailItemDetail ToDetail(string id, Aspose.Email.MailMessage mail, string path)
    {
        var d = new MailItemDetail
        {
            Id = id,
            Kind = "Email",
            Subject = mail.Subject ?? "",
            From = mail.From?.ToString() ?? "",
            To = mail.To?.ToString() ?? "",
            Cc = mail.CC?.ToString() ?? "",
            Date = mail.Date != default ? mail.Date.ToUniversalTime().ToString("O") : null
        };
        MailPresentation.ApplyExplorerBodies(d, mail);
        MailPresentation.FillAttachments(d, mail);
        MailPresentation.FillStandardProperties(d, mail, new Dictionary<string, string>
        {
            ["path"] = path,
            ["source"] = "file"
        });
        return d;
    }

    /// <summary>
    /// Built only from the cached summary, with no attachments and a notice text body, and both
    /// "path" and "File" set to the file path.
    /// </summary>
    private static MailItemDetail FallbackDetail(string id, string path, MailItemSummary summary) =>
        new()
        {
            Id = id,
            Kind = "Email",
            Subject = summary.Subject,
            From = summary.From,
            To = summary.To,
            Date = summary.Date,
            TextBody = "(Could not parse this file. Conversion may still succeed.)",
            HtmlBody = null,
            Headers = "",
            RawSource = "",
            Attachments = new List<AttachmentMeta>(),
            Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["path"] = path,
                ["File"] = path
            }
        };

    /// <summary>
    /// Pairs a mutable summary with its file and folder; the two flags track lazy parsing state.
    /// </summary>
    private sealed class IndexedMail
    {
        public IndexedMail(MailItemSummary summary, string filePath, string folderId, bool corrupted, bool enriched)
        {
            Summary = summary;
            FilePath = filePath;
            FolderId = folderId;
            Corrupted = corrupted;
            Enriched = enriched;
        }

        public MailItemSummary Summary { get; }
        public string FilePath { get; }
        public string FolderId { get; }
        public bool Corrupted { get; set; }
        public bool Enriched { get; set; }
    }
}
