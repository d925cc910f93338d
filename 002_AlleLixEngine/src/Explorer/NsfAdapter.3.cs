/*
 * Builds a folder tree over Domino NSF databases and fills it in lazily. In catalog mode the root
 * lists one node per NSF file. A file is opened, and its view-based folders added, only when a
 * folder inside it is requested, through EnsureDatabaseForFolder and then ExpandNsfNode. Outside
 * catalog mode a single database is opened directly. Shared dictionaries map node IDs to folders,
 * NSF paths and view names, and Dispose clears them under _gate before releasing the database and
 * session handles.
 */
using System.Security.Cryptography;
using System.Text;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

public sealed partial class NsfAdapter : ISourceAdapter, IDisposable
{
    public void Dispose()
    {
        lock (_gate)
        {
            _detailCache.Clear();
            _idAliases.Clear();
            _folders.Clear();
            _folderIdToViewName.Clear();

            DominoCom.TryRelease(_db);
            DominoCom.TryRelease(_session);
        }
    }
    private void EnsureFoldersDiscovered()
    {
        // The flag is set only after discovery returns, so if discovery throws, the next call runs
        // it again.
        if (_foldersDiscovered) return;
        if (_catalogMode)
            DiscoverCatalogFolders();
        else
            DiscoverFolders();
        _foldersDiscovered = true;
    }
    private void DiscoverCatalogFolders()
    {
        _root = new FolderNode { Id = "root", Name = $"{_catalogNsfFiles.Count} NSF file(s)", MessageCount = 0, HasChildren = true };
        _folders["root"] = _root;
        foreach (var fileName in _catalogNsfFiles)
        {
            var name = System.IO.Path.GetFileName(fileName);
            // The ID is "nsfdb:" plus the first 16 hex characters of the SHA-256 of the lowercased
            // path, so two paths differing only in case get the same ID.
            var nodeId = "nsfdb:"
                + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fileName.ToLowerInvariant())))[..16];
            var node = new FolderNode { Id = nodeId, Name = name, ParentId = "root", HasChildren = true };
            _root.Children.Add(node);
            _folders[nodeId] = node;
            _nsfNodeToPath[nodeId] = fileName;
        }

        RecountRoot();
        // Inserting at index 0 puts this note ahead of any warnings already collected.
        _warnings.Insert(0, $"Folder contains {_catalogNsfFiles.Count} NSF file(s). Select a database to load folders (lazy open).");
    }

    private static string TrimOneLine(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "open failed";
        var one = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // For example, a 200-character message keeps its first 160 characters and gains an
        // ellipsis, giving 161 characters.
        return one.Length <= 160 ? one : one[..160] + "…";
    }

    private void EnsureDatabaseForFolder(string? folderId)
    {
        if (!_catalogMode)
        {
            // Outside catalog mode a single catalog file is opened in preference to Path, and Path
            // is opened only if it exists on disk; nothing is opened once _db is set.
            if (_db == null && _catalogNsfFiles.Count == 1)
            {
                OpenDominoDatabase(_catalogNsfFiles[0]);
                return;
            }
            if (_db == null && File.Exists(Path))
                OpenDominoDatabase(Path);
            return;
        }

        // With no folder ID, the first catalog file is opened, and it is expanded under whichever
        // NSF node key the dictionary yields first, if there is one.
        if (string.IsNullOrWhiteSpace(folderId))
        {
            var fallback = _nsfNodeToPath.Keys.FirstOrDefault();
            var nsf = _catalogNsfFiles.Count > 0 ? _catalogNsfFiles[0] : null;
            if (nsf != null)
            {
                if (fallback != null)
                    ExpandNsfNode(fallback, nsf);
                else
                    OpenDominoDatabase(nsf);
            }

            return;
        }

        string? target = null;
        if (_nsfNodeToPath.TryGetValue(folderId, out var direct))
        {
            target = direct;
            ExpandNsfNode(folderId, direct);
        }
        else if (_folders.TryGetValue(folderId, out var node))
        {
            // This climbs ParentId links until it reaches an NSF node, so a view folder opens its
            // owning file. The climb stops at an empty or unknown parent.
            for (var n = node; n != null; n = !string.IsNullOrEmpty(n.ParentId) && _folders.TryGetValue(n.ParentId, out var parent) ? parent : null)
            {
                if (!_nsfNodeToPath.TryGetValue(n.Id, out var p))
                    continue;
                target = p;
                ExpandNsfNode(n.Id, p);
                break;
            }
        }

        // An ID that resolves to no NSF falls back to the first catalog file.
        if (target == null && _catalogNsfFiles.Count > 0)
        {
            var nodeId = _nsfNodeToPath.Keys.FirstOrDefault();
            target = _catalogNsfFiles[0];
            if (nodeId != null)
                ExpandNsfNode(nodeId, target);
            else
                OpenDominoDatabase(target);
            return;
        }

        if (target != null)
            OpenDominoDatabase(target);
    }

    private void ExpandNsfNode(string nsfNodeId, string nsfPath)
    {
        // Once a node is expanded, later calls only reopen its database and do not rebuild its
        // children.
        if (_expandedNsfNodes.Contains(nsfNodeId))
        {
            OpenDominoDatabase(nsfPath);
            return;
        }

        OpenDominoDatabase(nsfPath);
        // If the node is not in the tree, it is not marked expanded, so a later call tries again.
        if (!_folders.TryGetValue(nsfNodeId, out var nsfNode))
            return;

        var views = CollectViews();
        if (views.Count == 0)
        {
            // When there are no views, one synthetic folder stands for the whole database, mapped
            // to the "__ALL_DOCUMENTS__" marker instead of a real view name.
            var id = nsfNodeId + "/" + MakeFolderId("All Documents");
            var folder = new FolderNode { Id = id, Name = "All Documents", ParentId = nsfNodeId, MessageCount = TryCountAllDocuments() };
            nsfNode.Children.Add(folder);
            _folders[id] = folder;
            _folderIdToViewName[id] = "__ALL_DOCUMENTS__";
            nsfNode.MessageCount = folder.MessageCount;
            _expandedNsfNodes.Add(nsfNodeId);
            return;
        }

        foreach (dynamic view in views)
        {
            string? viewName = null;
            // Each COM property read is guarded on its own, so a failing read skips the view or
            // counts as false.
            try { viewName = (string?)view.Name; } catch { viewName = null; }
            if (string.IsNullOrWhiteSpace(viewName))
                continue;
            var systemCalendar = false;
            var systemFolder = false;
            try { systemCalendar = view.IsCalendar == true; } catch { }
            try { systemFolder = view.IsFolder == true; } catch { }

            // Taken together, the folder and prefix clauses keep every folder and every view named
            // with "($". Other views starting with "(" are kept only if an earlier test matches.
            var isMail = SystemMailViews.Contains(viewName)
                || systemCalendar
                || viewName.Contains("contact", StringComparison.OrdinalIgnoreCase)
                || viewName.Contains("To do", StringComparison.OrdinalIgnoreCase)
                || (systemFolder && !viewName.StartsWith("($", StringComparison.Ordinal))
                || viewName.StartsWith("($", StringComparison.Ordinal)
                || (!viewName.StartsWith("(", StringComparison.Ordinal) && systemFolder);

            if (!isMail)
                continue;

            var folderId = nsfNodeId + "/" + MakeFolderId(viewName);
            // An ID already in the tree is skipped, so the first view that produces it is the one
            // kept.
            if (_folders.ContainsKey(folderId))
                continue;

            var entryCount = 0;
            try { entryCount = (int)view.EntryCount; } catch { entryCount = 0; }

            // For example, "($Inbox)" is shown as "Inbox".
            var displayName = viewName.StartsWith("($", StringComparison.Ordinal)
                ? viewName.TrimStart('(').TrimEnd(')').TrimStart('$')
                : viewName;

            // A negative entry count is clamped to 0, and the parent's count is the sum of its
            // children's counts.
            var node = new FolderNode { Id = folderId, Name = displayName, ParentId = nsfNodeId, MessageCount = Math.Max(0, entryCount) };
            nsfNode.Children.Add(node);
            _folders[folderId] = node;
            _folderIdToViewName[folderId] = viewName;
            nsfNode.MessageCount += node.MessageCount;
        }

        // The folder nodes keep only view names, so the collected view handles are released.
        foreach (var view in views)
            DominoCom.TryRelease(view);

        // If every view was filtered out, the same "All Documents" fallback is used, so an
        // expanded node is never left empty.
        if (nsfNode.Children.Count == 0)
        {
            var id = nsfNodeId + "/" + MakeFolderId("All Documents");
            var folder = new FolderNode { Id = id, Name = "All Documents", ParentId = nsfNodeId, MessageCount = TryCountAllDocuments() };
            nsfNode.Children.Add(folder);
            _folders[id] = folder;
            _folderIdToViewName[id] = "__ALL_DOCUMENTS__";
            nsfNode.MessageCount = folder.MessageCount;
        }

        _expandedNsfNodes.Add(nsfNodeId);
    }
}
