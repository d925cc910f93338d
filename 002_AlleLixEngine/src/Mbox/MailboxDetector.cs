/*
 * Classifies a path as a MailboxKind and wraps the result in a MailboxAnalysis. Directories are
 * classified by structure through the store checks. Files are classified by extension, by sibling
 * .msf files, and by a 16 KB head probe that is scored for From separators and mailbox headers.
 * Analyze maps each kind to fixed confidence, reason and reader strings, adds an exact count for
 * folder-style kinds and an encoding hint, and leaves Recovered, Skipped and Complete for callers
 * to update while reading. MailboxQuickCounter gives a cheap message count by scanning the first 2
 * MB and extrapolating.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Security.Cryptography;
using AlleLix.Engine.Mbox;

namespace AlleLix.Engine.Mbox;
/// <summary>
/// Analysis result: detection fields are init-only, while the recovery counters and Complete are
/// updated by readers after construction.
/// </summary>
internal sealed class MailboxAnalysis
{
public MailboxKind Kind { get; init; } = MailboxKind.Unknown;
public int Confidence { get; init; }
public string Reason { get; init; } = "";
public string Reader { get; init; } = "";
public string? EncodingHint { get; init; }
public string DisplayName => MailboxDetector.Describe(Kind);
public bool IsUnsupported => MailboxDetector.IsUnsupportedProprietary(Kind);
public string? UnsupportedMessage => MailboxDetector.UnsupportedUserMessage(Kind);
public int? ExactMessageCount { get; init; }
public int Recovered { get; set; }
public int Skipped { get; set; }
/// <summary>
/// Any skipped message marks the mailbox damaged, whatever Recovered is.
/// </summary>
public bool Damaged => Skipped > 0;
public bool Complete { get; set; }
/// <summary>
/// Precedence is unsupported, then damaged, then complete: Skipped = 2 with Complete = true still
/// gives "Damaged (partial recovery)".
/// </summary>
public string StatusLabel
{
get
{
if (IsUnsupported) return "Unsupported";
if (Damaged) return "Damaged (partial recovery)";
return Complete ? "OK" : "Opening…";
}
}
}

internal static class MailboxDetector
{
    /// <summary>
    /// Size of the head probe used both for file classification and for the encoding hint.
    /// </summary>
    private const int ProbeBytes = 16 * 1024;

    public static MailboxKind Detect(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return MailboxKind.Unknown;
        // Any I/O or access failure during classification yields Unknown rather than an exception.
        try
        {
            if (Directory.Exists(path))
                return DetectDirectory(path);
            if (!File.Exists(path)) return MailboxKind.Unknown;
            return DetectFile(path);
        }
        catch { return MailboxKind.Unknown; }
    }

    public static MailboxAnalysis Analyze(string path)
    {
        var kind = Detect(path);
        // These defaults stand for Unknown: confidence 0, reader "None" and no exact count.
        var confidence = 0;
        var reason = "No recognized mailbox structure or signature";
        var reader = "None";
        int? exact = null;

        switch (kind)
        {
            case MailboxKind.AppleMailPackage:
                confidence = 100;
                reason = "Apple .mbox package contains Messages/*.emlx or package EMLX files";
                reader = "Apple EMLX";
                // An exact count is computed only for the folder-style kinds (Apple, loose EML and
                // Maildir); file mailboxes keep ExactMessageCount null.
                exact = AppleMailPackageReader.CountMessages(path);
                break;
            case MailboxKind.LooseEmlFolder:
                confidence = 97;
                reason = File.Exists(path)
                    ? "Standalone EML/EMLX file"
                    : "Folder of exported .eml / .emlx files";
                reader = "EML/EMLX";
                exact = AppleMailPackageReader.CountMessages(path);
                break;
            case MailboxKind.MaildirRoot:
                confidence = 100;
                reason = "Maildir cur + new directories found (tmp ignored)";
                reader = "Maildir";
                exact = MaildirMailboxReader.CountMessageFiles(path);
                break;
            case MailboxKind.Thunderbird:
                confidence = 99;
                reason = Directory.Exists(path)
                    ? "Thunderbird mailbox files with matching .msf indexes found"
                    : File.Exists(path + ".msf")
                        ? $"{Path.GetFileName(path)} + {Path.GetFileName(path)}.msf found"
                        : "Mozilla headers and RFC MBOX separators found";
                reader = "Aspose MBOX";
                break;
            case MailboxKind.StandardMbox:
                // Example: "Inbox.mbox" scores 98, while a separator-matching file with an
                // unrecognized extension scores 94.
                confidence = MailboxStoreEnumerator.HasKnownMailboxExtension(path) ? 98 : 94;
                reason = "RFC MBOX From separators / mailbox headers found";
                reader = "Aspose MBOX";
                break;
            case MailboxKind.EudoraMbx:
                confidence = 90;
                reason = "Text .mbx with Eudora/RFC MBOX structure";
                reader = "Aspose MBOX";
                break;
            case MailboxKind.PegasusMbx:
                confidence = 88;
                reason = "Binary-heavy Pegasus-style MBX signature";
                reader = "Unsupported";
                break;
            case MailboxKind.OutlookExpressMbx:
                confidence = 99;
                reason = "Outlook Express DBX magic CF AD 12 FE";
                reader = "Unsupported";
                break;
            case MailboxKind.ProprietaryMbx:
                confidence = 75;
                reason = "Binary .mbx without RFC MBOX separators";
                reader = "Unsupported";
                break;
        }

        return new MailboxAnalysis
        {
            Kind = kind,
            Confidence = confidence,
            Reason = reason,
            Reader = reader,
            EncodingHint = DetectEncodingHint(path),
            ExactMessageCount = exact,
        };
    }

    /// <summary>
    /// Unknown and the three proprietary kinds are the only kinds this returns false for.
    /// </summary>
    public static bool IsReadableByMboxPipeline(MailboxKind kind)
        => kind is MailboxKind.StandardMbox
            or MailboxKind.Thunderbird
            or MailboxKind.AppleMailPackage
            or MailboxKind.LooseEmlFolder
            or MailboxKind.MaildirRoot
            or MailboxKind.EudoraMbx;

    public static bool IsUnsupportedProprietary(MailboxKind kind)
        => kind is MailboxKind.PegasusMbx or MailboxKind.OutlookExpressMbx or MailboxKind.ProprietaryMbx;

    public static string Describe(MailboxKind kind) => kind switch
    {
        MailboxKind.StandardMbox => "Standard MBOX",
        MailboxKind.Thunderbird => "Thunderbird mailbox",
        MailboxKind.AppleMailPackage => "Apple Mail package (EMLX)",
        MailboxKind.LooseEmlFolder => "EML / EMLX folder",
        MailboxKind.MaildirRoot => "Maildir",
        MailboxKind.EudoraMbx => "Eudora MBX (text mailbox)",
        MailboxKind.PegasusMbx => "Pegasus MBX (proprietary binary)",
        MailboxKind.OutlookExpressMbx => "Outlook Express mailbox (proprietary)",
        MailboxKind.ProprietaryMbx => "Proprietary mailbox",
        _ => "Unknown mailbox",
    };

    public static string? UnsupportedUserMessage(MailboxKind kind) => kind switch
    {
        MailboxKind.PegasusMbx =>
            "This looks like a Pegasus Mail binary mailbox (.mbx). It is not RFC MBOX — a dedicated Pegasus reader is required.",
        MailboxKind.OutlookExpressMbx =>
            "This looks like an Outlook Express proprietary mailbox (not RFC MBOX). Use DBX/OE support or export to EML/MBOX first.",
        MailboxKind.ProprietaryMbx =>
            "This .mbx file is proprietary/binary and could not be read as a text mailbox. Format detection did not match Eudora (text) MBOX.",
        _ => null,
    };

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so an Apple EMLX package that also
    /// looks like Maildir is reported as an Apple package. A package holding only an mbox file is
    /// classed as StandardMbox.
    /// </summary>
    private static MailboxKind DetectDirectory(string path)
    {
        if (MailboxStoreEnumerator.IsAppleMailEmlxPackage(path))
            return MailboxKind.AppleMailPackage;
        if (MaildirMailboxReader.IsMaildirRoot(path))
            return MailboxKind.MaildirRoot;

        if (LooksLikeThunderbirdMailFolder(path))
            return MailboxKind.Thunderbird;
        if (MailboxStoreEnumerator.IsLooseEmlEmlxFolder(path))
            return MailboxKind.LooseEmlFolder;
        if (MailboxStoreEnumerator.IsAppleMailPackage(path)
            && File.Exists(Path.Combine(path, "mbox")))
            return MailboxKind.StandardMbox;
        return MailboxKind.Unknown;
    }

    private static MailboxKind DetectFile(string path)
    {
        // Loose-mail extensions are decided by name alone, without opening the file.
        if (AppleMailPackageReader.IsLooseMailPath(path))
            return MailboxKind.LooseEmlFolder;

        var ext = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
        var probe = ReadProbe(path);
        var text = ProbeToString(probe);

        // Either "Inbox.msf" next to "Inbox", or an .msf replacing the extension, counts. Example:
        // "Inbox" with "Inbox.msf" is Thunderbird even when its probe is empty, because it has no
        // extension.
        if (File.Exists(path + ".msf") || File.Exists(Path.ChangeExtension(path, ".msf")))
        {
            if (LooksLikeMboxFromSeparator(text) || string.IsNullOrEmpty(ext))
                return MailboxKind.Thunderbird;
        }

        var mozHeader = text.IndexOf("X-Mozilla-Status:", StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf("X-Mozilla-Status2:", StringComparison.OrdinalIgnoreCase) >= 0;
        var eudora = text.IndexOf("X-Eudora", StringComparison.OrdinalIgnoreCase) >= 0;

        // ── .mbx: Eudora text vs Pegasus / OE proprietary ──
        if (ext == ".mbx")
        {
            if (LooksLikeOutlookExpressDbx(probe))
                return MailboxKind.OutlookExpressMbx;
            if (LooksLikePegasus(probe, text))
                return MailboxKind.PegasusMbx;

            var rfcLike = LooksLikeMboxFromSeparator(text);
            if (rfcLike || eudora || !IsProbablyNonTextHeavy(probe))
                return MailboxKind.EudoraMbx;

            return MailboxKind.ProprietaryMbx;
        }

        // Example: a probe that starts with "From ", has a second "\nFrom " line and an
        // X-Mozilla-Status header scores 2+2+3 = 7, giving Thunderbird. A Mozilla header alone
        // scores 3, which misses the Thunderbird bar of 4 but reaches StandardMbox below.
        var score = 0;
        var fromCount = CountFromSeparators(text);
        if (fromCount >= 1) score += 2;
        if (fromCount >= 2) score += 2;
        if (mozHeader) score += 3;
        if (text.IndexOf("X-Gmail-Labels:", StringComparison.OrdinalIgnoreCase) >= 0) score += 2;
        if (text.IndexOf("Content-Length:", StringComparison.OrdinalIgnoreCase) >= 0) score += 1;

        if (mozHeader && score >= 4)
            return MailboxKind.Thunderbird;
        if (LooksLikeMboxFromSeparator(text) || score >= 3)
            return MailboxKind.StandardMbox;
        // These extensions are accepted as standard MBOX even with no signature in the probe.
        if (ext is ".mbox" or ".mbs" or ".mail")
            return MailboxKind.StandardMbox;
        if (string.IsNullOrEmpty(ext) && LooksLikeMboxFromSeparator(text))
            return MailboxKind.Thunderbird;

        return MailboxKind.Unknown;
    }

    /// <summary>
    /// True when a top-level file whose name or stem matches an .msf stem has no extension or a
    /// known mailbox extension. With two or more .msf files, any extensionless file whose head
    /// shows From separators also qualifies. Any failure returns false.
    /// </summary>
    public static bool LooksLikeThunderbirdMailFolder(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return false;
            var msfSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var msf in Directory.EnumerateFiles(dir, "*.msf", SearchOption.TopDirectoryOnly))
                msfSet.Add(Path.GetFileNameWithoutExtension(msf));

            if (msfSet.Count == 0) return false;

            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly))
            {
                var fext = Path.GetExtension(file) ?? "";
                if (fext.Equals(".msf", StringComparison.OrdinalIgnoreCase)
                    || fext.Equals(".sqlite", StringComparison.OrdinalIgnoreCase)
                    || fext.Equals(".json", StringComparison.OrdinalIgnoreCase))
                    continue;
                var stem = Path.GetFileNameWithoutExtension(file);
                // Matching the whole name pairs "Inbox" with "Inbox.msf"; matching the stem pairs
                // "Inbox.mbox" with "Inbox.msf".
                if (!msfSet.Contains(Path.GetFileName(file)) && !msfSet.Contains(stem)) continue;
                if (string.IsNullOrEmpty(fext) || MailboxStoreEnumerator.HasKnownMailboxExtension(file)) return true;
            }
            if (msfSet.Count >= 2)
            {
                foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly))
                {
                    if (!string.IsNullOrEmpty(Path.GetExtension(file))) continue;
                    if (LooksLikeMboxFromFile(file)) return true;
                }
            }
        }
        catch { }
        return false;
    }

    public static bool LooksLikeMboxFromFile(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Reads at most 256 KB, so the cast to int cannot overflow.
            var len = (int)Math.Min(256 * 1024L, fs.Length);
            if (len <= 0) return false;
            var buf = new byte[len];
            var read = fs.Read(buf, 0, len);
            if (read <= 0) return false;
            var text = Encoding.UTF8.GetString(buf, 0, read);
            return LooksLikeMboxFromSeparator(text);
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Accepts either of two 4-byte signatures at offset 0: the CF AD 12 FE bytes named in
    /// Analyze's reason, or the ASCII bytes J, M, F, 9.
    /// </summary>
    private static bool LooksLikeOutlookExpressDbx(byte[] probe)
    {
        if (probe.Length >= 4
            && probe[0] == 0xCF && probe[1] == 0xAD && probe[2] == 0x12 && probe[3] == 0xFE)
            return true;
        if (probe.Length >= 4
            && probe[0] == (byte)'J' && probe[1] == (byte)'M' && probe[2] == (byte)'F' && probe[3] == (byte)'9')
            return true;
        return false;
    }

    /// <summary>
    /// Pegasus is reported when the text mentions Pegasus and the probe is binary-heavy. It is also
    /// reported when a binary-heavy probe has at least 8 NUL bytes in its first 64 and no From
    /// separator.
    /// </summary>
    private static bool LooksLikePegasus(byte[] probe, string text)
    {
        if (text.IndexOf("Pegasus", StringComparison.OrdinalIgnoreCase) >= 0
            && IsProbablyNonTextHeavy(probe))
            return true;

        // Early NULs + no RFC From lines
        if (probe.Length >= 64 && IsProbablyNonTextHeavy(probe))
        {
            var nuls = 0;
            for (var i = 0; i < Math.Min(64, probe.Length); i++)
                if (probe[i] == 0) nuls++;
            if (nuls >= 8 && !LooksLikeMboxFromSeparator(text))
                return true;
        }
        return false;
    }

    private static byte[] ReadProbe(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        var len = (int)Math.Min(ProbeBytes, fs.Length);
        if (len <= 0) return Array.Empty<byte>();
        var buf = new byte[len];
        // A single Read may return fewer bytes than asked, so the buffer is trimmed to what was
        // read; an empty file gives an empty array. Exceptions propagate to the caller.
        var read = fs.Read(buf, 0, len);
        if (read < buf.Length) Array.Resize(ref buf, read);
        return buf;
    }

    private static string? DetectEncodingHint(string path)
    {
        // Directories and missing paths get no hint, and so does any read failure.
        if (!File.Exists(path)) return null;
        try
        {
            var head = ReadProbe(path);
            // BOMs are checked first. Otherwise the probe is decoded with strict UTF-8, and any
            // invalid sequence means a legacy 8-bit charset. A multibyte character cut at the 16
            // KB boundary is left undecoded (no flush), so it does not fail this check.
            if (head.Length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) return "UTF-8 (BOM)";
            if (head.Length >= 2 && head[0] == 0xFF && head[1] == 0xFE) return "UTF-16 LE";
            if (head.Length >= 2 && head[0] == 0xFE && head[1] == 0xFF) return "UTF-16 BE";
            try
            {
                var strict = new UTF8Encoding(false, throwOnInvalidBytes: true);
                _ = strict.GetDecoder().GetCharCount(head, 0, head.Length, flush: false);
                return "UTF-8";
            }
            catch
            {
                return "Legacy 8-bit (MIME charset)";
            }
        }
        catch { return null; }
    }

    private static string ProbeToString(byte[] probe)
    {
        if (probe is null || probe.Length == 0) return string.Empty;
        // Lenient UTF-8 decoding replaces invalid bytes instead of failing, so binary probes still
        // give searchable text.
        try { return Encoding.UTF8.GetString(probe); }
        catch { return string.Empty; }
    }

    private static bool LooksLikeMboxFromSeparator(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // A separator is "From " at the start of the text or right after a line feed.
        if (text.StartsWith("From ", StringComparison.Ordinal)) return true;
        if (text.IndexOf("\nFrom ", StringComparison.Ordinal) >= 0) return true;
        return text.IndexOf("\r\nFrom ", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Counts control bytes other than tab, LF, VT, FF and CR. The result is true only when the
    /// probe exceeds 64 bytes and the integer percentage exceeds 12: 130 such bytes out of 1000
    /// gives 13 (true), while 120 gives 12 (false).
    /// </summary>
    private static bool IsProbablyNonTextHeavy(byte[] probe)
    {
        var nonText = 0;
        for (var i = 0; i < probe.Length; i++)
        {
            var b = probe[i];
            if (b == 0 || (b < 0x09) || (b > 0x0D && b < 0x20))
                nonText++;
        }
        return probe.Length > 64 && nonText * 100 / probe.Length > 12;
    }

    /// <summary>
    /// Counts a leading "From " plus each "\nFrom ", continuing the search past each match;
    /// "\r\nFrom " is counted through its line feed.
    /// </summary>
    private static int CountFromSeparators(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var count = 0;
        if (text.StartsWith("From ", StringComparison.Ordinal)) count++;
        var idx = 0;
        while (true)
        {
            var next = text.IndexOf("\nFrom ", idx, StringComparison.Ordinal);
            if (next < 0) break;
            count++;
            idx = next + 6;
        }
        return count;
    }
}

/// <summary>
/// Cheap message counting. Does not enumerate 7+ GB mboxes fully:
/// counts From separators in the first 2 MB of the file and extrapolates.
/// </summary>
public static class MailboxQuickCounter
{
    /// <summary>
    /// Scan limit per file; larger files get an extrapolated count.
    /// </summary>
    public const int MaxScanBytes = 2 * 1024 * 1024;

    public static int Count(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return 0;
        try
        {
            // Among folders, only Maildir, Apple EMLX packages and loose EML folders are counted;
            // any other folder returns 0, and a single loose mail file counts as 1.
            if (Directory.Exists(path))
            {
                if (MaildirMailboxReader.IsMaildirRoot(path))
                    return MaildirMailboxReader.CountMessageFiles(path);
                if (MailboxStoreEnumerator.IsAppleMailEmlxPackage(path)
                    || MailboxStoreEnumerator.IsLooseEmlEmlxFolder(path))
                    return AppleMailPackageReader.CountMessages(path);
                return 0;
            }

            if (!File.Exists(path)) return 0;
            if (AppleMailPackageReader.IsLooseMailPath(path)) return 1;
            return CountFromSeparatorsCapped(path);
        }
        catch { return 0; }
    }

    /// <summary>Scans first <see cref="MaxScanBytes"/> only; cheap.</summary>
    public static int CountFromSeparatorsCapped(string filePath)
    {
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var total = fs.Length;
            if (total <= 0) return 0;

            var len = (int)Math.Min(total, MaxScanBytes);
            var buf = new byte[len];
            var read = fs.Read(buf, 0, len);
            if (read <= 0) return 0;

            var fromCount = 0;
            // A separator at offset 0 has no preceding line feed, so it is checked on its own.
            if (read >= 5 && buf[0] == (byte)'F' && buf[1] == (byte)'r'
                && buf[2] == (byte)'o' && buf[3] == (byte)'m' && buf[4] == (byte)' ')
                fromCount++;

            // The bound keeps i + 5 inside the buffer; only LF-prefixed separators are matched,
            // which also covers CRLF files.
            for (var i = 0; i < read - 5; i++)
            {
                if (buf[i] == 10
                    && buf[i + 1] == (byte)'F' && buf[i + 2] == (byte)'r'
                    && buf[i + 3] == (byte)'o' && buf[i + 4] == (byte)'m' && buf[i + 5] == (byte)' ')
                    fromCount++;
            }

            if (fromCount <= 0) return 0;
            // When the whole file fit in the scan, the count is exact.
            if (total <= len) return fromCount;
            // Example: a 10 MB file whose first 2 MB hold 400 separators is estimated at 400 × 5 =
            // 2000.
            var estimated = (int)Math.Round(fromCount * (total / (double)len));
            return Math.Max(fromCount, estimated);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Same capped scan under a second name.
    /// </summary>
    public static int CountFromSeparators(string filePath) => CountFromSeparatorsCapped(filePath);
}
