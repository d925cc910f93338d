/*
 * Decides whether a mailbox store, a file or a message belongs in a job when the options hold
 * picked items, folder ids or folder display paths; with none picked every check returns true.
 * Item ids are SHA-256 prefixes of path strings. Folder ids are "f_" plus a hash of a relative
 * directory, a TGZ relative path or a full mailbox path. Matching compares these strings in
 * case-insensitive sets, so an id matches only when it was computed the same way as the one stored
 * in the options. Display-path prefixes, ancestor ids and the special ids root and all widen a
 * folder match.
 */
using System.Security.Cryptography;
using System.Text;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Mail tree selection filter. Three layers (most → least specific):
/// 1. SelectedItemIds — individual messages (PST entry, TGZ file, MBOX index, filesystem path)
/// 2. SelectedFolderIds — folder GUIDs; matches folder and its descendants
/// 3. SelectedFolderNamePaths — stable display paths (e.g. Mailbox1.nsf\Inbox); survives GUID drift
/// </summary>
public static class SelectionFilter
{
    public static bool HasSelection(JobOptions? options) =>
        options != null
        && ((options.SelectedItemIds?.Count ?? 0) > 0
            || (options.SelectedFolderIds?.Count ?? 0) > 0
            || (options.SelectedFolderNamePaths?.Count ?? 0) > 0);

    /// <summary>Mailbox-wide containers (.nsf .pst .mbox .tgz) — include source when a folder inside it was picked.</summary>
    public static bool IncludeMailboxStore(JobOptions? options, string storePath)
    {
        if (options == null)
            return true;

        // Item-only selections never exclude a whole store here; the store is opened and its
        // messages are filtered one by one.
        var hasFolderSel = (options.SelectedFolderIds?.Count ?? 0) > 0 || (options.SelectedFolderNamePaths?.Count ?? 0) > 0;
        if (!hasFolderSel)
            return true;

        var folders = ToSet(options.SelectedFolderIds);
        if (folders.Contains("root") || folders.Contains("all"))
            return true;

        string full;
        // If GetFullPath rejects the path, the raw string is used for the name checks.
        try { full = Path.GetFullPath(storePath); } catch { full = storePath; }

        var sourceFid = FolderIdForMailboxSource(full);
        if (folders.Contains(sourceFid))
            return true;

        // Trailing separators are trimmed so a path ending in a separator still yields a name, and
        // both the name and the stem are tried, e.g. Mailbox1.nsf and Mailbox1.
        var fileName = Path.GetFileName(full.TrimEnd('\\', '/'));
        var stem = Path.GetFileNameWithoutExtension(fileName);
        if (MatchesDisplayPath(fileName, folders) || MatchesDisplayPath(stem, folders))
            return true;

        if ((options.SelectedFolderNamePaths?.Count ?? 0) > 0)
        {
            var names = ToSet(options.SelectedFolderNamePaths);
            // Name selections are also compared against the full path, which the folder-id set is
            // not.
            if (MatchesDisplayPath(fileName, names) || MatchesDisplayPath(stem, names) || MatchesDisplayPath(full, names))
                return true;
        }

        return false;
    }

