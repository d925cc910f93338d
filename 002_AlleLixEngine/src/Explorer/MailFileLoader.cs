/*
 * Loads one mail file from disk into an Aspose MailMessage, picking the .eml, .emlx or .msg path
 * from MailSourceKind. Every path calls MailInternational.EnsureBootstrapped before parsing and
 * passes the parsed message and its path to EmlMimeBodyNormalizer before returning it. The .eml
 * and .emlx paths first reject macOS metadata and AppleDouble sidecars through MacOsSidecar. The
 * .emlx path tries up to four loaders in turn, each only while mail is still null: Aspose's EMLX
 * options, plain EML options, a byte-level strip of the Apple length line and plist footer, and
 * then a text-level strip.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Aspose.Email;
using Aspose.Email.Storage.Pst;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

/// <summary>
/// Single-file loader for Explorer — explicit kind (EML / EMLX / MSG) with EMLX wrapper handling.
/// </summary>
internal static class MailFileLoader
{
    /// <summary>Load one .eml, .emlx, or .msg from disk with correct Aspose options and EMLX normalization.</summary>
    public static MailMessage Load(string path, MailSourceKind kind)
        => kind == MailSourceKind.EmlxFiles ? LoadEmlx(path)
         : kind == MailSourceKind.MsgFiles ? LoadMsg(path)
         : LoadEml(path);

    /// <summary>Load an on-disk .msg (temp export or user file).</summary>
    public static MailMessage LoadMsg(string path)
    {
        MailInternational.EnsureBootstrapped();
        var mail = MailMessage.Load(path, MailInternational.MsgLoadOptions());
        EmlMimeBodyNormalizer.Normalize(mail, path);
        return mail;
    }

    /// <summary>Load an on-disk .eml.</summary>
    public static MailMessage LoadEml(string path)
    {
        // A sidecar is rejected with an exception rather than an empty message, so callers handle
        // it like any other load failure.
        if (MacOsSidecar.ShouldSkipPath(path) || MacOsSidecar.LooksLikeAppleDoubleFile(path))
            throw new InvalidOperationException("Skipped macOS metadata / AppleDouble sidecar (not an email).");

        MailInternational.EnsureBootstrapped();
        var mail = MailMessage.Load(path, MailInternational.EmlLoadOptions());
        EmlMimeBodyNormalizer.Normalize(mail, path);
        return mail;
    }

    /// <summary>Load an on-disk .emlx — strips Apple plist wrappers before Aspose EML parsing.</summary>
    public static MailMessage LoadEmlx(string path)
    {
        if (MacOsSidecar.ShouldSkipPath(path) || MacOsSidecar.LooksLikeAppleDoubleFile(path))
            throw new InvalidOperationException("Skipped macOS metadata / AppleDouble sidecar (not an email).");

        MailInternational.EnsureBootstrapped();
        // lastError is overwritten by each failed attempt, so the final exception carries the
        // failure of the last fallback tried, not the first.
        Exception? lastError = null;
        MailMessage? mail = null;

        try
        {
            mail = MailMessage.Load(path, MailInternational.EmlxLoadOptions());
        }
        catch (Exception ex)
        {
            lastError = ex;
        }

        // Each later attempt runs only when every earlier one threw, because mail is left null on
        // failure.
        if (mail is null)
        {
            try
            {
                mail = MailMessage.Load(path, MailInternational.EmlLoadOptions());
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        if (mail is null)
        {
            try
            {
                // Byte-level unwrapping: NormalizeAppleEmlx removes the length line and plist
                // footer, and the result is parsed from memory. For an empty file or an
                // AppleDouble payload it returns an empty array, so Aspose is given an empty
                // stream.
                var raw = File.ReadAllBytes(path);
                var normalized = NormalizeAppleEmlx(raw);
                using var ms = new MemoryStream(normalized, writable: false);
                mail = MailMessage.Load(ms, MailInternational.EmlLoadOptions());
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        if (mail is null)
        {
            try
            {
                // Decoding the file as UTF-8 and re-encoding it replaces invalid byte sequences
                // with U+FFFD, so this last path can alter content that is not UTF-8.
                var text = StripEmlxWrappersFromText(File.ReadAllText(path, Encoding.UTF8));
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(text), writable: false);
                mail = MailMessage.Load(ms, MailInternational.EmlLoadOptions());
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        // Reached only when all four attempts failed; the thrown message names the path and the
        // last attempt's error, which is also kept as the inner exception.
        if (mail is null)
        {
            throw new InvalidOperationException(
                $"Failed to load EMLX '{path}': {lastError?.Message}", lastError);
        }

        EmlMimeBodyNormalizer.Normalize(mail, path);
        return mail;
    }

    /// <summary>
    /// Apple EMLX shapes:
    /// 1) byte length line + RFC822 + optional XML plist footer
    /// 2) \\n + RFC822 + XML plist footer (no length prefix)
    /// </summary>
    public static byte[] NormalizeAppleEmlx(byte[] raw)
    {
        // Null or empty input yields an empty array instead of throwing.
        if (raw is null || raw.Length == 0)
            return Array.Empty<byte>();

        // AppleDouble content also yields an empty array, so it is never handed on as mail.
        if (MacOsSidecar.LooksLikeAppleDouble(raw))
            return Array.Empty<byte>();

        var pos = 0;
        // A UTF-8 byte order mark is skipped so that the first line is read from pos.
        if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
            pos = 3;

        // With no CR or LF anywhere, the whole buffer is treated as the message and only a plist
        // trailer is removed.
        var nl = IndexOfNewline(raw, pos);
        if (nl < 0)
            return StripPlistTrailer(raw, 0);

        // The first line is decoded as ASCII and trimmed, for example "1234" in a length-prefixed
        // file. SkipNewline then moves past one CR, one LF or one CRLF.
        var header = Encoding.ASCII.GetString(raw, pos, nl - pos).Trim();
        var dataStart = SkipNewline(raw, nl);

        // A declared length that fits is the message as it is, even when its body holds "<?xml"
        // (an XHTML part). Only a length longer than what is left after the newline is capped and
        // cut at the first "<?xml". Example: declared 5000, 4000 bytes left, "<?xml" at offset
        // 3000 past the data start gives take 3000.
        if (int.TryParse(header, out var declared) && declared > 0)
        {
            var avail = raw.Length - dataStart;
            var take = Math.Min(declared, avail);
            var idxPlist = IndexOfAscii(raw, dataStart, "<?xml");
            if (declared > avail && idxPlist >= dataStart && idxPlist - dataStart < take)
                take = idxPlist - dataStart;

            // A take of zero, from a "<?xml" right at the data start or from no bytes left, falls
            // through to the header checks below.
            if (take > 0)
            {
                var body = new byte[take];
                Buffer.BlockCopy(raw, dataStart, body, 0, take);
                // When the slice was cut, StripPlistTrailer also cuts at any "<!DOCTYPE plist"
                // inside it.
                return declared <= avail ? body : StripPlistTrailer(body, 0);
            }
        }

        // No numeric prefix — Apple sometimes emits a leading newline, then RFC822, then plist.
        if (LooksLikeRfc822(header) || LooksLikeRfc822(Encoding.ASCII.GetString(raw, dataStart,
                Math.Min(64, raw.Length - dataStart))))
        {
            // Starting at pos keeps the first line, which is either a header itself or the empty
            // line before the headers.
            return StripPlistTrailer(raw, pos);
        }

        // Otherwise the first line is dropped as a wrapper line, for example a zero or negative
        // length, or a length whose slice came out empty.
        return StripPlistTrailer(raw, dataStart);
    }

    /// <summary>Text fallback: drops a numeric length line and any plist trailer.</summary>
    private static string StripEmlxWrappersFromText(string text)
    {
        // Only a first line that parses as an integer is dropped. Any other first line is rejoined
        // with "\n", which replaces its original line ending.
        if (string.IsNullOrEmpty(text)) return text;

        using var sr = new StringReader(text);
        var first = sr.ReadLine() ?? "";
        string rest;
        if (int.TryParse(first.Trim(), out _))
            rest = sr.ReadToEnd();
        else
            rest = first + "\n" + sr.ReadToEnd();

        // A marker at index 0 is not cut (xmlIdx > 0), so text that begins with "<?xml" is kept
        // whole.
        var xmlIdx = rest.IndexOf("<?xml", StringComparison.OrdinalIgnoreCase);
        if (xmlIdx > 0)
            rest = rest[..xmlIdx];
        var doctypeIdx = rest.IndexOf("<!DOCTYPE plist", StringComparison.OrdinalIgnoreCase);
        if (doctypeIdx > 0)
            rest = rest[..doctypeIdx];

        // Trailing NULs and whitespace left in front of the removed plist are trimmed.
        return rest.TrimEnd('\0', ' ', '\n', '\r', '\t');
    }

    private static byte[] StripPlistTrailer(byte[] raw, int start)
    {
        // start is clamped at zero, and a start at or past the end gives an empty array.
        if (start < 0) start = 0;
        if (start >= raw.Length) return Array.Empty<byte>();

        var end = raw.Length;
        // end becomes the earlier of the first "<?xml" and the first "<!DOCTYPE plist" found at or
        // after start. Both are matched case-insensitively, and with neither present the slice
        // runs to the end.
        var idx = IndexOfAscii(raw, start, "<?xml");
        if (idx >= start)
            end = idx;
        var idx2 = IndexOfAscii(raw, start, "<!DOCTYPE plist");
        if (idx2 >= start && idx2 < end)
            end = idx2;

        var len = end - start;
        if (len <= 0) return Array.Empty<byte>();
        var result = new byte[len];
        Buffer.BlockCopy(raw, start, result, 0, len);
        return result;
    }

    /// <summary>
    /// A sample counts as a message when, after leading whitespace, it begins with one of these
    /// header names. Any "X-" header also qualifies.
    /// </summary>
    private static bool LooksLikeRfc822(string sample)
    {
        if (string.IsNullOrWhiteSpace(sample)) return false;
        sample = sample.TrimStart();
        return sample.StartsWith("From:", StringComparison.OrdinalIgnoreCase)
            || sample.StartsWith("Return-Path:", StringComparison.OrdinalIgnoreCase)
            || sample.StartsWith("Received:", StringComparison.OrdinalIgnoreCase)
            || sample.StartsWith("MIME-Version:", StringComparison.OrdinalIgnoreCase)
            || sample.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase)
            || sample.StartsWith("Date:", StringComparison.OrdinalIgnoreCase)
            || sample.StartsWith("To:", StringComparison.OrdinalIgnoreCase)
            || sample.StartsWith("Message-ID:", StringComparison.OrdinalIgnoreCase)
            || sample.StartsWith("X-", StringComparison.OrdinalIgnoreCase);
    }

    private static int IndexOfNewline(byte[] raw, int start)
    {
        for (var i = start; i < raw.Length; i++)
        {
            // Returns the first CR or LF, so for CRLF it points at the CR and SkipNewline consumes
            // both bytes.
            if (raw[i] is (byte)'\n' or (byte)'\r')
                return i;
        }
        return -1;
    }

    private static int SkipNewline(byte[] raw, int at)
    {
        var i = at;
        if (i < raw.Length && raw[i] == (byte)'\r') i++;
        if (i < raw.Length && raw[i] == (byte)'\n') i++;
        return i;
    }

    private static int IndexOfAscii(byte[] raw, int start, string ascii)
    {
        // Returns -1 for an empty needle or a start at or past the end. The outer loop stops at
        // the last offset where the whole needle still fits.
        if (string.IsNullOrEmpty(ascii) || start >= raw.Length) return -1;
        var needle = Encoding.ASCII.GetBytes(ascii);
        var end = raw.Length - needle.Length;
        for (var i = start; i <= end; i++)
        {
            var match = true;
            for (var j = 0; j < needle.Length; j++)
            {
                var a = raw[i + j];
                var b = needle[j];
                if (a != b)
                {
                    // case-insensitive compare for ASCII letters
                    if (b is >= (byte)'A' and <= (byte)'Z' && a == b + 32) continue;
                    if (b is >= (byte)'a' and <= (byte)'z' && a == b - 32) continue;
                    // Only letters in the needle fold, through b±32, so "<?XML" matches "<?xml"
                    // while punctuation must match exactly.
                    match = false;
                    break;
                }
            }
            if (match) return i;
        }
        return -1;
    }
}
