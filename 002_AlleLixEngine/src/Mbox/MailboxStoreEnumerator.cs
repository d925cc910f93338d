/*
 * Finds the mail stores under a path. Enumerate first tests whether the path is itself a single
 * store and, if not, runs scans in a fixed order: emlx packages, folders of loose messages,
 * Maildir roots, classic .mbox packages, Thunderbird-style folders, files by mailbox extension,
 * single message files and lastly extensionless mbox files. One case-insensitive set of yielded
 * paths runs through all scans, so a store found twice is yielded once, and later scans skip what
 * lies inside packages already found. The predicates classify folders by marker files and names,
 * and ResolveReadablePath turns a package folder into its inner mbox file.
 */
namespace AlleLix.Engine.Mbox;

public static class MailboxStoreEnumerator
{
    /// <summary>
    /// Caps how many extensionless files the last scan of Enumerate yields; only files that pass
    /// the mbox check and are not already yielded count, so more files than this may be examined.
    /// </summary>
    public const int MaxExtensionlessProbe = 800;

    /// <summary>
    /// Resolves the actual message container when a path is an Apple Mail package folder
    /// (e.g. Local%20Folders.mbox) or the folder itself instead of the inner mbox file.
    /// </summary>
    public static string ResolveReadablePath(string path)
    {
        // Anything that is not an existing folder comes back as given, so the result only ever
        // differs for folders.
        if (string.IsNullOrWhiteSpace(path))
            return path;

        if (File.Exists(path))
            return path;

        if (!Directory.Exists(path))
            return path;

        // Emlx packages, loose-message folders and Maildir roots are read as folders, so they keep
        // their folder path even when an inner mbox file also exists.
        if (IsAppleMailEmlxPackage(path) || IsLooseEmlEmlxFolder(path))
            return path;

        if (MaildirMailboxReader.IsMaildirRoot(path))
            return path;

        var innerMbox = Path.Combine(path, "mbox");
        if (File.Exists(innerMbox))
            return innerMbox;

        var innerMboxTxt = Path.Combine(path, "mbox.txt");
        if (File.Exists(innerMboxTxt))
            return innerMboxTxt;

        // On a case-sensitive file system the exact-name checks above miss a file such as MBOX or
        // Mbox.txt; this scan matches either name in any case, and a listing error falls through
        // to returning the folder.
        try
        {
            foreach (var dataFile in Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(dataFile);
                if (string.Equals(name, "mbox", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "mbox.txt", StringComparison.OrdinalIgnoreCase))
                    return dataFile;
            }
        }
        catch { }

        return path;
    }

