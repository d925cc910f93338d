/*
 * Recognises Maildir stores by their cur and new subfolders and works on every store found beneath
 * a root. EnumerateMaildirStores walks the tree breadth-first, and the counting, sizing and
 * reading methods all go through it, visiting cur before new in each store. ReadEmailBlocks copies
 * each message file to a fresh temporary .eml file and hands its path to the callback, numbering
 * messages in order; the callback returns false to stop.
 */
using System.IO;
using System.Collections.Generic;

namespace AlleLix.Engine.Mbox;

/// <summary>
/// Reads Maildir stores (directories with cur/ and new/).
/// Each message is a separate RFC822 file without mbox From separators.
/// </summary>
internal static class MaildirMailboxReader
{
    public static bool IsMaildirRoot(string path)
    {
        try
        {
            // Both cur and new must exist; a folder with only one of them is not a store, and any
            // file-system error also gives false.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return false;
            var cur = Path.Combine(path, "cur");
            var neu = Path.Combine(path, "new");
            return Directory.Exists(cur) && Directory.Exists(neu);
        }
        catch
        {
            return false;
        }
    }

    public static bool HasAnyMessageFile(string root)
    {
        try
        {
            foreach (var maildirRoot in EnumerateMaildirStores(root))
            {
                foreach (var sub in new[] { "cur", "new" })
                {
                    var dir = Path.Combine(maildirRoot, sub);
                    // Any file counts, whatever its name; an error during the search ends it with
                    // false.
                    if (Directory.Exists(dir) && Directory.GetFiles(dir).Length > 0)
                        return true;
                }
            }
        }
        catch { }

        return false;
    }

    public static int CountMessageFiles(string root)
    {
        var count = 0;
        // An error stops the count and returns what was counted so far.
        try
        {
            foreach (var maildirRoot in EnumerateMaildirStores(root))
            {
                foreach (var sub in new[] { "cur", "new" })
                {
                    var dir = Path.Combine(maildirRoot, sub);
                    if (Directory.Exists(dir))
                        count += Directory.GetFiles(dir).Length;
                }
            }
        }
        catch { }

        return count;
    }

    public static long GetTotalSizeBytes(string root)
    {
        long total = 0;
        try
        {
            foreach (var maildirRoot in EnumerateMaildirStores(root))
            {
                foreach (var sub in new[] { "cur", "new" })
                {
                    var dir = Path.Combine(maildirRoot, sub);
                    if (!Directory.Exists(dir))
                        continue;
                    foreach (var file in Directory.GetFiles(dir))
                    {
                        // A file that cannot be measured is skipped; a failing folder listing ends
                        // the sum with the partial total.
                        try { total += new FileInfo(file).Length; }
                        catch { }
                    }
                }
            }
        }
        catch { }

        return total;
    }

    public static void ReadEmailBlocks(string maildirRoot, Func<MboxEmailBlock, bool> onBlock)
    {
        if (onBlock == null)
            return;

        // Counts only messages handed out successfully, so Offset is the message's position in the
        // sequence, e.g. 0, 1, 2, not a byte offset.
        long sequence = 0;
        foreach (var store in EnumerateMaildirStores(maildirRoot))
        {
            foreach (var sub in new[] { "cur", "new" })
            {
                var dir = Path.Combine(store, sub);
                if (!Directory.Exists(dir))
                    continue;

                var files = Directory.GetFiles(dir);
                // Sorting makes the order repeatable, since GetFiles promises no order.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);

                foreach (var file in files)
                {
                    // A new GUID name per message keeps copies from colliding in the shared temp
                    // folder.
                    var tempPath = Path.Combine(
                        Path.GetTempPath(),
                        "maildir_" + Guid.NewGuid().ToString("N") + ".eml");
                    try
                    {
                        File.Copy(file, tempPath, overwrite: true);
                        var block = new MboxEmailBlock
                        {
                            Offset = sequence,
                            PreparedEmlPath = tempPath
                        };
                        // False from the callback ends the whole read at once, across all
                        // remaining stores.
                        if (!onBlock(block))
                            return;
                        sequence++;
                    }
                    catch
                    {
                        // A failed copy or an exception from the callback is swallowed: the temp
                        // copy is removed and the next file is read without using up a sequence
                        // number.
                        try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                    }
                }
            }
        }
    }

    /// <summary>Finds real Maildir roots: directories that contain cur/ and new/.</summary>
    public static IEnumerable<string> EnumerateMaildirStores(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            yield break;

        var queue = new Queue<string>();
        queue.Enqueue(root);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // The seen set keeps a path reached twice from being searched twice.
            if (seen.Contains(current))
                continue;
            seen.Add(current);

            // A store's own subfolders are still queued, so a store nested inside another is found
            // too.
            if (IsMaildirRoot(current))
                yield return current;

            string[] subDirs;
            try { subDirs = Directory.GetDirectories(current); }
            catch { subDirs = Array.Empty<string>(); }

            foreach (var sub in subDirs)
            {
                // tmp folders are not searched; in Maildir they hold messages still being
                // delivered.
                if (string.Equals(Path.GetFileName(sub) ?? string.Empty, "tmp", StringComparison.OrdinalIgnoreCase))
                    continue;
                queue.Enqueue(sub);
            }
        }
    }
}
