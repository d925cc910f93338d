/*
 * Rewrites the HTML of a Domino document so that image references become base64 data URIs: cid:
 * tokens in src, background and CSS url(), and quoted bare image file names. Resolve first builds
 * a map from lookup keys to image bytes by walking the document's MIME tree and the embedded
 * objects of its rich-text body. It then lists the attachment names in item order. Every matched
 * token goes through ResolveTokenToDataUri, which tries the map, then attachment names, then
 * numeric indexes, then two fallbacks. Domino access is late-bound through dynamic or reflection
 * and wrapped in catch-all handlers, so a failing step only means fewer images are resolved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

[SupportedOSPlatform("windows")]
internal static class NsfInlineImageRewriter
{
    /// <summary>
    /// Raw image size limit of 5 * 1024 * 1024 = 5,242,880 bytes. Above it, BytesToDataUri returns
    /// null and the original reference stays in the HTML.
    /// </summary>
    private const int MaxDataUriBytes = 5 * 1024 * 1024;

    // EMBED_OBJECT; 1452 is EMBED_OBJECTLINK and 1454 EMBED_ATTACHMENT.
    private const int EmbedOle = 1453;

    /// <summary>
    /// An item counts as an attachment record if its type equals this value or its name is $FILE.
    /// </summary>
    private const int ItemTypeAttachment = 1084;

    /// <summary>
    /// Multiline lets $ anchor at each header line end, and the lazy group with an optional &gt;
    /// keeps brackets out of the capture. For example, "Content-ID: &lt;img1@x&gt;" yields
    /// "img1@x".
    /// </summary>
    private static readonly Regex RxContentId = new(@"content-id\s*:\s*<?([^>\r\n]+?)>?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    private static readonly Regex RxContentLocation = new(@"content-location\s*:\s*<?([^>\r\n]+?)>?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// The three alternatives fill group 1, 2 or 3: an RFC 2231 filename* (with or without the
    /// UTF-8'' prefix), a quoted filename, or an unquoted filename up to a semicolon or whitespace.
    /// </summary>
    private static readonly Regex RxDispositionFilename = new(
        @"filename\*=(?:UTF-8''|)([^;\r\n]+)|filename\s*=\s*""([^""]+)""|filename\s*=\s*([^;\s\r\n]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is an optional opening quote and group 3 must repeat it, so src=cid:abc with no
    /// quotes matches as well as src="cid:abc". Group 2 is the token.
    /// </summary>
    private static readonly Regex RxSrcCid = new(@"\bsrc\s*=\s*(['""]?)cid:([^""'\s>]+)(\1)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RxBackgroundCid = new(@"\bbackground\s*=\s*(['""]?)cid:([^""'\s>]+)(\1)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is the token inside url(...). The quotes are optional and are not required to pair.
    /// </summary>
    private static readonly Regex RxUrlCid = new(@"url\s*\(\s*['""]?cid:([^'"")]+)['""]?\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Cheap check before loading Domino attachments for NSF rest preview.</summary>
    public static bool NeedsInlineResolution(string html)
    {
        // Resolve uses this as its gate. Any "cid:" substring, or a relative image file name in an
        // img src or a CSS url(), is enough to return true.
        if (string.IsNullOrEmpty(html))
            return false;

        if (html.Contains("cid:", StringComparison.OrdinalIgnoreCase))
            return true;

        if (RxUrlCid.IsMatch(html))
            return true;

        if (Regex.IsMatch(html, @"\bbackground\s*=\s*['""]?cid:", RegexOptions.IgnoreCase))
            return true;

        // The (?![a-z]+:) lookahead rejects values that start with a scheme such as http: or
        // data:, so only local names like "pic.png" count.
        if (Regex.IsMatch(html,
                @"<img\b[^>]*\bsrc\s*=\s*[""'](?![a-z]+:)([^""']+\.(?:png|jpe?g|gif|bmp|webp))[""']",
                RegexOptions.IgnoreCase))
            return true;

        if (Regex.IsMatch(html,
                @"url\s*\(\s*['""]?(?![a-z]+:)([^'"")]+\.(?:png|jpe?g|gif|bmp|webp))['""]?\s*\)",
                RegexOptions.IgnoreCase))
            return true;

        return false;
    }

    /// <summary>Replaces MIME cid / filename / index / single-image references with data URLs.</summary>
    public static string Resolve(object docObj, object? sessionObj, string? html)
    {
        // Returns the input unchanged, including null, when there is no document or nothing to
        // resolve.
        if (docObj is null || string.IsNullOrEmpty(html) || !NeedsInlineResolution(html))
            return html!;

        var inlineByKey = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Each collector is guarded separately, so a COM failure in one still leaves the other's
        // entries and the attachment-based fallbacks usable.
        try { CollectImagePartsFromMime(docObj, sessionObj, inlineByKey); }
        catch { }

        try { CollectRichTextEmbeddedImageBytes(docObj, inlineByKey); }
        catch { }

        var attachOrder = CollectOrderedAttachmentNames(docObj);
        var imageLike = FilterImageLikeNames(attachOrder);

        // The fallback flags are fixed once from the collected state. Example: an empty map with
        // imageLike = [a.png, b.jpg] turns the sequential fallback on and the single-image
        // fallback off. With only [a.png], both are on.
        var ctx = new ResolveContext
        {
            UseSequentialGuidAttachmentFallback = inlineByKey.Count == 0 && imageLike.Count > 0,
            SingleImageAttachmentWhenMapEmpty = inlineByKey.Count == 0 && imageLike.Count == 1
        };

        string body = html;

        // Passes run in this order: url(cid:), background=cid:, src=cid:, bare src names, then
        // bare url() names. The sequential fallback advances a shared ordinal, so this order
        // decides which attachment each opaque token receives.
        body = RxUrlCid.Replace(body, m =>
        {
            var tok = m.Groups[1].Value;
            var du = ResolveTokenToDataUri(tok, docObj, inlineByKey, attachOrder, imageLike, ctx);
            return du is not null ? $"url({du})" : m.Value;
        });

        body = RxBackgroundCid.Replace(body, m =>
        {
            // An unquoted match is written back with double quotes, so the data URI always ends up
            // as a quoted attribute value.
            var q = string.IsNullOrEmpty(m.Groups[1].Value) ? "\"" : m.Groups[1].Value;
            var du = ResolveTokenToDataUri(m.Groups[2].Value, docObj, inlineByKey, attachOrder, imageLike, ctx);
            return du is not null ? $"background={q}{du}{q}" : m.Value;
        });

        body = RxSrcCid.Replace(body, m =>
        {
            var q = string.IsNullOrEmpty(m.Groups[1].Value) ? "\"" : m.Groups[1].Value;
            var du = ResolveTokenToDataUri(m.Groups[2].Value, docObj, inlineByKey, attachOrder, imageLike, ctx);
            return du is not null ? $"src={q}{du}{q}" : m.Value;
        });

        // The bare-name passes run after the cid passes. Values already rewritten start with
        // data:, which their lookaheads exclude, so they are not resolved twice.
        body = ReplaceBareImageRefsInAttributes(body, "src", docObj, inlineByKey, attachOrder, imageLike, ctx);
        body = ReplaceBareImageRefsInStyleUrl(body, docObj, inlineByKey, attachOrder, imageLike, ctx);

        return body;
    }

    /// <summary>Quoted <c>attr="foo.png"</c> (local basename), not cid/data/http.</summary>
    private static string ReplaceBareImageRefsInAttributes(
        string html,
        string attrName,
        object docObj,
        Dictionary<string, byte[]> inlineByKey,
        List<string> attachOrder,
        List<string> imageLike,
        ResolveContext ctx)
    {
        var pattern = @"\b" + Regex.Escape(attrName) +
                      @"\s*=\s*(['""])(?!(?i)(?:cid:|data:|https?:|mailto:|file:))([^'""]+\.(?:png|jpe?g|gif|bmp|webp))\1";
        return Regex.Replace(html, pattern, m =>
        {
            var q = m.Groups[1].Value;
            var raw = m.Groups[2].Value.Trim();
            var du = ResolveTokenToDataUri(raw, docObj, inlineByKey, attachOrder, imageLike, ctx);
            return du is not null ? $"{attrName}={q}{du}{q}" : m.Value;
        }, RegexOptions.IgnoreCase);
    }

    private static string ReplaceBareImageRefsInStyleUrl(
        string html,
        object docObj,
        Dictionary<string, byte[]> inlineByKey,
        List<string> attachOrder,
        List<string> imageLike,
        ResolveContext ctx)
    {
        // The quote is optional, but \1 makes the closing quote equal the opening one, including
        // the case where both are empty.
        return Regex.Replace(html,
            @"url\s*\(\s*(['""]?)(?!(?i)(?:cid:|data:|https?:|file:))([^'"")]+\.(?:png|jpe?g|gif|bmp|webp))\1\s*\)",
            m =>
            {
                var raw = m.Groups[2].Value.Trim();
                var du = ResolveTokenToDataUri(raw, docObj, inlineByKey, attachOrder, imageLike, ctx);
                return du is not null ? $"url({du})" : m.Value;
            }, RegexOptions.IgnoreCase);
    }

    private static string? ResolveTokenToDataUri(
        string rawToken,
        object docObj,
        Dictionary<string, byte[]> inlineByKey,
        List<string> attachOrder,
        List<string> imageLike,
        ResolveContext ctx)
    {
        // normCid drops the cid: prefix and brackets and is used for the name and index lookups.
        // The inline lookup takes rawToken, because BuildLookupKeySet does its own stripping.
        var normCid = StripCidPrefixAndBrackets(rawToken) ?? rawToken.Trim().Trim('"', '\'', '<', '>');

        var inline = FindInlineBytesForToken(inlineByKey, rawToken);
        if (inline is { Length: > 0 })
            return BytesToDataUri(inline);

        var attachHit = MatchAttachmentName(normCid, attachOrder);
        if (!string.IsNullOrEmpty(attachHit))
        {
            var ab = ExtractAttachmentBytes(docObj, attachHit);
            if (ab is { Length: > 0 })
                return BytesToDataUri(ab);
        }

        // A numeric token is tried as a zero-based index, then as a one-based index. Example with
        // three image attachments: "2" tries imageLike[2] and, if that fails, imageLike[1]; "3"
        // only tries imageLike[2]; "0" only tries imageLike[0].
        if (int.TryParse(normCid, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int idx))
        {
            if (idx >= 0 && idx < imageLike.Count)
            {
                var ab = ExtractAttachmentBytes(docObj, imageLike[idx]);
                if (ab is { Length: > 0 })
                    return BytesToDataUri(ab);
            }

            if (idx > 0 && idx <= imageLike.Count)
            {
                var ab2 = ExtractAttachmentBytes(docObj, imageLike[idx - 1]);
                if (ab2 is { Length: > 0 })
                    return BytesToDataUri(ab2);
            }
        }

        // Each token reaching this point consumes the next ordinal even when extraction fails.
        // Example with two images and three opaque tokens: the first gets a.png, the second b.jpg,
        // and the third falls through and gets null.
        if (ctx.UseSequentialGuidAttachmentFallback && imageLike.Count > 0)
        {
            int ord = ctx.OpaqueGuidAttachmentOrdinal;
            if (ord < imageLike.Count)
            {
                ctx.OpaqueGuidAttachmentOrdinal++;
                var ab = ExtractAttachmentBytes(docObj, imageLike[ord]);
                if (ab is { Length: > 0 })
                    return BytesToDataUri(ab);
            }
        }

        // This flag is only set when there is exactly one image attachment, so every remaining
        // unmatched token maps to that image, even after the sequential fallback has used it.
        if (ctx.SingleImageAttachmentWhenMapEmpty && imageLike.Count == 1)
        {
            var ab = ExtractAttachmentBytes(docObj, imageLike[0]);
            if (ab is { Length: > 0 })
                return BytesToDataUri(ab);
        }

        return null;
    }

    /// <summary>
    /// The MIME type comes from the byte signature and defaults to image/png. Empty or oversized
    /// input yields null, so the caller keeps the original text.
    /// </summary>
    private static string? BytesToDataUri(byte[] bytes)
    {
        if (bytes.Length == 0 || bytes.Length > MaxDataUriBytes)
            return null;
        var mime = SniffImageMime(bytes);
        return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Strips brackets, quotes and cid:, cuts at '@' only when it is not the first character, then
    /// lowercases. Example: "&lt;Image001.png@01D2&gt;" becomes "image001.png".
    /// </summary>
    private static string? NormalizeCidForLookup(string? cid)
    {
        if (string.IsNullOrWhiteSpace(cid))
            return null;

        var c = cid.Trim().Trim('<', '>', '"', '\'');
        if (c.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
            c = c[4..].Trim();

        var at = c.IndexOf('@');
        if (at > 0)
            c = c[..at];

        c = c.Trim();
        return string.IsNullOrEmpty(c) ? null : c.ToLowerInvariant();
    }

    /// <summary>
    /// Does the same stripping as NormalizeCidForLookup but keeps the domain part and the original
    /// case. It returns null when nothing remains.
    /// </summary>
    private static string? StripCidPrefixAndBrackets(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        var c = s.Trim().Trim('<', '>', '"', '\'');
        if (c.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
            c = c[4..].Trim();
        return string.IsNullOrEmpty(c) ? null : c;
    }

    /// <summary>
    /// Registration and lookup both build keys here, so the two sides line up. Example:
    /// "cid:dir\Pic.PNG@host" gives {"dir\pic.png", "dir\pic.png@host", "pic.png", "pic.png@host"}.
    /// The base name is taken after converting backslashes to slashes.
    /// </summary>
    private static HashSet<string> BuildLookupKeySet(string? rawId)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        var stripped = StripCidPrefixAndBrackets(rawId);
        if (string.IsNullOrEmpty(stripped))
            return set;

        var norm = NormalizeCidForLookup(stripped);
        if (!string.IsNullOrEmpty(norm))
            set.Add(norm);

        set.Add(stripped.ToLowerInvariant());

        var fileOnly = Path.GetFileName(stripped.Replace('\\', '/'));
        if (!string.IsNullOrEmpty(fileOnly))
        {
            var n2 = NormalizeCidForLookup(fileOnly);
            if (!string.IsNullOrEmpty(n2))
                set.Add(n2);
            set.Add(fileOnly.ToLowerInvariant());
        }

        return set;
    }

    /// <summary>
    /// The first registration of a key wins. A later part that produces the same key does not
    /// overwrite it.
    /// </summary>
    private static void RegisterImageKeys(Dictionary<string, byte[]> map, byte[] raw, string? rawLabel)
    {
        if (raw.Length == 0 || string.IsNullOrWhiteSpace(rawLabel))
            return;
        foreach (var k in BuildLookupKeySet(rawLabel))
        {
            if (!string.IsNullOrEmpty(k) && !map.ContainsKey(k))
                map[k] = raw;
        }
    }

    /// <summary>
    /// Tries the exact key set first. If none matches, falls back to a substring match in either
    /// direction.
    /// </summary>
    private static byte[]? FindInlineBytesForToken(Dictionary<string, byte[]> map, string rawToken)
    {
        if (map.Count == 0 || string.IsNullOrEmpty(rawToken))
            return null;

        foreach (var k in BuildLookupKeySet(rawToken))
        {
            if (map.TryGetValue(k, out var b) && b is { Length: > 0 })
                return b;
        }

        // Both the needle and the key must be at least 5 characters, which keeps very short tokens
        // from matching broadly. The first hit in dictionary enumeration order is returned.
        // Example: token "image001" finds key "image001.png".
        var needle = (StripCidPrefixAndBrackets(rawToken) ?? rawToken.Trim()).ToLowerInvariant();
        if (needle.Length < 5)
            return null;

        foreach (var kv in map)
        {
            if (kv.Value is not { Length: > 0 })
                continue;
            if (kv.Key.Length < 5)
                continue;
            if (kv.Key.Contains(needle, StringComparison.Ordinal) || needle.Contains(kv.Key, StringComparison.Ordinal))
                return kv.Value;
        }

        return null;
    }

    /// <summary>
    /// Requires a session; without one nothing is collected. ConvertMime is switched off while
    /// walking, and the previous value is restored in finally, but only if it could be read.
    /// </summary>
    private static void CollectImagePartsFromMime(object docObj, object? sessionObj,
        Dictionary<string, byte[]> map)
    {
        if (sessionObj is null) return;

        dynamic session = sessionObj;
        dynamic doc = docObj;

        bool? prevConvert = null;
        try
        {
            try { prevConvert = (bool)session.ConvertMime; }
            catch { prevConvert = null; }

            try { session.ConvertMime = false; }
            catch { }

            dynamic? body = null;
            // Tries the named Body entity first, then the document's default MIME entity.
            try { body = doc.GetMIMEEntity("Body"); }
            catch { }

            if (body == null)
            {
                try { body = doc.GetMIMEEntity(); }
                catch { }
            }

            if (body == null)
                return;

            try
            {
                WalkMimeEntity(body, session, map);
            }
            finally
            {
                DominoCom.TryRelease(body);
            }
        }
        finally
        {
            if (prevConvert.HasValue)
            {
                try { session.ConvertMime = prevConvert.Value; } catch { }
            }
        }
    }

    /// <summary>
    /// Recurses through multipart containers and records only leaf parts that look like images and
    /// carry at least one naming header.
    /// </summary>
    private static void WalkMimeEntity(object ent, object session, Dictionary<string, byte[]> map)
    {
        if (ent is null) return;

        dynamic entity = ent;

        var ct = "";
        try { ct = ((string?)entity.ContentType ?? "").Trim().ToLowerInvariant(); }
        catch { }

        if (ct == "multipart" || ct.StartsWith("multipart/", StringComparison.Ordinal))
        {
            dynamic? child = null;
            try { child = entity.GetFirstChildEntity(); }
            catch { child = null; }
            // The next sibling is fetched before the current child is released, because the child
            // is the only handle to navigate from.
            while (child != null)
            {
                try { WalkMimeEntity(child, session, map); }
                finally
                {
                    dynamic? nxt = null;
                    try { nxt = child.GetNextSibling(); } catch { nxt = null; }
                    DominoCom.TryRelease(child);
                    child = nxt;
                }
            }

            return;
        }

        var sub = "";
        try { sub = ((string?)entity.ContentSubType ?? "").Trim(); }
        catch { }

        var hdr = GetMimeEntityHeaderText(ent) ?? "";

        var cid = ParseHeaderValue(RxContentId, hdr);
        var cloc = ParseHeaderValue(RxContentLocation, hdr);
        var fn = ParseContentDispositionFilename(hdr);

        // If no bytes come back, DecodeContent is called and the read is tried once more.
        var payload = GetMimeEntityContentBytes(ent, session);
        if (payload is null || payload.Length == 0)
        {
            try { entity.DecodeContent(); }
            catch { }

            payload = GetMimeEntityContentBytes(ent, session);
        }

        if (payload is null || payload.Length == 0)
            return;

        bool img = ct == "image" || ct.StartsWith("image/", StringComparison.Ordinal);
        if (!img && ct == "application" && sub.Equals("octet-stream", StringComparison.OrdinalIgnoreCase))
            img = LooksLikeImageBytes(payload);

        // A non-image part with no Content-Id, Content-Location or filename is skipped, since no
        // label could reference it.
        if (!img && string.IsNullOrEmpty(cid) && string.IsNullOrEmpty(cloc) && string.IsNullOrEmpty(fn))
            return;

        // A non-image part is kept only if its bytes or one of its names or its subtype suggest an
        // image.
        if (!img && !LooksLikeImageBytes(payload) && !IsImageFileHint(sub) && !IsImageFileHint(cloc)
            && !IsImageFileHint(cid) && !IsImageFileHint(fn))
            return;

        // Up to three labels are registered, all pointing to the same payload array.
        foreach (var k in new[] { cid, cloc, fn })
        {
            if (!string.IsNullOrWhiteSpace(k))
                RegisterImageKeys(map, payload, k.Trim());
        }
    }

    /// <summary>
    /// Checks several candidate property names case-insensitively by reflection and returns the
    /// first non-blank string. The final dynamic Headers read covers objects whose properties
    /// reflection does not find but dynamic binding can resolve.
    /// </summary>
    private static string? GetMimeEntityHeaderText(object ent)
    {
        foreach (var pn in new[] { "Headers", "HeaderText", "Header", "HeaderMIME" })
        {
            try
            {
                var t = ent.GetType();
                var pi = t.GetProperty(pn, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (pi is null)
                    continue;
                if (pi.GetValue(ent) is string s && !string.IsNullOrWhiteSpace(s))
                    return s;
            }
            catch { }
        }

        try
        {
            if (((dynamic)ent).Headers is string h0 && !string.IsNullOrWhiteSpace(h0))
                return h0;
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Content is written into a fresh session stream through GetContentAsBytes, called with the
    /// argument list that matches its parameter count. The stream is released in finally.
    /// </summary>
    private static byte[]? GetMimeEntityContentBytes(object entObj, object sessionObj)
    {
        dynamic ent = entObj;
        dynamic session = sessionObj;
        object? st = null;

        try
        {
            st = session.CreateStream();
            if (st is null) return null;

            var mi = entObj.GetType().GetMethod("GetContentAsBytes");
            if (mi is null)
                return null;

            var ps = mi.GetParameters();
            if (ps.Length == 2)
                mi.Invoke(ent, new object[] { st, true });
            else if (ps.Length == 1)
                mi.Invoke(ent, new object[] { st });
            else
                return null;

            return TryReadNotesStreamBytes(st);
        }
        catch { return null; }
        finally
        {
            DominoCom.TryRelease(st);
        }
    }

    private static byte[]? TryReadNotesStreamBytes(object streamObj)
    {
        try
        {
            var st = streamObj.GetType();
            var rm = st.GetMethod("Read", Type.EmptyTypes);
            if (rm != null)
            {
                var o = rm.Invoke(streamObj, null);
                if (o is byte[] buf && buf.Length > 0)
                    return buf;
                if (o is object[] rawObjs)
                {
                    try
                    {
                        var list = new List<byte>(rawObjs.Length);
                        foreach (var x in rawObjs)
                            list.Add(Convert.ToByte(x));
                        if (list.Count > 0)
                            return list.ToArray();
                    }
                    catch { }
                }
            }

            var rt = st.GetMethod("ReadText", Type.EmptyTypes);
            if (rt != null)
            {
                if (rt.Invoke(streamObj, null) is string str && !string.IsNullOrEmpty(str))
                {
                    var b = new byte[str.Length];
                    for (int i = 0; i < str.Length; i++)
                        b[i] = (byte)(str[i] & 0xFF);
                    return b;
                }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Takes the first successful group. Only the filename* form is percent-decoded. Example:
    /// filename*=UTF-8''a%20b.png gives "a b.png".
    /// </summary>
    private static string? ParseContentDispositionFilename(string? headers)
    {
        if (string.IsNullOrEmpty(headers))
            return null;
        var m = RxDispositionFilename.Match(headers);
        if (!m.Success)
            return null;
        if (m.Groups[1].Success && !string.IsNullOrWhiteSpace(m.Groups[1].Value))
            return Uri.UnescapeDataString(m.Groups[1].Value.Trim().Trim('"', '\''));
        if (m.Groups[2].Success && !string.IsNullOrWhiteSpace(m.Groups[2].Value))
            return m.Groups[2].Value.Trim();
        if (m.Groups[3].Success && !string.IsNullOrWhiteSpace(m.Groups[3].Value))
            return m.Groups[3].Value.Trim();
        return null;
    }

    /// <summary>
    /// Returns group 1 with brackets and quotes trimmed, or null when nothing is left.
    /// </summary>
    private static string? ParseHeaderValue(Regex rx, string? headers)
    {
        if (string.IsNullOrEmpty(headers))
            return null;
        var m = rx.Match(headers);
        if (!m.Success)
            return null;
        var v = m.Groups[1].Value.Trim().Trim('<', '>', '"', '\'');
        return string.IsNullOrEmpty(v) ? null : v;
    }

    /// <summary>Rich text may reference images by embed name without MIME part names.</summary>
    private static void CollectRichTextEmbeddedImageBytes(object docObj, Dictionary<string, byte[]> map)
    {
        // Checks both Body and $Body. The finally block releases each item object, including on
        // the continue paths.
        dynamic doc = docObj;
        foreach (var bodyItem in new[] { "Body", "$Body" })
        {
            dynamic? bodyObj = null;
            try
            {
                try
                {
                    if (doc.HasItem(bodyItem) != true)
                        continue;
                    bodyObj = doc.GetFirstItem(bodyItem);
                }
                catch { continue; }

                if (bodyObj == null)
                    continue;

                try
                {
                    // Items whose type reads as 1281 are skipped. If the type cannot be read, the
                    // item is still processed.
                    if (Convert.ToInt32(bodyObj.type) == 1281)
                        continue;
                }
                catch { }

                object? eos;
                try { eos = bodyObj.EmbeddedObjects; }
                catch { continue; }

                if (eos is null)
                    continue;

                foreach (var item in CoerceToList(eos))
                {
                    if (item is null || !IsLikelyRichTextImageEmbed(item))
                        continue;

                    string? embName;
                    try { embName = (string?)((dynamic)item).Name; }
                    catch { continue; }

                    if (string.IsNullOrWhiteSpace(embName))
                        continue;

                    // Embed bytes are fetched by attachment name, so an embed is only registered
                    // if an attachment with that name exists and its bytes or name suggest an
                    // image.
                    byte[]? got = ExtractAttachmentBytes(docObj, embName.Trim());
                    if (got is null || got.Length == 0)
                        continue;

                    bool looksLike = LooksLikeImageBytes(got) || IsImageFileHint(embName);
                    if (!looksLike)
                        continue;

                    RegisterImageKeys(map, got, embName);
                }
            }
            finally
            {
                DominoCom.TryRelease(bodyObj);
            }
        }
    }

    /// <summary>
    /// Only EmbedOle is excluded. An unreadable type counts as a possible image.
    /// </summary>
    private static bool IsLikelyRichTextImageEmbed(object eo)
    {
        try
        {
            int typ = Convert.ToInt32(((dynamic)eo).Type);
            if (typ == EmbedOle)
                return false;
        }
        catch { }
        return true;
    }

    /// <summary>
    /// A string returns an empty list because it would otherwise enumerate as chars. The dynamic
    /// foreach is retried only when typed enumeration produced nothing. Nulls are dropped.
    /// </summary>
    private static List<object> CoerceToList(object? o)
    {
        var list = new List<object>();
        if (o is null) return list;
        if (o is string) return list;

        if (o is IEnumerable ie)
        {
            try
            {
                foreach (var x in ie)
                    if (x is not null) list.Add(x);
            }
            catch { }
        }

        if (list.Count == 0)
        {
            try
            {
                dynamic seq = o;
                foreach (var x in seq)
                {
                    if (x != null)
                        list.Add(x);
                }
            }
            catch { }
        }

        return list;
    }

    /// <summary>
    /// Keeps document item order and removes duplicates case-insensitively, keeping the first
    /// spelling. The index and sequential fallbacks depend on this order.
    /// </summary>
    private static List<string> CollectOrderedAttachmentNames(object docObj)
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            dynamic doc = docObj;
            object[]? items = null;
            try
            {
                // When the as-cast yields null, a hard cast is tried. A failed cast lands in the
                // catch, and the method returns an empty list.
                var arr = doc.Items as object[];
                if (arr is null)
                    arr = (object[])doc.Items;
                items = arr;
            }
            catch { items = null; }

            if (items is null)
                return list;

            foreach (var it in items)
            {
                if (it is null) continue;
                try
                {
                    dynamic obj = it;
                    string? nm = null;
                    try { nm = (obj.Name as string); }
                    catch { }

                    bool recNamed = string.Equals(nm, "$FILE", StringComparison.OrdinalIgnoreCase);
                    bool recAttach = false;
                    try { recAttach = Convert.ToInt32(obj.type) == ItemTypeAttachment; }
                    catch { }

                    if (!recNamed && !recAttach)
                        continue;

                    // The name comes from the first value. Text is used only when reading Values
                    // throws.
                    string? paired = null;
                    try
                    {
                        if (obj.Values is object[] vs && vs.Length > 0)
                            paired = Convert.ToString(vs[0]);
                    }
                    catch
                    {
                        try { paired = (obj.Text as string); }
                        catch { paired = null; }
                    }

                    if (string.IsNullOrWhiteSpace(paired))
                        continue;

                    var t = paired!.Trim();
                    if (seen.Add(t))
                        list.Add(t);
                }
                catch { }
            }
        }
        catch { }

        return list;
    }

    /// <summary>
    /// Where keeps the input order, so indexes into imageLike follow document item order.
    /// </summary>
    private static List<string> FilterImageLikeNames(List<string> names)
    {
        return names.Where(n => IsImageFileHint(n) || IsImageFileHint(Path.GetFileName(n))).ToList();
    }

    /// <summary>
    /// Tiers in order: exact case-insensitive name, equal base name, equal normalized key, then
    /// substring. Example: key "logo.png@01" against "Logo.png" fails the first two tiers, then
    /// matches because both normalize to "logo.png".
    /// </summary>
    private static string? MatchAttachmentName(string key, List<string> ordered)
    {
        foreach (var o in ordered)
        {
            if (string.Equals(o, key, StringComparison.OrdinalIgnoreCase))
                return o;
        }

        var fileOnly = Path.GetFileName(key.Replace('\\', '/'));
        if (string.IsNullOrEmpty(fileOnly))
            fileOnly = key;

        var keyNorm = NormalizeCidForLookup(key) ?? fileOnly.ToLowerInvariant();

        foreach (var o in ordered)
        {
            var onlyOrig = Path.GetFileName(o);
            if (string.Equals(onlyOrig, fileOnly, StringComparison.OrdinalIgnoreCase))
                return o;
            var oKey = NormalizeCidForLookup(onlyOrig);
            if (!string.IsNullOrEmpty(oKey) && oKey == keyNorm)
                return o;
        }

        // A bare number is an index token, resolved by the caller's index logic, not by substring.
        if (fileOnly.All(char.IsDigit))
            return null;

        // Returns the first attachment whose name contains the key's base name, ignoring case.
        foreach (var o in ordered)
        {
            if (o.Contains(fileOnly, StringComparison.OrdinalIgnoreCase))
                return o;
        }

        return null;
    }

    /// <summary>
    /// Extracts the attachment into a new temp directory named with 12 hex characters of a GUID,
    /// reads the file, and deletes the directory in finally. Any failure yields null.
    /// </summary>
    private static byte[]? ExtractAttachmentBytes(object docObj, string attachName)
    {
        if (string.IsNullOrWhiteSpace(attachName))
            return null;

        var root = Path.GetTempPath();
        var dir = Path.Combine(root, "wc_nsf_inline_" +
            Guid.NewGuid().ToString("N")[..12]);

        try
        {
            Directory.CreateDirectory(dir);

            dynamic doc = docObj;
            dynamic? att = null;
            try { att = doc.GetAttachment(attachName.Trim()); }
            catch { att = null; }
            if (att == null)
                return null;

            // Invalid file name characters become '_'. "img.bin" is used when the name has no base
            // part.
            var outFile = Path.GetFileName(attachName);
            if (string.IsNullOrWhiteSpace(outFile))
                outFile = "img.bin";
            foreach (var c in Path.GetInvalidFileNameChars())
                outFile = outFile.Replace(c, '_');

            var outPath = Path.Combine(dir, outFile);
            try
            {
                att.ExtractFile(outPath);
            }
            finally
            {
                DominoCom.TryRelease(att);
            }

            if (!File.Exists(outPath))
                return null;

            var raw = File.ReadAllBytes(outPath);
            // An empty file is returned as null, so callers treat it like a missing attachment.
            return raw.Length == 0 ? null : raw;
        }
        catch { return null; }
        finally
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
            catch { }
        }
    }

    /// <summary>
    /// Checks the extension case-insensitively, for these six extensions only.
    /// </summary>
    private static bool IsImageFileHint(string? hint)
    {
        if (string.IsNullOrEmpty(hint)) return false;
        var lower = hint.ToLowerInvariant();
        return lower.EndsWith(".png", StringComparison.Ordinal)
               || lower.EndsWith(".jpg", StringComparison.Ordinal)
               || lower.EndsWith(".jpeg", StringComparison.Ordinal)
               || lower.EndsWith(".gif", StringComparison.Ordinal)
               || lower.EndsWith(".bmp", StringComparison.Ordinal)
               || lower.EndsWith(".webp", StringComparison.Ordinal);
    }

    /// <summary>
    /// Needs at least 4 bytes, and the GIF test needs 6. The signatures here are the ones
    /// SniffImageMime maps to jpeg, png, gif and bmp.
    /// </summary>
    private static bool LooksLikeImageBytes(byte[] b)
    {
        if (b.Length < 4) return false;
        if (b[0] == 0xFF && b[1] == 0xD8) return true;                       // JPEG
        if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return true;
        if (b.Length >= 6 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F') return true;
        if (b[0] == 'B' && b[1] == 'M') return true;
        return false;
    }

    /// <summary>
    /// Inputs that are too short or have an unknown signature default to image/png.
    /// </summary>
    private static string SniffImageMime(byte[] b)
    {
        if (b.Length < 2) return "image/png";
        if (b[0] == 0xFF && b[1] == 0xD8) return "image/jpeg";
        if (b.Length >= 4 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
            return "image/png";
        if (b.Length >= 6 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F') return "image/gif";
        if (b[0] == 'B' && b[1] == 'M') return "image/bmp";
        return "image/png";
    }

    /// <summary>
    /// Mutable state for one Resolve call. The two flags are set once, and only the sequential
    /// fallback advances the ordinal, which starts at 0.
    /// </summary>
    private sealed class ResolveContext
    {
        public bool UseSequentialGuidAttachmentFallback;
        public bool SingleImageAttachmentWhenMapEmpty;
        public int OpaqueGuidAttachmentOrdinal;
    }
}