    /// <summary>Modern Apple Mail package: .mbox directory with a Messages folder of .emlx (and .partial.emlx) files.</summary>
    public static bool IsAppleMailEmlxPackage(string path)
    {
        if (!Directory.Exists(path))
            return false;

        // A Messages subfolder with mail files directly in it is enough, whatever the folder
        // itself is named.
        var messages = Path.Combine(path, "Messages");
        if (Directory.Exists(messages) && HasLooseMailFiles(messages, recursive: false))
            return true;

        // Package folders ending in .mbox without a Messages subfolder (common when exported)
        var isNamedMbox = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .EndsWith(".mbox", StringComparison.OrdinalIgnoreCase);
        // Past this point the folder must carry a package sign: a .mbox name, an Info.plist or a
        // table_of_contents file; a plain folder of emlx files is instead classed by
        // IsLooseEmlEmlxFolder.
        if (!isNamedMbox &&
            !File.Exists(Path.Combine(path, "Info.plist")) &&
            !File.Exists(Path.Combine(path, "table_of_contents")))
            return false;

        if (HasLooseMailFiles(path, recursive: false))
            return true;

        try
        {
            // Each subfolder except tmp is searched through its whole depth, so messages kept
            // several levels down still mark the package.
            foreach (var sub in Directory.EnumerateDirectories(path))
            {
                var name = Path.GetFileName(sub) ?? "";
                if (name.Equals("tmp", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (HasLooseMailFiles(sub, recursive: true))
                    return true;
            }
        }
        catch { }

        return false;
    }

    /// <summary>Plain folder of .eml / .emlx / .wdseml files (e.g. copied from a mail store).</summary>
    public static bool IsLooseEmlEmlxFolder(string path)
    {
        if (!Directory.Exists(path))
            return false;

        // Maildir roots and Apple packages are ruled out first, so a folder matching several tests
        // is read as Maildir or package, never as a loose folder too.
        if (MaildirMailboxReader.IsMaildirRoot(path))
            return false;

        if (IsAppleMailEmlxPackage(path))
            return false;

        if (HasLooseMailFiles(path, recursive: false))
            return true;

        // Without mail files of its own the folder still counts when three or more files that
        // IsLooseMailPath accepts lie anywhere below it; the scan stops at the third, e.g. two in
        // one subfolder and one in another already give true.
        try
        {
            var loose = 0;
            foreach (var f in EnumerateFilesSafe(path, "*", SearchOption.AllDirectories))
            {
                if (!AppleMailPackageReader.IsLooseMailPath(f))
                    continue;
                if (++loose >= 3)
                    return true;
            }
        }
        catch { }

        return false;
    }

    public static bool HasLooseMailFiles(string dir, bool recursive)
    {
        if (!Directory.Exists(dir))
            return false;
        try
        {
            var search = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Any stops at the first accepted path, so a large folder is read only until one
            // match; an error raised while listing gives false.
            return EnumerateFilesSafe(dir, "*", search)
                .Any(AppleMailPackageReader.IsLooseMailPath);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsAppleMailPackage(string path)
    {
        if (!Directory.Exists(path))
            return false;
        // A folder named .mbox needs just one marker: an inner mbox file, Info.plist, a Messages
        // folder (even an empty one) or mail files directly inside.
        if (Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .EndsWith(".mbox", StringComparison.OrdinalIgnoreCase))
        {
            return File.Exists(Path.Combine(path, "mbox")) ||
                   File.Exists(Path.Combine(path, "Info.plist")) ||
                   Directory.Exists(Path.Combine(path, "Messages")) ||
                   HasLooseMailFiles(path, recursive: false);
        }

        // Without the .mbox name, the folder needs an inner mbox file or must pass the full emlx
        // package test.
        return File.Exists(Path.Combine(path, "mbox")) ||
               IsAppleMailEmlxPackage(path);
    }

    public static bool HasKnownMailboxExtension(string path)
    {
        // Path.GetExtension gives only the last extension, so a.partial.emlx counts as .emlx; case
        // is ignored.
        var ext = Path.GetExtension(path) ?? "";
        return ext.Equals(".mbox", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".mbx", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".mbs", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".mail", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".eml", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".emlx", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".wdseml", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Besides the name test, the file must exist.
    /// </summary>
    public static bool IsLooseMailFile(string path) =>
        File.Exists(path) && AppleMailPackageReader.IsLooseMailPath(path);

    public static IEnumerable<string> Enumerate(string path, bool recursive = true)
    {
        // This block decides whether the path is itself one store; if so it yields that store, or
        // its package tree, and ends without scanning.
        if (Directory.Exists(path))
        {
            // A root is read as one loose-file folder only when it holds mail files itself; a broad
            // folder with a few stray messages deep inside is scanned for all its stores below.
            if (IsAppleMailEmlxPackage(path) || (IsLooseEmlEmlxFolder(path) && HasLooseMailFiles(path, recursive: false))
                || IsAppleMailPackage(path))
            {
                foreach (var aggregated in EnumerateApplePackageTree(path))
                    yield return aggregated;
                yield break;
            }

            if (MaildirMailboxReader.IsMaildirRoot(path))
            {
                yield return path;
                yield break;
            }

            // A Thunderbird-style folder is listed file by file only on a shallow call; with
            // recursive it falls through to the scans, whose Thunderbird pass reaches it through
            // FindLikelyMailRoots.
            if (MailboxDetector.LooksLikeThunderbirdMailFolder(path) && !recursive)
            {
                foreach (var extensionless in EnumerateThunderbirdMailFiles(path))
                    yield return extensionless;
                yield break;
            }
        }

        // A file path is yielded as given, whatever its extension; a path that is neither file nor
        // folder yields nothing.
        if (File.Exists(path))
        {
            yield return path;
            yield break;
        }
        if (!Directory.Exists(path))
            yield break;

        // Shared by every scan below: holds folder and file paths already yielded, compared
        // case-insensitively, so a store found by two scans is yielded once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var search = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        // First scan: emlx packages. The prefix test relies on a folder being listed before
        // anything inside it, so an enclosing package is already in seen when its subfolders come
        // up.
        foreach (var dir in EnumerateDirectoriesSafe(path, "*", search))
        {
            if (IsSkippedPath(dir))
                continue;
            if (!IsAppleMailEmlxPackage(dir))
                continue;
            // Inside a package only a nested .mbox package is yielded on its own, as
            // EnumerateApplePackageTree does; the package's reader takes in the rest, such as
            // Apple Mail's <id>/Data/Messages folders.
            if (!dir.EndsWith(".mbox", StringComparison.OrdinalIgnoreCase)
                && seen.Any(p => dir.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                continue;
            if (seen.Add(dir))
                yield return dir;
        }

        // The packages' readers take in their whole subtree, Messages folder included.
        var packages = seen.ToList();
        // Second scan: folders holding mail files directly, outside every package. The packages
        // snapshot holds only the first scan's results, so folders yielded here do not hide their
        // own subfolders.
        foreach (var dir in EnumerateDirectoriesSafe(path, "*", search))
        {
            if (IsSkippedPath(dir) || seen.Contains(dir))
                continue;
            // Maildir roots and Apple packages are excluded here because they were already yielded
            // by their own passes, and so are folders inside a package.
            if (MaildirMailboxReader.IsMaildirRoot(dir))
                continue;
            if (IsAppleMailEmlxPackage(dir))
                continue;
            if (packages.Any(p => dir.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Each folder that holds mail files itself is yielded, and its reader takes only those,
            // so a parent whose mail lies in subfolders is not yielded on top of them.
            if (!HasLooseMailFiles(dir, recursive: false))
                continue;
            if (seen.Add(dir))
                yield return dir;
        }

        // Third scan: Maildir roots, found by the reader's own breadth-first walk, which searches
        // the whole tree even when recursive is false.
        foreach (var maildirRoot in MaildirMailboxReader.EnumerateMaildirStores(path))
        {
            if (seen.Add(maildirRoot))
                yield return maildirRoot;
        }

        // Fourth scan: classic .mbox package folders that are not emlx packages; each is yielded
        // as ResolveReadablePath's result, usually its inner mbox file, and that resolved path is
        // what goes into seen.
        foreach (var dir in EnumerateDirectoriesSafe(path, "*.mbox", search))
        {
            if (IsSkippedPath(dir))
                continue;
            if (IsAppleMailEmlxPackage(dir))
                continue;
            if (!IsAppleMailPackage(dir) && !File.Exists(Path.Combine(dir, "mbox")))
                continue;
            var readable = ResolveReadablePath(dir);
            if (!seen.Add(readable))
                continue;
            yield return readable;
        }

        // Fifth scan: Thunderbird-style folders among the root and its usual mail subfolders;
        // their mailbox files pass through seen like the rest.
        foreach (var probe in FindLikelyMailRoots(path, recursive))
        {
            if (MailboxDetector.LooksLikeThunderbirdMailFolder(probe))
            {
                foreach (var tbMbox in EnumerateThunderbirdMailFiles(probe))
                {
                    if (seen.Add(tbMbox))
                        yield return tbMbox;
                }
            }
        }

        // Sixth scan: mailbox files by extension. File enumeration returns files only, so .mbox
        // package folders are not picked up again here.
        foreach (var pattern in new[] { "*.mbx", "*.mbox", "*.mbs", "*.mail" })
        {
            foreach (var f in EnumerateFilesSafe(path, pattern, search))
            {
                if (IsSkippedPath(f))
                    continue;
                var dirPart = Path.GetDirectoryName(f);
                if (dirPart != null && IsAppleMailPackage(dirPart)
                    && string.Equals(Path.GetFileName(f), "mbox", StringComparison.OrdinalIgnoreCase)
                    && seen.Contains(ResolveReadablePath(dirPart)))
                    continue;
                if (seen.Add(f))
                    yield return f;
            }
        }

        // Seventh scan: single message files, kept only where their folder is not already read as
        // a whole, being a yielded folder, a package or a loose-message folder.
        foreach (var pattern in new[] { "*.eml", "*.emlx", "*.wdseml" })
        {
            foreach (var f in EnumerateFilesSafe(path, pattern, search))
            {
                if (IsSkippedPath(f))
                    continue;
                var dirPart = Path.GetDirectoryName(f);
                if (dirPart != null && (seen.Contains(dirPart) ||
                                        IsAppleMailEmlxPackage(dirPart) ||
                                        IsLooseEmlEmlxFolder(dirPart)))
                    continue;
                if (seen.Add(f))
                    yield return f;
            }
        }

        // Last scan: extensionless files directly inside each likely mail root whose content
        // passes the mbox check. With 800 yielded, the next file examined ends the enumeration; as
        // no scan follows, no other kind of store is cut off.
        var extLess = 0;
        foreach (var probe in FindLikelyMailRoots(path, recursive))
        {
            foreach (var f in EnumerateFilesSafe(probe, "*", SearchOption.TopDirectoryOnly))
            {
                if (extLess >= MaxExtensionlessProbe)
                    yield break;
                if (!string.IsNullOrEmpty(Path.GetExtension(f)) || IsSkippedPath(f))
                    continue;
                if (!MailboxDetector.LooksLikeMboxFromFile(f))
                    continue;
                if (!seen.Add(f))
                    continue;
                extLess++;
                yield return f;
            }
        }
    }

    static IEnumerable<string> EnumerateApplePackageTree(string path)
    {
        // When the path resolves to its inner mbox file, no nested folders are found below it, and
        // that file is yielded by the fallback at the end.
        var resolved = ResolveReadablePath(path);
        var packages = new List<string>();
        try
        {
            foreach (var dir in EnumerateDirectoriesSafe(resolved, "*.mbox", SearchOption.AllDirectories))
            {
                if (IsSkippedPath(dir))
                    continue;
                if (string.Equals(dir, resolved, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!IsAppleMailEmlxPackage(dir) && !IsAppleMailPackage(dir) && !IsLooseEmlEmlxFolder(dir))
                    continue;
                packages.Add(dir);
            }
        }
        catch { }

        // Longest path first puts deeper packages before the ones around them: for A.mbox/B.mbox
        // and A.mbox/B.mbox/C.mbox, C is yielded before B.
        packages.Sort((a, b) => b.Length.CompareTo(a.Length));
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pkg in packages)
        {
            if (yielded.Add(pkg))
                yield return pkg;
        }

        // The root comes last, and only when it holds mail outside its nested packages; if no
        // nested package was found it is yielded anyway, so every call yields at least one path.
        if (HasOwnMailboxContent(resolved) && yielded.Add(resolved))
            yield return resolved;
        else if (yielded.Count == 0)
            yield return resolved;
    }

    static bool HasOwnMailboxContent(string path)
    {
        var messages = Path.Combine(path, "Messages");
        if (Directory.Exists(messages) && HasLooseMailFiles(messages, recursive: false))
            return true;
        if (HasLooseMailFiles(path, recursive: false))
            return true;
        try
        {
            // Nested .mbox folders are skipped because they are yielded on their own, Messages was
            // already looked at, and __MACOSX holds archive leftovers.
            foreach (var sub in Directory.EnumerateDirectories(path))
            {
                var name = Path.GetFileName(sub) ?? "";
                if (name.EndsWith(".mbox", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (name.Equals("__MACOSX", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Messages", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (HasLooseMailFiles(sub, recursive: true))
                    return true;
            }
        }
        catch { }

        // With no loose messages anywhere, an inner mbox file still counts as the root's own
        // content.
        return File.Exists(Path.Combine(path, "mbox"));
    }

    static IEnumerable<string> EnumerateThunderbirdMailFiles(string dir)
    {
        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly);
        }
        catch
        {
            yield break;
        }

        foreach (var f in files)
        {
            if (IsSkippedPath(f))
                continue;
            var ext = Path.GetExtension(f) ?? "";
            // Companion files with these extensions are never taken as mailboxes.
            if (ext.Equals(".msf", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".sqlite", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".json", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".dat", StringComparison.OrdinalIgnoreCase))
                continue;
            // An extensionless file is kept if its content looks like mbox or a same-named .msf
            // file sits beside it, as Inbox with Inbox.msf.
            if (string.IsNullOrEmpty(ext))
            {
                if (MailboxDetector.LooksLikeMboxFromFile(f) || File.Exists(f + ".msf"))
                    yield return f;
                continue;
            }

            // Files with any other extension need one of the known mailbox extensions.
            if (HasKnownMailboxExtension(f))
                yield return f;
        }
    }

    static IEnumerable<string> FindLikelyMailRoots(string root, bool deep)
    {
        // The root always comes first; then each common mail subfolder that exists, and with deep
        // also its child folders and their children, two levels in all.
        yield return root;
        // On a case-insensitive file system Mail and mail name the same folder, which is then
        // yielded twice; the callers' seen set absorbs the repeated files.
        var subs = new[] { "Mail", "ImapMail", "Local Folders", "mail", "Mailboxes", "mbox", "Mail Dir" };
        foreach (var sub in subs)
        {
            var p = Path.Combine(root, sub);
            if (!Directory.Exists(p))
                continue;
            yield return p;
            if (!deep)
                continue;
            string[] accDirs;
            // An unreadable folder contributes no children instead of ending the walk.
            try { accDirs = Directory.GetDirectories(p); } catch { accDirs = Array.Empty<string>(); }
            foreach (var acc in accDirs)
            {
                yield return acc;
                string[] boxDirs;
                try { boxDirs = Directory.GetDirectories(acc); } catch { boxDirs = Array.Empty<string>(); }
                foreach (var box in boxDirs)
                    yield return box;
            }
        }
    }

    static IEnumerable<string> EnumerateDirectoriesSafe(string path, string pattern, SearchOption search)
    {
        try
        {
            // The listing is lazy, so a subfolder that may not be read is skipped while the caller
            // iterates instead of throwing out of its loop.
            return Directory.EnumerateDirectories(path, pattern, new EnumerationOptions
                { RecurseSubdirectories = search == SearchOption.AllDirectories, IgnoreInaccessible = true, AttributesToSkip = 0 });
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    static IEnumerable<string> EnumerateFilesSafe(string path, string pattern, SearchOption search)
    {
        try
        {
            // AttributesToSkip = 0, here and in EnumerateDirectoriesSafe, keeps hidden and system
            // entries, which the EnumerationOptions default would leave out.
            return Directory.EnumerateFiles(path, pattern, new EnumerationOptions
                { RecurseSubdirectories = search == SearchOption.AllDirectories, IgnoreInaccessible = true, AttributesToSkip = 0 });
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    static bool IsSkippedPath(string path)
    {
        if (Explorer.MacOsSidecar.ShouldSkipPath(path))
            return true;

        // Slashes become backslashes so the folder tests match either separator; each name must
        // sit between two separators, so only a whole folder segment such as cache matches, not
        // mycache or a file named cache.
        var p = path.Replace('/', '\\');
        return p.Contains("\\cache\\", StringComparison.OrdinalIgnoreCase) ||
               p.Contains("\\chrome\\", StringComparison.OrdinalIgnoreCase) ||
               p.Contains("\\crash reports\\", StringComparison.OrdinalIgnoreCase) ||
               p.Contains("\\datareporting\\", StringComparison.OrdinalIgnoreCase) ||
               p.EndsWith(".msf", StringComparison.OrdinalIgnoreCase) ||
               p.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase) ||
               p.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
               p.EndsWith("\\Info.plist", StringComparison.OrdinalIgnoreCase) ||
               p.EndsWith("\\table_of_contents", StringComparison.OrdinalIgnoreCase);
    }
}
