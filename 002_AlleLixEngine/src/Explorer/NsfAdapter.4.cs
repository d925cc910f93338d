/*
 * Builds the folder tree for an NSF source from its Notes views. The tree has a root node, lazily
 * created "Mails" and "Folders" group nodes, and one node per accepted view, each stored in
 * _folders and mapped to its view name in _folderIdToViewName. DiscoverFolders classifies each
 * view by its name and flags, skips names it cannot place, and falls back to a single All
 * Documents node when no view qualifies. RecountRoot then rolls child counts up into the groups
 * and the root.
 */
using System;
using System.Linq;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

public sealed partial class NsfAdapter
{
    private void DiscoverFolders()
    {
        // The id "root" is the parent key used by groups, calendar and contact nodes, and both
        // fallback nodes.
        _root = new FolderNode { Id = "root", Name = System.IO.Path.GetFileName(Path), ParentId = null };
        _folders["root"] = _root;

        var views = CollectViews();
        if (views.Count == 0)
        {
            _warnings.Add("No Notes views found. Falling back to All Documents.");
            var allDocsId = MakeFolderId("All Documents");
            var allDocs = new FolderNode
            {
                Id = allDocsId,
                Name = "All Documents",
                ParentId = "root",
                MessageCount = TryCountAllDocuments(),
            };
            _root.Children.Add(allDocs);
            _folders[allDocsId] = allDocs;
            // The folder is mapped to this marker instead of a real view name.
            _folderIdToViewName[allDocsId] = "__ALL_DOCUMENTS__";
            return;
        }

        FolderNode mailsGrp = null;
        FolderNode usersGrp = null;

        foreach (dynamic v in views)
        {
            string vname = null;
            // Reading a property through dynamic can throw, so a failed read counts as no name and
            // the view is skipped.
            try { vname = (string)v.Name; } catch { vname = null; }
            if (string.IsNullOrWhiteSpace(vname)) continue;
            string name = vname;

            var isCal = TryBool(v, "IsCalendar");
            var isFolder = TryBool(v, "IsFolder");
            var isDefault = TryBool(v, "IsDefault");
            bool isContact = name.Contains("contact", StringComparison.OrdinalIgnoreCase) ||
                             name.Contains("people", StringComparison.OrdinalIgnoreCase);

            // A parenthesized name such as "(Rules)" is skipped unless it starts with "($" or
            // SystemMailViews lists it.
            if (name.StartsWith("(", StringComparison.Ordinal) && !name.StartsWith("($", StringComparison.Ordinal) &&
                !SystemMailViews.Contains(name))
                continue;

            string parent;
            string display;

            // Branch order decides placement: standard mail names go to Mails even if flagged as
            // folders, and non-default folders go to Folders. Calendar or contact views sit
            // directly under root, remaining folders go to Mails, and anything else is dropped.
            if (SystemMailViews.Contains(name) || name.Equals("Inbox", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Drafts", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Sent", StringComparison.OrdinalIgnoreCase)
                || name.Equals("All Documents", StringComparison.OrdinalIgnoreCase))
            {
                // The group is created only when the first view needs it, so empty groups never
                // appear.
                if (mailsGrp == null) mailsGrp = EnsureGroup("mails", "Mails");
                parent = mailsGrp.Id;
                display = CleanViewDisplayName(name);
            }
            else if (isFolder && !isDefault)
            {
                if (usersGrp == null) usersGrp = EnsureGroup("userfolders", "Folders");
                parent = usersGrp.Id;
                display = CleanViewDisplayName(name);
            }
            else if (isCal || isContact)
            {
                parent = "root";
                display = CleanViewDisplayName(name);
            }
            else if (isFolder || SystemMailViews.Contains(name))
            {
                if (mailsGrp == null) mailsGrp = EnsureGroup("mails", "Mails");
                parent = mailsGrp.Id;
                display = CleanViewDisplayName(name);
            }
            else
            {
                continue;
            }

            var folderId = MakeFolderId(name);
            // The first view that produces a given id wins, and later duplicates are ignored.
            if (_folders.ContainsKey(folderId)) continue;

            int entryCount = 0;
            try { entryCount = (int)v.EntryCount; } catch { entryCount = 0; }

            var node = new FolderNode
            {
                Id = folderId,
                Name = display,
                ParentId = parent,
                MessageCount = Math.Max(0, entryCount),
            };
            // If the parent id is not registered, the node is attached to root instead.
            if (_folders.TryGetValue(parent, out var par))
                par.Children.Add(node);
            else
                _root.Children.Add(node);
            _folders[folderId] = node;
            _folderIdToViewName[folderId] = name;
        }

        // The folder nodes keep only view names, so the collected view handles are released.
        foreach (var view in views)
            DominoCom.TryRelease(view);

        // This is reached when every view was skipped, even if a group node was already created.
        if (_folderIdToViewName.Count == 0)
        {
            _warnings.Add("Views present but none classified as mail folders; using All Documents.");
            var allDocsId = MakeFolderId("All Documents");
            var allDocs = new FolderNode
            {
                Id = allDocsId,
                Name = "All Documents",
                ParentId = "root",
                MessageCount = TryCountAllDocuments(),
            };
            _root.Children.Add(allDocs);
            _folders[allDocsId] = allDocs;
            _folderIdToViewName[allDocsId] = "__ALL_DOCUMENTS__";
        }

        RecountRoot();
    }

    private FolderNode EnsureGroup(string key, string name)
    {
        var id = "grp_" + key;
        // Returns the existing node on repeat calls, so each group is added to root only once.
        if (_folders.TryGetValue(id, out var existing)) return existing;
        var node = new FolderNode { Id = id, Name = name, ParentId = "root" };
        _root.Children.Add(node);
        _folders[id] = node;
        return node;
    }

    private void RecountRoot()
    {
        if (_root == null) return;
        // Each root child adds its children's total, or its own count if it has no children. For
        // example, Mails with leaves of 10 and 5 plus a calendar node of 3 gives 18.
        _root.MessageCount = _root.Children.Sum(c =>
            c.Children.Count > 0 ? c.Children.Sum(x => x.MessageCount) : c.MessageCount);
        // Group counts are overwritten with their direct children's sum, looking only one level
        // down.
        foreach (var c in _root.Children.Where(c => c.Children.Count > 0))
            c.MessageCount = c.Children.Sum(x => x.MessageCount);
    }
}
