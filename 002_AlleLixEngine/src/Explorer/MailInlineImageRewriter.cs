/*
 * Rewrites HTML so that images referenced by cid: or by a bare relative file path are embedded as
 * base64 data: URIs. Resolve first checks NeedsInlineResolution and then builds one
 * case-insensitive lookup table from a MailMessage's linked resources and attachments and from a
 * MapiMessage's attachments. A key is stored only while it is still free. The table is applied in
 * five regex passes over src, background and CSS url() references, and any reference without a
 * matching entry is left as written. Parts over 2 MB, empty parts and parts that throw while being
 * read are skipped, so one bad part costs only its own entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Aspose.Email;
using Aspose.Email.Mapi;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

internal static class MailInlineImageRewriter
{
    private const int MaxInlineBytes = 2 * 1024 * 1024; // 2MB per image

    /// <summary>
    /// Group 1 captures an optional quote, and the backreference (\1) requires the same closing
    /// quote, so an unquoted src=cid:x also matches. Group 2 is the id, which runs up to a quote,
    /// whitespace or '&gt;'.
    /// </summary>
    private static readonly Regex RxSrcCid = new(
        @"\bsrc\s*=\s*(['""]?)cid:([^""'\s>]+)(\1)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RxBgCid = new(
        @"\bbackground\s*=\s*(['""]?)cid:([^""'\s>]+)(\1)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Unlike the src and background patterns, quotes here are not paired and only the id is
    /// captured, ending at a quote or ')'.
    /// </summary>
    private static readonly Regex RxUrlCid = new(
        @"url\s*\(\s*['""]?cid:([^'"")]+)['""]?\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Bare image paths in src / url() that are not cid:, data:, http(s):, mailto: or file: references.
    private static readonly Regex RxSrcBare = new(
        @"\bsrc\s*=\s*(['""])" +
        @"(?!(?i)(?:cid:|data:|https?:|mailto:|file:))" +
        @"([^'""]+\.(?:png|jpe?g|gif|bmp|webp))\1",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Unlike RxSrcBare, the quote is optional and mailto: is not excluded. The path must end in
    /// one of the listed image extensions, for example url('images/logo.png').
    /// </summary>
    private static readonly Regex RxUrlBare = new(
        @"url\s*\(\s*(['""]?)" +
        @"(?!(?i)(?:cid:|data:|https?:|file:))" +
        @"([^'"")]+\.(?:png|jpe?g|gif|bmp|webp))\1\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Guard: at least one bare-src reference short-circuits the fast path.
    private static readonly Regex RxHasBareImage = new(
        @"\bsrc\s*=\s*['""]" +
        @"(?!(?i)(?:cid:|data:|https?:|mailto:|file:))" +
        @"[^'""]+\.(?:png|jpe?g|gif|bmp|webp)['""]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool NeedsInlineResolution(string html)
    {
        if (string.IsNullOrEmpty(html)) return false;
        // Any "cid:" text anywhere, even outside markup, starts resolution. Otherwise only a
        // quoted bare image src counts, so a bare path that appears only inside url() does not
        // start rewriting.
        if (html.Contains("cid:", StringComparison.OrdinalIgnoreCase)) return true;
        return RxHasBareImage.IsMatch(html);
    }

    /// <summary>
    /// Replace cid: refs (Content-ID, Name, ContentId) and bare relative image paths with data: URIs.
    /// </summary>
    public static string Resolve(string html, MailMessage? mail, MapiMessage? mapi = null)
    {
        // The check is repeated so that direct callers skip building the table for HTML with
        // nothing to replace.
        if (string.IsNullOrEmpty(html) || !NeedsInlineResolution(html))
            return html;

        // Keys compare case-insensitively. Mail parts are collected before MAPI parts and AddKeys
        // never overwrites, so on a key clash the MailMessage part wins.
        var byCid = new Dictionary<string, (byte[] Bytes, string Mime)>(StringComparer.OrdinalIgnoreCase);
        try { CollectFromMail(mail, byCid); } catch { /* ignore */ }
        try { CollectFromMapi(mapi, byCid); } catch { /* ignore */ }

        if (byCid.Count == 0)
            return html;

        // The passes run in order, each on the previous output. Once a reference is a data: URI
        // the later patterns no longer match it, because they need cid: or exclude data:.
        var result = RxSrcCid.Replace(html, m =>
        {
            var key = m.Groups[2].Value;
            if (!TryFind(byCid, key, out var hit)) return m.Value;
            var q = m.Groups[1].Value;
            // The captured quote is reused on both sides, so src="cid:a" becomes
            // src="data:image/png;base64,…" and an unquoted reference stays unquoted.
            return $"src={q}{ToDataUri(hit.Bytes, hit.Mime)}{q}";
        });

        result = RxBgCid.Replace(result, m =>
        {
            var key = m.Groups[2].Value;
            if (!TryFind(byCid, key, out var hit)) return m.Value;
            var q = m.Groups[1].Value;
            return $"background={q}{ToDataUri(hit.Bytes, hit.Mime)}{q}";
        });

        result = RxUrlCid.Replace(result, m =>
        {
            // The original quotes are dropped, and the data URI is written unquoted inside url().
            var key = m.Groups[1].Value;
            return TryFind(byCid, key, out var hit)
                ? $"url({ToDataUri(hit.Bytes, hit.Mime)})"
                : m.Value;
        });

        // Bare paths are looked up like cid ids, so "images/logo.png" can reach an attachment
        // named logo.png through TryFind's file-name fallback.
        result = RxSrcBare.Replace(result, m =>
        {
            var key = m.Groups[2].Value;
            if (!TryFind(byCid, key, out var hit)) return m.Value;
            var q = m.Groups[1].Value;
            return $"src={q}{ToDataUri(hit.Bytes, hit.Mime)}{q}";
        });

        result = RxUrlBare.Replace(result, m =>
        {
            var key = m.Groups[2].Value;
            return TryFind(byCid, key, out var hit)
                ? $"url({ToDataUri(hit.Bytes, hit.Mime)})"
                : m.Value;
        });

        return result;
    }

    private static void CollectFromMail(MailMessage? mail,
        Dictionary<string, (byte[] Bytes, string Mime)> byCid)
    {
        if (mail is null) return;

        // LinkedResources — typically HTML-embedded CID images in Aspose.
        try
        {
            // Linked resources are stored only under their Content-ID. A resource without one is
            // read but not stored.
            if (mail.LinkedResources is { Count: > 0 })
            {
                foreach (var lr in mail.LinkedResources)
                {
                    try
                    {
                        // The content stream is preferred, and saving the resource into memory is
                        // the fallback when the stream is missing, empty or unreadable.
                        var data = ReadStream(lr.ContentStream, () =>
                        {
                            using var ms = new MemoryStream();
                            lr.Save(ms);
                            return ms.ToArray();
                        });
                        if (data is null || data.Length == 0 || data.Length > MaxInlineBytes)
                            continue;

                        var cid = NormalizeCid(lr.ContentId);
                        // The declared media type is used when present; otherwise it is guessed
                        // from the cid's extension and then from the bytes.
                        var mime = lr.ContentType?.MediaType
                                   ?? GuessMime(cid ?? "", data);
                        if (!string.IsNullOrEmpty(cid))
                            AddKeys(byCid, cid, data, mime);
                    }
                    catch { /* ignore */ }
                }
            }
        }
        catch { /* ignore */ }

        // Attachments with Content-ID or image MIME and cid:name references.
        try
        {
            // Returning here ends collection, because attachments are the last source this method
            // reads.
            if (mail.Attachments is null) return;
            foreach (var att in mail.Attachments)
            {
                try
                {
                    var data = ReadStream(att.ContentStream, () =>
                    {
                        using var ms = new MemoryStream();
                        att.Save(ms);
                        return ms.ToArray();
                    });
                    if (data is null || data.Length == 0 || data.Length > MaxInlineBytes)
                        continue;

                    var mime = att.ContentType?.MediaType
                               ?? GuessMime(att.Name ?? "", data);
                    // Only use attachments as inline sources if they look like images.
                    if (!IsImageMime(mime) && !LooksLikeImage(data))
                        continue;

                    // An image attachment can be stored under both its Content-ID and its trimmed
                    // name, so cid:logo.png can match by file name.
                    var cid = NormalizeCid(att.ContentId);
                    if (!string.IsNullOrEmpty(cid))
                        AddKeys(byCid, cid, data, mime);
                    if (!string.IsNullOrWhiteSpace(att.Name))
                        AddKeys(byCid, att.Name.Trim(), data, mime);
                }
                catch { /* ignore */ }
            }
        }
        catch { /* ignore */ }
    }

    private static void CollectFromMapi(MapiMessage? mapi,
        Dictionary<string, (byte[] Bytes, string Mime)> byCid)
    {
        if (mapi?.Attachments is null || mapi.Attachments.Count == 0) return;

        foreach (var att in mapi.Attachments)
        {
            try
            {
                string? cid = null;
                try
                {
                    // The content id is read from PR_ATTACH_CONTENT_ID. Any error while reading it
                    // leaves cid null instead of dropping the attachment.
                    if (att.Properties is not null
                        && att.Properties.TryGetValue(MapiPropertyTag.PR_ATTACH_CONTENT_ID, out var prop)
                        && prop is not null)
                        cid = NormalizeCid(prop.GetString());
                }
                catch { cid = null; }

                byte[]? data = null;
                // BinaryData is tried first, then Content when it holds a byte array.
                try { data = att.BinaryData; } catch { data = null; }
                if (data is null || data.Length == 0)
                {
                    if (att.Content is byte[] content)
                        data = content;
                }
                if (data is null || data.Length == 0 || data.Length > MaxInlineBytes)
                    continue;

                string nameHint;
                // The name hint takes the first non-null of LongFileName, FileName and
                // DisplayName.
                try { nameHint = att.LongFileName ?? att.FileName ?? att.DisplayName ?? ""; }
                catch { nameHint = ""; }

                string mime;
                try { mime = att.MimeTag ?? ""; }
                catch { mime = ""; }
                if (string.IsNullOrWhiteSpace(mime))
                    mime = GuessMime(nameHint, data);

                // Unlike the MailMessage path, a MAPI attachment that has a Content-ID is kept
                // even when neither its type nor its bytes look like an image.
                if (!IsImageMime(mime) && !LooksLikeImage(data) && string.IsNullOrEmpty(cid))
                    continue;

                if (!string.IsNullOrEmpty(cid))
                    AddKeys(byCid, cid, data, mime);
                if (!string.IsNullOrWhiteSpace(nameHint))
                    AddKeys(byCid, nameHint.Trim(), data, mime);
            }
            catch { /* ignore */ }
        }
    }

    private static void AddKeys(Dictionary<string, (byte[] Bytes, string Mime)> byCid,
        string key, byte[] bytes, string mime)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        // Keys are normalized again, so "<img1@x>" is stored as "img1@x".
        var k = NormalizeCid(key);
        if (string.IsNullOrEmpty(k)) return;

        // The first writer wins for every key, including the derived keys below, so duplicates
        // keep the earliest part.
        if (!byCid.ContainsKey(k))
            byCid[k] = (bytes, mime);

        // Also key by the local part before '@' of Content-ID style ids.
        var at = k.IndexOf('@');
        // For example, "img1@x" also registers "img1". An '@' at position 0 adds no local-part
        // key.
        if (at > 0)
        {
            var local = k[..at];
            if (!byCid.ContainsKey(local))
                byCid[local] = (bytes, mime);
        }

        // Also key by file-name-only when full key looks like a path.
        var leaf = Path.GetFileName(k);
        // For example, "parts/1/image.png" also registers "image.png". Path.GetFileName splits on
        // the platform's directory separators.
        if (!string.IsNullOrEmpty(leaf)
            && !string.Equals(leaf, k, StringComparison.OrdinalIgnoreCase)
            && !byCid.ContainsKey(leaf))
        {
            byCid[leaf] = (bytes, mime);
        }
    }

    private static bool TryFind(Dictionary<string, (byte[] Bytes, string Mime)> byCid,
        string rawToken, out (byte[] Bytes, string Mime) entry)
    {
        entry = default;
        // The lookup order is exact key, then the part before '@', then the file name, and last a
        // scan of all keys.
        var key = NormalizeCid(rawToken);
        if (string.IsNullOrEmpty(key)) return false;

        if (byCid.TryGetValue(key, out entry)) return true;

        var at = key.IndexOf('@');
        if (at > 0 && byCid.TryGetValue(key[..at], out entry)) return true;

        var leaf = Path.GetFileName(key);
        if (!string.IsNullOrEmpty(leaf) && byCid.TryGetValue(leaf, out entry)) return true;

        // Case-insensitive endsWith fallback (parts/1/image.png vs image.png)
        foreach (var kv in byCid)
        {
            // The scan returns the first entry in dictionary enumeration order whose key ends with
            // the token, or whose key the token ends with.
            if (kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
                || kv.Key.EndsWith(key, StringComparison.OrdinalIgnoreCase)
                || key.EndsWith(kv.Key, StringComparison.OrdinalIgnoreCase))
            {
                entry = kv.Value;
                return true;
            }
        }

        return false;
    }

    private static string? NormalizeCid(string? cid)
    {
        if (string.IsNullOrWhiteSpace(cid)) return null;
        var s = cid.Trim();
        // For example, " cid:<a@b> " is trimmed, loses "cid:" and then its wrappers, giving "a@b".
        // Blank input, or input made only of wrappers, gives null.
        if (s.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
            s = s[4..];
        s = s.Trim().Trim('<', '>', '"', '\'');
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    private static byte[]? ReadStream(Stream? stream, Func<byte[]?> fallback)
    {
        try
        {
            if (stream is not null)
            {
                // Rewinding lets a stream that was already read be copied from the start. A
                // non-seekable stream is copied from its current position.
                if (stream.CanSeek)
                    stream.Position = 0;
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                // An empty copy or any exception falls through to the fallback, and an exception
                // thrown by the fallback gives null.
                if (ms.Length > 0)
                    return ms.ToArray();
            }
        }
        catch { /* try fallback */ }

        try { return fallback(); }
        catch { return null; }
    }

    private static string ToDataUri(byte[] bytes, string mime)
    {
        // A missing or generic octet-stream type is replaced by a sniff of the bytes. Data that is
        // not a recognized image stays application/octet-stream.
        if (string.IsNullOrWhiteSpace(mime)
            || mime.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
            mime = GuessMime("", bytes);
        return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
    }

    private static bool IsImageMime(string? mime)
    {
        if (string.IsNullOrWhiteSpace(mime)) return false;
        return mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeImage(byte[] bytes)
    {
        // Fewer than four bytes never count as an image, and the WebP test needs twelve.
        if (bytes.Length < 4) return false;
        // PNG
        if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return true;
        // JPEG
        if (bytes[0] == 0xFF && bytes[1] == 0xD8) return true;
        // GIF
        if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46) return true;
        // BMP
        if (bytes[0] == 0x42 && bytes[1] == 0x4D) return true;
        // WebP (RIFF....WEBP)
        if (bytes.Length >= 12
            && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46
            && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
            return true;
        return false;
    }

    private static string GuessMime(string name, byte[] bytes)
    {
        // A known extension wins over content, so a name ending in .png is typed image/png
        // whatever its bytes. Without one, the first byte picks the type, and anything else that
        // LooksLikeImage accepted is treated as WebP. TIFF is recognized only by name.
        var ext = Path.GetExtension(name)?.ToLowerInvariant() ?? "";
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            ".tif" or ".tiff" => "image/tiff",
            _ => LooksLikeImage(bytes)
                ? (bytes[0] == 0x89 ? "image/png"
                   : bytes[0] == 0xFF ? "image/jpeg"
                   : bytes[0] == 0x47 ? "image/gif"
                   : bytes[0] == 0x42 ? "image/bmp"
                   : "image/webp")
                : "application/octet-stream",
        };
    }
}
