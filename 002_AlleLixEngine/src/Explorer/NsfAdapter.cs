/*
 * Opens a Domino NSF database, or a folder of NSF files, through the Domino COM session and
 * exposes it as an explorer source with totals, analysis and a folder tree. The constructor
 * chooses between single-database mode, which opens the database at once, and catalog mode, which
 * only records the file list. Analyze and ListFolders each take _gate and call
 * EnsureFoldersDiscovered before reading the shared dictionaries, so the tree is built on first
 * use rather than at open time. ListFolders hands out deep copies, and for catalog nodes it calls
 * ExpandNsfNode before reading their children.
 */
using AlleLix.Engine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

[SupportedOSPlatform("windows")]
public sealed partial class NsfAdapter : ISourceAdapter, IDisposable
{
    /// <summary>
    /// Held by Analyze and ListFolders so folder discovery and the shared dictionaries below are
    /// touched by one caller at a time.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, FolderNode> _folders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Analyze sums message counts only for nodes whose ids are keys here, so a node present only
    /// in _folders adds nothing to the total.
    /// </summary>
    private readonly Dictionary<string, string> _folderIdToViewName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MailItemDetail> _detailCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _idAliases = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _warnings = new();
    private readonly List<string> _catalogNsfFiles = new();
    /// <summary>
    /// Tree node ids that stand for whole NSF files; ListFolders checks this before the ordinary
    /// folder lookup.
    /// </summary>
    private readonly Dictionary<string, string> _nsfNodeToPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _expandedNsfNodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True only when a chosen folder holds two or more NSF files.
    /// </summary>
    private readonly bool _catalogMode;
    private dynamic? _session;
    private dynamic? _db;
    private FolderNode? _root;
    private long _fileBytes;
    private readonly string? _notesIdPath;
    private readonly string? _notesIdPassword;
    private string? _activeNsfPath;
    private bool _foldersDiscovered;

    public NsfAdapter(string path, string? notesIdPath = null, string? notesIdPassword = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new FileNotFoundException("NSF path is empty", path);

        Kind = ExplorerSourceKind.NsfFile;
        SessionId = Guid.NewGuid().ToString("N");
        _notesIdPath = notesIdPath;
        _notesIdPassword = notesIdPassword;
        // Runs before any path check, so the COM layer is prepared even when the path is later
        // rejected.
        DominoCom.EnsureReady();

        // The folder test comes first, so a directory whose name ends in .nsf is still scanned as
        // a folder.
        if (Directory.Exists(path))
        {
            Path = path;
            _catalogNsfFiles.AddRange(EnumerateNsfFilesInFolder(path));
            if (_catalogNsfFiles.Count == 0)
                throw new FileNotFoundException(
                    $"No .nsf files found in folder '{path}'. Pick a folder that contains NSF databases, or choose a .nsf file.",
                    path);

            _fileBytes = 0;
            foreach (var file in _catalogNsfFiles)
            {
                // A file that cannot be measured adds nothing, so the total can be lower than the
                // real size on disk.
                try { _fileBytes += new FileInfo(file).Length; } catch { /* ignore locked/missing file */ }
            }

            // No messages have been counted yet, so 0 is passed; for example, files of 10, 20 and
            // 30 MB give Detect 60 MB, 0 messages and 3 files.
            SessionOptions = LargeMailboxHelper.Detect(_fileBytes, 0, _catalogNsfFiles.Count);

            // A folder with exactly one NSF behaves like opening that file directly, except for
            // the extra warning.
            if (_catalogNsfFiles.Count == 1)
            {
                _catalogMode = false;
                OpenDominoDatabase(_catalogNsfFiles[0]);
                _warnings.Add($"Opened NSF '{System.IO.Path.GetFileName(_catalogNsfFiles[0])}' from folder.");
                return;
            }

            _catalogMode = true;
            _warnings.Add($"Folder contains {_catalogNsfFiles.Count} NSF file(s). Select a database in the tree to browse; convert uses the whole folder.");
            return;
        }

        // An existing file without the .nsf extension falls through to the final exception.
        if (File.Exists(path) && path.EndsWith(".nsf", StringComparison.OrdinalIgnoreCase))
        {
            Path = path;
            _catalogMode = false;
            try
            {
                _fileBytes = new FileInfo(path).Length;
            }
            catch
            {
                _fileBytes = 0;
            }

            SessionOptions = LargeMailboxHelper.Detect(_fileBytes, 0, 0);
            OpenDominoDatabase(path);
            return;
        }

        throw new FileNotFoundException("NSF not found. Choose a .nsf file or a folder that contains .nsf files.", path);
    }

    private static IEnumerable<string> EnumerateNsfFilesInFolder(string folder)
    {
        IEnumerable<string> files;
        // Only starting the enumeration is guarded; if that throws, the sequence is empty and the
        // constructor reports no .nsf files found.
        try { files = Directory.EnumerateFiles(folder, "*.nsf", SearchOption.AllDirectories); }
        catch { yield break; }
        foreach (var file in files)
            yield return file;
    }

