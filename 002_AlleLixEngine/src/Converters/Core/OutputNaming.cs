using System.Security.Cryptography;
using System.Text;
using Aspose.Email;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// File and folder names for everything the writers put on disk: message base names from the
/// naming convention, and relative folders made safe to join under an output root.
/// </summary>
public static class OutputNaming
{
    /// <summary>
    /// Leaves room for a conflict suffix and an extension inside the usual 255-character name
    /// limit.
    /// </summary>
    public const int MaxSegmentLength = 80;

    /// <summary>
    /// Base name (no extension) of one message's output under options.NamingConvention. The index is
    /// the caller's running count, so "subject_inc" gives "Hello_1", "Hello_2" for index 0 and 1.
    /// With sanitize false the text comes back as built, for callers that sanitize it themselves.
    /// </summary>
    public static string BuildBaseName(MailMessage message, int index, JobOptions? options, bool sanitize)
    {
        var subject = string.IsNullOrWhiteSpace(message.Subject) ? "No Subject" : message.Subject.Trim();
        var date = message.Date == default ? "nodate" : message.Date.ToString("yyyy-MM-dd_HHmmss");
        var from = message.From?.Address;
        if (string.IsNullOrWhiteSpace(from))
            from = "unknown";
        // Unknown conventions fall back to the JobOptions default, subject_id.
        var convention = (options?.NamingConvention ?? "subject_id").Trim().ToLowerInvariant();
        var name = convention switch
        {
            "subject" => subject,
            "subject_inc" => $"{subject}_{index + 1}",
            "date_subject" => $"{date}_{subject}",
            "subject_date" => $"{subject}_{date}",
            "from_subject" => $"{from}_{subject}",
            "index" => (index + 1).ToString("D5"),
            _ => $"{subject}_{ShortId(message, index)}"
        };
        return sanitize ? SanitizeFolderSegment(name) : name;
    }

    /// <summary>
    /// Eight hex characters from the Message-ID, so the same message gets the same name on every
    /// run; a message without one falls back to its index.
    /// </summary>
    private static string ShortId(MailMessage message, int index)
    {
        var id = message.MessageId;
        if (string.IsNullOrWhiteSpace(id))
            return (index + 1).ToString("D5");
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(id.Trim()));
        return Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
    }

    /// <summary>
    /// One safe path segment: invalid file-name characters and both slashes become '_', the
    /// length is cut to MaxSegmentLength without splitting a surrogate pair, trailing dots and
    /// spaces go (Windows drops them), and "." / ".." / blank become "_".
    /// </summary>
    public static string SanitizeFolderSegment(string? name)
    {
        var s = name ?? "";
        var sb = new StringBuilder(s.Length);
        var invalid = Path.GetInvalidFileNameChars();
        foreach (var c in s)
            sb.Append(c == '/' || c == '\\' || char.IsControl(c) || Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        s = sb.ToString();
        if (s.Length > MaxSegmentLength)
        {
            var cut = MaxSegmentLength;
            if (char.IsHighSurrogate(s[cut - 1])) cut--;
            s = s[..cut];
        }

        s = s.Trim().TrimEnd('.', ' ');
        return s.Length == 0 || s == "." || s == ".." ? "_" : s;
    }

    /// <summary>
    /// Relative folder with either slash accepted, each segment sanitized and joined with the
    /// platform separator, so it can be combined under an output root; "." and ".." segments are
    /// dropped so the result never leaves that root. Null or blank gives "".
    /// </summary>
    public static string NormalizeRelativeFolder(string? relativeFolder)
    {
        if (string.IsNullOrWhiteSpace(relativeFolder))
            return "";
        var parts = relativeFolder
            .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p != "." && p != "..")
            .Select(SanitizeFolderSegment);
        return string.Join(Path.DirectorySeparatorChar, parts);
    }

    /// <summary>
    /// outputFolderPrefix placed above the relative folder: ("Batch1", "Inbox") gives
    /// "Batch1\Inbox"; a blank prefix returns the folder unchanged and a blank folder the prefix.
    /// </summary>
    public static string PrefixedRelativeFolder(string? prefix, string relativeFolder)
    {
        var p = (prefix ?? "").Trim().Trim('\\', '/');
        var rel = (relativeFolder ?? "").Trim();
        if (p.Length == 0)
            return rel;
        if (rel.Trim('\\', '/').Length == 0)
            return p;
        return p + "\\" + rel.TrimStart('\\', '/');
    }
}
