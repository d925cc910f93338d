/*
 * Builds a MailItemDetail for one document, reading it through dynamic COM calls.
 * NsfDocumentMapper's summary supplies the kind and the main header fields. Contact and Calendar
 * documents get a small generated HTML card as their body. Mail walks a fallback chain: the MIME
 * entity tree, then HTML-named items, then rich text conversion, then plain items. Headers, a raw
 * source view, attachment names with sizes and a flat property map follow in that order, because
 * later steps read values set by earlier ones. Most COM calls have their own try/catch, so a
 * missing item or failing call downgrades one field instead of the whole build.
 */
using System.Net;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

/// <summary>
/// Contact / Calendar / Mail 종류별로 추출값을 채운다.
/// HTML/TEXT 는 MIME Body → Body_HTML → RICHTEXT(ConvertToHTML) → Body 순.
/// 분류는 NsfDocumentMapper가 담당한다.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class NsfExplorerDetailBuilder
{
    /// <summary>
    /// Length limits passed to MailPresentation.TruncateBody for each output field.
    /// </summary>
    private const int MaxHtml = 400_000;
    /// <summary>
    /// Used in place of MaxHtml only after NsfInlineImageRewriter.Resolve returns without throwing,
    /// because the rewritten HTML is expected to be much larger.
    /// </summary>
    private const int MaxHtmlWithInline = 3_000_000;
    private const int MaxText = 200_000;
    private const int MaxRaw = 500_000;
    private const int MaxHeaders = 100_000;

    /// <summary>
    /// A null sessionObj makes both MIME readers return early, so the body and raw source come only
    /// from items and detail fields. itemId becomes Id, and nsfPath is used only as the "path"
    /// property.
    /// </summary>
    public static MailItemDetail Build(object docObj, object? sessionObj, string itemId, string nsfPath)
    {
        // The same document object typed as dynamic; it is used only for the attachment metadata
        // step.
        dynamic keepDoc = docObj;
        (string Subject, string From, string To, string Date, bool HasAttachments, long Size, string Kind) summary =
            NsfDocumentMapper.Summarize(docObj);
        var detail = new MailItemDetail
        {
            Id = itemId,
            Kind = summary.Kind,
            Subject = summary.Subject,
            From = summary.From,
            To = summary.To,
            Date = summary.Date
        };

        try
        {
            // The ?? chain falls back only when a lookup returns null, so an empty CopyTo wins
            // over InetCopyTo. Clean then strips the CN=, OU= and O= prefixes, and any exception
            // leaves Cc empty.
            detail.Cc = Clean(DominoCom.ItemText(docObj, "CopyTo")
                              ?? DominoCom.ItemText(docObj, "InetCopyTo") ?? "");
        }
        catch { detail.Cc = ""; }

        // ---------- 본문 ----------
        try
        {
            // Kind is matched case-insensitively, and any other value, including an empty one, is
            // handled as mail.
            if (string.Equals(summary.Kind, "Contact", StringComparison.OrdinalIgnoreCase))
            {
                ApplyContactBodies(detail, docObj);
            }
            else if (string.Equals(summary.Kind, "Calendar", StringComparison.OrdinalIgnoreCase))
            {
                ApplyCalendarBodies(detail, docObj);
            }
            else
            {
                ReadMailBodies(docObj, sessionObj, out string? html, out string? text);
                var htmlLimit = MaxHtml;
                // Inline resolution is tried only for non-empty HTML that the rewriter flags. On
                // failure the html variable keeps its original cid: references and the limit stays
                // at MaxHtml.
                if (!string.IsNullOrEmpty(html) && NsfInlineImageRewriter.NeedsInlineResolution(html))
                {
                    try
                    {
                        html = NsfInlineImageRewriter.Resolve(docObj, sessionObj, html);
                        htmlLimit = MaxHtmlWithInline;
                    }
                    catch { /* 실패 시 cid: 원본 유지 */ }
                }
                detail.HtmlBody = MailPresentation.TruncateBody(html, htmlLimit);
                // When no usable plain text was read, the tag-stripped HTML stands in. For
                // example, html "<p>Hi</p>" with text null gives TextBody "Hi".
                detail.TextBody = MailPresentation.TruncateBody(
                    string.IsNullOrWhiteSpace(text) ? StripTags(html) : text,
                    MaxText);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the three body branches replaces TextBody with the message and
            // records it under "bodyError".
            detail.TextBody = "(Body read error: " + ex.Message + ")";
            detail.Properties["bodyError"] = ex.Message;
        }

        // The placeholder means a document never ends up with neither body, and the later
        // raw-source fallback and bodyType see this text.
        if (string.IsNullOrWhiteSpace(detail.HtmlBody)
            && string.IsNullOrWhiteSpace(detail.TextBody))
            detail.TextBody = "(empty body)";

        // ---------- 전송정보 / 원본 ----------
        try { detail.Headers = MailPresentation.TruncateBody(BuildHeaders(docObj, detail), MaxHeaders); }
        catch { detail.Headers = SynthesizeMinimalHeaders(detail); }

        // Runs after Headers because its non-MIME path copies detail.Headers. On an exception the
        // headers stand in, or the error message if Headers is null.
        try { detail.RawSource = MailPresentation.TruncateBody(BuildRawSource(docObj, sessionObj, detail), MaxRaw); }
        catch (Exception ex)
        {
            detail.RawSource = detail.Headers
                ?? ("(Could not build source: " + ex.Message + ")");
        }

        // A failure here leaves whatever entries were already added, and FillProperties later
        // counts only those.
        try { FillAttachmentMetas(detail, keepDoc); }
        catch { /* 목록만 필요하므로 무시 */ }

        // Runs last and outside any try, because it reads Cc, Attachments and HtmlBody as left by
        // all earlier steps.
        FillProperties(detail, docObj, nsfPath, summary);
        return detail;
    }

    // ------------------------------ Contact / Calendar ---------------

    private static void ApplyContactBodies(MailItemDetail detail, object doc)
    {
        // The contact card is a styled div with the subject as heading. AppendLine adds one
        // labelled paragraph per non-blank field, and TextBody is the same card with tags
        // stripped.
        var sb = new StringBuilder();
        sb.Append("<div style=\"font-family:Segoe UI,sans-serif;font-size:13px;line-height:1.45\">");
        sb.Append("<h3 style=\"margin:0 0 8px\">").Append(Html(detail.Subject)).Append("</h3>");
        AppendLine(sb, "Email", detail.From);
        AppendLine(sb, "First name", DominoCom.ItemText(doc, "FirstName"));
        AppendLine(sb, "Last name", DominoCom.ItemText(doc, "LastName"));
        AppendLine(sb, "Company", DominoCom.ItemText(doc, "CompanyName"));
        AppendLine(sb, "Title", DominoCom.ItemText(doc, "Title"));
        AppendLine(sb, "Department", DominoCom.ItemText(doc, "Department"));
        AppendLine(sb, "Office phone", DominoCom.ItemText(doc, "OfficePhoneNumber"));
        AppendLine(sb, "Mobile", DominoCom.ItemText(doc, "CellPhoneNumber"));
        // OfficeCity is preferred, and City is used only when OfficeCity is blank.
        AppendLine(sb, "City", First(DominoCom.ItemText(doc, "OfficeCity"), DominoCom.ItemText(doc, "City")));
        AppendLine(sb, "Country", DominoCom.ItemText(doc, "OfficeCountry"));
        sb.Append("</div>");
        detail.HtmlBody = sb.ToString();
        detail.TextBody = StripTags(detail.HtmlBody);
    }

    /// <summary>
    /// Each calendar field takes the first non-blank of several candidate items. Start, for
    /// example, is StartDateTime, else CalendarDateTime, else AppointmentDate.
    /// </summary>
    private static void ApplyCalendarBodies(MailItemDetail detail, object doc)
    {
        var loc = DominoCom.ItemText(doc, "Location");
        var start = First(
            DominoCom.ItemText(doc, "StartDateTime"),
            DominoCom.ItemText(doc, "CalendarDateTime"),
            DominoCom.ItemText(doc, "AppointmentDate"));
        var end = First(
            DominoCom.ItemText(doc, "EndDateTime"),
            DominoCom.ItemText(doc, "EndDate"));
        var org = First(
            DominoCom.ItemText(doc, "Chair"),
            DominoCom.ItemText(doc, "Principal"),
            detail.From);
        var msg = First(
            DominoCom.ItemText(doc, "Body"),
            DominoCom.ItemText(doc, "Topic"));

        // Trimmed copies go into Properties under keys that FillProperties never writes, so they
        // survive the final property pass.
        if (!string.IsNullOrWhiteSpace(loc)) detail.Properties["location"] = loc!.Trim();
        if (!string.IsNullOrWhiteSpace(start)) detail.Properties["start"] = start!.Trim();
        if (!string.IsNullOrWhiteSpace(end)) detail.Properties["end"] = end!.Trim();
        if (!string.IsNullOrWhiteSpace(org)) detail.Properties["organizer"] = org!.Trim();

        var sb = new StringBuilder();
        sb.Append("<div style=\"font-family:Segoe UI,sans-serif;font-size:13px;line-height:1.45\">");
        sb.Append("<h3 style=\"margin:0 0 8px\">").Append(Html(detail.Subject)).Append("</h3>");
        // With start "10:00" and end "11:00" this shows "10:00 – 11:00". A blank end shows start
        // alone, and both blank make AppendLine skip the line.
        AppendLine(sb, "When", string.IsNullOrWhiteSpace(end) ? start : start + " – " + end);
        AppendLine(sb, "Location", loc);
        AppendLine(sb, "Organizer", org);
        // The message is HTML-encoded inside a pre-wrap block so its line breaks stay visible.
        if (!string.IsNullOrWhiteSpace(msg))
            sb.Append("<div style=\"margin-top:12px;padding-top:10px;border-top:1px solid #e5e7eb;white-space:pre-wrap\">")
              .Append(Html(msg)).Append("</div>");
        sb.Append("</div>");
        detail.HtmlBody = sb.ToString();
        detail.TextBody = StripTags(detail.HtmlBody);
    }

    /// <summary>
    /// Blank values add nothing. Label and trimmed value are both HTML-encoded, so markup
    /// characters in item text display as text.
    /// </summary>
    private static void AppendLine(StringBuilder sb, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        sb.Append("<p style=\"margin:2px 0\"><b>").Append(Html(label)).Append(":</b> ")
          .Append(Html(value!.Trim())).Append("</p>");
    }

    // ------------------------------ 메일 본문 -------------------------

    private static void ReadMailBodies(object doc, object? session, out string? html, out string? text)
    {
        // Four stages are tried in order, and the first that yields a value returns. Each stage
        // sets only one of html or text, which is why Build derives the missing text from the
        // HTML.
        html = null;
        text = null;

        // 1) MIME Body — MIMEEntity 트리를 디코딩해 HTML/TEXT 로 얻기
        if (TryMimeBody(doc, session, out var mimeBody, out bool isHtml))
        {
            if (isHtml) html = mimeBody;
            else text = mimeBody;
            if (html is not null || text is not null) return;
        }

        // 2) Body_HTML — 단일 HTML 본문을 문자열로 반환(가장 레거시·가벼움)
        foreach (var name in new[] { "Body_HTML", "$Body_HTML", "HtmlBody", "MIME_HTML", "HTMLBody", "BodyHtml", "MailBody", "InetBody" })
        {
            // The first non-blank item from this list is taken as HTML without checking its
            // content.
            var v = DominoCom.ItemText(doc, name);
            if (!string.IsNullOrWhiteSpace(v)) { html = v; return; }
        }

        // 3) RICHTEXT Body — HTML 변환 또는 plain text
        if (TryRichTextBody(doc, out var richHtml, out var richText))
        {
            html = richHtml;
            text = richText;
            if (html is not null || text is not null) return;
        }

        // 4) 비 rich 폴백
        foreach (var name in new[] { "Body", "$Body", "Memo", "Comments", "Description", "Abstract" })
        {
            var v = DominoCom.ItemText(doc, name);
            if (string.IsNullOrWhiteSpace(v)) continue;
            // Only the first non-blank plain item is used. Its content decides whether it counts
            // as HTML or text.
            if (LooksLikeHtml(v)) html = v;
            else text = v;
            return;
        }
    }

    /// <summary>Document.GetMIMEEntity("Body")로 MIME 본문을 문자열로 변환한다.
    /// 임시 MIMEEntity의 COM RCW를 즉시 해제한다.</summary>
    private static bool TryMimeBody(object doc, object? session, out string? body, out bool isHtml)
    {
        // ConvertMime is a session property, so without a session this returns false and
        // ReadMailBodies moves on to item-based stages.
        body = null;
        isHtml = false;
        if (session is null) return false;

        dynamic s = session;
        dynamic d = doc;
        bool? prevConvert = null;
        try
        {
            // The old value is recorded only when it can be read. The finally block restores only
            // in that case, so an unreadable setting stays false if the assignment succeeded.
            try { prevConvert = (bool)s.ConvertMime; } catch { /* 프로퍼티 없으면 무시 */ }
            try { s.ConvertMime = false; } catch { /* 지원하지 않는 버전 */ }

            dynamic? mime = null;
            // The "Body" entity is preferred, and the document's default entity is tried only when
            // that yields null or throws.
            try { mime = d.GetMIMEEntity("Body"); } catch { mime = null; }
            if (mime == null)
            {
                try { mime = d.GetMIMEEntity(); } catch { mime = null; }
            }
            if (mime == null) return false;

            try
            {
                var decoded = DecodeMimeEntity(mime);
                // A blank decode returns false, which sends ReadMailBodies on to the HTML-named
                // items.
                if (string.IsNullOrWhiteSpace(decoded)) return false;

                body = decoded.Trim();
                // HTML or text is decided by sniffing the decoded content, not by its declared
                // content type.
                isHtml = LooksLikeHtml(body);
                return true;
            }
            finally
            {
                // Released in finally, so the entity is freed on the success return, the false
                // return and exceptions alike.
                DominoCom.TryRelease(mime);
            }
        }
        catch { return false; }
        finally
        {
            if (prevConvert.HasValue)
            {
                try { s.ConvertMime = prevConvert.Value; } catch { }
            }
        }
    }

    /// <summary>MIME 트리를 깊이 우선으로 순회해 HTML 파트를, 없으면 TEXT 파트를 돌려준다.
    /// multipart가 아니면 해당 엔티티를 바로 디코딩한다.</summary>
    private static string? DecodeMimeEntity(dynamic mime)
    {
        // ContentType is treated as either a bare main type ("multipart") or a full
        // "multipart/..." value, and both start the tree walk.
        try
        {
            string mainType = "";
            try { mainType = (string)mime.ContentType ?? ""; }
            catch { /* ignore */ }

            if (mainType.Equals("multipart", StringComparison.OrdinalIgnoreCase)
                || mainType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                string? htmlPart = null, textPart = null;
                dynamic? entity = null;
                try { entity = mime.GetFirstChildEntity(); }
                catch { entity = null; }

                // The walk is depth-first: first child, else next sibling, else the parent's next
                // sibling. The loop ends once all three are null.
                while (entity != null)
                {
                    try
                    {
                        string partType = "";
                        string partSubType = "";
                        try { partType = (string)entity.ContentType ?? ""; } catch { }
                        try { partSubType = (string)entity.ContentSubType ?? ""; } catch { }

                        string? decoded = null;
                        try
                        {
                            // A failed DecodeContent is ignored and ContentAsText is still read,
                            // so an already-decoded part is kept.
                            try { entity.DecodeContent(); } catch { }
                            decoded = (string)entity.ContentAsText;
                        }
                        catch { }

                        if (!string.IsNullOrWhiteSpace(decoded))
                        {
                            if (partType.Equals("text", StringComparison.OrdinalIgnoreCase)
                                && partSubType.Contains("html", StringComparison.OrdinalIgnoreCase))
                            {
                                htmlPart ??= decoded;
                            }
                            else if (partType.Equals("text", StringComparison.OrdinalIgnoreCase))
                            {
                                textPart ??= decoded;
                            }
                            else if (LooksLikeHtml(decoded))
                            {
                                htmlPart ??= decoded;
                            }
                            else
                            {
                                textPart ??= decoded;
                            }
                        }
                    }
                    catch { }

                    dynamic? next = null;
                    try { next = entity.GetFirstChildEntity(); } catch { }
                    if (next == null)
                    {
                        try { next = entity.GetNextSibling(); } catch { }
                    }
                    if (next == null)
                    {
                        try { next = entity.GetParentEntity()?.GetNextSibling(); }
                        catch { next = null; }
                    }

                    // Each visited entity is released only after its successor is obtained. The
                    // root entity is left to the caller.
                    DominoCom.TryRelease(entity);
                    entity = next;
                }

                // HTML is preferred over text, and null results when no part decoded to non-blank
                // content.
                return htmlPart ?? textPart;
            }

            // leaf entity — decode immediately
            try { mime.DecodeContent(); } catch { }
            // A non-multipart entity is decoded and returned directly, which may be null or blank.
            return (string)mime.ContentAsText;
        }
        catch { return null; }
    }

    /// <summary>
    /// "Body" is tried, then "$Body". For each item the order is HTML conversion, then formatted
    /// text, then unformatted text, then the raw Text value, and the first non-blank result returns
    /// true.
    /// </summary>
    private static bool TryRichTextBody(object doc, out string? html, out string? text)
    {
        html = null;
        text = null;
        dynamic d = doc;
        foreach (var itemName in new[] { "Body", "$Body" })
        {
            dynamic? item = null;
            try
            {
                // "!= true" also skips when HasItem returns something other than a boolean true.
                if (d.HasItem(itemName) != true) continue;
                item = d.GetFirstItem(itemName);
                if (item == null) continue;

                // type 1281 item은 건너뛴다
                try
                {
                    // An item of type 1281 is skipped in favour of the next name. If the type
                    // cannot be read, the item is processed anyway.
                    if (Convert.ToInt32(item.type) == 1281) continue;
                }
                catch { }

                try
                {
                    string? htmlText = null;
                    try { htmlText = (string)item.ConvertToHTML(); } catch { }
                    if (!string.IsNullOrWhiteSpace(htmlText))
                    {
                        html = htmlText.Trim();
                        return true;
                    }
                }
                catch { }

                // 폴백: 리치 본문을 일반 텍스트
                try
                {
                    string? plainText = null;
                    // Unformatted text is used only when the formatted call throws or returns
                    // blank.
                    try { plainText = (string)item.GetFormattedText(false, 0); } catch { }
                    if (string.IsNullOrWhiteSpace(plainText))
                    {
                        try { plainText = (string)item.GetUnformattedText(); } catch { }
                    }
                    if (!string.IsNullOrWhiteSpace(plainText))
                    {
                        text = plainText.Trim();
                        return true;
                    }
                }
                catch { }

                try
                {
                    string? raw = (string)item.Text;
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        if (LooksLikeHtml(raw)) html = raw.Trim();
                        else text = raw.Trim();
                        return true;
                    }
                }
                catch { }
            }
            catch
            {
                // try next
            }
            finally
            {
                // Runs on every exit from the loop body, including continue and return, so each
                // fetched item is released once.
                DominoCom.TryRelease(item);
            }
        }
        // False sends ReadMailBodies on to the plain-item fallback.
        return false;
    }

    // ------------------------------ 헤더 ------------------------------

    private static string BuildHeaders(object doc, MailItemDetail detail)
    {
        // The first non-blank stored header item is accepted only if it contains a colon.
        // Otherwise minimal headers are synthesized from the detail fields.
        var raw = First(
            DominoCom.ItemText(doc, "InternetHeaders"),
            DominoCom.ItemText(doc, "$MessageHeaders"),
            DominoCom.ItemText(doc, "Headers"));
        if (!string.IsNullOrWhiteSpace(raw) && raw.Contains(':'))
            return raw.Trim();
        return SynthesizeMinimalHeaders(detail);
    }

    /// <summary>
    /// Writes "Name: value" lines only for non-blank fields. From "a@x" with To blank, for example,
    /// yields just "From: a@x" plus the remaining non-blank fields.
    /// </summary>
    private static string SynthesizeMinimalHeaders(MailItemDetail detail)
    {
        var sb = new StringBuilder();
        void ph(string n, string? v)
        {
            if (!string.IsNullOrWhiteSpace(v)) sb.Append(n).Append(": ").Append(v!.Trim()).AppendLine();
        }

        ph("From", detail.From);
        ph("To", detail.To);
        ph("Cc", detail.Cc);
        ph("Subject", detail.Subject);
        // A date that parses is written in RFC 1123 form ("r"), which labels the time GMT, so it is
        // converted to UTC first. Otherwise the stored date string is used unchanged.
        if (!string.IsNullOrWhiteSpace(detail.Date) && DateTime.TryParse(detail.Date, out var dt))
            ph("Date", dt.ToUniversalTime().ToString("r"));
        else
            ph("Date", detail.Date);
        // TrimEnd drops the trailing newline from the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The document's MIME content is preferred. Otherwise the result is the headers, a blank line,
    /// then the HTML body or, failing that, the text body.
    /// </summary>
    private static string BuildRawSource(object doc, object? session, MailItemDetail detail)
    {
        // MIME 본문
        var mime = TryBuildMimeRaw(doc, session);
        if (!string.IsNullOrWhiteSpace(mime)) return mime!;

        // Contact / Calendar / MIME 변환 실패 — 헤더 + 본문.
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(detail.Headers))
        {
            sb.AppendLine(detail.Headers!.TrimEnd());
            sb.AppendLine();
        }
        // HtmlBody wins when set, so Contact and Calendar sources show the generated card markup.
        if (!string.IsNullOrWhiteSpace(detail.HtmlBody)) sb.AppendLine(detail.HtmlBody!);
        else if (!string.IsNullOrWhiteSpace(detail.TextBody)) sb.AppendLine(detail.TextBody!);
        return sb.ToString().TrimEnd();
    }

    /// <summary>Note.GetMIMEEntity()의 본문 텍스트를 얻고, 비어 있으면 MIME 트리를 디코딩한다.</summary>
    private static string? TryBuildMimeRaw(object doc, object? session)
    {
        // Uses the same ConvertMime save, disable and restore sequence as TryMimeBody. It differs
        // in returning the root entity's own text before falling back to walking the tree.
        if (session is null) return null;

        dynamic s = session;
        dynamic d = doc;
        bool? prevConvert = null;
        try
        {
            try { prevConvert = (bool)s.ConvertMime; } catch { }

            try { s.ConvertMime = false; } catch { }

            dynamic? mime = null;
            try { mime = d.GetMIMEEntity("Body"); } catch { mime = null; }
            if (mime == null)
            {
                try { mime = d.GetMIMEEntity(); } catch { mime = null; }
            }
            if (mime == null) return null;

            try
            {
                try { mime.DecodeContent(); } catch { /* ignore */ }

                string? content = (string)mime.ContentAsText;
                if (!string.IsNullOrWhiteSpace(content)) return content;

                return DecodeMimeEntity(mime);
            }
            finally
            {
                DominoCom.TryRelease(mime);
            }
        }
        catch { return null; }
        finally
        {
            if (prevConvert.HasValue)
            {
                try { s.ConvertMime = prevConvert.Value; } catch { }
            }
        }
    }

    // ------------------------------ 첨부 ------------------------------

    private static void FillAttachmentMetas(MailItemDetail detail, object doc)
    {
        // Cleared first so a repeated call does not duplicate entries.
        detail.Attachments.Clear();
        foreach (var name in ListAttachmentNames(doc))
        {
            long size = 0;
            // Size stays 0 when the attachment is not found or its FileSize cannot be read or
            // converted.
            dynamic d = doc;
            dynamic? a = null;
            try
            {
                a = d.GetAttachment(name);
                if (a != null)
                {
                    try { size = Convert.ToInt64(a.FileSize); } catch { size = 0; }
                    DominoCom.TryRelease(a);
                }
            }
            catch { }

            // Only the file-name part of the stored name is kept, and the whole name is used when
            // that part is empty. ContentType is always left null.
            detail.Attachments.Add(new AttachmentMeta
            {
                Name = Path.GetFileName(name) is { Length: > 0 } fn ? fn : name,
                Size = size,
                ContentType = null
            });
        }
    }

    /// <summary>
    /// Scans the document's Items for entries named $FILE or of type 1084, and takes each one's
    /// file name. Names are trimmed and de-duplicated case-insensitively, keeping first-seen order.
    /// The list is empty when Items cannot be read as an object array.
    /// </summary>
    internal static List<string> ListAttachmentNames(object docObj)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        dynamic d = docObj;
        object[]? items = null;
        try
        {
            // When the as-cast yields null, the explicit cast is tried. If that throws, the catch
            // leaves items null and an empty list is returned.
            items = d.Items as object[];
            if (items is null) items = (object[])d.Items;
        }
        catch { items = null; }
        if (items is null) return names;

        foreach (var obj in items)
        {
            if (obj is null) continue;
            string? fileName = null;
            try
            {
                dynamic it = obj;
                string? itemName = null;
                try { itemName = (string)it.Name; } catch { }
                // $FILE : 첨부 파일 item
                bool isFile = string.Equals(itemName, "$FILE", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(itemName, "$File", StringComparison.OrdinalIgnoreCase);
                bool isAttachment = false;
                // type 1084 = ATTACHMENT
                try { isAttachment = Convert.ToInt32(it.type) == 1084; } catch { }
                if (!isFile && !isAttachment) continue;

                try
                {
                    // Values[0] 우선, 실패 시 Text
                    var vals = it.Values as object[];
                    // If Values is not an object array or is empty, fileName stays null and the
                    // item is skipped. Text is consulted only when reading Values throws.
                    if (vals is not null && vals.Length > 0) fileName = Convert.ToString(vals[0]);
                }
                catch
                {
                    try { fileName = (string)it.Text; } catch { fileName = null; }
                }
            }
            catch { continue; }

            if (!string.IsNullOrWhiteSpace(fileName))
            {
                fileName = fileName.Trim();
                // Duplicates differing only in case, such as "a.PDF" and "a.pdf", keep only the
                // first.
                if (seen.Add(fileName)) names.Add(fileName);
            }
        }
        return names;
    }

    // ------------------------------ 속성 ------------------------------

    private static void FillProperties(MailItemDetail detail, object doc,
        string nsfPath, (string Subject, string From, string To, string Date, bool HasAttachments, long Size, string Kind) summary)
    {
        // Null detail fields are stored as empty strings so every key always has a string value.
        detail.Properties["subject"] = detail.Subject ?? "";
        detail.Properties["from"] = detail.From ?? "";
        detail.Properties["to"] = detail.To ?? "";
        detail.Properties["cc"] = detail.Cc ?? "";
        detail.Properties["date"] = detail.Date ?? "";
        detail.Properties["path"] = nsfPath;
        detail.Properties["source"] = "nsf";
        detail.Properties["kind"] = detail.Kind;
        detail.Properties["form"] = DominoCom.ItemText(doc, "Form") ?? "";
        detail.Properties["noteId"] = NsfDocumentMapper.TryGetNoteId(doc) ?? "";
        detail.Properties["unid"] = NsfDocumentMapper.TryGetUnid(doc) ?? "";
        // Left empty when the summary reports no positive size.
        detail.Properties["size"] = summary.Size > 0 ? summary.Size.ToString() : "";
        detail.Properties["attachmentCount"] = detail.Attachments.Count.ToString();
        // True if either the listed attachments or the mapper's summary flag reports attachments.
        detail.Properties["hasAttachments"] = detail.Attachments.Count > 0 || summary.HasAttachments ? "true" : "false";
        // "html" whenever HtmlBody is non-blank, which includes the generated Contact and Calendar
        // cards.
        detail.Properties["bodyType"] = string.IsNullOrWhiteSpace(detail.HtmlBody) ? "text" : "html";
        detail.Properties["parseError"] = "false";

        // These optional items are copied under an "nsf." prefix, trimmed, and only when
        // non-blank.
        foreach (var prop in new[] { "Importance", "DeliveryPriority", "Categories", "Folder",
            "PostDate", "PostedDate", "DeliveredDate", "ComposedDate", "Principal", "FromDomain" })
        {
            var v = DominoCom.ItemText(doc, prop);
            if (!string.IsNullOrWhiteSpace(v))
                detail.Properties["nsf." + prop] = v!.Trim();
        }
    }

    // ------------------------------ Util ------------------------------

    private static bool LooksLikeHtml(string s) =>
        s.Contains('<') && s.Contains('>') &&
        (s.Contains("<html", StringComparison.OrdinalIgnoreCase)
         || s.Contains("<body", StringComparison.OrdinalIgnoreCase)
         || s.Contains("<div", StringComparison.OrdinalIgnoreCase)
         || s.Contains("<p", StringComparison.OrdinalIgnoreCase)
         || s.Contains("<br", StringComparison.OrdinalIgnoreCase)
         || s.Contains("<span", StringComparison.OrdinalIgnoreCase)
         || s.Contains("<table", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null or whitespace input is returned unchanged. Whitespace runs are collapsed, so
    /// "&lt;p&gt;A&amp;amp;B&lt;/p&gt;\n&lt;p&gt;C&lt;/p&gt;" becomes "A&amp;B C".
    /// </summary>
    private static string? StripTags(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return html;
        // Each tag is replaced with a space rather than removed, so "a<br>b" becomes "a b" and not
        // "ab". Entities are decoded after tags are removed, so decoded "&lt;" text is never taken
        // for a tag.
        var noTags = Regex.Replace(html, "<[^>]+>", " ");
        var decoded = WebUtility.HtmlDecode(noTags);
        return Regex.Replace(decoded, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Null encodes to an empty string.
    /// </summary>
    private static string Html(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// The prefixes are removed anywhere in the string, case-insensitively. For example,
    /// "CN=User/O=Org" becomes "User/Org".
    /// </summary>
    private static string Clean(string s) =>
        s.Replace("CN=", "", StringComparison.OrdinalIgnoreCase)
         .Replace("OU=", "", StringComparison.OrdinalIgnoreCase)
         .Replace("O=", "", StringComparison.OrdinalIgnoreCase)
         .Trim();

    /// <summary>
    /// Returns the first non-blank argument untrimmed, or null when every argument is null or
    /// whitespace.
    /// </summary>
    private static string? First(params string?[] values)
    {
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v)) return v;
        return null;
    }
}