    private void OpenDominoDatabase(string nsfPath)
    {
        // Reopening the already active path is a no-op, which keeps repeated calls cheap.
        if (_session != null && string.Equals(_activeNsfPath, nsfPath, StringComparison.OrdinalIgnoreCase) && _db != null)
            return;

        // The previous database is released before another is opened, while the session itself is
        // kept and reused.
        if (_db != null)
        {
            DominoCom.TryRelease(_db);
            _db = null;
        }

        if (_session == null)
        {
            _session = DominoCom.CreateSession(_notesIdPath, _notesIdPassword);
            // Set once when the session is created; a failure here is ignored and the session is
            // kept.
            try { _session.ConvertMime = false; } catch { }
        }

        _db = DominoCom.OpenDatabase(_session, nsfPath);
        try
        {
            if (_db.IsOpen != true)
                _db.Open();
        }
        catch (Exception ex)
        {
            // Only failures the classifier ties to a Notes ID retry propagate; any other open
            // failure is swallowed, and the path is still recorded as active.
            if (NsfAccessFailureClassifier.ShouldOfferNotesIdRetry(ex.Message))
                throw;
        }

        _activeNsfPath = nsfPath;
    }

    public string SessionId { get; }
    public ExplorerSourceKind Kind { get; }
    public string Path { get; }
    public ExplorerSessionOptions? SessionOptions { get; private set; }

    /// <summary>
    /// Built without scanning anything, so message and attachment counts are 0, and in catalog mode
    /// FolderCount is the number of NSF files found.
    /// </summary>
    public SourceAnalysis CreateOpenSnapshot() => new()
    {
        Valid = true,
        SourceKind = Kind.ToString(),
        Path = Path,
        MessageCount = 0,
        FolderCount = _catalogMode ? _catalogNsfFiles.Count : 0,
        AttachmentCount = 0,
        TotalBytes = _fileBytes,
        CorruptedCount = 0,
        Warnings = new List<string>(_warnings)
        {
            _catalogMode
                ? "NSF folder catalog — select a database to load folders."
                : "NSF opened — folder scan deferred until listFolders/analyzeSource."
        },
        Ready = true
    };

    public SourceAnalysis Analyze()
    {
        lock (_gate)
        {
            EnsureFoldersDiscovered();
            var messageCount = 0;
            foreach (var viewName in _folderIdToViewName.Keys)
            {
                if (_folders.TryGetValue(viewName, out var node))
                    messageCount += Math.Max(0, node.MessageCount);
            }

            var analysis = new SourceAnalysis
            {
                Valid = true,
                SourceKind = Kind.ToString(),
                Path = Path,
                MessageCount = messageCount,
                FolderCount = CountFolders(_root),
                AttachmentCount = 0,
                TotalBytes = _fileBytes,
                CorruptedCount = 0,
                Warnings = new List<string>(_warnings)
            };
            // Ready needs either at least one view mapping or a discovered root.
            analysis.Ready = _folderIdToViewName.Count > 0 || _root is not null;
            // Replaces the options guessed at open time, now using the real message and folder
            // counts.
            SessionOptions = LargeMailboxHelper.Detect(_fileBytes, messageCount, CountFolders(_root));
            LargeMailboxHelper.ApplyToAnalysis(analysis, SessionOptions);

            return analysis;
        }
    }

    public IReadOnlyList<FolderNode> ListFolders(string? parentId = null, int depth = 0)
    {
        lock (_gate)
        {
            EnsureFoldersDiscovered();
            if (_root is null)
                return Array.Empty<FolderNode>();

            // A blank id or "root" returns the entire tree as one cloned root node.
            if (string.IsNullOrWhiteSpace(parentId) || parentId.Equals("root", StringComparison.OrdinalIgnoreCase))
                return new[] { CloneFolderSubtree(_root) };

            if (_nsfNodeToPath.TryGetValue(parentId, out var nsfPath))
            {
                ExpandNsfNode(parentId, nsfPath);
                if (_folders.TryGetValue(parentId, out var expanded))
                {
                    // Updates the stored node after expansion so later clones report the right
                    // child flag.
                    expanded.HasChildren = expanded.Children.Count > 0;
                    return expanded.Children.Select(CloneFolderSubtree).ToList();
                }

                return Array.Empty<FolderNode>();
            }

            if (_folders.TryGetValue(parentId, out var node))
            {
                return node.Children.Select(CloneFolderSubtree).ToList();
            }

            return Array.Empty<FolderNode>();
        }
    }

    /// <summary>
    /// Recursively copies a node and all its descendants; HasChildren is true when either the flag
    /// is set or children are already loaded.
    /// </summary>
    private static FolderNode CloneFolderSubtree(FolderNode node)
    {
        return new FolderNode
        {
            Id = node.Id,
            Name = node.Name,
            ParentId = node.ParentId,
            MessageCount = node.MessageCount,
            HasChildren = node.HasChildren || node.Children.Count > 0,
            ContainerClass = node.ContainerClass,
            Children = node.Children.Select(CloneFolderSubtree).ToList()
        };
    }
}
