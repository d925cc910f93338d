using System.Security.Cryptography;
using System.Text;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Mbox;
using Aspose.Email.Storage.Pst;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// The one writer behind every mail target. Containers (PST, MBOX, TGZ) are named when the session
/// or BeginNewContainer starts them and created on the first message, so a run that writes
/// nothing leaves no empty store behind. File targets write one file per message under the
/// output folder. Options are read on every Write, because a converter may change
/// PreserveFolderStructure while it runs.
/// </summary>
public sealed class MailOutputSession : IMailDestinationWriter
{
    private const string DefaultContainerLabel = "AlleLix_Export";
    // Messages that come with no folder land here in a PST, as Outlook shows the root poorly.
    private const string DefaultPstFolder = "Inbox";

    private readonly string _outputDir;
    private readonly JobOptions _options;
    private readonly HashSet<string> _seenMessages = new(StringComparer.Ordinal);
    // Files written by this session are never overwritten or skipped by later messages of the
    // same run, whatever fileConflictMode says about files found on disk.
    private readonly HashSet<string> _ownFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _containerByFolder = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PersonalStorage> _openPsts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FolderInfo> _pstFolders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MboxrdStorageWriter> _openMboxes = new(StringComparer.OrdinalIgnoreCase);
    // Every PST this session created, in order; the size split runs over all of them.
    private readonly List<string> _pstPaths = new();
    private string? _stageDir;
    private string? _containerPath;

    public MailOutputSession(string outputDir, MailTargetKind target, JobOptions options)
    {
        _outputDir = outputDir;
        Target = target;
        _options = options;
        Directory.CreateDirectory(_outputDir);
        // TGZ output is staged as EML files in a temp tree and packed once at the end.
        if (target == MailTargetKind.Tgz)
        {
            _stageDir = Path.Combine(Path.GetTempPath(), $"wc_tgzout_{Guid.NewGuid():N}");
            Directory.CreateDirectory(_stageDir);
        }

        StartContainer(DefaultContainerLabel);
    }

    public MailTargetKind Target { get; }

    /// <summary>
    /// The single store or archive being written, or the output folder when the target writes
    /// one file per message or one mbox per folder.
    /// </summary>
    public string PrimaryOutputPath { get; private set; } = "";

    private bool PstPerFolder => IsPerFolder(_options.ContainerSplitMode);
    private bool MboxPerFolder => IsPerFolder(_options.MboxMode) || IsPerFolder(_options.ContainerSplitMode);

    /// <summary>
    /// Closes the current PST or MBOX and names the next one after label (e.g. one store per
    /// source database). Other targets have no container, so the call changes nothing for them.
    /// </summary>
    public void BeginNewContainer(string label)
    {
        if (Target is not (MailTargetKind.Pst or MailTargetKind.Mbox))
            return;
        CloseContainers();
        _containerByFolder.Clear();
        StartContainer(string.IsNullOrWhiteSpace(label) ? DefaultContainerLabel : label);
    }

