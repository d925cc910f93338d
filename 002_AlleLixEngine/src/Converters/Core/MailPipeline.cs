/*
 * Turns a user's input (a file, a folder or a list of selected paths) into the list of mail
 * sources to convert, loads each source as a stream of messages, and writes converted messages
 * out. EnumerateInputs picks the candidate paths for a MailSourceKind. LoadMessages then opens
 * each path and yields tuples of source id, relative output folder and parsed MailMessage,
 * dispatching to the mbox/maildir, PST or TGZ readers and recursing into itself for archive
 * contents. WriteMessage sends each message to an open PST folder, an open mbox writer, or a fresh
 * file output session.
 */
using System.IO;
using System.Threading;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Mbox;
using Aspose.Email.Storage.Pst;
using AlleLix.Engine.Contracts;
using AlleLix.Engine.Explorer;
using AlleLix.Engine.Mbox;

namespace AlleLix.Engine.Converters.Core;

public static class MailPipeline
{
    /// <summary>
    /// Convenience overload that passes no JobOptions, so SelectionFilter.IncludeMailboxStore
    /// receives null for every mailbox store found by a directory scan.
    /// </summary>
    public static IEnumerable<string> EnumerateInputs(string input, MailSourceKind source, bool recursive, CancellationToken ct, IReadOnlyList<string>? selectedPaths = null) =>
        EnumerateInputs(input, source, recursive, ct, selectedPaths, null);

    /// <summary>
    /// Overload that takes the selected paths from options.SelectedPaths, so callers need not pass
    /// the selection twice.
    /// </summary>
    public static IEnumerable<string> EnumerateInputs(
        string input,
        MailSourceKind source,
        bool recursive,
        CancellationToken ct,
        JobOptions? options) =>
        EnumerateInputs(input, source, recursive, ct, options?.SelectedPaths, options);

