/*
 * Finds loose message files (.eml, .emlx, .partial.emlx, .wdseml) under a file or folder and hands
 * them one at a time to a caller callback, either parsed as a MailMessage or as raw bytes in an
 * MboxEmailBlock. EnumerateMailFiles is the one lazy source for every other public method. It
 * reads a Messages subfolder first, then the root, then, only in some cases, other subfolders
 * recursively, keeping each path once and stopping at MaxLooseFiles. Both read methods stop as
 * soon as the callback returns false. The index they pass counts every enumerated file, including
 * files skipped as empty or unreadable.
 */
using Aspose.Email;
using AlleLix.Engine.Explorer;

namespace AlleLix.Engine.Mbox;

/// <summary>
/// Enumerates .emlx / .eml files inside Apple Mail .mbox packages and arbitrary folders, then yields one email per call.
/// </summary>
internal static class AppleMailPackageReader
{
    /// <summary>
    /// Cap on distinct paths across all three enumeration passes together, so CountMessages never
    /// reports more than 50,000.
    /// </summary>
    public const int MaxLooseFiles = 50_000;

    public static bool IsEmlxPackage(string path)
        => MailboxStoreEnumerator.IsAppleMailEmlxPackage(path)
            || MailboxStoreEnumerator.IsLooseEmlEmlxFolder(path);