    /// <summary>
    /// Writes one message under relativeFolder. Returns Skipped for a duplicate (removeDuplicates)
    /// or an existing file under fileConflictMode "skip"; a failed write throws, so callers apply
    /// their invalid-message policy to it.
    /// </summary>
    public MessageWriteOutcome Write(MailMessage message, string? relativeFolder, int index)
    {
        var rel = EffectiveFolder(relativeFolder);
        // Kept folders are made before the duplicate check, so a folder whose messages were all
        // duplicates still shows up when empty folders are wanted.
        if (!_options.IgnoreEmptyFolders)
            EnsureFolder(rel);
        if (_options.RemoveDuplicates && !_seenMessages.Add(DuplicateKey(message)))
            return MessageWriteOutcome.Skipped;

        switch (Target)
        {
            case MailTargetKind.Pst:
                MailInternational.PrepareForUnicodeWrite(message);
                using (var mapi = MapiMessage.FromMailMessage(message, MailInternational.ToMapiUnicodeOptions()))
                    PstFolder(rel).AddMessage(mapi);
                return MessageWriteOutcome.Written;
            case MailTargetKind.Mbox:
                MailInternational.PrepareForUnicodeWrite(message);
                MboxWriter(rel).WriteMessage(message);
                return MessageWriteOutcome.Written;
            case MailTargetKind.ExtractOnly:
                // Extraction writes only side exports (attachments, calendars, contacts,
                // addresses), which the converter's SideExportSession does for every message.
                return MessageWriteOutcome.Written;
        }

        var dir = Path.Combine(_stageDir ?? _outputDir, rel);
        Directory.CreateDirectory(dir);
        var path = ResolveFilePath(dir, OutputNaming.BuildBaseName(message, index, _options, true), FileExtension());
        if (path == null)
            return MessageWriteOutcome.Skipped;
        try
        {
            WriteFile(message, path);
        }
        catch
        {
            // A half-written file would look like a converted message on the next run.
            try { File.Delete(path); } catch { }
            throw;
        }

        _ownFiles.Add(path);
        return MessageWriteOutcome.Written;
    }

