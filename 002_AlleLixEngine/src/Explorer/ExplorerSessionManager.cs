/*
 * Keeps a process-wide registry of open explorer sessions, each an ISourceAdapter stored under its
 * own SessionId. Open turns a kind string and path into an adapter, while OpenTgz builds an
 * archive adapter directly with cancellation and progress. Get and Close look sessions up by id.
 * Opening a Notes database first closes every other Notes session, so at most one stays open
 * through Open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlleLix.Engine.Explorer
{
    /// <summary>Open/close explorer sessions by sourceKind.</summary>
    public sealed class ExplorerSessionManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the single instance once, even when first
        /// accessed from several threads.
        /// </summary>
        private static readonly Lazy<ExplorerSessionManager> Lazy = new Lazy<ExplorerSessionManager>(() => new ExplorerSessionManager());

        public static ExplorerSessionManager Instance => Lazy.Value;

        private readonly ConcurrentDictionary<string, ISourceAdapter> _sessions =
            new ConcurrentDictionary<string, ISourceAdapter>(StringComparer.Ordinal);

        /// <summary>
        /// Passwords and the Notes id path reach only the adapters that take them, and recursive
        /// and selectedPaths are used only by the eml, emlx and msg adapters.
        /// </summary>
        public ISourceAdapter Open(string sourceKind, string path, bool recursive = true,
            string? notesIdPath = null, string? notesIdPassword = null, string? pstPassword = null, IReadOnlyList<string>? selectedPaths = null)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("path is required");

            var kind = ParseKind(sourceKind, path);

            // Release stale Notes session locks before opening another NSF.
            if (kind == ExplorerSourceKind.NsfFile && CloseAllNsf() > 0)
            {
                // This runs only when a Notes session was actually closed: it pauses briefly, then
                // forces a collection and runs finalizers before the new adapter opens.
                System.Threading.Thread.Sleep(250);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            ISourceAdapter adapter = kind switch
            {
                ExplorerSourceKind.PstFile or ExplorerSourceKind.OstFile =>
                    new PstOstAdapter(kind, path, pstPassword),
                ExplorerSourceKind.EmlFiles =>
                    new FileMailAdapter(ExplorerSourceKind.EmlFiles, Converters.Core.MailSourceKind.EmlFiles, path, recursive, selectedPaths),
                ExplorerSourceKind.EmlxFiles =>
                    new FileMailAdapter(ExplorerSourceKind.EmlxFiles, Converters.Core.MailSourceKind.EmlxFiles, path, recursive, selectedPaths),
                ExplorerSourceKind.MsgFiles =>
                    new FileMailAdapter(ExplorerSourceKind.MsgFiles, Converters.Core.MailSourceKind.MsgFiles, path, recursive, selectedPaths),
                ExplorerSourceKind.MboxFiles =>
                    new MboxAdapter(path),
                ExplorerSourceKind.TgzArchive =>
                    new TgzAdapter(path),
                ExplorerSourceKind.NsfFile =>
                    new NsfAdapter(path, notesIdPath, notesIdPassword),
                _ => throw new InvalidOperationException($"Unsupported explorer sourceKind: {sourceKind}")
            };

            // The adapter is registered only after its constructor succeeds, so a failed open
            // leaves no entry.
            _sessions[adapter.SessionId] = adapter;
            return adapter;
        }

        /// <summary>
        /// This skips ParseKind and the Notes cleanup, and passes the token and progress callback
        /// straight to the archive adapter.
        /// </summary>
        public ISourceAdapter OpenTgz(string path, System.Threading.CancellationToken cancellationToken, Action<int, int?>? extractProgress = null)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("path is required");
            var adapter = new TgzAdapter(path, cancellationToken, extractProgress);
            _sessions[adapter.SessionId] = adapter;
            return adapter;
        }

        public ISourceAdapter Get(string sessionId)
        {
            // Unknown or already-closed ids throw rather than returning null.
            if (!_sessions.TryGetValue(sessionId, out var adapter))
                throw new InvalidOperationException("Unknown explorer session: " + sessionId);
            return adapter;
        }

        public bool Close(string sessionId)
        {
            // TryRemove lets only one caller win for an id, so concurrent Close calls dispose an
            // adapter at most once and the others get false.
            if (!_sessions.TryRemove(sessionId, out var adapter)) return false;
            adapter.Dispose();
            return true;
        }

        public void CloseAll()
        {
            // Keys are copied first so Close can remove entries during the loop.
            foreach (var id in _sessions.Keys.ToArray()) Close(id);
        }

        public int CloseAllNsf()
        {
            var n = 0;
            // The count includes only sessions this call removed, not ones another thread closed
            // first.
            foreach (var pair in _sessions.ToArray())
            {
                if (pair.Value.Kind == ExplorerSourceKind.NsfFile && Close(pair.Key)) n++;
            }
            return n;
        }

        private static ExplorerSourceKind ParseKind(string sourceKind, string path)
        {
            // Kinds are matched trimmed and case-insensitively, and a null or blank kind is
            // inferred from the path's extension.
            var s = (sourceKind ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(s))
            {
                var ext = Path.GetExtension(path);
                if (ext.Equals(".pst", StringComparison.OrdinalIgnoreCase)) return ExplorerSourceKind.PstFile;
                if (ext.Equals(".ost", StringComparison.OrdinalIgnoreCase)) return ExplorerSourceKind.OstFile;
                if (ext.Equals(".mbox", StringComparison.OrdinalIgnoreCase)) return ExplorerSourceKind.MboxFiles;
                if (ext.Equals(".mbx", StringComparison.OrdinalIgnoreCase)) return ExplorerSourceKind.MboxFiles;
                if (ext.Equals(".emlx", StringComparison.OrdinalIgnoreCase)) return ExplorerSourceKind.EmlxFiles;
                if (ext.Equals(".msg", StringComparison.OrdinalIgnoreCase)) return ExplorerSourceKind.MsgFiles;
                if (ext.Equals(".nsf", StringComparison.OrdinalIgnoreCase)) return ExplorerSourceKind.NsfFile;
                // Archive detection comes after the plain extensions, and any other path, such as
                // a folder or a .eml file, falls back to EmlFiles.
                if (Converters.Core.TgzHelper.IsTgzPath(path)) return ExplorerSourceKind.TgzArchive;
                return ExplorerSourceKind.EmlFiles;
            }
            // Even with an explicit kind, a .ost or .pst extension wins, so kind "eml" with path
            // "box.pst" yields PstFile.
            var ext2 = Path.GetExtension(path ?? "");
            if (ext2.Equals(".ost", StringComparison.OrdinalIgnoreCase)) return ExplorerSourceKind.OstFile;
            if (ext2.Equals(".pst", StringComparison.OrdinalIgnoreCase)) return ExplorerSourceKind.PstFile;

            // Unrecognized kinds throw, quoting the kind as the caller passed it.
            return s switch
            {
                "eml" or "emlfiles" or "eml_files" => ExplorerSourceKind.EmlFiles,
                "emlx" or "emlxfiles" => ExplorerSourceKind.EmlxFiles,
                "msg" or "msgfiles" => ExplorerSourceKind.MsgFiles,
                "mbx" or "mbox" or "mboxfiles" or "thunderbird" => ExplorerSourceKind.MboxFiles,
                "tgz" or "targz" or "tar.gz" or "tgzarchive" => ExplorerSourceKind.TgzArchive,
                "nsf" or "nsffile" or "notes" or "domino" or "lotus" => ExplorerSourceKind.NsfFile,
                "pst" or "pstfile" => ExplorerSourceKind.PstFile,
                "ost" or "ostfile" => ExplorerSourceKind.OstFile,
                _ => throw new InvalidOperationException("Unknown sourceKind: " + sourceKind)
            };
        }
    }
}