    /// <summary>
    /// Checks run in a fixed order and the first that applies ends the enumeration. An explicit
    /// loose-mail selection comes first, then an explicit mbox selection, then PST and TGZ inputs,
    /// then a single picked file, then a folder scan by extension. A selection that resolves to no
    /// usable path falls through to the folder scan of input.
    /// </summary>
    public static IEnumerable<string> EnumerateInputs(
        string input,
        MailSourceKind source,
        bool recursive,
        CancellationToken ct,
        IReadOnlyList<string>? selectedPaths,
        JobOptions? options)
    {
        // Only loose-mail sources (eml, emlx, msg, mixed) can take this branch; the Try method
        // returns false for other kinds or when no selected file survives its checks.
        if (TryEnumerateSelectedLooseMail(source, selectedPaths, ct, out var selectedLoose))
        {
            foreach (var path in selectedLoose)
            {
                if (MacOsSidecar.ShouldSkipPath(path)) continue;
                yield return path;
            }

            yield break;
        }

        // Mbox selections may name folders such as maildir or Apple Mail packages as well as
        // files, so they get their own resolver rather than the loose-file one.
        if (source == MailSourceKind.MboxFiles
            && selectedPaths != null
            && selectedPaths.Count > 0
            && TryEnumerateSelectedMailboxStores(selectedPaths, options, ct, out var selectedMailboxStores))
        {
            foreach (var path in selectedMailboxStores)
                yield return path;
            yield break;
        }

        if (source == MailSourceKind.PstFile)
        {
            // A single .pst or .ost file is returned as is; any other existing file falls through
            // to the folder check and yields nothing unless input is also a directory.
            if (File.Exists(input)
                && (input.EndsWith(".pst", StringComparison.OrdinalIgnoreCase)
                    || input.EndsWith(".ost", StringComparison.OrdinalIgnoreCase)))
            {
                yield return input;
                yield break;
            }

            if (!Directory.Exists(input)) yield break;
            var search = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Enumerates every file and filters by extension here, so .pst and .ost are matched
            // case-insensitively with a single scan.
            foreach (var file in Directory.EnumerateFiles(input, "*.*", search))
            {
                ct.ThrowIfCancellationRequested();
                var ext = Path.GetExtension(file);
                if (ext.Equals(".pst", StringComparison.OrdinalIgnoreCase) ||
                    ext.Equals(".ost", StringComparison.OrdinalIgnoreCase))
                    yield return file;
            }

            yield break;
        }

        if (source == MailSourceKind.TgzArchive)
        {
            // TgzHelper decides what counts as an archive, so the accepted extensions are defined
            // there and not in this method.
            if (File.Exists(input) && IsTgzPath(input))
            {
                yield return input;
                yield break;
            }

            if (!Directory.Exists(input)) yield break;
            var search = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (var file in Directory.EnumerateFiles(input, "*.*", search))
            {
                ct.ThrowIfCancellationRequested();
                if (IsTgzPath(file))
                    yield return file;
            }

            yield break;
        }

        // Single loose file picked directly.
        if (!Directory.Exists(input) && File.Exists(input))
        {
            if (MacOsSidecar.ShouldSkipPath(input)) yield break;
            yield return input;
            yield break;
        }

        if (!Directory.Exists(input)) yield break;
        var searchOpt = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        // Each pattern is scanned in its own pass, so results come grouped by extension: all .eml
        // files first, then .emlx, then .msg.
        if (source == MailSourceKind.LooseMailFiles)
        {
            foreach (var pattern in new[] { "*.eml", "*.emlx", "*.msg" })
            {
                foreach (var file in Directory.EnumerateFiles(input, pattern, searchOpt))
                {
                    ct.ThrowIfCancellationRequested();
                    if (MacOsSidecar.ShouldSkipPath(file)) continue;
                    yield return file;
                }
            }

            yield break;
        }

        // The MboxFiles entry is never passed to EnumerateFiles, because that kind takes the
        // MailboxStoreEnumerator branch below; other unknown kinds fall back to all files.
        var patternSingle = source switch
        {
            MailSourceKind.EmlFiles => "*.eml",
            MailSourceKind.EmlxFiles => "*.emlx",
            MailSourceKind.MsgFiles => "*.msg",
            MailSourceKind.MboxFiles => null!,
            _ => "*.*"
        };

        if (source == MailSourceKind.MboxFiles)
        {
            // MailboxStoreEnumerator finds the stores, which can be folders as well as files, and
            // SelectionFilter can still drop a store by the options' selection.
            foreach (var file in MailboxStoreEnumerator.Enumerate(input, recursive))
            {
                ct.ThrowIfCancellationRequested();
                if (MacOsSidecar.ShouldSkipPath(file)) continue;
                if (!SelectionFilter.IncludeMailboxStore(options, file)) continue;
                yield return file;
            }
        }
        else
        {
            foreach (var file in Directory.EnumerateFiles(input, patternSingle, searchOpt))
            {
                ct.ThrowIfCancellationRequested();
                if (MacOsSidecar.ShouldSkipPath(file)) continue;
                yield return file;
            }
        }
    }

    /// <summary>
    /// Restores user-selected loose mail files when the tree treats selection as an input list.
    /// </summary>
    private static bool TryEnumerateSelectedLooseMail(
        MailSourceKind source,
        IReadOnlyList<string>? selectedPaths,
        CancellationToken ct,
        out List<string> files)
    {
        // files is always assigned, even on a false return, to satisfy the out contract; callers
        // only read it on true.
        files = new List<string>();

        if (selectedPaths == null || selectedPaths.Count == 0)
            return false;

        if (source is not (MailSourceKind.EmlFiles or MailSourceKind.EmlxFiles or MailSourceKind.MsgFiles or MailSourceKind.LooseMailFiles))
            return false;

        // The set compares paths case-insensitively, so "C:\A\x.eml" and "c:\a\X.EML" count as one
        // entry and are listed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in selectedPaths)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(raw)) continue;

            string full;
            try
            {
                // A malformed path makes GetFullPath throw; that entry is skipped instead of
                // failing the whole selection.
                full = Path.GetFullPath(raw.Trim());
            }
            catch
            {
                continue;
            }

            if (!File.Exists(full)) continue;
            if (!seen.Add(full)) continue;
            if (MacOsSidecar.ShouldSkipPath(full)) continue;
            // The file must match the source kind; for example a selected .msg file is dropped
            // when the source is EmlFiles.
            if (!MatchesLooseMailSource(full, source)) continue;
            files.Add(full);
        }

