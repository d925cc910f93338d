/*
 * Repairs an Aspose MailMessage in place. The subject and sender display name get their RFC 2047
 * encoded words decoded, and the HTML and plain bodies lose leftover MIME headers, boundary lines,
 * quoted-printable escapes and undecoded Base64. Normalize is the entry point: it repairs the
 * subject and sender, then the bodies, then sets UTF-8 encodings and a UTF-8 meta tag. When the
 * parsed values still look broken and sourcePath names an existing file, the file is read again.
 * Headers are matched line by line, and bodies are found by walking the MIME boundary tree, with a
 * plain Content-Type scan as a fallback. The helpers share no state apart from the compiled
 * regexes at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Email;

namespace AlleLix.Engine.Converters.Core
{
    /// <summary>
    /// Aspose EML 解析修复：MIME 泄漏、Q 编码主题/发件人、HTML 消失、QP 残留。
    /// </summary>
    public static class EmlMimeBodyNormalizer
    {
        /// <summary>
        /// Each step has its own empty catch, so an exception in one step does not skip the steps
        /// after it. sourcePath may be null or missing; then only the in-memory repairs run,
        /// because every file fallback first checks File.Exists.
        /// </summary>
        public static void Normalize(MailMessage message, string sourcePath = null)
        {
            if (message == null)
                return;

            MailInternational.EnsureBootstrapped();

            try { RepairSubjectAndFrom(message, sourcePath); } catch { }
            try { RepairBodies(message, sourcePath); } catch { }

            // The encodings are set after the bodies are rewritten, and they match the UTF-8 meta
            // tag written just below.
            try { message.PreferredTextEncoding = Encoding.UTF8; } catch { }
            try { message.BodyEncoding = Encoding.UTF8; } catch { }
            try
            {
                // Any charset meta tag already in the HTML is replaced, because the body is now a
                // decoded .NET string and no longer bytes in its original charset.
                if (!string.IsNullOrEmpty(message.HtmlBody))
                    message.HtmlBody = EnsureUtf8CharsetMeta(message.HtmlBody);
            }
            catch { }
        }

        // ── 发件人与主题 ──────────────────────────────────────────
        private static void RepairSubjectAndFrom(MailMessage message, string sourcePath)
        {
            // 主题中仍含编码字（=?）时，用自己的 DecodeEncodedWords 解码覆盖
            var subject = message.Subject ?? string.Empty;
            if (subject.IndexOf("=?", StringComparison.Ordinal) >= 0)
            {
                var manualDecode = DecodeEncodedWords(subject);
                // The decoded subject replaces the old one only when it is non-blank and actually
                // differs, so a subject that Aspose already decoded is left alone.
                if (!string.IsNullOrWhiteSpace(manualDecode)
                    && !string.Equals(manualDecode, subject, StringComparison.Ordinal))
                {
                    message.Subject = manualDecode;
                    // The local copy is updated as well, so the weak-subject check below judges
                    // the decoded text and not the raw one.
                    subject = manualDecode;
                }
            }

            // 若主题仍然弱（乱码或没有字母），回退到 .eml 物理文件里找原始 Subject: 行
            if (IsWeakSubject(subject)
                && !string.IsNullOrEmpty(sourcePath)
                && File.Exists(sourcePath))
            {
                // 精确读取 Subject: 头（只匹配 SMTP 头区不含正文）
                if (TryReadHeader(sourcePath, "Subject", out var rawHeaderValue))
                {
                    // The decoded header is written back only if it is not weak itself, so a
                    // header that is garbled in the file too leaves the current subject unchanged.
                    var manual = DecodeEncodedWords(rawHeaderValue.Trim());
                    if (!IsWeakSubject(manual))
                        message.Subject = manual;
                }
                else
                {
                    // 兜底：全文正则找第一个没有乱码的 Subject: 行
                    if (TryFindBestSubjectInFile(sourcePath, out var bestSubject)
                        && !IsWeakSubject(bestSubject))
                    {
                        // This fallback searches every Subject: line in the file, bodies and
                        // forwarded messages included, and takes the first one that decodes to a
                        // non-weak value.
                        message.Subject = bestSubject;
                    }
                }
            }

            // 发件人显示名也做 Q 解码
            try
            {
                // Only the display name changes; the address string is reused as parsed. If the
                // MailAddress constructor throws, the surrounding catch leaves From as it was.
                if (message.From != null)
                {
                    var displayName = message.From.DisplayName ?? string.Empty;
                    if (displayName.IndexOf("=?", StringComparison.Ordinal) >= 0)
                    {
                        var decoded = DecodeEncodedWords(displayName);
                        if (!string.IsNullOrEmpty(decoded))
                            message.From = new MailAddress(message.From.Address, decoded);
                    }
                }
            }
            catch { }
        }

        // ── 正文修复 ──────────────────────────────────────────────
        private static void RepairBodies(MailMessage message, string sourcePath)
        {
            // Works on local copies through a fixed sequence: fallback for empty HTML, spillover
            // trim, quoted-printable decode, Base64 decode, a second trim, and the file reparse as
            // a last resort. The message is written only at the end. Trimming runs both before and
            // after the decodes, because decoding can expose a </html> followed by raw MIME text.
            var html = message.HtmlBody ?? string.Empty;
            var plain = message.Body ?? string.Empty;

            // ── HTML 已解析但视觉上空白 → 先尝试取 HtmlBodyText
            if (IsVisuallyEmptyHtml(html))
            {
                try
                {
                    // The getter is read inside try, so any exception from it clears the HTML
                    // instead of aborting the body repair. A result that is still visually empty
                    // also clears it, so later steps treat the HTML as missing.
                    var fallbackHtml = message.HtmlBodyText;
                    if (!IsVisuallyEmptyHtml(fallbackHtml))
                        html = fallbackHtml;
                    else
                        html = string.Empty;
                }
                catch { html = string.Empty; }
            }

            // ── 剥掉误入 HTML 尾部之后的 MIME 原文 ─────────────────
            html  = TrimMimeSpillover(html);
            // The plain body is trimmed too, but only text that contains a </html> is ever cut.
            plain = TrimMimeSpillover(plain);

            // ── QP 解码 ─────────────────────────────────────────────
            if (LooksLikeQuotedPrintableEncodedHtml(html))
            {
                // The charset comes from any Content-Type header that leaked into the body itself,
                // and defaults to UTF-8. Example: leaked "Content-Type: text/html; charset=gb2312"
                // makes the =XX bytes decode through GB18030 in ResolveEncoding.
                var charset = TrySniffCharsetFromText(html) ?? "utf-8";
                html = DecodeQuotedPrintableToString(html, charset);
            }
            if (LooksLikeQuotedPrintableEncodedHtml(plain))
            {
                var charset = TrySniffCharsetFromText(plain) ?? "utf-8";
                plain = DecodeQuotedPrintableToString(plain, charset);
            }

            // ── Base64 正文泄漏 ──────────────────────────────────────
            if (LooksLikeUnresolvedBase64Text(html))
            {
                // A blank decode result keeps the original text, so a false positive from the
                // heuristic changes nothing.
                var decoded = TryDecodeBase64Body(html, "utf-8");
                if (!string.IsNullOrWhiteSpace(decoded))
                    html = decoded!;
            }
            // LooksLikeUnresolvedBase64Text exempts readable text only when it contains '<', which
            // plain text rarely does. Readable plain text is therefore excluded here explicitly,
            // because prose with its whitespace removed can reach the 95% alphabet ratio.
            if (LooksLikeUnresolvedBase64Text(plain) && !LooksLikeReadableText(plain))
            {
                var decoded = TryDecodeBase64Body(plain, "utf-8");
                if (!string.IsNullOrWhiteSpace(decoded))
                    plain = decoded!;
            }

            // Second trim: the decodes above can yield HTML that has MIME headers or boundaries
            // after </html>.
            html  = TrimMimeSpillover(html);
            plain = TrimMimeSpillover(plain);

            // HTML 剥完 spillover 后若只剩空白壳 → 视作空
            if (IsVisuallyEmptyHtml(html))
                html = string.Empty;

            // ── 文件级重新提取（最后手段）────────────────────────────
            var htmlNeedsRepair  = LooksLikeMimeDump(html)
                                   || LooksLikeQuotedPrintableEncodedHtml(html)
                                   || LooksLikeUnresolvedBase64Text(html);
            // For plain text, only a MIME dump or quoted-printable text triggers the reparse;
            // unresolved Base64 in plain text does not trigger it on its own.
            var plainNeedsRepair = LooksLikeMimeDump(plain)
                                   || LooksLikeQuotedPrintableEncodedHtml(plain);
            // If both bodies are blank, for example because the parser lost the body entirely, the
            // reparse is triggered as well.
            var needsFileReparse = htmlNeedsRepair || plainNeedsRepair
                || (string.IsNullOrWhiteSpace(html) && string.IsNullOrWhiteSpace(plain));

            // The file is read again only for the MIME text extensions accepted by
            // IsMimeSourceExtension; any other source keeps the in-memory results.
            if (needsFileReparse
                && !string.IsNullOrEmpty(sourcePath)
                && File.Exists(sourcePath)
                && IsMimeSourceExtension(sourcePath)
                && TryExtractPreferredBodyFromFile(sourcePath, out var extracted, out var extractedIsHtml))
            {
                // An extracted HTML body replaces the current HTML unconditionally, even when only
                // the plain body triggered the reparse.
                if (extractedIsHtml && !string.IsNullOrWhiteSpace(extracted))
                {
                    html = extracted;
                }
                else if (!extractedIsHtml && !string.IsNullOrWhiteSpace(extracted))
                {
                    // An extracted plain body is taken when the HTML is unusable, or when the
                    // current plain text is blank or a MIME dump; otherwise the existing plain
                    // body is kept.
                    if (string.IsNullOrWhiteSpace(html)
                        || LooksLikeMimeDump(html)
                        || LooksLikeUnresolvedBase64Text(html)
                        || LooksLikeQuotedPrintableEncodedHtml(html))
                        plain = extracted;
                    else if (string.IsNullOrWhiteSpace(plain) || LooksLikeMimeDump(plain))
                        plain = extracted;
                }
            }

            // ── 写回：确保 HTML 与纯文本都不含 MIME 残留 ─────────
            var finalHtml  = string.IsNullOrWhiteSpace(html)  || IsVisuallyEmptyHtml(html)
                             || LooksLikeMimeDump(html)
                             || LooksLikeQuotedPrintableEncodedHtml(html)
                             || LooksLikeUnresolvedBase64Text(html)
                             ? null : html;

            // Quoted-printable is not a reason to reject plain text here, so plain text that still
            // looks QP-encoded is written back as it is.
            var finalPlain = string.IsNullOrWhiteSpace(plain)
                             || LooksLikeMimeDump(plain)
                             || LooksLikeUnresolvedBase64Text(plain)
                             ? null : plain;

            if (finalHtml != null)
            {
                // HTML takes priority. After it is written, Body is rebuilt from the HTML when
                // plain is a dump or Base64, or set to the usable plain text. When plain is blank,
                // Body keeps whatever the parser had.
                message.HtmlBody = finalHtml;
                // 纯文本不可用时，用剥掉标签后的 HTML 文本回填
                if (LooksLikeMimeDump(plain)
                    || LooksLikeUnresolvedBase64Text(plain))
                {
                    // StripTagsToText collapses all whitespace into single spaces, so a Body
                    // rebuilt here has no line breaks.
                    try { message.Body = StripTagsToText(finalHtml); } catch { }
                }
                else if (!string.IsNullOrWhiteSpace(plain) && !LooksLikeMimeDump(plain))
                {
                    message.Body = finalPlain;
                }
            }
            else if (finalPlain != null)
            {
                // HTML 没有可用内容 → 彻底清空 HtmlBody，仅保留纯文本
                message.Body = finalPlain;
                // HTML rejected above is cleared so the message does not carry a broken HTML body
                // next to a usable plain one. Blank HTML counts as visually empty, so it is
                // cleared too.
                if (LooksLikeMimeDump(html)
                    || LooksLikeQuotedPrintableEncodedHtml(html)
                    || LooksLikeUnresolvedBase64Text(html)
                    || IsVisuallyEmptyHtml(html))
                {
                    try { message.HtmlBody = null; } catch { }
                }
            }
            else
            {
                // 两者都不够好，至少写回能解码的版本
                if (!string.IsNullOrEmpty(html) && html != (message.HtmlBody ?? string.Empty))
                    message.HtmlBody = html;
                // Last resort: each decoded version is written only if it differs from the current
                // property, so a message whose bodies did not change is not rewritten.
                if (!string.IsNullOrEmpty(plain) && plain != (message.Body ?? string.Empty))
                    message.Body = plain;
            }
        }

        // ── 判断函数 ─────────────────────────────────────────────

        /// <summary>
        /// 剥掉 script/style/注释、HTML 标签、HTML 实体及不可见空格后，
        /// 若什么都不剩，视为视觉空白；含 &lt;img&gt; 的 HTML 不算空白。
        /// </summary>
        internal static bool IsVisuallyEmptyHtml(string? html)
        {
            // Null, empty or whitespace counts as empty. The catch below therefore returns false,
            // treating the HTML as not empty when a regex fails.
            if (string.IsNullOrWhiteSpace(html))
                return true;
            try
            {
                // 先去掉 script/style/注释与所有 HTML 标签
                var noTags = Regex.Replace(html!, @"<script[\s\S]*?</script>", " ", RegexOptions.IgnoreCase);
                noTags     = Regex.Replace(noTags,  @"<style[\s\S]*?</style>",  " ", RegexOptions.IgnoreCase);
                noTags     = Regex.Replace(noTags,  @"<!--[\s\S]*?-->",         " ");
                // An image is visible content, so HTML made only of images and layout tables is
                // not empty.
                if (Regex.IsMatch(noTags, @"<img\b", RegexOptions.IgnoreCase))
                    return false;
                // The image check comes before this generic tag strip, since removing tags would
                // also remove the <img> markers.
                noTags     = Regex.Replace(noTags,  @"<[^>]+>",                 " ");
                var decoded = WebUtility.HtmlDecode(noTags);
                // strip all whitespace variants
                var stripped = Regex.Replace(decoded, @"[\s\u00A0\u200B\uFEFF]+", "");
                return stripped.Length == 0;
            }
            catch { return string.IsNullOrWhiteSpace(html); }
        }

        /// <summary>
        /// The file reparse is limited to these four extensions. GetExtension returns an empty
        /// string for a path with no extension, which matches none of them.
        /// </summary>
        private static bool IsMimeSourceExtension(string path)
        {
            var e = System.IO.Path.GetExtension(path);
            return e.Equals(".eml", StringComparison.OrdinalIgnoreCase)
                || e.Equals(".emlx", StringComparison.OrdinalIgnoreCase)
                || e.Equals(".mht", StringComparison.OrdinalIgnoreCase)
                || e.Equals(".mhtml", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Detects HTML that was left quoted-printable by looking for =3C, the QP escape of '&lt;',
        /// followed by a common tag name. Example: "=3Cdiv class=3D" matches. "=3Cpre" is not
        /// caught by the =3Cp rule, because the lookahead needs whitespace, '=', '&gt;', a quote or
        /// '/' right after the p.
        /// </summary>
        internal static bool LooksLikeQuotedPrintableEncodedHtml(string? text)
        {
            if (string.IsNullOrEmpty(text)) return false;

            // soft-break 先去掉，避免影响判断
            var s = Regex.Replace(text, @"=\r?\n", string.Empty);

            // 明确的 QP 三字符标签片段
            if (s.IndexOf("=3Chtml", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("=3Cbody", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("=3Chead", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("=3Cdiv",  StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("=3Ctable",StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("=3Cspan", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("=3C!",    StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("=3Cmeta", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("=3Cbr",   StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // <p / <a 的 QP 形式（p 和 a 过短，需放更严的边界）
            return Regex.IsMatch(s, @"=3Cp(?=[\s=>""'/])", RegexOptions.IgnoreCase)
                || Regex.IsMatch(s, @"=3Ca(?=[\s=>""'/])", RegexOptions.IgnoreCase);
        }

        // ── Base64 残留（正文仍是未解码的 Base64） ──
        //
        // 判断依据（任一命中即视为「未解码的 Base64 正文」）：
        //   1) 去空白后以 "UEsDB" 开头 —— Base64 编码的 ZIP 头
        //   2) 去空白后长度 >200 且以连续 40 个以上 "A" 开头
        //   3) 前 4000 个字符中 Base64 字母表字符占比 >= 95% 且长度 >120
        //
        // 已经是可读文本且含 "<" 时，不做第 3 条判断，直接返回 false。
        internal static bool LooksLikeUnresolvedBase64Text(string? text)
        {
            // Text shorter than 80 characters is never flagged.
            if (string.IsNullOrWhiteSpace(text) || text.Length < 80) return false;

            // 先裁掉前导空白 / 换行，后续判断以无空白的第一段为准
            var trim = text.TrimStart();
            var head = Regex.Replace(trim, @"\s+", "");    // 压成一行纯 Base64（跳过换行）
            if (head.StartsWith("UEsDB", StringComparison.Ordinal) ||
                head.StartsWith("UEsDBB", StringComparison.Ordinal))
                return true;

            // 以连续 40 个以上 A 开头的长 Base64 串
            if (head.Length > 200 && Regex.IsMatch(head, @"^A{40,}"))
                return true;

            // 明显可读文本就不再判 Base64 残留
            if (LooksLikeReadableText(text) && text.IndexOf('<') >= 0)
                return false;

            // 整体 Base64 字母表覆盖度 >= 95%
            var sample = head.Length > 4000 ? head.Substring(0, 4000) : head;
            // Only the first 4000 whitespace-free characters are counted, so the cost of the check
            // stays bounded for large bodies.
            int alphaCount = 0;
            foreach (var c in sample)
            {
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '=')
                    alphaCount++;
            }
            // Integer division floors the ratio. Example: 290 alphabet characters out of 300 give
            // 96, which passes; 280 out of 300 give 93, which fails. Samples of 120 characters or
            // fewer never pass.
            return sample.Length > 120 && (alphaCount * 100 / sample.Length) >= 95;
        }

        /// <summary>
        /// Flags raw MIME structure in one of two ways. Either both a Content-Transfer-Encoding and
        /// a Content-Type header appear together with a line starting with "--" or an attachment
        /// marker, or MIME headers or a "\n--" line follow the last &lt;/html&gt;.
        /// </summary>
        internal static bool LooksLikeMimeDump(string? text)
        {
            if (string.IsNullOrEmpty(text)) return false;

            var contentTransfer = text.IndexOf("Content-Transfer-Encoding:", StringComparison.OrdinalIgnoreCase) >= 0;
            var contentType     = text.IndexOf("Content-Type:",            StringComparison.OrdinalIgnoreCase) >= 0;
            // Any line that starts with "--" counts as a boundary here, including a "-- "
            // signature separator, provided both headers are also present.
            var boundaryDump    = text.IndexOf("\n--",                     StringComparison.Ordinal)           >= 0
                                   || text.IndexOf("\r\n--",              StringComparison.Ordinal)           >= 0;
            var base64Part      = text.IndexOf("application/octet-stream", StringComparison.OrdinalIgnoreCase) >= 0
                                   || text.IndexOf("Content-Disposition: attachment", StringComparison.OrdinalIgnoreCase) >= 0;

            if (contentTransfer && contentType && (boundaryDump || base64Part))
                return true;

            var htmlEnd = text.LastIndexOf("</html>", StringComparison.OrdinalIgnoreCase);
            // The tail after </html> (7 characters long) is checked only when more than 20
            // characters follow the tag's start. Example: with </html> at index 100, the text must
            // be longer than 120 characters.
            if (htmlEnd >= 0 && htmlEnd + 20 < text.Length)
            {
                var tail = text[(htmlEnd + 7)..];
                if (tail.IndexOf("Content-Type:",           StringComparison.OrdinalIgnoreCase) >= 0
                    || tail.IndexOf("Content-Transfer-Encoding:", StringComparison.OrdinalIgnoreCase) >= 0
                    || tail.IndexOf("\n--",                  StringComparison.Ordinal)           >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Counts letters, CJK ideographs included, in the first 800 characters. More than 20
        /// letters plus at least one space anywhere makes the text readable. Example: "Hello world"
        /// has only 10 letters, so it is not readable.
        /// </summary>
        private static bool LooksLikeReadableText(string? text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            var lim = Math.Min(text.Length, 800);
            int letters = 0;
            for (int i = 0; i < lim; i++)
            {
                if (char.IsLetter(text[i]) || char.GetUnicodeCategory(text[i]) == UnicodeCategory.OtherLetter)
                    letters++;
            }
            return letters > 20 && text.IndexOf(' ') >= 0;
        }

        /// <summary>
        /// HTML body 在 </html> 之后出现 MIME 头或边界行 → 截掉。
        /// </summary>
        private static string? TrimMimeSpillover(string? text)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(text)) return text;

            var htmlEnd = text.LastIndexOf("</html>", StringComparison.OrdinalIgnoreCase);
            if (htmlEnd < 0)
                htmlEnd = text.LastIndexOf("</HTML>", StringComparison.Ordinal);
            if (htmlEnd < 0)
                return text;

            // 7 is the length of "</html>", so the cut keeps the closing tag itself.
            var after = htmlEnd + 7;
            if (after >= text.Length)
                return text;

            var tail = text[after..];
            // A boundary needs a line break, two dashes and at least four boundary characters, for
            // example "\n--b1_abcd". A bare "\n--" signature line does not count here.
            var hasMimeHeaders = tail.IndexOf("Content-Type:", StringComparison.OrdinalIgnoreCase) >= 0
                                  || tail.IndexOf("Content-Transfer-Encoding:", StringComparison.OrdinalIgnoreCase) >= 0
                                  || Regex.IsMatch(tail, @"\r?\n--[A-Za-z0-9_'+=.-]{4,}");

            // Everything after </html> is dropped, and the kept part has its trailing whitespace
            // trimmed.
            if (hasMimeHeaders)
                return text[..after].TrimEnd();

            // Text after </html> without MIME markers, such as a mailing-list footer, is kept.
            return text;
        }

        /// <summary>
        /// 主题为空、仍含编码字、替换符/问号过多、私用区字符过多或没有任何字母时视为弱主题。
        /// </summary>
        private static bool IsWeakSubject(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return true;
            var trimmed = s.Trim();
            if (trimmed.IndexOf("=?", StringComparison.Ordinal) >= 0) return true;

            int badChars = 0;
            int letters  = 0;
            foreach (var c in trimmed)
            {
                // '?' counts as bad because encoders that cannot map a character commonly emit '?'
                // in its place.
                if (c == '\uFFFD' || c == '?') badChars++;
                if (char.IsLetter(c) || char.GetUnicodeCategory(c) == UnicodeCategory.OtherLetter) letters++;
            }
            // Example: "Re: ????" has length 8 and 4 bad characters; 4*2 >= 8, so the subject is
            // weak. Subjects shorter than 4 characters skip this ratio test.
            if (trimmed.Length >= 4 && badChars * 2 >= trimmed.Length) return true;

            int privateUse = 0;
            foreach (var c in trimmed)
            {
                if (c >= '\uE000' && c <= '\uF8FF') privateUse++;
            }
            // Private-use characters making up a third or more of a subject of 4 or more
            // characters also mark it weak.
            if (trimmed.Length >= 4 && privateUse * 3 >= trimmed.Length) return true;

            // A subject with no letters and more than 2 characters, such as "12345" or "!!!", is
            // weak; "42" is not.
            return letters == 0 && trimmed.Length > 2;
        }

        // ── 文件级重解析 ──────────────────────────────────────────

        private static bool TryReadHeader(string path, string name, out string value)
        {
            // Reads the file fresh on each call. Folded continuation lines are joined before
            // matching, so a subject split over several lines comes back whole. Only the first
            // matching header is returned.
            value = string.Empty;
            try
            {
                var raw  = ReadNormalizedMailText(path);
                if (string.IsNullOrEmpty(raw)) return false;
                var splitPos = FindHeaderBodySplit(raw);
                // 只解析 SMTP 头区域 = splitPos 之前
                var headerSection = splitPos > 0 ? raw[..splitPos] : raw;
                var unfolded      = UnfoldHeaders(headerSection);
                // The ^ anchor in Multiline mode binds the name to the start of a line, so
                // "X-Subject:" does not match a search for Subject.
                var m = Regex.Match(unfolded, "^" + Regex.Escape(name) + @"\s*:\s*(.+)$",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (!m.Success) return false;
                value = m.Groups[1].Value.Trim();
                return !string.IsNullOrEmpty(value);
            }
            catch { return false; }
        }

        /// <summary>
        /// Lines are not unfolded here, so a folded subject yields only its first line; candidates
        /// are tried in file order.
        /// </summary>
        private static bool TryFindBestSubjectInFile(string path, out string subject)
        {
            subject = string.Empty;
            try
            {
                var raw = ReadNormalizedMailText(path);
                if (string.IsNullOrEmpty(raw)) return false;
                // Matches "Subject:" only at the very start of a line and is case-sensitive,
                // unlike TryReadHeader.
                var matches = Regex.Matches(raw, @"(?m)^Subject:\s*(.+)\s*$");
                for (int i = 0; i < matches.Count; i++)
                {
                    var candidate = DecodeEncodedWords(matches[i].Groups[1].Value.Trim());
                    if (!IsWeakSubject(candidate))
                    {
                        subject = candidate;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Prefers HTML. A usable HTML part is returned with isHtml set to true; otherwise the
        /// plain part is returned; the result is false when neither is found or reading fails.
        /// </summary>
        private static bool TryExtractPreferredBodyFromFile(string path, out string body, out bool isHtml)
        {
            body   = string.Empty;
            isHtml = false;
            try
            {
                // The bytes are kept, so each text part is decoded with its own charset.
                var raw = ReadNormalizedMailText(path, keepBytes: true);
                if (string.IsNullOrEmpty(raw)) return false;

                string? foundHtml  = null;
                string? foundPlain = null;

                // The boundary-based walk runs first, and the Content-Type scan below fills only
                // the slots the walk left blank.
                if (TrySplitHeadersBody(raw, out var rootHeaders, out var rootBody))
                    ExtractFromMimeTree(rootBody, rootHeaders, ref foundHtml, ref foundPlain, depth: 0);

                // 直接扫 Content-Type 行，无视边界格式
                if (string.IsNullOrWhiteSpace(foundHtml))
                    foundHtml = ExtractMimePartByContentType(raw, "text/html");
                if (string.IsNullOrWhiteSpace(foundPlain))
                    foundPlain = ExtractMimePartByContentType(raw, "text/plain");

                if (!string.IsNullOrWhiteSpace(foundHtml))
                {
                    var h = foundHtml!;
                    // The charset is sniffed from the whole file, so it is the one declared on the
                    // first text/html Content-Type header.
                    if (LooksLikeQuotedPrintableEncodedHtml(h))
                        h = DecodeQuotedPrintableToString(h, TrySniffCharsetFromText(raw) ?? "utf-8");
                    // 在写回前把 spillover 也剥掉
                    body   = TrimMimeSpillover(h.Trim());
                    isHtml = true;
                    return !string.IsNullOrWhiteSpace(body);
                }

                if (!string.IsNullOrWhiteSpace(foundPlain))
                {
                    body   = foundPlain!.Trim();
                    isHtml = false;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks one level of MIME structure and recurses into nested multiparts and attached
        /// messages. The html and plain ref slots are shared by the whole walk, so results from
        /// deeper levels and from later parts compete for the same two slots.
        /// </summary>
        private static void ExtractFromMimeTree(
            string payload,
            string parentHeaders,
            ref string? html,
            ref string? plain,
            int depth)
        {
            // Recursion stops beyond depth 16, which limits deeply nested multiparts and chains of
            // forwarded messages.
            if (depth > 16 || string.IsNullOrEmpty(payload)) return;

            parentHeaders = UnfoldHeaders(parentHeaders);
            var parentCt  = GetHeaderValue(parentHeaders, "Content-Type");
            // Inside multipart/alternative, a later text part overwrites an earlier one, following
            // the MIME rule that alternatives are listed from least to most preferred. Elsewhere
            // the first text part found is kept.
            bool parentIsAlternative = parentCt != null
                && parentCt.IndexOf("multipart/alternative", StringComparison.OrdinalIgnoreCase) >= 0;

            var boundary = FindBoundary(parentHeaders);

            if (!string.IsNullOrEmpty(boundary))
            {
                // Splitting on "--" plus the boundary yields the preamble, each part, and an
                // epilogue that begins with "--" after the closing delimiter.
                var parts = payload.Split(new[] { "--" + boundary }, StringSplitOptions.None);
                foreach (var raw in parts)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    var part = raw.Trim();
                    // A bare "--" left by the closing delimiter is skipped, as is an epilogue that
                    // both starts and ends with "--".
                    if (part == "--") continue;
                    if (part.Length >= 2 && part.StartsWith("--", StringComparison.Ordinal)
                        && part.TrimEnd().EndsWith("--", StringComparison.Ordinal))
                        continue;

                    // Headers end at the first blank line. Searching for "\n\n" relies on
                    // ReadNormalizedMailText having turned every line break into LF. A part
                    // without a blank line has no payload and is skipped.
                    var headerEnd = part.IndexOf("\n\n", StringComparison.Ordinal);
                    if (headerEnd < 0) continue;

                    var partHeaders = UnfoldHeaders(part[..headerEnd]);
                    var partPayload = part[(headerEnd + 2)..];
                    // These substring checks expect exactly "content-type: " with one space. A
                    // header written without the space falls through to the text-type checks
                    // further down.
                    var partCtLower = partHeaders.ToLowerInvariant();

                    // 转发的 message/rfc822 或 message/global
                    if (partCtLower.Contains("content-type: message/rfc822")
                        || partCtLower.Contains("content-type: message/global"))
                    {
                        // An attached message has its own header block and body, split at its
                        // first blank line, and it is walked one level deeper.
                        if (TrySplitHeadersBody(partPayload.Trim(), out var h2, out var p2))
                            ExtractFromMimeTree(p2, h2, ref html, ref plain, depth + 1);
                        continue;
                    }

                    // 嵌套 multipart
                    if (partCtLower.Contains("content-type: multipart/"))
                    {
                        // A nested multipart passes its own headers, so FindBoundary reads the
                        // inner boundary and not the outer one.
                        ExtractFromMimeTree(partPayload, partHeaders, ref html, ref plain, depth + 1);
                        continue;
                    }

                    var ct      = GetHeaderValue(partHeaders, "Content-Type");
                    var isHtml  = IsContentTypeText(ct, "html");
                    var isPlain = IsContentTypeText(ct, "plain");
                    if (!isHtml && !isPlain) continue;

                    // A missing Content-Transfer-Encoding defaults to 7bit, so the payload is read
                    // as raw bytes.
                    var cte     = (GetHeaderValue(partHeaders, "Content-Transfer-Encoding") ?? "7bit")
                                  .Trim().ToLowerInvariant();
                    // A null charset lets RawBytesToString try strict UTF-8 first and then fall
                    // back to lenient UTF-8.
                    var charset = ExtractCharset(ct);
                    var decoded = DecodePartBody(partPayload.Trim(), cte, charset);
                    if (string.IsNullOrWhiteSpace(decoded)) continue;

                    if (isHtml  && (parentIsAlternative || string.IsNullOrEmpty(html)))  html  = decoded.Trim();
                    if (isPlain && (parentIsAlternative || string.IsNullOrEmpty(plain))) plain = decoded.Trim();
                }
                return;
            }

            // Non-multipart case: "text/html" or "text/plain" anywhere in the lowercased headers
            // decides the type, even outside the Content-Type line.
            var selfCt    = (parentHeaders ?? string.Empty).ToLowerInvariant();
            var selfHtml  = selfCt.Contains("text/html");
            var selfPlain = selfCt.Contains("text/plain");
            if (!selfHtml && !selfPlain) return;

            var selfCte    = (GetHeaderValue(parentHeaders, "Content-Transfer-Encoding") ?? "7bit")
                             .Trim().ToLowerInvariant();
            var selfCharset = ExtractCharset(GetHeaderValue(parentHeaders, "Content-Type"));
            var selfDecoded = DecodePartBody(payload.Trim(), selfCte, selfCharset);
            if (string.IsNullOrWhiteSpace(selfDecoded)) return;

            // A single-part body only fills a slot that is still empty.
            if (selfHtml  && string.IsNullOrEmpty(html))  html  = selfDecoded.Trim();
            if (selfPlain && string.IsNullOrEmpty(plain)) plain = selfDecoded.Trim();
        }

        /// <summary>
        /// 在 raw 中扫描「Content-Type: &lt;majorSubtype&gt; ...」并读取紧随其后的空行之后各部分正文（到下一个 \n-- 结束）。
        /// 比按 MIME 边界全文切分更稳，能兼容边界格式怪异的邮件。
        /// </summary>
        private static string? ExtractMimePartByContentType(string raw, string majorSubtype)
        {
            // The lazy match starts at the first "Content-Type: <type>", runs to the nearest blank
            // line, and captures the body up to the next line starting with "--" or the end of the
            // text. Only the first match is used.
            if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(majorSubtype))
                return null;
            var esc = Regex.Escape(majorSubtype);
            var m = Regex.Match(
                raw,
                @"Content-Type:\s*" + esc + @"\b[\s\S]*?\n\n([\s\S]*?)(?=\n--|\z)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!m.Success || m.Groups.Count < 2)
                return null;
            var payloadStart = m.Groups[1].Index;
            if (payloadStart < m.Index)
                return null;
            // partHeaders starts at the Content-Type line, so only header lines from there down to
            // the blank line decide the charset and the transfer encoding.
            var partHeaders = UnfoldHeaders(raw[m.Index..payloadStart]);
            var body = m.Groups[1].Value;
            var charset = ExtractCharset(partHeaders);
            if (Regex.IsMatch(partHeaders, @"Content-Transfer-Encoding:\s*base64", RegexOptions.IgnoreCase))
                body = DecodeBase64ToString(body, charset);
            else if (Regex.IsMatch(partHeaders, @"Content-Transfer-Encoding:\s*quoted-printable", RegexOptions.IgnoreCase))
                body = DecodeQuotedPrintableToString(body.Trim(), charset);
            else
                body = RawBytesToString(body, charset);
            return string.IsNullOrWhiteSpace(body) ? null : body;
        }

        /// <summary>
        /// The check is a substring test on a lowercased value, so any encoding value that contains
        /// "base64" is decoded as Base64.
        /// </summary>
        private static string DecodePartBody(string payload, string cte, string? charsetName)
        {
            if (string.IsNullOrEmpty(payload))
                return string.Empty;
            if (cte.Contains("base64", StringComparison.Ordinal))
                return DecodeBase64ToString(payload, charsetName);
            if (cte.Contains("quoted-printable", StringComparison.Ordinal))
                return DecodeQuotedPrintableToString(payload, charsetName);
            // Any other transfer encoding (7bit, 8bit, binary) carries the part's own bytes, trimmed.
            return RawBytesToString(payload.Trim(), charsetName);
        }

        /// <summary>
        /// Decodes text read with keepBytes (one char per file byte): bytes that are valid UTF-8
        /// are read as UTF-8, others with the part's charset (e.g. GBK sent as 8bit).
        /// </summary>
        private static string RawBytesToString(string text, string? charsetName)
        {
            // Text with wider chars came from a UTF-16 file and is already decoded.
            if (text.Any(c => c > 0xFF)) return text;
            // Latin-1 maps each character 0–255 back to the byte with the same value, which
            // recovers the original file bytes.
            var bytes = Encoding.Latin1.GetBytes(text);
            // Strict UTF-8 throws on the first invalid sequence, and the part's declared charset
            // then decodes the bytes. Example: GBK bytes sent as 8bit are not valid UTF-8, so they
            // go through GB18030.
            try   { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
            catch { return BytesToString(bytes, charsetName); }
        }

        // ── 解码工具 ──────────────────────────────────────────────

        private static string? TryDecodeBase64Body(string? text, string? charset)
        {
            // DecodeBase64ToString already returns an empty string on failure; here a blank result
            // is turned into null for the callers.
            try
            {
                var decoded = DecodeBase64ToString(text!, charset);
                return string.IsNullOrWhiteSpace(decoded) ? null : decoded;
            }
            catch { return null; }
        }

        private static string DecodeBase64ToString(string raw, string? charsetName)
        {
            try
            {
                // 去掉所有空白符（base64 在文件里常常分多行）
                var normalized = Regex.Replace(raw, @"\s+", "");
                // Fewer than 4 characters cannot form one Base64 quantum, so the result is empty.
                if (normalized.Length < 4) return string.Empty;

                // base64 解码需要 4 的倍数，不足时补 '='
                var rem = normalized.Length % 4;
                // Example: a 6-character string has remainder 2 and gets "==" appended, reaching
                // 8. Characters outside the Base64 alphabet make FromBase64String throw, and the
                // catch returns an empty string.
                if (rem != 0) normalized = normalized.PadRight(normalized.Length + (4 - rem), '=');

                return BytesToString(Convert.FromBase64String(normalized), charsetName);
            }
            catch { return string.Empty; }
        }

        private static string DecodeQuotedPrintableToString(string input, string? charsetName)
        {
            if (string.IsNullOrEmpty(input)) return input;
            try
            {
                // Soft line breaks are removed before the hex scan, so an escape split across a
                // line, such as "=4\n1", would not be joined.
                var deSoft = Regex.Replace(input, @"=\r?\n", string.Empty); // 先去软换行
                var bytes  = new List<byte>(deSoft.Length);
                for (int i = 0; i < deSoft.Length; i++)
                {
                    // An '=' needs two characters after it, and both must be hex digits. Otherwise
                    // the '=' stays a literal byte; for example "=ZZ" is kept as written.
                    if (deSoft[i] == '=' && i + 2 < deSoft.Length)
                    {
                        var h = HexVal(deSoft[i + 1]);
                        var l = HexVal(deSoft[i + 2]);
                        if (h >= 0 && l >= 0)
                        {
                            bytes.Add((byte)((h << 4) | l));
                            i += 2;
                            continue;
                        }
                    }
                    // Any other character is cast to a byte, keeping its low 8 bits.
                    bytes.Add((byte)deSoft[i]);
                }
                return BytesToString(bytes.ToArray(), charsetName);
            }
            catch { return input; }
        }

        private static string DecodeEncodedWords(string input)
        {
            // Text without "=?" is returned unchanged, and null becomes an empty string.
            if (string.IsNullOrEmpty(input) || input.IndexOf("=?", StringComparison.Ordinal) < 0)
                return input ?? string.Empty;
            // Whitespace between adjacent encoded words is not part of the text (RFC 2047), and the
            // words of one charset are decoded as one run of bytes, so a character split across two
            // words comes out whole.
            input = EncWordGapRegex.Replace(input, string.Empty);
            // A run is a chain of encoded words sharing the same charset label (backreference \1),
            // so all their bytes are decoded in a single GetString call.
            return EncWordRunRegex.Replace(input, run =>
            {
                try
                {
                    var enc   = ResolveEncoding(run.Groups[1].Value.Trim());
                    var bytes = new List<byte>(run.Length);
                    foreach (Match m in EncWordRegex.Matches(run.Value))
                    {
                        var mode    = m.Groups[2].Value;
                        var text    = m.Groups[3].Value;

                        // Base64 words get the same whitespace removal and '=' padding as
                        // DecodeBase64ToString.
                        if (mode.Equals("B", StringComparison.OrdinalIgnoreCase))
                        {
                            var normalized = Regex.Replace(text, @"\s+", "");
                            // A B-word whose text is shorter than 4 characters leaves its run
                            // undecoded, exactly as matched.
                            if (normalized.Length < 4) return run.Value;
                            var rem = normalized.Length % 4;
                            if (rem != 0) normalized = normalized.PadRight(normalized.Length + (4 - rem), '=');
                            bytes.AddRange(Convert.FromBase64String(normalized));
                            continue;
                        }
                        if (mode.Equals("Q", StringComparison.OrdinalIgnoreCase))
                        {
                            // In Q mode '_' stands for a space. It is replaced before the hex
                            // scan, so "=5F" still yields a literal underscore.
                            text = text.Replace('_', ' ');
                            for (int i = 0; i < text.Length; i++)
                            {
                                if (text[i] == '=' && i + 2 < text.Length)
                                {
                                    var h = HexVal(text[i + 1]);
                                    var l = HexVal(text[i + 2]);
                                    if (h >= 0 && l >= 0)
                                    {
                                        bytes.Add((byte)((h << 4) | l));
                                        i += 2;
                                        continue;
                                    }
                                }
                                bytes.Add((byte)text[i]);
                            }
                            continue;
                        }
                        return run.Value;
                    }
                    // A run with no usable bytes decodes to an empty string, which replaces the
                    // run in the output.
                    return enc.GetString(bytes.ToArray());
                }
                catch { }
                // Any run that fails to decode or has an unknown mode stays in its original
                // "=?...?=" form, which IsWeakSubject then treats as weak.
                return run.Value;
            });
        }

        private static string BytesToString(byte[] buf, string? charsetName)
        {
            // Null or empty buffers give an empty string.
            if (buf == null || buf.Length == 0) return string.Empty;
            var enc = ResolveEncoding(charsetName);
            // If the resolved encoding throws, lenient UTF-8 decodes the bytes, turning bad
            // sequences into replacement characters.
            try   { return enc.GetString(buf); }
            catch { return Encoding.UTF8.GetString(buf); }
        }

        private static Encoding ResolveEncoding(string? charsetName)
        {
            // A blank charset gives UTF-8 that writes no BOM and substitutes replacement
            // characters instead of throwing.
            if (string.IsNullOrWhiteSpace(charsetName))
                return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);

            // The normalized form is used only for the comparisons below; the general lookup at
            // the end uses the original trimmed name.
            var norm = charsetName.Trim().ToLowerInvariant().Replace('_', '-');
            if (norm == "utf-8" || norm == "utf8")
                return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false);

            // Every GB-family label maps to GB18030, a superset of GB2312 and GBK, so text
            // mislabelled gb2312 still decodes. If GB18030 is unavailable, the general lookup
            // below is tried.
            if (norm == "gb2312" || norm == "gbk" || norm == "gb18030" || norm == "cp936")
            {
                try { return Encoding.GetEncoding("GB18030"); } catch { /* 继续 */ }
            }
            // Unknown or unsupported names fall back to lenient UTF-8 instead of throwing.
            try   { return Encoding.GetEncoding(charsetName.Trim()); }
            catch { return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false); }
        }

        private static string? TrySniffCharsetFromText(string? raw)
        {
            // Prefers the charset on the first text/html Content-Type header, then on the first
            // text/plain one, then any charset= anywhere in the text. Example: an HTML meta tag
            // declaring a charset is found by the last fallback.
            if (string.IsNullOrEmpty(raw)) return null;
            var htmlCt = Regex.Match(raw, @"Content-Type:\s*text/html\b",  RegexOptions.IgnoreCase);
            if (htmlCt.Success)
            {
                var cs = ExtractCharset(ReadFoldedHeaderBlock(raw, htmlCt.Index));
                if (!string.IsNullOrEmpty(cs)) return cs;
            }
            var plainCt = Regex.Match(raw, @"Content-Type:\s*text/plain\b", RegexOptions.IgnoreCase);
            if (plainCt.Success)
                return ExtractCharset(ReadFoldedHeaderBlock(raw, plainCt.Index));
            return ExtractCharset(raw);
        }

        // ── 文件读取 ──────────────────────────────────────────────

        private static string ReadFoldedHeaderBlock(string raw, int startIndex)
        {
            // Reads the header line at startIndex and appends each following line that starts with
            // a space or tab, joined by a single space, so a charset folded onto the next line is
            // found.
            if (string.IsNullOrEmpty(raw) || startIndex < 0 || startIndex >= raw.Length)
                return string.Empty;
            var sb = new StringBuilder();
            var i  = startIndex;
            while (i < raw.Length)
            {
                var nl = raw.IndexOfAny(new[] { '\r', '\n' }, i);
                if (nl < 0) { sb.Append(raw, i, raw.Length - i); break; }
                sb.Append(raw, i, nl - i);
                // CRLF is consumed as one line break; a lone CR or LF is also accepted.
                if (nl < raw.Length && raw[nl] == '\r' && nl + 1 < raw.Length && raw[nl + 1] == '\n')
                    i = nl + 2;
                else
                    i = nl + 1;
                if (i >= raw.Length) break;
                // The first line that does not start with a space or tab ends the header.
                if (raw[i] != '\t' && raw[i] != ' ') break;
                sb.Append(' ');
                while (i < raw.Length && (raw[i] == '\t' || raw[i] == ' ')) i++;
            }
            return sb.ToString();
        }

        private static string ReadNormalizedMailText(string path, bool keepBytes = false)
        {
            byte[] raw = File.ReadAllBytes(path);
            // An empty file yields an empty string, which every caller treats as failure.
            if (raw.Length == 0) return string.Empty;

            if (System.IO.Path.GetExtension(path).Equals(".emlx", StringComparison.OrdinalIgnoreCase))
                raw = StripAppleEmlxWrapper(raw);

            int start = 0;
            var encoding = keepBytes ? Encoding.Latin1 : Encoding.UTF8;
            // A UTF-16 BOM selects that encoding. A UTF-8 BOM is only skipped. Without a BOM the
            // bytes are read as UTF-8, or with keepBytes one char per byte, so parts in another
            // charset can still be decoded.
            if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
                { encoding = Encoding.Unicode;    start = 2; }
            else if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
                { encoding = Encoding.BigEndianUnicode; start = 2; }
            else if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
                start = 3;

            // All line breaks become LF; every later search for "\n\n" and "\n--" depends on this.
            return encoding.GetString(raw, start, raw.Length - start)
                           .Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// The first blank line separates headers from body; -1 means the text has none.
        /// </summary>
        private static int FindHeaderBodySplit(string text)
        {
            var idx = text.IndexOf("\n\n", StringComparison.Ordinal);
            return idx < 0 ? -1 : idx;
        }

        /// <summary>
        /// When there is no blank line, the whole text is returned as headers and the result is
        /// false. Otherwise the body starts after the two newlines.
        /// </summary>
        private static bool TrySplitHeadersBody(string norm, out string headers, out string body)
        {
            headers = string.Empty;
            body    = string.Empty;
            var split = FindHeaderBodySplit(norm);
            if (split < 0) { headers = norm; return false; }
            headers = norm[..split];
            body    = norm[(split + 2)..];
            return true;
        }

        /// <summary>
        /// A newline followed by spaces or tabs becomes one space. Example: "Subject: a\n\tb"
        /// becomes "Subject: a b". Null and empty input are returned as they are.
        /// </summary>
        private static string UnfoldHeaders(string? headers)
            => string.IsNullOrEmpty(headers) ? headers! : Regex.Replace(headers, @"\n[ \t]+", " ");

        /// <summary>
        /// Returns the trimmed value of the first line that starts with the name, ignoring case.
        /// Callers unfold the headers first, so folded values come back whole.
        /// </summary>
        private static string? GetHeaderValue(string? headers, string name)
        {
            if (string.IsNullOrEmpty(headers)) return null;
            var m = Regex.Match(headers, "^" + Regex.Escape(name) + @"\s*:\s*(.+)$",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// A case-insensitive substring test, so "text/html" anywhere in the value counts.
        /// </summary>
        private static bool IsContentTypeText(string? contentTypeLine, string subtype)
        {
            if (string.IsNullOrEmpty(contentTypeLine)) return false;
            return contentTypeLine.IndexOf("text/" + subtype, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Accepts a Content-Type value or a whole header block. Example: "text/html;
        /// charset=\"GB2312\"" gives "GB2312"; the value stops at a quote, whitespace or ';'.
        /// </summary>
        private static string? ExtractCharset(string? contentTypeLine)
        {
            if (string.IsNullOrEmpty(contentTypeLine)) return null;
            var m = CharsetInCt.Match(contentTypeLine);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// The quoted form is tried first, so a boundary containing spaces or ';' is kept whole.
        /// The loose form stops at whitespace, a quote or ';'. Example: boundary=abc; gives "abc".
        /// </summary>
        private static string? FindBoundary(string? headers)
        {
            if (string.IsNullOrEmpty(headers)) return null;
            var m = BoundaryRx.Match(headers);
            if (m.Success) return m.Groups[1].Value.Trim();
            m = BoundaryRxLoose.Match(headers);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        // ── 杂项 ──────────────────────────────────────────────────

        /// <summary>去掉已有的 charset meta，并在 &lt;head&gt; 内（或文档开头）插入 UTF-8 声明。</summary>
        private static string EnsureUtf8CharsetMeta(string html)
        {
            // Both meta forms are written because HTML5 readers use the charset attribute while
            // older ones read http-equiv.
            if (string.IsNullOrEmpty(html)) return html;
            try
            {
                // Removes every meta tag that has a charset= in it, covering both the charset and
                // the http-equiv forms.
                html = Regex.Replace(html, @"<meta[^>]+charset\s*=[^>]*>", "", RegexOptions.IgnoreCase);
            }
            catch { }

            const string utf8Meta = "<meta charset=\"utf-8\"/><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"/>";
            var headStart = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
            if (headStart >= 0)
            {
                // The tags are inserted right after the '>' of the opening head tag.
                var headClose = html.IndexOf('>', headStart);
                if (headClose > headStart)
                    return html.Insert(headClose + 1, utf8Meta);
            }
            // Without a head tag but with an html tag, the meta tags are placed before everything,
            // a doctype included.
            if (html.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0)
                return utf8Meta + html;
            // HTML fragments without an html or head tag are returned unchanged.
            return html;
        }

        /// <summary>去掉 HTML 标签与实体，返回纯文本（用于回填 MailMessage.Body）。</summary>
        private static string? StripTagsToText(string? html)
        {
            // Returns null when a regex fails; the caller assigns that result to Body inside its
            // own try.
            if (string.IsNullOrEmpty(html)) return html;
            try
            {
                var noTags = Regex.Replace(html!, @"<script[\s\S]*?</script>", " ", RegexOptions.IgnoreCase);
                noTags = Regex.Replace(noTags, @"<style[\s\S]*?</style>", " ",  RegexOptions.IgnoreCase);
                noTags = Regex.Replace(noTags, @"<[^>]+>", " ");
                var decoded = System.Net.WebUtility.HtmlDecode(noTags);
                // All whitespace, line breaks included, collapses to single spaces.
                return Regex.Replace(decoded, @"\s+", " ").Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns -1 for any non-hex character; both decoders use that to keep the '=' literal.
        /// </summary>
        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return -1;
        }

        /// <summary>
        /// The first line holds the decimal byte length of the message. That many bytes after the
        /// line break are taken, cut short at any "&lt;?xml" trailer. An unparsable or non-positive
        /// length returns the input unchanged.
        /// </summary>
        private static byte[] StripAppleEmlxWrapper(byte[] raw)
        {
            if (raw == null || raw.Length == 0) return Array.Empty<byte>();
            int start = 0;
            // A UTF-8 BOM is skipped before the length line is read.
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
                start = 3;
            int lineEnd = -1;
            for (int i = start; i < raw.Length; i++)
            {
                if (raw[i] == (byte)'\n' || raw[i] == (byte)'\r') { lineEnd = i; break; }
            }
            if (lineEnd < 0) return raw;
            var lenText = Encoding.ASCII.GetString(raw, start, lineEnd - start).Trim();
            int p = lineEnd;
            // The line break after the length may be CR, LF or CRLF.
            if (p < raw.Length && raw[p] == (byte)'\r') p++;
            if (p < raw.Length && raw[p] == (byte)'\n') p++;
            if (!int.TryParse(lenText, out var declaredLen) || declaredLen <= 0) return raw;
            int available = raw.Length - p;
            // Example: a length line of "1200" with 1300 bytes after it gives takeLen 1200. If
            // "<?xml" starts 1100 bytes after p, takeLen shrinks to 1100.
            int takeLen   = Math.Min(declaredLen, available);
            var xmlService = IndexOfAsciiIgnoreCase(raw, p, "<?xml");
            // The search starts at p, so a found offset is always at least p; -1 means there is no
            // trailer.
            if (xmlService >= p)
            {
                int maxByXml = xmlService - p;
                if (maxByXml < takeLen) takeLen = maxByXml;
            }
            if (takeLen <= 0) return raw;
            var mime = new byte[takeLen];
            Buffer.BlockCopy(raw, p, mime, 0, takeLen);
            return mime;
        }

        /// <summary>
        /// Compares ASCII letters without regard to case by allowing a difference of 32 between
        /// upper and lower case; all other bytes must match exactly.
        /// </summary>
        private static int IndexOfAsciiIgnoreCase(byte[] raw, int start, string ascii)
        {
            if (string.IsNullOrEmpty(ascii) || start >= raw.Length) return -1;
            var marker = Encoding.ASCII.GetBytes(ascii);
            // When the marker is longer than what remains, maxStart is below start and the loop
            // does not run, so the result is -1.
            int maxStart = raw.Length - marker.Length;
            for (int i = start; i <= maxStart; i++)
            {
                bool matched = true;
                for (int j = 0; j < marker.Length; j++)
                {
                    var a = raw[i + j];
                    var b = marker[j];
                    if (a == b) continue;
                    if ((byte)'A' <= b && b <= (byte)'Z' && a == (byte)(b + 32)) continue;
                    if ((byte)'a' <= b && b <= (byte)'z' && a == (byte)(b - 32)) continue;
                    matched = false;
                    break;
                }
                if (matched) return i;
            }
            return -1;
        }

        /// <summary>
        /// Groups: 1 is the charset label, 2 the B or Q mode, 3 the encoded text; no '?' is allowed
        /// inside any of them.
        /// </summary>
        private static readonly Regex EncWordRegex = new Regex(
            @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", RegexOptions.Compiled);
        /// <summary>
        /// Because of IgnoreCase, the \1 backreference also joins words whose charset labels differ
        /// only in case, such as "utf-8" and "UTF-8".
        /// </summary>
        private static readonly Regex EncWordRunRegex = new Regex(
            @"=\?([^?]+)\?[BQ]\?[^?]*\?=(?:=\?\1\?[BQ]\?[^?]*\?=)*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches only whitespace that sits between an encoded word's closing "?=" and the start
        /// of another encoded word. Example: in "=?a?B?xx?= and =?a?B?yy?=" the word "and" keeps
        /// both of its spaces.
        /// </summary>
        private static readonly Regex EncWordGapRegex = new Regex(
            @"(?<=\?=)\s+(?==\?[^?]+\?[BbQq]\?[^?]*\?=)", RegexOptions.Compiled);
        /// <summary>
        /// The quotes are optional, and the value stops at a quote, whitespace or ';'.
        /// </summary>
        private static readonly Regex CharsetInCt = new Regex(
            @"charset\s*=\s*""?([^""\s;]+)""?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex BoundaryRx = new Regex(
            @"boundary\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex BoundaryRxLoose = new Regex(
            @"boundary\s*=\s*([^\s"";]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