    /// <summary>Packs the staged TGZ tree into the archive; null for other targets or when nothing was written.</summary>
    public string? FinalizeTgzIfNeeded()
    {
        if (Target != MailTargetKind.Tgz || _stageDir == null || _containerPath == null)
            return null;
        var stage = _stageDir;
        _stageDir = null;
        try
        {
            if (!Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories).Any())
                return null;
            if (File.Exists(_containerPath))
                File.Delete(_containerPath);
            TgzHelper.CreateFromDirectory(stage, _containerPath);
            return _containerPath;
        }
        finally
        {
            try { Directory.Delete(stage, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Every caller calls this last, when writing has ended, so all containers are closed here
    /// (the split must read a closed PST). Each PST over the pstSplitSizeMb limit is split into
    /// numbered parts; returns the folder holding the parts, or null when nothing was split.
    /// </summary>
    public string? FinalizePstSizeSplit(Action<string>? log = null)
    {
        CloseContainers();
        if (Target != MailTargetKind.Pst)
            return null;
        string? result = null;
        foreach (var pst in _pstPaths)
        {
            var parts = PstSizeSplitter.SplitIfNeeded(pst, _options, log);
            if (parts.Count > 0)
                result = Path.GetDirectoryName(parts[0]);
        }

        return result;
    }

    public void Dispose()
    {
        CloseContainers();
        if (_stageDir != null)
        {
            try { Directory.Delete(_stageDir, recursive: true); } catch { }
            _stageDir = null;
        }
    }

    private void StartContainer(string label)
    {
        var ext = Target switch
        {
            MailTargetKind.Pst => ".pst",
            MailTargetKind.Mbox => ".mbox",
            MailTargetKind.Tgz => ".tgz",
            _ => null
        };
        if (ext == null)
        {
            PrimaryOutputPath = _outputDir;
            return;
        }

        _containerPath = ResolveContainerPath(Path.Combine(_outputDir, OutputNaming.SanitizeFolderSegment(label) + ext));
        PrimaryOutputPath = (Target == MailTargetKind.Pst && PstPerFolder) || (Target == MailTargetKind.Mbox && MboxPerFolder)
            ? _outputDir
            : _containerPath;
    }

    /// <summary>
    /// The message's folder below the output: its source folder when preserveFolderStructure is
    /// on, under outputFolderPrefix when one is set, made safe as a path.
    /// </summary>
    private string EffectiveFolder(string? relativeFolder)
    {
        var rel = _options.PreserveFolderStructure ? relativeFolder ?? "" : "";
        return OutputNaming.NormalizeRelativeFolder(OutputNaming.PrefixedRelativeFolder(_options.OutputFolderPrefix, rel));
    }

    private void EnsureFolder(string rel)
    {
        if (Target == MailTargetKind.Pst)
            PstFolder(rel);
        else if (Target is not (MailTargetKind.Mbox or MailTargetKind.ExtractOnly))
            Directory.CreateDirectory(Path.Combine(_stageDir ?? _outputDir, rel));
    }

    /// <summary>
    /// Store for the folder: the current one, or with containerSplitMode per folder one store per
    /// folder named after its path ("Inbox/Work" gives Inbox_Work.pst).
    /// </summary>
    private string PstPathFor(string rel)
    {
        if (!PstPerFolder || rel.Length == 0)
            return _containerPath!;
        if (!_containerByFolder.TryGetValue(rel, out var path))
        {
            var name = OutputNaming.SanitizeFolderSegment(rel.Replace(Path.DirectorySeparatorChar, '_'));
            path = ResolveContainerPath(Path.Combine(_outputDir, name + ".pst"));
            _containerByFolder[rel] = path;
        }

        return path;
    }

    private FolderInfo PstFolder(string rel)
    {
        var pstPath = PstPathFor(rel);
        // A per-folder store holds its messages in one folder named after the source folder.
        var inner = PstPerFolder && rel.Length > 0 ? Path.GetFileName(rel) : rel;
        if (inner.Length == 0)
            inner = DefaultPstFolder;
        var key = pstPath + "|" + inner;
        if (_pstFolders.TryGetValue(key, out var cached))
            return cached;

        if (!_openPsts.TryGetValue(pstPath, out var pst))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pstPath)!);
            if (_pstPaths.Contains(pstPath))
            {
                // Written earlier in this run and closed since: add to it.
                pst = PersonalStorage.FromFile(pstPath);
            }
            else
            {
                // Only a store left from an earlier run can be here (overwrite mode kept its name).
                if (File.Exists(pstPath))
                    File.Delete(pstPath);
                pst = PersonalStorage.Create(pstPath, FileFormatVersion.Unicode);
                _pstPaths.Add(pstPath);
                _ownFiles.Add(pstPath);
            }

            _openPsts[pstPath] = pst;
        }

        var folder = pst.RootFolder;
        foreach (var segment in inner.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            folder = folder.GetSubFolder(segment) ?? folder.AddSubFolder(segment);
        _pstFolders[key] = folder;
        return folder;
    }

    /// <summary>
    /// Mbox for the folder: the single container, or with mboxMode per folder one file per folder
    /// at its path ("Inbox/Work" gives Inbox/Work.mbox); messages without a folder use the
    /// container name.
    /// </summary>
    private MboxrdStorageWriter MboxWriter(string rel)
    {
        var path = _containerPath!;
        if (MboxPerFolder && rel.Length > 0)
        {
            if (!_containerByFolder.TryGetValue(rel, out var folderPath))
            {
                folderPath = ResolveContainerPath(Path.Combine(_outputDir, rel) + ".mbox");
                _containerByFolder[rel] = folderPath;
            }

            path = folderPath;
        }

        if (!_openMboxes.TryGetValue(path, out var writer))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A file of this run closed by BeginNewContainer is continued, never truncated.
            writer = new MboxrdStorageWriter(path, append: _ownFiles.Contains(path));
            _openMboxes[path] = writer;
            _ownFiles.Add(path);
        }

        return writer;
    }

    private void CloseContainers()
    {
        foreach (var pst in _openPsts.Values)
        {
            try { pst.Dispose(); } catch { }
        }

        foreach (var mbox in _openMboxes.Values)
        {
            try { mbox.Dispose(); } catch { }
        }

        _openPsts.Clear();
        _pstFolders.Clear();
        _openMboxes.Clear();
    }

    private string FileExtension() => Target switch
    {
        MailTargetKind.Emlx => ".emlx",
        MailTargetKind.Msg => ".msg",
        MailTargetKind.Html => ".html",
        MailTargetKind.Mhtml => ".mhtml",
        MailTargetKind.PdfAsHtml => ".pdf",
        _ => ".eml"
    };

