/*
 * Extracts and creates tar.gz archives. Extraction tries Chilkat, then SharpCompress, then the
 * .NET TarFile reader into a fresh temp folder; creation tries Chilkat, then TarFile. Before it is
 * archived, a source folder is reshaped in place: mail files go under ASCII names, and a JSON
 * `.meta` file is written for each folder holding mail. Other helpers list the mail files in an
 * extracted tree. They also build a folder tree with message counts from the archive's entry
 * listing alone, taken from the `tar` tool or SharpCompress. The class keeps no state between
 * calls.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using SharpCompress.Readers;
using AlleLix.Engine.Explorer;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Lightweight TGZ (tar.gz) extract/create helpers.
/// </summary>
public static class TgzHelper
{
    /// <summary>
    /// True only for a name ending in ".tgz" or ".tar.gz" in any casing; the file's contents are
    /// not checked.
    /// </summary>
    public static bool IsTgzPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        return path.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a new folder named "wc_tgz_" plus a GUID under the temp path. On success the folder
    /// is left for the caller. On cancellation or total failure it is deleted first. Progress is
    /// reported as (entries done, total), and the total is null while still unknown.
    /// </summary>
    public static string ExtractToTemp(
        string tgzPath,
        CancellationToken cancellationToken = default,
        Action<int, int?>? progress = null)
    {
        var tmp = Path.Combine(Path.GetTempPath(), $"wc_tgz_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tmp);

        // Chilkat is used only when neither progress nor cancellation is needed;
        // otherwise SharpCompress, then .NET TarFile.
        var needProgress = cancellationToken.CanBeCanceled || progress is not null;
        Exception? chilkatErr = null;
        if (!needProgress)
        {
            try
            {
                if (TryExtractWithChilkat(tgzPath, tmp))
                {
                    progress?.Invoke(1, 1);
                    return tmp;
                }
            }
            catch (Exception ex) { chilkatErr = ex; }
        }

        try
        {
            // Removes whatever a failed Chilkat run left, so the next extractor starts from an
            // empty folder.
            ClearDirectoryContents(tmp);
            cancellationToken.ThrowIfCancellationRequested();
            ExtractWithSharpCompress(tgzPath, tmp, cancellationToken, progress);
            return tmp;
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the whole call here and does not fall through to the TarFile
            // attempt.
            try { Directory.Delete(tmp, recursive: true); } catch { /* ignore */ }
            throw;
        }
        catch (Exception ex)
        {
            // Keeps the first recorded failure, so the final exception reports the earliest
            // engine's error.
            chilkatErr ??= ex;
        }

        // Last resort: .NET TarFile.
        try
        {
            // Clears any partial SharpCompress output before TarFile writes into the same folder.
            ClearDirectoryContents(tmp);
            cancellationToken.ThrowIfCancellationRequested();
            using var fs = File.OpenRead(tgzPath);
            using var gz = new GZipStream(fs, CompressionMode.Decompress);
            TarFile.ExtractToDirectory(gz, tmp, overwriteFiles: true);
            progress?.Invoke(1, 1);
            return tmp;
        }
        catch (OperationCanceledException)
        {
            try { Directory.Delete(tmp, recursive: true); } catch { /* ignore */ }
            throw;
        }
        catch (Exception ex)
        {
            try { Directory.Delete(tmp, recursive: true); } catch { /* ignore */ }
            // The wrapped exception is the first failure recorded earlier, or this TarFile failure
            // if none was recorded.
            throw new InvalidOperationException(
                $"Failed to extract TGZ: {chilkatErr?.Message ?? ex.Message}",
                chilkatErr ?? ex);
        }
    }

    /// <summary>
    /// Counts as success only when both components unlock, UnTarGz reports true and at least one
    /// entry then exists in the folder. Any exception becomes false.
    /// </summary>
    private static bool TryExtractWithChilkat(string tgzPath, string destinationDirectory)
    {
        try
        {
            var gz = new Chilkat.Gzip();
            var tar = new Chilkat.Tar();
            if (!gz.UnlockComponent("CHILKAT-UNLOCK-CODE-PLACEHOLDER")) return false;
            if (!tar.UnlockComponent("CHILKAT-UNLOCK-CODE-PLACEHOLDER")) return false;
            if (!gz.UnTarGz(tgzPath, destinationDirectory, true)) return false;
            return Directory.EnumerateFileSystemEntries(destinationDirectory).Any();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Empties the folder but keeps it. Entries that cannot be deleted are left in place and do not
    /// stop the loop.
    /// </summary>
    private static void ClearDirectoryContents(string dir)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
        {
            try
            {
                if (Directory.Exists(entry))
                    Directory.Delete(entry, recursive: true);
                else
                    File.Delete(entry);
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Streams the archive entry by entry, so cancellation is checked before every entry. Directory
    /// and file entries both count toward n. Skipped entries do not count.
    /// </summary>
    private static void ExtractWithSharpCompress(
        string tgzPath,
        string destinationDirectory,
        CancellationToken cancellationToken = default,
        Action<int, int?>? progress = null)
    {
        // The full form of the destination is the prefix that each output path is compared against
        // below.
        var destFull = Path.GetFullPath(destinationDirectory);
        using var fs = File.OpenRead(tgzPath);
        using var reader = SharpCompress.Readers.ReaderFactory.OpenReader(fs);
        var options = new SharpCompress.Common.ExtractionOptions
        {
            ExtractFullPath = true,
            Overwrite = true
        };

        int n = 0;
        while (reader.MoveToNextEntry())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = reader.Entry.Key;
            if (string.IsNullOrWhiteSpace(key)) continue;

            // Example: "\\a\\b.eml" becomes "/a/b.eml" and then "a/b.eml". The rooted check below
            // still looks at the original key.
            var norm = key.Replace('\\', '/');
            while (norm.StartsWith('/')) norm = norm[1..];

            // Entries with a ".." path segment or with a rooted key are skipped, so no output lands
            // outside the destination. A name that only contains "..", such as "a..b", is kept.
            if (norm.Split('/').Contains("..") || Path.IsPathRooted(key)) continue;

            if (reader.Entry.IsDirectory)
            {
                var dirFull = Path.GetFullPath(Path.Combine(destFull, norm.Replace('/', Path.DirectorySeparatorChar)));
                // Creates the directory only when its resolved path stays under the destination
                // prefix; others are dropped without counting.
                if (dirFull.StartsWith(destFull, StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(dirFull);
                    n++;
                    if (n % 25 == 0 && progress is not null)
                        progress(n, null);
                }
                continue;
            }

            try
            {
                // ExtractFullPath keeps the entry's relative folders, and Overwrite replaces a
                // file of the same name.
                reader.WriteEntryToDirectory(destFull, options);
            }
            catch
            {
                // Manual fallback with safe path.
                try
                {
                    // Writes the entry by hand to the normalised path. An entry that resolves
                    // outside the destination is skipped by the continue and is not counted.
                    var outPath = Path.GetFullPath(Path.Combine(destFull, norm.Replace('/',
                        Path.DirectorySeparatorChar)));
                    if (!outPath.StartsWith(destFull, StringComparison.OrdinalIgnoreCase)) continue;
                    var parent = Path.GetDirectoryName(outPath);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    using var es = reader.OpenEntryStream();
                    using var os = File.Create(outPath);
                    es.CopyTo(os);
                }
                catch { /* skip unreadable entry */ }
            }
            n++;
            // Reports every 25th entry. With 60 entries the calls are (25, null), (50, null) and
            // then the final (60, 60).
            if (n % 25 == 0 && progress is not null)
                progress(n, null);
        }
        // The final call always gives equal numbers. An archive with no counted entries still
        // reports (1, 1).
        progress?.Invoke(Math.Max(1, n), Math.Max(1, n));
    }

    /// <summary>
    /// Reshapes sourceDir in place before archiving. The Chilkat archive is kept only when the file
    /// exists and is not empty. Otherwise TarFile writes the entries relative to sourceDir, without
    /// its own folder name.
    /// </summary>
    public static void CreateFromDirectory(string sourceDir, string tgzPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(tgzPath)!);
        PrepareZimbraCompatibleStage(sourceDir);

        // Prefer Chilkat; fall back to streaming tar.
        try
        {
            if (TryCreateWithChilkat(sourceDir, tgzPath)
                && File.Exists(tgzPath) && new FileInfo(tgzPath).Length > 0)
            {
                return;
            }
        }
        catch { /* fall through */ }

        try
        {
            // Drops any partial Chilkat output; File.Create below would truncate it anyway.
            if (File.Exists(tgzPath)) File.Delete(tgzPath);
        }
        catch { /* ignore */ }

        using var fs = File.Create(tgzPath);
        using var gz = new GZipStream(fs, CompressionLevel.Optimal);
        TarFile.CreateFromDirectory(sourceDir, gz, includeBaseDirectory: false);
    }

    /// <summary>
    /// Moves loose mail files at the stage root under <c>Inbox/</c>, renames every
    /// mail file to an ASCII stem and writes a <c>.meta</c> file for each folder.
    /// </summary>
    public static void PrepareZimbraCompatibleStage(string stageDir)
    {
        // A blank or missing folder is left untouched.
        if (string.IsNullOrWhiteSpace(stageDir) || !Directory.Exists(stageDir)) return;

        const string defaultInbox = "Inbox";
        var inboxDir = Path.Combine(stageDir, defaultInbox);

        // Only files directly at the root are gathered here, and only .eml, .emlx and .msg count.
        var loose = Directory.EnumerateFiles(stageDir)
            .Where(IsLooseMailPath)
            .ToList();
        if (loose.Count > 0)
        {
            Directory.CreateDirectory(inboxDir);
            foreach (var file in loose)
            {
                // Avoids clobbering a file already in Inbox: a second "a.eml" becomes "a_1.eml".
                var target = UniquePath(inboxDir, Path.GetFileName(file));
                try
                {
                    // When a move fails, the fallback copies the file and then deletes the source.
                    // If that also fails, the file stays at the root.
                    File.Move(file, target);
                }
                catch
                {
                    try
                    {
                        File.Copy(file, target, overwrite: true);
                        File.Delete(file);
                    }
                    catch { /* ignore */ }
                }
            }
        }

        // Rename mail files to ASCII stems.
        foreach (var file in Directory.EnumerateFiles(stageDir, "*.*", SearchOption.AllDirectories)
                     .Where(IsLooseMailPath)
                     .ToList())
        {
            // Example: "Réunion été.eml" gives the stem "R_union_t", because each run of non-ASCII
            // characters becomes one underscore. The space also becomes an underscore, merges with
            // the next run, and the trailing underscore is trimmed.
            var fileDir = Path.GetDirectoryName(file) ?? stageDir;
            var ext = Path.GetExtension(file);
            if (string.IsNullOrEmpty(ext))
                ext = ".eml";
            var base_ = ToAsciiTarBaseName(Path.GetFileNameWithoutExtension(file));
            // A stem with no ASCII left, such as one made only of Chinese characters, gets "msg_"
            // plus 8 hex digits instead.
            if (string.IsNullOrWhiteSpace(base_))
                base_ = "msg_" + Guid.NewGuid().ToString("N")[..8];
            // A file that already has its ASCII name keeps it; UniquePath would see the file itself
            // as taken and add a suffix.
            var want = Path.Combine(fileDir, base_ + ext);
            if (!string.Equals(file, want, StringComparison.OrdinalIgnoreCase))
                want = UniquePath(fileDir, base_ + ext);
            // The comparison ignores case, so a name that differs only in case is not renamed.
            if (!string.Equals(file, want, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Move(file, want); }
                catch
                {
                    try
                    {
                        File.Copy(file, want, overwrite: true);
                        File.Delete(file);
                    }
                    catch { /* keep original name if unreachable */ }
                }
            }
        }

        // Runs after the renames so that the meta files reflect the final folder layout.
        WriteZimbraFolderMetas(stageDir);
    }

    /// <summary>
    /// Collects each folder that holds mail, plus all of its ancestors, as backslash-joined paths
    /// relative to the stage. Mail at the stage root adds nothing. Example: "Login/Inbox/a.eml"
    /// adds "Login" and "Login\Inbox".
    /// </summary>
    private static void WriteZimbraFolderMetas(string stageDir)
    {
        var folderRel = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(stageDir, "*.*", SearchOption.AllDirectories)
                     .Where(IsLooseMailPath))
        {
            var rel = Path.GetRelativePath(stageDir, Path.GetDirectoryName(file) ?? stageDir);
            if (string.IsNullOrWhiteSpace(rel) || rel == ".") continue;
            // Each path segment, from root: Login/ then Login/Inbox/
            var acc = "";
            foreach (var part in rel.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                acc = acc.Length == 0 ? part : acc + "\\" + part;
                folderRel.Add(acc);
            }
        }

        if (folderRel.Count == 0)
        {
            // Fallback: an existing Inbox folder.
            if (Directory.Exists(Path.Combine(stageDir, "Inbox")))
                folderRel.Add("Inbox");
        }

        // Numbers follow the sorted order and start at 1. The counter also advances when a meta
        // file already exists, so each folder keeps its place in the sequence.
        int n = 1;
        foreach (var folder in folderRel.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            // Example: "Login\Inbox" becomes "/Login/Inbox", which is the value written to the
            // Path field.
            var zpath = "/" + folder.Replace('\\', '/').Trim('/');
            var leaf = Path.GetFileName(folder.Replace('/', '\\'));
            if (string.IsNullOrWhiteSpace(leaf)) continue;

            var dirPart = Path.GetDirectoryName(folder.Replace('/', '\\')) ?? "";
            var diskDir = Path.Combine(stageDir, dirPart);
            Directory.CreateDirectory(string.IsNullOrEmpty(dirPart) ? stageDir : diskDir);
            // The meta file goes into the folder's parent, which is the stage root for a top-level
            // folder. Example: "0000000001-Login.meta" is written at the root.
            diskDir = string.IsNullOrEmpty(Path.GetDirectoryName(folder)) ? stageDir : Path.Combine(stageDir,
                Path.GetDirectoryName(folder.Replace('/', '\\'))!);
            Directory.CreateDirectory(diskDir);

            var metaName = $"{n:D10}-{SanitizeMetaFolderLeaf(leaf)}.meta";
            var metaPath = Path.Combine(diskDir, metaName);
            // An existing meta file is never overwritten, so running this again does not rewrite
            // content that is already there.
            if (!File.Exists(metaPath))
            {
                try
                {
                    // Writes UTF-8 without a byte order mark, such as
                    // {"type":1,"Path":"/Login/Inbox"}.
                    File.WriteAllText(metaPath,
                        $"{{\"type\":1,\"Path\":\"{EscapeJson(zpath)}\"}}",
                        new UTF8Encoding(false));
                }
                catch { /* ignore */ }
            }
            n++;
        }
    }

    /// <summary>
    /// ASCII form of a folder leaf for the meta file name; "Folder" when nothing is left.
    /// </summary>
    private static string SanitizeMetaFolderLeaf(string leaf)
    {
        var asciiish = ToAsciiTarBaseName(leaf);
        if (!string.IsNullOrWhiteSpace(asciiish)) return asciiish;
        return "Folder";
    }

    /// <summary>
    /// Backslashes are escaped before quotes. The reverse order would double the backslash just
    /// added for a quote. Example: a"b becomes a\"b.
    /// </summary>
    private static string EscapeJson(string s)
        => s.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);

    /// <summary>
    /// Matches the extension exactly, in any casing, so "a.emlx.bak" does not count.
    /// </summary>
    private static bool IsLooseMailPath(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Equals(".eml", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".emlx", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".msg", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reduces a name to an ASCII stem of at most 80 characters; runs of
    /// non-ASCII characters become a single underscore.
    /// </summary>
    public static string ToAsciiTarBaseName(string name)
    {
        // ASCII letters, digits, '-', '.' and '_' are kept, and a space becomes '_'. ASCII
        // characters that are invalid in file names become '_', and all other ASCII characters are
        // dropped. Example: "...a//b..." becomes "a__b" after trimming and then "a_b" after
        // collapsing.
        if (string.IsNullOrEmpty(name)) return string.Empty;
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
        {
            if (ch <= 127 && (char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '.' or '_'))
                sb.Append(ch == ' ' ? '_' : ch);
            else if (ch > 127)
            {
                // A character above 127 adds '_' only if the last character is not already '_'. A
                // two-char surrogate pair therefore yields a single underscore.
                if (sb.Length == 0 || sb[^1] != '_') sb.Append('_');
            }
            else if (Path.GetInvalidFileNameChars().Contains(ch))
                sb.Append('_');
        }
        var s = sb.ToString().Trim('_', '.', ' ');
        while (s.Contains("__", StringComparison.Ordinal))
            s = s.Replace("__", "_", StringComparison.Ordinal);
        // Trimming after the cut keeps the result from ending in '_' or '.', so it may be shorter
        // than 80 characters.
        if (s.Length > 80)
            s = s[..80].TrimEnd('_', '.');
        return s;
    }

    /// <summary>
    /// Returns the plain name if no file has it. Otherwise it tries stem_1 up to stem_9999, and
    /// after that uses 6 random hex digits as the suffix.
    /// </summary>
    private static string UniquePath(string directory, string fileName)
    {
        var full = Path.Combine(directory, fileName);
        if (!File.Exists(full)) return full;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (var i = 1; i < 10_000; i++)
        {
            var cand = Path.Combine(directory, $"{stem}_{i}{ext}");
            if (!File.Exists(cand)) return cand;
        }
        return Path.Combine(directory, stem + "_" + Guid.NewGuid().ToString("N")[..6] + ext);
    }

    /// <summary>
    /// Writes in GNU tar format. A failed unlock, AddDirRoot or WriteTarGz call, or any exception,
    /// gives false.
    /// </summary>
    private static bool TryCreateWithChilkat(string sourceDir, string tgzPath)
    {
        try
        {
            var tar = new Chilkat.Tar();
            tar.WriteFormat = "gnu";
            if (!tar.UnlockComponent("CHILKAT-UNLOCK-CODE-PLACEHOLDER")) return false;
            if (!tar.AddDirRoot(sourceDir)) return false;
            return tar.WriteTarGz(tgzPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Find all relevant files inside an extracted tgz tree.</summary>
    public static IEnumerable<string> FindMailFiles(string root)
    {
        // Each pattern is enumerated in turn, so results are grouped by pattern in this order. A
        // failure from the EnumerateFiles call itself skips only that pattern.
        string[] patterns = [ "*.eml", "*.emlx", "*.msg", "*.mbox", "*.mbx" ];
        foreach (var pattern in patterns)
        {
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories); }
            catch { continue; }
            foreach (var f in files) yield return f;
        }
    }

    /// <summary>Loose RFC822/EMLX/MSG files.</summary>
    public static IEnumerable<string> FindLooseMailFiles(string root) =>
        FindMailFiles(root).Where(f =>
        {
            // Narrows the pattern matches to these three exact extensions, ignoring case.
            var ext = Path.GetExtension(f);
            return ext.Equals(".eml", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".emlx", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".msg", StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>Single-file mbox / mbx stores.</summary>
    public static IEnumerable<string> FindMailboxStores(string root) =>
        FindMailFiles(root).Where(f =>
        {
            // Narrows the pattern matches to the exact .mbox and .mbx extensions, ignoring case.
            var ext = Path.GetExtension(f);
            return ext.Equals(".mbox", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".mbx", StringComparison.OrdinalIgnoreCase);
        });

    // ─────────────── folder tree from archive (tar listing only) ───────────────

    /// <summary>
    /// Build the folder tree from the tgz entry listing without extracting it.
    /// <para>Mail entries count towards their directory; loose <c>*.eml</c>/<c>*.emlx</c>/<c>*.msg</c>
    /// at the root count towards <c>Inbox</c>, and root <c>.meta</c> files name folders.</para>
    /// </summary>
    public static List<FolderNode> PeekFolderTree(string tgzPath)
    {
        // folder path → direct mail files only.
        var folderFileCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Any failure while listing discards the partial counts and returns an empty tree.
        try
        {
            foreach (var raw in EnumerateEntryPaths(tgzPath))
            {
                var key = NormalizeTarEntryPath(raw);
                if (string.IsNullOrWhiteSpace(key)) continue;

                // A key ending in '/' is a directory entry. It creates the folder with zero items,
                // and any counts it already has are kept.
                var isDir = key.EndsWith('/');
                var entryPath = isDir ? key.TrimEnd('/') : key;
                if (string.IsNullOrWhiteSpace(entryPath) || entryPath.Split('/').Contains(".."))
                    continue;

                if (isDir)
                {
                    EnsurePeekFolderKey(folderFileCounts, entryPath.Replace('/', '\\'));
                    continue;
                }
                // Files that are not mail, contact, calendar or meta entries do not affect the
                // tree.
                if (!IsPeekMailEntry(entryPath)) continue;

                var dir = Path.GetDirectoryName(entryPath.Replace('/', Path.DirectorySeparatorChar)) ?? "";
                dir = dir.Replace('/', '\\').Trim('\\');

                // A root-level entry has no folder of its own, so it is handled here and never
                // adds to the counts below.
                if (string.IsNullOrEmpty(dir))
                {
                    var fileName = Path.GetFileName(entryPath);
                    if (fileName.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)
                        && !fileName.EndsWith(".eml.meta", StringComparison.OrdinalIgnoreCase)
                        && !fileName.EndsWith(".appt.meta", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: "0000000002-Inbox.meta" has '-' at index 10, so the folder name
                        // is "Inbox". The bound ensures at least one character sits between '-'
                        // and ".meta".
                        var idx = fileName.IndexOf('-');
                        if (idx > 0 && idx < fileName.Length - 6)
                        {
                            var folderName = fileName[(idx + 1)..^5];
                            if (!string.IsNullOrWhiteSpace(folderName))
                                EnsurePeekFolderKey(folderFileCounts, folderName);
                        }
                    }
                    else if (entryPath.EndsWith(".eml", StringComparison.OrdinalIgnoreCase)
                             || entryPath.EndsWith(".emlx", StringComparison.OrdinalIgnoreCase)
                             || entryPath.EndsWith(".msg", StringComparison.OrdinalIgnoreCase))
                    {
                        // Root .eml, .emlx and .msg files count toward Inbox. Other root entries,
                        // such as .mbox or .ics, are ignored.
                        folderFileCounts.TryGetValue("Inbox", out var inboxCount);
                        folderFileCounts["Inbox"] = inboxCount + 1;
                    }
                    continue;
                }

                // Ancestor folders are created with zero items, and only the deepest folder is
                // counted. Nested .meta files therefore count as items of their own folder.
                // Example: "Login/Inbox/a.eml" gives Login 0 and Login\Inbox +1.
                var parts = dir.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                var rel = "";
                for (var i = 0; i < parts.Length; i++)
                {
                    rel = string.IsNullOrEmpty(rel) ? parts[i] : rel + "\\" + parts[i];
                    if (i == parts.Length - 1)
                    {
                        folderFileCounts.TryGetValue(rel, out var count);
                        folderFileCounts[rel] = count + 1;
                    }
                    else
                    {
                        EnsurePeekFolderKey(folderFileCounts, rel);
                    }
                }
            }
        }
        catch
        {
            return [];
        }

        return BuildPeekFolderNodes(folderFileCounts);
    }

    /// <summary>
    /// Adds a key with 0 only when it is absent, so existing counts are never reset.
    /// </summary>
    private static void EnsurePeekFolderKey(Dictionary<string, int> map, string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        if (!map.ContainsKey(key)) map[key] = 0;
    }

    /// <summary>
    /// Entries that count as items of their folder in the peek tree.
    /// </summary>
    private static bool IsPeekMailEntry(string path)
    {
        // ".appt.meta" is accepted by the first check. Only ".eml.meta" and ".emlx.meta" are kept
        // out of the folder-meta rule.
        var lower = path.ToLowerInvariant();
        // Mail, contact and calendar items
        if (lower.EndsWith(".eml") || lower.EndsWith(".emlx") ||
            lower.EndsWith(".msg") || lower.EndsWith(".mbox") ||
            lower.EndsWith(".mbx") || lower.EndsWith(".vcf") ||
            lower.EndsWith(".ics") || lower.EndsWith(".appt") ||
            lower.EndsWith(".appt.meta")) return true;
        // Folder *.meta files count too.
        if (lower.EndsWith(".meta") && !lower.EndsWith(".eml.meta") && !lower.EndsWith(".emlx.meta"))
        {
            return true;
        }
        return false;
    }

    /// <summary>Forward-slash key with leading slashes stripped.</summary>
    private static string NormalizeTarEntryPath(string key)
    {
        // Example: "\\x\\y" becomes "/x/y" and then "x/y".
        var norm = key.Replace('\\', '/');
        while (norm.StartsWith('/')) norm = norm[1..];
        return norm;
    }

    /// <summary>
    /// Enumerate tar entry paths with the <c>tar</c> command line tool; SharpCompress
    /// fallback stops after 40k entries.
    /// </summary>
    private static IEnumerable<string> EnumerateEntryPaths(string tgzPath)
    {
        // The listing from the tool is used as it is. The reader below runs only when the tool
        // fails, times out or exits with an error.
        var listed = TryEnumerateWithTarCli(tgzPath, out var paths);
        if (listed) return paths;

        using var stream = File.OpenRead(tgzPath);
        using var reader = SharpCompress.Readers.ReaderFactory.OpenReader(stream);
        const int maxEntries = 40_000;
        var list = new List<string>();
        while (reader.MoveToNextEntry())
        {
            var key = reader.Entry.Key;
            if (!string.IsNullOrWhiteSpace(key)) list.Add(key);
            // Stops at 40,000 keys, so larger archives give a partial tree.
            if (list.Count >= maxEntries) break;
        }
        return list;
    }

    /// <summary>
    /// Lists entries with <c>tar -tzf</c>, reading at most 40k lines and waiting at most 8 s.
    /// </summary>
    private static bool TryEnumerateWithTarCli(string tgzPath,
        out List<string> paths)
    {
        paths = [];
        try
        {
            // ArgumentList passes the path as a single argument, so spaces in it need no quoting.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "tar",
                ArgumentList = { "-tzf", tgzPath },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc is null) return false;

            List<string> buf = new(4096);
            // Read the listing on a separate task so a timeout can stop the process.
            var readLines = Task.Run(() =>
            {
                string? rawLine;
                while ((rawLine = proc.StandardOutput.ReadLine()) != null)
                {
                    // Lines are trimmed, and blank lines are skipped.
                    if (!string.IsNullOrWhiteSpace(rawLine)) buf.Add(rawLine.Trim());
                    // Cap the listing size.
                    if (buf.Count >= 40_000) { try { proc.Kill(true); } catch { } break; }
                }
            });
            // Either the read task missed the 8000 ms deadline or the process is still running;
            // killing it ends the stream, and the short wait lets the reader finish.
            var finished = Task.WaitAll([readLines], millisecondsTimeout: 8000) && proc.WaitForExit(2000);
            if (!finished)
            {
                try { proc.Kill(true); } catch { /* ignore */ }
                // Waits briefly for the reader to see the stream close.
                try { readLines.Wait(500); } catch { /* ignore */ }
            }
            // Only a clean tar run, or one the reader stopped at the cap, is a listing; a failed or
            // timed-out run returns false so the caller's own reader lists the archive, and a list
            // the reader may still be adding to is never handed out.
            if (!readLines.IsCompleted || (buf.Count < 40_000 && (!finished || proc.ExitCode != 0)))
                return false;
            paths = buf;
            return true;
        }
        catch
        {
            paths = [];
            return false;
        }
    }

    /// <summary>
    /// Builds the nodes from the folder keys, then sums the counts bottom-up. Example: Login 0,
    /// Login\Inbox 3 and Login\Sent 2 give Login a count of 5.
    /// </summary>
    private static List<FolderNode> BuildPeekFolderNodes(
        Dictionary<string, int> folderFileCounts)
    {
        // Recurses depth first, so each child's total is ready before its parent adds it. rel must
        // match the dictionary keys to find a folder's direct count.
        void Recount(FolderNode o, string rel)
        {
            folderFileCounts.TryGetValue(rel, out var direct);
            var childSum = 0;
            foreach (var ch in o.Children)
            {
                var crel = string.IsNullOrEmpty(rel) ? ch.Name : $"{rel}\\{ch.Name}";
                Recount(ch, crel);
                childSum += ch.MessageCount;
            }
            o.MessageCount = direct + childSum;
            o.HasChildren = o.Children.Count > 0;
        }

        // Materialise every folder key; parents are created even if they only hold subfolders.
        var byPath = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase);
        var roots = new List<FolderNode>();

        // Sorting the keys makes the order of nodes and children stable across runs with the same
        // listing.
        foreach (var fullPath in folderFileCounts.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            var parts = fullPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);

            var rel = "";
            FolderNode? parent = null;
            foreach (var name in parts)
            {
                rel = string.IsNullOrEmpty(rel) ? name : $"{rel}\\{name}";

                if (!byPath.TryGetValue(rel, out var node))
                {
                    // The Id is the first 12 uppercase hex characters of SHA-256 over "tgz:" plus
                    // the path, so the same folder path always gets the same Id. Paths that differ
                    // only in case share a node, which keeps the casing of the first key seen.
                    node = new FolderNode
                    {
                        Id = "f_" + Convert.ToHexString(
                            System.Security.Cryptography.SHA256.HashData(
                                Encoding.UTF8.GetBytes("tgz:" + rel)))[..12],
                        Name = name,
                        ParentId = parent?.Id,
                        MessageCount = 0,
                        HasChildren = false,
                        Children = []
                    };
                    byPath[rel] = node;
                    if (parent is null)
                        roots.Add(node);
                    else
                        parent.Children.Add(node);
                }
                parent = node;
            }
        }

        // A root's relative path is its own name, which matches the keys used in the counts map.
        foreach (var root in roots)
            Recount(root, root.Name);

        return roots;
    }
}