    /// <summary>Filesystem sources: TGZ archive, MBOX/PST outputs, extracted .eml, etc.</summary>
    public static bool IncludeFile(JobOptions? options, string filePath, string sourceRoot)
    {
        if (!HasSelection(options))
            return true;

        var items = ToSet(options!.SelectedItemIds);
        var folders = ToSet(options.SelectedFolderIds);
        var names = ToSet(options.SelectedFolderNamePaths);

        if (items.Count > 0)
        {
            // Both the given path and its full form are hashed and also compared raw, so a
            // selection stored in either form matches.
            var itemId = ItemIdForPath(filePath);
            if (items.Contains(itemId) || items.Contains(filePath))
                return true;
            try
            {
                var full = Path.GetFullPath(filePath);
                if (items.Contains(ItemIdForPath(full)) || items.Contains(full))
                    return true;
            }
            catch { /* ignore */ }
        }

        if (folders.Count > 0 || names.Count > 0)
        {
            // A message reference such as box.mbox#12 is cut back to box.mbox so that it inherits
            // the store's selection.
            var resourcePath = StripMessageIndexSuffix(filePath);
            if (IsMailboxStorePath(resourcePath) && IncludeMailboxStore(options, resourcePath))
                return true;

            // Files that are not mailbox stores get an id hashed from their directory relative to
            // sourceRoot.
            var folderId = FolderIdForFile(filePath, sourceRoot);
            if (folders.Contains(folderId) || folders.Contains("root") || folders.Contains("all"))
                return true;
            if (IsAncestorSelected(folderId, folders))
                return true;

            var fileName = Path.GetFileName(resourcePath.TrimEnd('\\', '/'));
            var stem = Path.GetFileNameWithoutExtension(fileName);
            if (MatchesDisplayPath(fileName, folders) || MatchesDisplayPath(stem, folders))
                return true;
            if (MatchesDisplayPath(fileName, names) || MatchesDisplayPath(stem, names))
                return true;
        }

        // Once any selection exists, a file that matched nothing above is excluded.
        if (items.Count > 0 && folders.Count == 0 && names.Count == 0)
            return false;
        if (folders.Count > 0 || names.Count > 0)
            return false;
        return false;
    }

    /// <summary>TGZ message file — match by file id, folder GUID, or display path.</summary>
    public static bool IncludeTgzMessage(JobOptions? options, string relativeFolder, string filePath)
    {
        if (!HasSelection(options))
            return true;

        var items = ToSet(options!.SelectedItemIds);
        var folders = ToSet(options.SelectedFolderIds);
        var names = ToSet(options.SelectedFolderNamePaths);

        if (items.Count > 0)
        {
            var itemId = ItemIdForPath(filePath);
            if (items.Contains(itemId) || items.Contains(filePath))
                return true;
            try
            {
                var full = Path.GetFullPath(filePath);
                if (items.Contains(ItemIdForPath(full)) || items.Contains(full))
                    return true;
            }
            catch { /* ignore */ }
        }

        // When only items were picked, a message that did not match an item is excluded.
        if (folders.Count == 0 && names.Count == 0)
            return items.Count == 0;

        if (folders.Contains("root") || folders.Contains("all"))
            return true;

        // Every ancestor of each candidate is hashed, so picking a folder includes all of its
        // subfolders; e.g. for Inbox\2020 the ids of Inbox and Inbox\2020 are both tried.
        foreach (var rel in TgzRelativeCandidates(relativeFolder))
        {
            foreach (var ancestorRel in AncestorRelativePaths(rel))
            {
                var fid = FolderIdForTgzRelative(ancestorRel);
                if (folders.Contains(fid))
                    return true;
            }
            if (MatchesDisplayPath(rel, folders) || MatchesDisplayPath(rel, names))
                return true;
            // The last segment, as Path.GetFileName sees it, is also matched on its own, so a
            // selection naming just that folder still applies.
            var top = Path.GetFileName(rel.Replace('/', '\\').Trim('\\'));
            if (!string.IsNullOrEmpty(top) && (MatchesDisplayPath(top, folders) || MatchesDisplayPath(top, names)))
                return true;
        }

        if (items.Count > 0 && folders.Count == 0 && names.Count == 0)
            return false;
        if (folders.Count > 0 || names.Count > 0)
            return false;
        return false;
    }