    private void WriteFile(MailMessage message, string path)
    {
        // HTML, MHTML and PDF carry no attachments, so with saveAttachments they go to a folder
        // named after the output file.
        var attachmentsDir = Path.Combine(Path.GetDirectoryName(path)!,
            Path.GetFileNameWithoutExtension(path) + "_attachments");
        switch (Target)
        {
            case MailTargetKind.Emlx:
                message.Save(path, SaveOptions.DefaultEmlx);
                break;
            case MailTargetKind.Msg:
                // An Outlook item file has the same Unicode / ANSI choice as the store it comes
                // from, so unicodePst picks it here too.
                MailInternational.PrepareForUnicodeWrite(message);
                message.Save(path, _options.UnicodePst ? SaveOptions.DefaultMsgUnicode : SaveOptions.DefaultMsg);
                break;
            case MailTargetKind.Html:
                HtmlPdfRenderer.WriteHtml(message, path, _options.PdfIncludeHeader, attachmentsDir, _options.SaveAttachments);
                break;
            case MailTargetKind.PdfAsHtml:
                HtmlPdfRenderer.WritePdf(message, path, _options.PdfIncludeHeader, attachmentsDir, _options.SaveAttachments);
                break;
            case MailTargetKind.Mhtml:
                message.Save(path, SaveOptions.DefaultMhtml);
                if (_options.SaveAttachments)
                    SaveAttachmentFiles(message, attachmentsDir);
                break;
            default:
                message.Save(path, SaveOptions.DefaultEml);
                break;
        }
    }

    private static void SaveAttachmentFiles(MailMessage message, string dir)
    {
        var index = 0;
        foreach (var att in message.Attachments)
        {
            index++;
            if (!SideExportSession.IsSavableFileAttachment(att))
                continue;
            Directory.CreateDirectory(dir);
            var name = string.IsNullOrWhiteSpace(att.Name) ? $"attachment_{index}" : OutputNaming.SanitizeFolderSegment(att.Name);
            att.Save(UniquePath(dir, Path.GetFileNameWithoutExtension(name), Path.GetExtension(name)));
        }
    }

    /// <summary>
    /// fileConflictMode for one message file: "overwrite" replaces a file found on disk, "skip"
    /// leaves it and skips the message (null), anything else ("rename", the default) adds _1,
    /// _2, ... until the name is free.
    /// </summary>
    private string? ResolveFilePath(string dir, string baseName, string ext)
    {
        var path = Path.Combine(dir, baseName + ext);
        if (!File.Exists(path))
            return path;
        // A file this run wrote is never replaced or a reason to skip: the next message gets a
        // free name.
        if (!_ownFiles.Contains(path))
        {
            var mode = (_options.FileConflictMode ?? "rename").Trim().ToLowerInvariant();
            if (mode == "overwrite")
                return path;
            if (mode == "skip")
                return null;
        }

        return UniquePath(dir, baseName, ext);
    }

    /// <summary>A store or archive named at start: "overwrite" reuses the name, any other mode picks a free one.</summary>
    private string ResolveContainerPath(string path)
    {
        var mode = (_options.FileConflictMode ?? "rename").Trim().ToLowerInvariant();
        if (!File.Exists(path) || (mode == "overwrite" && !_ownFiles.Contains(path)))
            return path;
        return UniquePath(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path), Path.GetExtension(path));
    }

    private static string UniquePath(string dir, string baseName, string ext)
    {
        var path = Path.Combine(dir, baseName + ext);
        for (var n = 1; File.Exists(path); n++)
            path = Path.Combine(dir, $"{baseName}_{n}{ext}");
        return path;
    }

    /// <summary>
    /// The Message-ID identifies a message; without one, subject, sender, date and body together
    /// do, so copies of the same mail from two folders count once.
    /// </summary>
    private static string DuplicateKey(MailMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.MessageId))
            return "id:" + message.MessageId.Trim();
        var text = $"{message.Subject}\n{message.From?.Address}\n{message.Date.Ticks}\n{message.Body}\n{message.HtmlBody}";
        return "h:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    private static bool IsPerFolder(string? mode) =>
        string.Equals(mode?.Trim(), "perFolder", StringComparison.OrdinalIgnoreCase);
}