    public static IEnumerable<string> EnumerateMailFiles(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
            yield break;

        // A single file is yielded on its own, and only if its name has a loose-mail extension and
        // it is not a macOS sidecar; otherwise nothing is yielded.
        if (File.Exists(root))
        {
            if (IsLooseMailPath(root) && !MacOsSidecar.ShouldSkipPath(root))
                yield return root;
            yield break;
        }

        if (!Directory.Exists(root))
            yield break;

        // Shared by all three passes, so a path already yielded is never yielded again
        // (case-insensitive comparison).
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var count = 0;

        // Apple Mail layout: Messages/*.emlx
        var msgDir = Path.Combine(root, "Messages");
        if (Directory.Exists(msgDir))
        {
            foreach (var f in EnumerateLooseMailInDir(msgDir, recursive: false, root))
            {
                if (!seen.Add(f)) continue;
                yield return f;
                if (++count >= MaxLooseFiles) yield break;
            }
        }

        // Flat layout: *.eml / *.emlx at root
        foreach (var f in EnumerateLooseMailInDir(root, recursive: false, root))
        {
            if (!seen.Add(f)) continue;
            yield return f;
            if (++count >= MaxLooseFiles) yield break;
        }

        // Subfolders are searched only when the first two passes found nothing or the root is an
        // Apple Mail package; a folder with a few top-level .eml files and no package markers has
        // its subfolders ignored.
        if (count == 0 || MailboxStoreEnumerator.IsAppleMailPackage(root))
        {
            string[] subdirs;
            // A folder whose subfolders cannot be listed yields no more files rather than throwing
            // out of the enumeration.
            try { subdirs = Directory.GetDirectories(root); }
            catch { subdirs = Array.Empty<string>(); }

            foreach (var sub in subdirs)
            {
                var name = Path.GetFileName(sub) ?? "";
                // Messages was already read above; __MACOSX, the Maildir tmp/cur/new names,
                // Maildir roots and nested Apple packages are left to their own readers or
                // skipped.
                if (name.Equals("Messages", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("__MACOSX", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("tmp", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("cur", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("new", StringComparison.OrdinalIgnoreCase)) continue;
                if (MaildirMailboxReader.IsMaildirRoot(sub)) continue;
                if (MailboxStoreEnumerator.IsAppleMailEmlxPackage(sub)
                    || MailboxStoreEnumerator.IsAppleMailPackage(sub))
                    continue;

                foreach (var f in EnumerateLooseMailInDir(sub, recursive: true, root))
                {
                    if (!seen.Add(f)) continue;
                    yield return f;
                    if (++count >= MaxLooseFiles) yield break;
                }
            }
        }
    }

    public static int CountMessages(string packageRoot)
    {
        // The count walks the whole enumeration, so it costs a directory scan up to MaxLooseFiles
        // entries; any exception yields 0 rather than a partial count.
        try { return EnumerateMailFiles(packageRoot).Count(); }
        catch { return 0; }
    }

    public static void ReadMailMessages(string packageRoot, Func<MailMessage, int, bool> onMessage)
    {
        if (onMessage is null) return;
        var index = 0;
        foreach (var file in EnumerateMailFiles(packageRoot))
        {
            var delivering = false;
            try
            {
                // The message is disposed as soon as the callback returns, so the callback must
                // not keep a reference to it.
                using var mail = LoadLooseMail(file);
                // A file that loads as null still consumes an index, keeping indexes aligned with
                // enumeration order.
                if (mail is null) { index++; continue; }
                delivering = true;
                if (!onMessage(mail, index)) return;
            }
            // Only a file that fails to load is skipped; a failure of the caller's callback
            // reaches the caller.
            catch when (!delivering) { }
            // Reached after a successful delivery and after a swallowed load failure, so every
            // file advances the index exactly once.
            index++;
        }
    }

    public static void ReadEmailBlocks(string packageRoot, Func<MboxEmailBlock, bool> onBlock)
    {
        if (onBlock is null) return;
        var index = 0;
        foreach (var file in EnumerateMailFiles(packageRoot))
        {
            var delivering = false;
            try
            {
                byte[] bytes;
                // Apple-style files go through NormalizeAppleEmlx before delivery; plain .eml
                // bytes are passed as read.
                if (file.EndsWith(".emlx", StringComparison.OrdinalIgnoreCase)
                    || file.EndsWith(".partial.emlx", StringComparison.OrdinalIgnoreCase)
                    || file.EndsWith(".wdseml", StringComparison.OrdinalIgnoreCase))
                    bytes = MailFileLoader.NormalizeAppleEmlx(File.ReadAllBytes(file));
                else
                    bytes = File.ReadAllBytes(file);

                // Empty files are skipped but still counted, as in ReadMailMessages.
                if (bytes.Length == 0) { index++; continue; }
                delivering = true;
                // Offset carries the file's position in the enumeration, not a byte offset: the
                // third file gets Offset 2.
                if (!onBlock(new MboxEmailBlock { Offset = index, RawBytes = bytes })) return;
            }
            // Only a file that fails to read is skipped; a failure of the caller's callback
            // reaches the caller.
            catch when (!delivering) { }
            index++;
        }
    }

    /// <summary>
    /// Matches on the file-name suffix only, case-insensitively; the file's contents are not
    /// examined.
    /// </summary>
    public static bool IsLooseMailPath(string path)
    {
        var name = Path.GetFileName(path) ?? "";
        return name.EndsWith(".eml", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".emlx", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".partial.emlx", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".wdseml", StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> EnumerateLooseMailInDir(string dir, bool recursive, string packageRoot)
    {
        if (!Directory.Exists(dir))
            yield break;

        // The files are listed lazily, so a subfolder that may not be read is skipped while the
        // loop below runs instead of throwing out of it.
        var options = new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = true, AttributesToSkip = 0 };
        IEnumerable<string> files;
        // If the folder cannot be opened for listing, nothing is yielded.
        try { files = Directory.EnumerateFiles(dir, "*", options); }
        catch { yield break; }

        foreach (var f in files)
        {
            if (!IsLooseMailPath(f)) continue;
            if (IsSkippedNoise(f, packageRoot)) continue;
            yield return f;
        }
    }

    private static bool IsSkippedNoise(string path, string packageRoot)
    {
        if (MacOsSidecar.ShouldSkipPath(path)) return true;
        // Only the part of the path inside the package is tested, so a package under any tmp or
        // cache folder still reads. Slashes are normalized so cache/ and tmp/ segments match on
        // either separator style.
        var norm = "\\" + Path.GetRelativePath(packageRoot, path).Replace('/', '\\');
        return norm.Contains("\\cache\\", StringComparison.OrdinalIgnoreCase)
            || norm.Contains("\\tmp\\", StringComparison.OrdinalIgnoreCase);
    }

    private static MailMessage? LoadLooseMail(string path)
    {
        // .eml goes to LoadEml and the Apple variants to LoadEmlx; any other name falls back to
        // LoadEml.
        if (path.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
            return MailFileLoader.LoadEml(path);
        if (path.EndsWith(".emlx", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".partial.emlx", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".wdseml", StringComparison.OrdinalIgnoreCase))
            return MailFileLoader.LoadEmlx(path);
        return MailFileLoader.LoadEml(path);
    }
}