    public static string FolderIdForTgzRelative(string relDir)
    {
        // Empty, "." and ".." map to root. Otherwise separators become backslashes and are trimmed
        // before hashing, so a/b/ and \a\b give the same id. Case is kept, so Inbox and inbox
        // differ. The tgz: prefix keeps these ids distinct from FolderIdForRelative's ids for the
        // same path.
        if (string.IsNullOrWhiteSpace(relDir) || relDir is "." or "..")
            return "root";
        relDir = relDir.Replace('/', '\\').Trim('\\');
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("tgz:" + relDir));
        // Twelve hex characters are the first six bytes of the digest.
        return "f_" + Convert.ToHexString(bytes)[..12];
    }

    private static IEnumerable<string> TgzRelativeCandidates(string? relativeFolder)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(relativeFolder))
        {
            if (seen.Add(""))
                yield return "";
            yield break;
        }

        // Yields the normalised path and, when it has two or more segments, the path without its
        // first segment; the set drops the second if the two are the same.
        var norm = relativeFolder.Replace('/', '\\').Trim('\\');
        if (seen.Add(norm))
            yield return norm;

        // Also try the path without its top-level segment (e.g. "instance 1\Inbox\..." → "Inbox\...")
        var slash = norm.IndexOf('\\');
        if (slash > 0 && slash < norm.Length - 1)
        {
            var under = norm[(slash + 1)..];
            if (seen.Add(under))
                yield return under;
        }
    }

    private static IEnumerable<string> AncestorRelativePaths(string relDir)
    {
        if (string.IsNullOrWhiteSpace(relDir))
        {
            yield return "";
            yield break;
        }
        // Yields each prefix from the top, e.g. a\b\c gives a, a\b and a\b\c. An empty path yields
        // only the empty string, which FolderIdForTgzRelative maps to root.
        var parts = relDir.Replace('/', '\\').Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var accum = "";
        foreach (var p in parts)
        {
            accum = accum.Length == 0 ? p : accum + "\\" + p;
            yield return accum;
        }
    }

    public static bool IncludePstMessage(JobOptions? options, string messagePath, string folderId, string? folderDisplayPath = null)
    {
        if (!HasSelection(options))
            return true;

        var items = ToSet(options!.SelectedItemIds);
        var folders = ToSet(options.SelectedFolderIds);
        var names = ToSet(options.SelectedFolderNamePaths);
        var entryId = ExtractEntryId(messagePath);

        if (items.Count > 0 && (items.Contains(entryId) || items.Contains(messagePath)))
            return true;

        // IsAncestorSelected also accepts ids that extend a selected id with a slash, e.g. a
        // selected X covers X/Inbox.
        if (folders.Count > 0
            && (folders.Contains(folderId)
                || folders.Contains("root")
                || folders.Contains("all")
                || IsAncestorSelected(folderId, folders)
                || MatchesDisplayPath(folderDisplayPath, folders)))
            return true;
        // Name selections match only through the display path, never through folder ids.
        if (MatchesDisplayPath(folderDisplayPath, names))
            return true;

        if (items.Count > 0 && folders.Count == 0)
            return false;
        if (folders.Count > 0)
            return false;
        return false;
    }

    /// <summary>Stable item id from full path string.</summary>
    public static string ItemIdForPath(string filePath)
    {
        // The exact string is hashed, so differences in case or separators give different ids; 16
        // hex characters are the first eight bytes.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(filePath));
        return Convert.ToHexString(bytes)[..16];
    }

    /// <summary>Folder id for an entire mailbox file (children merge under this GUID).</summary>
    public static string FolderIdForMailboxSource(string sourcePath)
    {
        // The full path is hashed without a prefix, so the same store reached through different
        // relative paths gets one id.
        var full = Path.GetFullPath(sourcePath);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(full));
        return "f_" + Convert.ToHexString(bytes)[..12];
    }

    public static string FolderIdForRelative(string relDir)
    {
        if (string.IsNullOrWhiteSpace(relDir) || relDir is "." or "..")
            return "root";
        relDir = relDir.Replace('/', '\\').Trim('\\');
        // This hash has no prefix, unlike FolderIdForTgzRelative, so the two id families do not
        // collide for the same path.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(relDir));
        return "f_" + Convert.ToHexString(bytes)[..12];
    }

    private static string FolderIdForFile(string filePath, string sourceRoot)
    {
        try
        {
            var source = StripMessageIndexSuffix(filePath);
            // Mailbox files take the store's id so that their messages fall under a store
            // selection.
            if (IsMailboxStorePath(source))
                return FolderIdForMailboxSource(source);

            // If sourceRoot is not an existing directory, or any step throws, the file is treated
            // as belonging to root.
            if (Directory.Exists(sourceRoot))
            {
                var dir = Path.GetDirectoryName(source) ?? sourceRoot;
                return FolderIdForRelative(Path.GetRelativePath(sourceRoot, dir));
            }
        }
        catch { /* ignore */ }
        return "root";
    }

    /// <summary>Strip MBOX #12 / FileOut_5_42#3 index suffix so folder ids match scan output.</summary>
    private static string StripMessageIndexSuffix(string filePath)
    {
        var path = filePath;
        var hash = path.LastIndexOf('#');
        // Only an all-digit suffix after a # that is not the first character is stripped:
        // a.mbox#12 gives a.mbox, while a#b and a trailing # stay unchanged.
        if (hash > 0 && hash < path.Length - 1 && path[(hash + 1)..].All(char.IsDigit))
            path = path[..hash];
        return path;
    }

    private static bool IsMailboxStorePath(string path)
    {
        var p = path.Replace('\\', '/').ToLowerInvariant();
        // Only these four extensions count as mailbox stores here, and they are compared without
        // regard to case.
        return p.EndsWith(".mbox") || p.EndsWith(".mbx") || p.EndsWith(".mbs") || p.EndsWith(".mail");
    }

    private static string ExtractEntryId(string messagePath)
    {
        // The entry id is the text after the last colon, but only when that colon is past index 1,
        // so C:foo is kept whole while store.pst:ABC gives ABC.
        var idx = messagePath.LastIndexOf(':');
        return idx > 1 ? messagePath[(idx + 1)..] : messagePath;
    }

    private static bool IsAncestorSelected(string folderId, HashSet<string> folders)
    {
        foreach (var sel in folders)
        {
            if (folderId.Equals(sel, StringComparison.OrdinalIgnoreCase)
                || folderId.StartsWith(sel + "/", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static bool MatchesDisplayPath(string? folderDisplayPath, HashSet<string> folders)
    {
        if (string.IsNullOrWhiteSpace(folderDisplayPath))
            return false;
        var norm = folderDisplayPath.Replace('/', '\\').Trim('\\');
        if (folders.Contains(norm) || folders.Contains(norm.Replace('\\', '/')))
            return true;
        foreach (var sel in folders)
        {
            // Selections that look like generated ids or root are skipped, so only readable paths
            // are prefix-matched.
            if (sel.StartsWith("root/", StringComparison.OrdinalIgnoreCase)
                || sel.Equals("root", StringComparison.OrdinalIgnoreCase)
                || sel.StartsWith("pstdb:", StringComparison.OrdinalIgnoreCase)
                || sel.StartsWith("nsfdb:", StringComparison.OrdinalIgnoreCase)
                || sel.StartsWith("nsf_", StringComparison.OrdinalIgnoreCase)
                || sel.StartsWith("f_", StringComparison.OrdinalIgnoreCase)
                || sel.StartsWith("grp_", StringComparison.OrdinalIgnoreCase))
                continue;
            var selNorm = sel.Replace('/', '\\').Trim('\\');
            if (selNorm.Length == 0)
                continue;
            // The prefix must end on a whole segment, so Inbox selects Inbox\Sub but not Inbox2.
            if (norm.Equals(selNorm, StringComparison.OrdinalIgnoreCase)
                || norm.StartsWith(selNorm + '\\', StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Always returns a new case-insensitive set, which is empty for a null or empty list.
    /// </summary>
    private static HashSet<string> ToSet(List<string>? list) =>
        list is { Count: > 0 }
            ? new HashSet<string>(list, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