        // Returning false when nothing survived lets EnumerateInputs fall back to scanning the
        // input folder.
        return files.Count > 0;
    }

    private static bool TryEnumerateSelectedMailboxStores(
        IReadOnlyList<string> selectedPaths,
        JobOptions? options,
        CancellationToken ct,
        out List<string> stores)
    {
        stores = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in selectedPaths)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(raw)) continue;

            string full;
            try
            {
                full = Path.GetFullPath(raw.Trim());
            }
            catch
            {
                continue;
            }

            // The readable path is resolved before the sidecar and duplicate checks, so two
            // selections that resolve to the same store are listed once.
            full = MailboxStoreEnumerator.ResolveReadablePath(full);
            if (MacOsSidecar.ShouldSkipPath(full)) continue;
            if (!seen.Add(full)) continue;

            // Stores may be files (mbox) or directories (maildir, packages), so either kind of
            // existing path is accepted.
            if (!File.Exists(full) && !Directory.Exists(full)) continue;
            if (!SelectionFilter.IncludeMailboxStore(options, full)) continue;
            stores.Add(full);
        }

        return stores.Count > 0;
    }

    /// <summary>
    /// EmlxFiles also accepts plain .eml, so a mixed Apple Mail export still loads both; an unknown
    /// kind matches nothing.
    /// </summary>
    private static bool MatchesLooseMailSource(string path, MailSourceKind source)
    {
        var ext = Path.GetExtension(path);
        return source switch
        {
            MailSourceKind.EmlFiles => ext.Equals(".eml", StringComparison.OrdinalIgnoreCase),
            MailSourceKind.EmlxFiles => ext.Equals(".emlx", StringComparison.OrdinalIgnoreCase)
                                        || ext.Equals(".eml", StringComparison.OrdinalIgnoreCase),
            MailSourceKind.MsgFiles => ext.Equals(".msg", StringComparison.OrdinalIgnoreCase),
            MailSourceKind.LooseMailFiles => ext.Equals(".eml", StringComparison.OrdinalIgnoreCase)
                                             || ext.Equals(".emlx", StringComparison.OrdinalIgnoreCase)
                                             || ext.Equals(".msg", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    private static bool IsTgzPath(string path) => TgzHelper.IsTgzPath(path);

    /// <summary>
    /// Gives the subfolder of filePath under root, for mirroring input structure in output.
    /// Example: root "C:\in", file "C:\in\a\b\x.eml" gives "a\b". A file directly in root gives "."
    /// and a file outside root gives "..\…"; both become empty, as does any exception.
    /// </summary>
    public static string RelativeFolderFromPath(string root, string filePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(filePath) ?? string.Empty;
            if (string.IsNullOrEmpty(dir)) return string.Empty;
            var fullRoot = Path.GetFullPath(root);
            var fullDir = Path.GetFullPath(dir);
            // When root is itself a file, its own directory is used as the base, so a picked
            // single file maps to an empty folder.
            if (File.Exists(root)) fullRoot = Path.GetDirectoryName(fullRoot) ?? fullRoot;
            var rel = Path.GetRelativePath(fullRoot, fullDir);
            if (string.IsNullOrEmpty(rel) || rel == "." || rel.StartsWith("..", StringComparison.Ordinal))
                return string.Empty;
            return rel;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Lazy iterator: nothing is opened until enumeration starts, and the PST handle and TGZ temp
    /// folder are released in finally blocks when enumeration ends or the enumerator is disposed
    /// early.
    /// </summary>
    public static IEnumerable<(string SourcePath, string RelativeFolder, MailMessage Message)> LoadMessages(
        string path,
        MailSourceKind source,
        CancellationToken ct,
        JobOptions? options = null,
        PstConversionState? pstState = null,
        string? relativeRoot = null,
        Action<MapiMessage, string, int>? onMapiMessage = null)
    {
        // An explicit relativeRoot wins; otherwise a directory is its own root and a file uses its
        // parent, so a single file gets an empty relative folder.
        var root = relativeRoot ?? (Directory.Exists(path)
            ? path
            : Path.GetDirectoryName(path) ?? path);
        switch (source)
        {
            case MailSourceKind.EmlFiles:
            case MailSourceKind.EmlxFiles:
            case MailSourceKind.MsgFiles:
            case MailSourceKind.LooseMailFiles:
                if (MacOsSidecar.ShouldSkipPath(path)) yield break;
                MailMessage? loose = null;
                try
                {
                    var pathExt = Path.GetExtension(path);
                    // The extension is checked before the source kind, so a .msg file goes through
                    // the MSG loader even under LooseMailFiles, and anything under MsgFiles is
                    // read as MSG.
                    if (pathExt.Equals(".msg", StringComparison.OrdinalIgnoreCase)
                        || source == MailSourceKind.MsgFiles)
                    {
                        // The preview MapiMessage is a separate load used only for the callback,
                        // which always receives index 0 here. Its failures are swallowed so they
                        // cannot stop the MailMessage load below, and it is disposed before that
                        // load.
                        if (onMapiMessage != null)
                        {
                            try
                            {
                                using var mapiPreview = MapiMessage.FromFile(path);
                                onMapiMessage(mapiPreview, RelativeFolderFromPath(root, path), 0);
                            }
                            catch { }
                        }
                        loose = Explorer.MailFileLoader.LoadMsg(path);
                    }
                    else if (pathExt.Equals(".emlx", StringComparison.OrdinalIgnoreCase)
                             || source == MailSourceKind.EmlxFiles)
                        loose = Explorer.MailFileLoader.LoadEmlx(path);
                    else
                        loose = Explorer.MailFileLoader.LoadEml(path);
                }
                catch
                {
                    // An unreadable loose file yields no message instead of throwing, so one bad
                    // file does not abort a batch.
                    loose = null;
                }

                if (loose != null)
                    yield return (path, RelativeFolderFromPath(root, path), loose);
                break;

            case MailSourceKind.TgzArchive:
                // Extraction runs with CancellationToken.None, so cancellation is only observed
                // per extracted mail file inside the loop.
                var tempExtracted = TgzHelper.ExtractToTemp(path, CancellationToken.None);
                try
                {
                    foreach (var mailFile in TgzHelper.FindMailFiles(tempExtracted))
                    {
                        ct.ThrowIfCancellationRequested();
                        // An .mbox / .mbx file in the archive is a mailbox; any other is one message.
                        var ext = Path.GetExtension(mailFile);
                        var kind = ext.Equals(".mbox", StringComparison.OrdinalIgnoreCase) || ext.Equals(".mbx", StringComparison.OrdinalIgnoreCase)
                            ? MailSourceKind.MboxFiles
                            : MailSourceKind.LooseMailFiles;
                        // Recursion passes the temp folder as relativeRoot, so folders inside the
                        // archive come out relative to the archive root, not to the temp location.
                        foreach (var row in LoadMessages(mailFile, kind, ct, options,
                                     pstState, relativeRoot: tempExtracted, onMapiMessage: onMapiMessage))
                        {
                            // Output folders are prefixed with the archive's name without its last
                            // extension. Example: "mail.tgz" with inner folder "Inbox" gives
                            // "mail\Inbox"; "mail.tar.gz" gives the prefix "mail.tar"; an empty
                            // inner folder gives just the prefix.
                            var folder = Path.Combine(Path.GetFileNameWithoutExtension(path), row.RelativeFolder);
                            if (string.IsNullOrEmpty(row.RelativeFolder))
                                folder = Path.GetFileNameWithoutExtension(path);
                            yield return (row.SourcePath, folder, row.Message);
                        }
                    }
                }
                finally
                {
                    // Cleanup failures are ignored so they cannot hide an exception already
                    // leaving the loop.
                    try { Directory.Delete(tempExtracted, recursive: true); } catch { }
                }

                break;

            case MailSourceKind.MboxFiles:
                foreach (var item in EnumerateMboxMessagesStreaming(path, ct, options))
                    yield return item;
                break;

            case MailSourceKind.PstFile:
                // The PST password comes from options and may be null; DisposeOwned in the finally
                // releases the store however enumeration ends.
                var pst = PersonalStorageOpener.OpenRead(path, options?.PstPassword);
                try
                {
                    // The folder count is computed only when the shared state has no positive
                    // total yet, so several loads that share one state count folders once.
                    if (pstState != null && pstState.FolderTotal <= 0)
                        pstState.FolderTotal = PstEstimateHelper.CountFolders(pst, ct);
                    foreach (var item in EnumeratePstMessages(
                                 pst,
                                 pst.RootFolder,
                                 path,
                                 folderId: "root",
                                 folderDisplayPath: string.Empty,
                                 ct,
                                 options,
                                 pstState,
                                 onMapiMessage))
                        yield return item;
                }
                finally
                {
                    PersonalStorageOpener.DisposeOwned(pst);
                }

                break;
        }
    }

    /// <summary>
    /// Enumerates mailbox messages, reading mbox files one message at a time.
    /// </summary>
    private static IEnumerable<(string SourcePath, string RelativeFolder, MailMessage Message)>
        EnumerateMboxMessagesStreaming(string path, CancellationToken ct, JobOptions? options)
    {
        // Handles every mailbox layout in turn: Apple Mail packages and loose eml folders, then
        // maildir roots, then mbox files. A plain mbox is parsed by MboxrdStorageReader first and
        // falls back to the block reader only if that reader delivered no message at all.
        path = MailboxStoreEnumerator.ResolveReadablePath(path);
        var mboxFolder = ResolveThunderbirdOrMboxFolderName(path, options);
        var kind = MailboxDetector.Detect(path);
        if (MailboxDetector.IsUnsupportedProprietary(kind))
            yield break;

        // In this branch the index counts every file, failed or not, so an id like "path#3" always
        // means the fourth file in enumeration order.
        if (kind is MailboxKind.AppleMailPackage or MailboxKind.LooseEmlFolder
            || AppleMailPackageReader.IsEmlxPackage(path)
            || MailboxStoreEnumerator.IsLooseMailFile(path))
        {
            var index = 0;
            foreach (var mailFile in AppleMailPackageReader.EnumerateMailFiles(path))
            {
                ct.ThrowIfCancellationRequested();
                MailMessage? msg = null;
                try
                {
                    if (mailFile.EndsWith(".emlx", StringComparison.OrdinalIgnoreCase)
                        || mailFile.EndsWith(".partial.emlx", StringComparison.OrdinalIgnoreCase)
                        || mailFile.EndsWith(".wdseml", StringComparison.OrdinalIgnoreCase))
                        msg = Explorer.MailFileLoader.LoadEmlx(mailFile);
                    else
                        msg = Explorer.MailFileLoader.LoadEml(mailFile);
                }
                catch
                {
                    msg = null;
                }

                if (msg != null)
                    yield return ($"{path}#{index}", mboxFolder, msg);
                index++;
            }

            yield break;
        }

        if (kind == MailboxKind.MaildirRoot
            || (Directory.Exists(path) && MaildirMailboxReader.IsMaildirRoot(path)))
        {
            foreach (var pair in EnumerateMboxViaBlocksSync(path, mboxFolder, ct))
                yield return pair;
            yield break;
        }

        if (!File.Exists(path)) yield break;

        // anyYielded is what decides the fallback below. delivered counts only successful
        // messages, so mbox ids are consecutive over parsed messages. consecutiveReadErrors resets
        // on each success.
        var anyYielded = false;
        var delivered = 0;
        var consecutiveReadErrors = 0;
        MboxrdStorageReader? reader = null;
        try
        {
            reader = new MboxrdStorageReader(path, doParseMessage: true);

            for (;;)
            {
                ct.ThrowIfCancellationRequested();
                MailMessage? mail = null;
                try
                {
                    mail = reader.ReadNextMessage();
                }
                catch
                {
                    consecutiveReadErrors++;
                    // After 32 failures in a row without a good message the reader stops; for
                    // example 31 failures then one success resets the count to 0 and reading goes
                    // on.
                    if (consecutiveReadErrors >= 32)
                        break;
                    continue;
                }

                if (mail == null)
                    break;
                consecutiveReadErrors = 0;
                anyYielded = true;
                yield return ($"{path}#{delivered}", mboxFolder, mail);
                delivered++;
            }
        }
        finally
        {
            try { reader?.Dispose(); } catch { }
        }

        // If the rd reader produced any message its result is final, even when it stopped early on
        // errors; the block reader is tried only when it produced none.
        if (anyYielded)
            yield break;

        foreach (var pair in EnumerateMboxViaBlocksSync(path, mboxFolder, ct))
            yield return pair;
    }

    /// <summary>
    /// Thunderbird mailbox folder name shown in UI and <c>MailFolderDisplayNames</c>.
    /// Must match <see cref="MailboxStoreEnumerator"/> paths like "inbox\inbox".
    /// </summary>
    private static string ResolveThunderbirdOrMboxFolderName(string storePath, JobOptions? options)
    {
        // Trailing separators are trimmed first so a package folder "Inbox.mbox\" still yields the
        // leaf "Inbox"; an empty leaf becomes "mailbox".
        var leaf = Path.GetFileNameWithoutExtension(storePath.TrimEnd('\\', '/'));
        if (string.IsNullOrWhiteSpace(leaf)) leaf = "mailbox";

        var selected = options?.SelectedFolderNamePaths;
        if (selected is { Count: > 0 })
        {
            foreach (var candidate in options!.SelectedFolderNamePaths!)
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                // Selected paths are normalized to backslashes with no outer separators. For
                // example "Work/Inbox/" becomes "Work\Inbox", whose leaf "Inbox" matches a store
                // named "Inbox.mbox".
                var normalized = candidate.Replace('/', '\\').Trim('\\');
                var candidateLeaf = Path.GetFileName(normalized);
                if (candidateLeaf.Equals(leaf, StringComparison.OrdinalIgnoreCase)
                    || candidateLeaf.Equals(leaf + ".mbox", StringComparison.OrdinalIgnoreCase)
                    || candidateLeaf.Equals(leaf + ".mbx", StringComparison.OrdinalIgnoreCase)
                    || normalized.Equals(leaf, StringComparison.OrdinalIgnoreCase)
                    || normalized.EndsWith("\\" + leaf, StringComparison.OrdinalIgnoreCase))
                    return normalized;
            }

            // With a single selection that matched nothing, that selection is used anyway, so a
            // one-folder export always lands in the folder the user picked.
            if (options.SelectedFolderNamePaths.Count == 1)
            {
                var only = options.SelectedFolderNamePaths[0].Replace('/', '\\').Trim('\\');
                if (!string.IsNullOrWhiteSpace(only)) return only;
            }
        }

        try
        {
            var full = Path.GetFullPath(storePath);
            var segments = full.Split(new[] { '\\', '/' },
                StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < segments.Length; i++)
            {
                // The first "ImapMail" or "Mail" segment wins. Example: "...\Mail\Local
                // Folders\Inbox" gives "Local Folders\Inbox". If that segment is last in the path,
                // the leaf is used.
                if (segments[i].Equals("ImapMail", StringComparison.OrdinalIgnoreCase)
                    || segments[i].Equals("Mail", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= segments.Length) break;
                    return string.Join("\\", segments.Skip(i + 1));
                }
            }
        }
        catch
        {
        }

        return leaf;
    }

    /// <summary>
    /// Maildir / mboxo folders: read via block files and yield synchronously.
    /// </summary>
    private static IEnumerable<(string SourcePath, string RelativeFolder, MailMessage Message)>
        EnumerateMboxViaBlocksSync(string path, string mboxFolder, CancellationToken ct)
    {
        var queue = new Queue<(string SourcePath, string RelativeFolder, MailMessage Message)>();
        Exception? fault = null;
        try
        {
            MailboxReadPipeline.ReadEmailBlocks(
                path,
                block =>
                {
                    // Returning false asks the block reader to stop, so cancellation here ends
                    // with a partial queue rather than an exception from this method.
                    if (ct.IsCancellationRequested) return false;
                    var msg = MboxBlockLoader.TryLoad(block);
                    // A block that does not parse is skipped by returning true, which lets reading
                    // go on with the next block.
                    if (msg == null) return true;
                    // The id uses the block's offset as it is (past 2 GiB too), not a running count.
                    var index = block.Offset;
                    queue.Enqueue(($"{path}#{index}", mboxFolder, msg));
                    return true;
                });
        }
        catch (Exception ex)
        {
            fault = ex;
        }

        while (queue.Count > 0)
            yield return queue.Dequeue();

        if (fault != null)
            throw fault;
    }

    /// <summary>
    /// Walks a PST folder tree depth-first: the folder's own messages first, then each subfolder in
    /// order. Folder ids are built from positions, for example "root/0/2" for the third subfolder
    /// of the first top-level folder. Display paths join folder names with the platform separator.
    /// </summary>
    private static IEnumerable<(string SourcePath, string RelativeFolder, MailMessage Message)>
        EnumeratePstMessages(
            PersonalStorage pst,
            FolderInfo folder,
            string pstPath,
            string folderId,
            string folderDisplayPath,
            CancellationToken ct,
            JobOptions? options,
            PstConversionState? pstState = null,
            Action<MapiMessage, string, int>? onMapiMessage = null)
    {
        ct.ThrowIfCancellationRequested();
        pstState?.EnterFolder(folder.DisplayName);
        MessageInfoCollection? messages = null;
        try
        {
            // A folder whose contents cannot be read still has its subfolders walked below.
            messages = folder.GetContents();
        }
        catch
        {
            messages = null;
        }

        if (messages != null)
        {
            var localIndex = 0;
            foreach (var info in PstCorruptPageGuard.SafeEnumerate(messages, false))
            {
                ct.ThrowIfCancellationRequested();
                // The message id is the PST path plus the entry id string; SelectionFilter checks
                // it before extraction, so messages that are filtered out are never extracted.
                var id = pstPath + ":" + info.EntryIdString;
                if (!SelectionFilter.IncludePstMessage(options, id, folderId, folderDisplayPath))
                    continue;

                MailMessage? mail = null;
                MapiMessage? extracted = null;
                try
                {
                    extracted = pst.ExtractMessage(info);
                    // localIndex counts extracted messages that passed the filter and starts at 1
                    // for the first, unlike the 0 used for a previewed .msg file.
                    localIndex++;
                    try { onMapiMessage?.Invoke(extracted, folderDisplayPath, localIndex); } catch { }
                    mail = extracted.ToMailMessage(MailInternational.PstToMailOptions());
                }
                catch { mail = null; }
                finally
                {
                    // The MapiMessage is disposed once it has been converted, whether conversion
                    // worked or not; only the converted MailMessage is yielded.
                    extracted?.Dispose();
                }

                if (mail != null)
                    yield return (id, folderDisplayPath, mail);
            }
        }

        FolderInfoCollection? subFolders = null;
        try
        {
            subFolders = folder.GetSubFolders();
        }
        catch
        {
            subFolders = null;
        }

        if (subFolders == null) yield break;

        var idx = 0;
        foreach (var sub in PstCorruptPageGuard.SafeEnumerate(subFolders))
        {
            // idx counts only the subfolders that SafeEnumerate delivers, so ids stay dense even
            // when a folder is skipped.
            var subFolderId = folderId + "/" + idx;
            var subDisplay = string.IsNullOrEmpty(folderDisplayPath)
                ? sub.DisplayName
                : folderDisplayPath + Path.DirectorySeparatorChar + sub.DisplayName;
            foreach (var o in EnumeratePstMessages(
                         pst,
                         sub,
                         pstPath,
                         subFolderId,
                         subDisplay,
                         ct,
                         options,
                         pstState,
                         onMapiMessage))
                yield return o;
            idx++;
        }
    }

    /// <summary>
    /// The PST path needs an open store, the Pst target and a target folder. The mbox path needs an
    /// open writer and the Mbox target. Any other case falls back to a one-off MailOutputSession
    /// that writes a single file into outputDir.
    /// </summary>
    public static void WriteMessage(
        MailMessage message,
        MailTargetKind target,
        string outputDir,
        string baseName,
        int index,
        PersonalStorage? pst,
        FolderInfo? pstInbox,
        MboxrdStorageWriter? mboxWriter)
    {
        if (pst != null && target == MailTargetKind.Pst && pstInbox != null)
        {
            Directory.CreateDirectory(outputDir);
            // Messages are prepared for Unicode before both the PST and mbox writes, so both
            // stores get the same text handling.
            MailInternational.PrepareForUnicodeWrite(message);
            using var mapi = MapiMessage.FromMailMessage(message, MailInternational.ToMapiUnicodeOptions());
            pstInbox.AddMessage(mapi);
            return;
        }

        if (mboxWriter != null && target == MailTargetKind.Mbox)
        {
            MailInternational.PrepareForUnicodeWrite(message);
            mboxWriter.WriteMessage(message);
            return;
        }

        // The fallback names files by subject with the given index and writes them flat into
        // outputDir, whatever options the caller's job uses.
        var opts = new JobOptions { NamingConvention = "subject_inc", PreserveFolderStructure = false };
        using var session = new MailOutputSession(outputDir, target, opts);
        session.Write(message, null, index);
    }

    /// <summary>
    /// Replaces every invalid file-name character with '_', caps the name at 80 characters and
    /// trims trailing dots and spaces. If the 80th character is a high surrogate the cut moves back
    /// to 79, so no half surrogate pair is left at the end.
    /// </summary>
    public static string Sanitize(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        if (name.Length > 80)
        {
            var cut = 80;
            if (cut > 0 && char.IsHighSurrogate(name[cut - 1])) cut--;
            name = name[..cut];
        }
        return name.Trim().TrimEnd('.', ' ');
    }
}
