/*
 * Converts a Notes document, reached only through late-bound dynamic calls, into an Aspose.Email
 * MailMessage, and also summarizes it or passes its contact and calendar fields to a side-export
 * session. ToMailMessage is the main path. It fills subject, sender, recipients, date and body in
 * separately guarded steps. It takes the body from TryGetPreferredBody unless the document is
 * classed as a contact. It then copies $FILE attachments through a temporary folder and finally
 * runs the ambient side export on the same open document. IsContactDocument and IsCalendarDocument
 * steer ToMailMessage, ExportTypedDocument and Summarize alike. The class holds no mutable state;
 * the only shared state it reads is SideExportAmbient.
 */
using Aspose.Email;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Maps Notes documents to Aspose MailMessage (subject/from/to/body/Date).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class NsfDocumentMapper
{
    /// <summary>
    /// Item names tried in this order by TryGetPreferredBody once MIME extraction yields nothing.
    /// The first one with non-blank text wins and is always treated as HTML, without the
    /// LooksLikeHtml check.
    /// </summary>
    private static readonly string[] HtmlItemNames =
    {
        "Body_HTML", "$Body_HTML", "HtmlBody", "MIME_HTML", "HTMLBody", "BodyHtml", "MailBody", "InetBody",
    };

    /// <summary>
    /// Each stage sits in its own try, so a failure in one field leaves the others filled and the
    /// message is still returned.
    /// </summary>
    public static MailMessage ToMailMessage(object docObj)
    {
        var mail = new MailMessage();

        // ResolveSubject already ends in a placeholder, so the catch only covers item access
        // throwing. A contact may later overwrite this subject in ApplyContactFields.
        try { mail.Subject = ResolveSubject(docObj); }
        catch { mail.Subject = "(no subject)"; }

        // Only From is set here; a sender text that neither MailAddress parse accepts leaves From
        // unset.
        try { ApplyAddress(mail, ResolveFrom(docObj), isFrom: true); }
        catch { /* ignore */ }

        try
        {
            // Each list uses only the first non-blank source, never a merge of the Notes and
            // Internet items. To alone also falls back to Recipients.
            AddAddresses(mail.To, FirstNonEmpty(DominoCom.ItemText(docObj, "SendTo"), DominoCom.ItemText(docObj, "InetSendTo"), DominoCom.ItemText(docObj, "Recipients")));
            AddAddresses(mail.CC, FirstNonEmpty(DominoCom.ItemText(docObj, "CopyTo"), DominoCom.ItemText(docObj, "InetCopyTo")));
            AddAddresses(mail.Bcc, FirstNonEmpty(DominoCom.ItemText(docObj, "BlindCopyTo"), DominoCom.ItemText(docObj, "InetBlindCopyTo")));
        }
        catch { /* ignore */ }

        try { ApplyDate(mail, docObj); }
        catch { /* ignore */ }

        try
        {
            // Contact detection comes first, so a contact gets the generated HTML card as its body
            // and its own Body item is ignored.
            if (IsContactDocument(docObj))
                ApplyContactFields(mail, docObj);
            else if (TryGetPreferredBody(docObj, out var body, out var isHtml))
            {
                // HTML text goes to HtmlBody only and Body is left as it was; IsBodyHtml marks the
                // message accordingly.
                if (isHtml)
                {
                    mail.HtmlBody = body;
                    mail.IsBodyHtml = true;
                }
                else
                    mail.Body = body;
            }
            else
                mail.Body = "";
        }
        catch
        {
            // If the body step threw before any body was set, Body becomes an empty string. A body
            // already set before the exception is kept.
            if (string.IsNullOrEmpty(mail.Body) && string.IsNullOrEmpty(mail.HtmlBody))
                mail.Body = "";
        }

        // Runs after the body step. An exception escaping AttachNotesFiles is swallowed and the
        // message is returned without further attachments.
        try { AttachNotesFiles(mail, docObj); } catch { /* ignore */ }

        // Called last, after every MIME step, while docObj is still open. It has its own catch, so
        // it needs no try here.
        TryAmbientSideExport(docObj);

        return mail;
    }

    /// <summary>
    /// Runs contact / event capture on the same NotesDocument while MIME extraction still holds it.
    /// </summary>
    private static void TryAmbientSideExport(object docObj)
    {
        // A null Current means no side export, and the method returns without reading the
        // document.
        var s = SideExportAmbient.Current;
        if (s is null)
            return;
        try
        {
            // Folder and index are read from SideExportAmbient at this point, so they must already
            // describe the current document when ToMailMessage runs.
            ExportTypedDocument(docObj, s, SideExportAmbient.RelativeFolder, SideExportAmbient.Index);
        }
        catch { /* ignore — must never break MIME extraction */ }
    }

    /// <summary>
    /// Contacts/events export from the open document. Same doc as <see cref="ToMailMessage"/>.
    /// </summary>
    public static void ExportTypedDocument(object docObj, SideExportSession side, string relativeFolder, int index)
    {
        // A contact is handed over and the method returns, so a document classed as both contact
        // and calendar is exported only as a contact.
        if (IsContactDocument(docObj))
        {
            var dispName = ResolveContactDisplayName(docObj);
            // Email falls back from MailAddress to InternetAddress to ShortName. The first
            // non-blank value wins and is passed untrimmed.
            var email = FirstNonEmpty(
                DominoCom.ItemText(docObj, "MailAddress"),
                DominoCom.ItemText(docObj, "InternetAddress"),
                DominoCom.ItemText(docObj, "ShortName"));
            var org = DominoCom.ItemText(docObj, "CompanyName");
            // Office phone is preferred over mobile; only one number is passed.
            var phone = FirstNonEmpty(DominoCom.ItemText(docObj, "OfficePhoneNumber"), DominoCom.ItemText(docObj, "CellPhoneNumber"));
            side.ProcessContactFields(dispName, email, org, phone, relativeFolder, index);
            return;
        }

        // Documents that are neither contacts nor calendar entries are ignored.
        if (!IsCalendarDocument(docObj))
            return;

        DateTime? start = null;
        DateTime? end = null;
        // Start comes from the first key whose text DateTime.TryParse accepts under the current
        // culture. Missing or unparsable keys are skipped, and start stays null when none parse.
        foreach (var key in new[] { "StartDateTime", "CalendarDateTime", "AppointmentDate", "StartDate" })
        {
            if (DateTime.TryParse(DominoCom.ItemText(docObj, key), out var d))
            {
                start = d;
                break;
            }
        }

        // End follows the same rule as start, over two keys; a parsed start does not imply a
        // parsed end.
        foreach (var key in new[] { "EndDateTime", "EndDate" })
        {
            if (DateTime.TryParse(DominoCom.ItemText(docObj, key), out var d))
            {
                end = d;
                break;
            }
        }

        // The null-coalescing operator reads Topic only when the Subject result is null, not when
        // it is blank.
        var subject = DominoCom.ItemText(docObj, "Subject") ?? DominoCom.ItemText(docObj, "Topic");
        side.ProcessCalendarFields(
            subject,
            start,
            end,
            DominoCom.ItemText(docObj, "Location"),
            DominoCom.ItemText(docObj, "Body"),
            relativeFolder,
            index);
    }

    /// <summary>
    /// The tuple slots change meaning by type. For contacts, key is the cleaned email and from is
    /// empty. For calendar entries, key is the cleaned chair and from holds the location. For mail,
    /// key is the sender and from holds the To recipients. sentDate is a UTC round-trip string, the
    /// raw text if conversion throws, or null when no date parses.
    /// </summary>
    public static (string display, string key, string from, string sentDate,
            bool hasAttach, long sizeBytes, string itemType) Summarize(object docObj)
    {
        if (IsContactDocument(docObj))
        {
            var name = ResolveContactDisplayName(docObj);
            var email = FirstNonEmpty(DominoCom.ItemText(docObj, "MailAddress"),
                                      DominoCom.ItemText(docObj, "InternetAddress"),
                                      DominoCom.ItemText(docObj, "ShortName")) ?? "";
            // The key is the email with quotes and Notes name markers stripped; it is empty when
            // no email item is set.
            var key = CleanNotesName(email);
            return (display: string.IsNullOrWhiteSpace(name) ? "(no name)" : name, key, from: "", sentDate: null!,
                    hasAttach: HasFileAttachment(docObj), sizeBytes: TryDocSize(docObj),
                    itemType: "Contact");
        }

        if (IsCalendarDocument(docObj))
        {
            // The literal placeholder is the last candidate, so FirstNonEmpty cannot return null
            // here.
            var subject = FirstNonEmpty(DominoCom.ItemText(docObj, "Subject"),
                                        DominoCom.ItemText(docObj, "Topic"), "(no subject)")
                          ?? "(no subject)";
            var location = DominoCom.ItemText(docObj, "Location") ?? "";
            // Chair falls back to From, then Principal; with none set the key is an empty string.
            var chair = FirstNonEmpty(DominoCom.ItemText(docObj, "Chair"),
                                      DominoCom.ItemText(docObj, "From"),
                                      DominoCom.ItemText(docObj, "Principal"));
            var key = CleanNotesName(chair ?? "");
            string? sentDate = null;
            // Same key order as the start date in ExportTypedDocument, with blank items skipped
            // before parsing.
            foreach (var dtKey in new[] { "StartDateTime", "CalendarDateTime", "AppointmentDate", "StartDate" })
            {
                var raw = DominoCom.ItemText(docObj, dtKey);
                if (string.IsNullOrWhiteSpace(raw)) continue;
                if (DateTime.TryParse(raw, out var dt))
                {
                    // A parse without an offset has unspecified kind, which ToUniversalTime treats
                    // as local. For example, 10:00 parsed on a machine at UTC+2 becomes
                    // 08:00:00.0000000Z.
                    try { sentDate = dt.ToUniversalTime().ToString("O"); }
                    catch { sentDate = raw; }
                    break;
                }
            }

            return (display: subject, key, from: location, sentDate: sentDate!,
                    hasAttach: HasFileAttachment(docObj), sizeBytes: TryDocSize(docObj),
                    itemType: "Calendar");
        }

        var displaySubject = ResolveSubject(docObj);
        var sender = CleanNotesName(ResolveFrom(docObj) ?? "");
        // Only SendTo and InetSendTo feed this summary; ToMailMessage also falls back to
        // Recipients.
        var recipients = CleanNotesName(FirstNonEmpty(DominoCom.ItemText(docObj, "SendTo"), DominoCom.ItemText(docObj, "InetSendTo")) ?? "");
        string? sentDateStr = null;
        // FormDate is not in this list, unlike in ApplyDate. A document dated only by FormDate
        // therefore gets a null sentDate here, while its MailMessage still gets a Date.
        foreach (var dtKey in new[] { "PostedDate", "DeliveredDate", "ComposedDate" })
        {
            var raw = DominoCom.ItemText(docObj, dtKey);
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (DateTime.TryParse(raw, out var dt))
            {
                try { sentDateStr = dt.ToUniversalTime().ToString("O"); }
                catch { sentDateStr = raw; }
                break;
            }
        }

        return (display: displaySubject,
                key: sender, from: recipients, sentDate: sentDateStr!,
                hasAttach: HasFileAttachment(docObj), sizeBytes: TryDocSize(docObj),
                itemType: "Email");
    }

    /// <summary>
    /// True when the document carries at least one <c>$FILE</c> attachment item.
    /// </summary>
    public static bool HasFileAttachment(object docObj)
    {
        // The iterator is lazy, so this returns on the first name yielded without resolving the
        // rest, though the item list is still read in full first.
        foreach (var _ in EnumerateAttachmentNames(docObj))
            return true;
        return false;
    }

    /// <summary>
    /// Copies the document's <c>$FILE</c> attachments into the MIME message.
    /// </summary>
    public static void AttachNotesFiles(MailMessage mail, object docObj)
    {
        // Names are collected before any extraction, so the temporary folder is created only when
        // there is at least one name.
        dynamic doc = docObj;
        var names = new List<string>();
        foreach (var n in EnumerateAttachmentNames(docObj))
            names.Add(n);
        if (names.Count == 0)
            return;

        // A new GUID per call gives each call its own folder under the temp path.
        var tmpDir = Path.Combine(Path.GetTempPath(), "wc_nsf_att_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tmpDir);
            foreach (var name in names)
            {
                try
                {
                    dynamic? nAtt = null;
                    // A name that GetAttachment cannot resolve, by throwing or returning null, is
                    // skipped.
                    try { nAtt = doc.GetAttachment(name); } catch { nAtt = null; }
                    if (nAtt == null) continue;

                    // GetFileName keeps only the last path segment of the stored name, so the file
                    // lands directly in tmpDir. A name ending in a separator gives an empty result
                    // and falls back to attachment.bin.
                    var outName = Path.GetFileName(name);
                    if (string.IsNullOrWhiteSpace(outName))
                        outName = "attachment.bin";
                    var outPath = Path.Combine(tmpDir, outName);
                    // A repeated file name gets a distinct path with the first 8 hex characters of
                    // a new GUID as prefix, for example report.pdf becoming 3f2a9c1e_report.pdf.
                    // The MIME attachment still uses the plain name.
                    if (File.Exists(outPath))
                    {
                        var uniq = Guid.NewGuid().ToString("N");
                        // The N format has 32 characters, so this always cuts the prefix to 8.
                        if (uniq.Length > 8) uniq = uniq[..8];
                        outPath = Path.Combine(tmpDir, uniq + "_" + outName);
                    }

                    // The attachment object is released in finally even when ExtractFile throws;
                    // the outer catch then skips this attachment.
                    try { nAtt.ExtractFile(outPath); }
                    finally { DominoCom.TryRelease(nAtt); }
                    if (!File.Exists(outPath))
                        continue;
                    // Bytes are copied into memory so the attachment no longer depends on the
                    // file, which the finally below deletes with the whole folder.
                    var bytes = File.ReadAllBytes(outPath);
                    mail.Attachments.Add(new Attachment(new MemoryStream(bytes), outName));
                }
                catch { /* skip */ }
            }
        }
        finally
        {
            // A failed cleanup is ignored, so a locked file can leave the folder behind without
            // failing the conversion.
            try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, recursive: true); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Yields each attachment name once, compared case-insensitively, from items named $FILE or
    /// reporting a type value of 1084.
    /// </summary>
    private static IEnumerable<string> EnumerateAttachmentNames(object docObj)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = EnumerateNotesItems(docObj);

        foreach (var nI in items)
        {
            if (nI is null) continue;
            string? name = null;
            try
            {
                dynamic meta = nI;
                string? typeStr = null;
                // A missing or non-string Name property just means no name match.
                try { typeStr = (string)meta.Name; } catch { typeStr = null; }
                bool nameHit = typeStr is not null
                               && (string.Equals(typeStr, "$FILE", StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(typeStr, "$File", StringComparison.OrdinalIgnoreCase));
                bool typeHit = false;
                try
                {
                    // The lowercase type property is tried first, then Type. If both fail, the
                    // item has no type match.
                    typeHit = Convert.ToInt32(meta.type) == 1084;
                }
                catch
                {
                    try { typeHit = Convert.ToInt32(meta.Type) == 1084; } catch { typeHit = false; }
                }

                if (!nameHit && !typeHit)
                    continue;

                // The name is the item's first value, or its Text when ItemValuesFirst gives null.
                // A non-string value makes the cast throw, and the catch skips the item.
                object? vals = DominoCom.ItemValuesFirst(nI);
                name = (string?)(vals ?? SafeItemText(nI));
            }
            catch { continue; }

            if (string.IsNullOrWhiteSpace(name)) continue;
            name = name.Trim();
            // Add returns false for a name already seen in any casing, for example Report.PDF
            // after report.pdf, so the duplicate is dropped.
            if (!seen.Add(name)) continue;
            yield return name;
        }
    }

    /// <summary>
    /// Turns doc.Items into a list of non-null items, whatever shape the late-bound result has. It
    /// accepts a plain array, any other Array, a collection with Count and GetNth, and finally any
    /// IEnumerable. It returns an empty list when Items cannot be read.
    /// </summary>
    private static List<object> EnumerateNotesItems(object docObj)
    {
        var list = new List<object>();
        dynamic doc = docObj;
        object? items = null;
        try { items = doc.Items; } catch { items = null; }
        if (items is null)
            return list;

        switch (items)
        {
            // object[] is tested before the general Array case; both skip null entries.
            case object[] arr0:
                foreach (var x in arr0)
                    if (x is not null) list.Add(x);
                return list;
            case Array arr:
                foreach (var x in arr)
                    if (x is not null) list.Add(x);
                return list;
        }

        try
        {
            dynamic dynItems = items;
            int n;
            try { n = (int)dynItems.Count; }
            catch { n = 0; }
            if (n > 0)
            {
                // GetNth is 1-based, so indices run from 1 through Count inclusive. A failing
                // index is skipped rather than ending the loop.
                for (int i = 1; i <= n; i++)
                {
                    object? one = null;
                    try { one = dynItems.GetNth(i); } catch { one = null; }
                    if (one is not null) list.Add(one);
                }
                return list;
            }
        }
        catch { /* fall back to enumeration */ }

        // Reached when Count is 0, unreadable or not an int, so a collection that reports no count
        // can still be read by enumeration.
        if (items is System.Collections.IEnumerable enm)
        {
            foreach (var x in enm)
                if (x is not null) list.Add(x);
        }
        return list;
    }

    private static string? SafeItemText(object nItem)
    {
        try { return (string)((dynamic)nItem).Text; }
        catch { return null; }
    }

    /// <summary>
    /// Tries body sources in a fixed order and stops at the first non-blank text: the MIME entity,
    /// the HtmlItemNames items, the rich-text Body item, the Body or $Body text, then Memo,
    /// Comments, Description and Abstract. Only the HtmlItemNames step forces isHtml to true; every
    /// other step decides it with LooksLikeHtml. On false, body is empty and isHtml is false.
    /// </summary>
    public static bool TryGetPreferredBody(object docObj, out string body, out bool isHtml)
    {
        body = "";
        isHtml = false;

        var mime = TryMimeHtml(docObj);
        if (!string.IsNullOrWhiteSpace(mime))
        {
            body = mime;
            // The MIME result can be a plain-text part chosen from a multipart, so the flag is
            // sniffed rather than assumed.
            isHtml = LooksLikeHtml(mime);
            return true;
        }

        foreach (var htmlField in HtmlItemNames)
        {
            var html = DominoCom.ItemText(docObj, htmlField);
            if (!string.IsNullOrWhiteSpace(html))
            {
                body = html;
                isHtml = true;
                return true;
            }
        }

        try
        {
            dynamic doc = docObj;
            dynamic? richItem = null;
            try { richItem = doc.GetFirstItem("Body"); }
            catch { richItem = null; }
            if (richItem != null)
            {
                try
                {
                    string? formatted = null;
                    // GetFormattedText with these arguments is tried first; Text is the fallback
                    // when it throws or returns blank.
                    try { formatted = (string)richItem.GetFormattedText(false, 80, 0); }
                    catch { formatted = null; }
                    if (string.IsNullOrWhiteSpace(formatted))
                    {
                        try { formatted = (string)richItem.Text; }
                        catch { formatted = null; }
                    }
                    if (!string.IsNullOrWhiteSpace(formatted))
                    {
                        body = formatted!;
                        isHtml = LooksLikeHtml(formatted!);
                        return true;
                    }
                }
                finally
                {
                    // The rich-text item is released whether or not text was found.
                    DominoCom.TryRelease(richItem);
                }
            }
        }
        catch { /* try plain text */ }

        // $Body is read only when the Body result is null, not when it is blank.
        var plain = DominoCom.ItemText(docObj, "Body") ?? DominoCom.ItemText(docObj, "$Body");
        if (!string.IsNullOrWhiteSpace(plain))
        {
            body = plain!;
            isHtml = LooksLikeHtml(plain!);
            return true;
        }

        foreach (var alt in new[] { "Memo", "Comments", "Description", "Abstract" })
        {
            var t = DominoCom.ItemText(docObj, alt);
            if (!string.IsNullOrWhiteSpace(t))
            {
                body = t!;
                isHtml = LooksLikeHtml(t!);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Both ID getters return null when the property is missing or not a string.
    /// </summary>
    public static string? TryGetUnid(object docObj)
    {
        try { return (string)((dynamic)docObj).UniversalID; }
        catch { return null; }
    }

    public static string? TryGetNoteId(object docObj)
    {
        try { return (string)((dynamic)docObj).NoteID; }
        catch { return null; }
    }

    private static long TryDocSize(object doc)
    {
        // Any failure reports 0, which callers cannot tell apart from a zero Size.
        try { return (long)Convert.ToInt64(((dynamic)doc).Size); }
        catch { return 0; }
    }

    private static void ApplyDate(MailMessage mail, object docObj)
    {
        // The first key that parses sets Date and ends the loop. An exception on one key moves on
        // to the next, and Date is left untouched when none parse.
        foreach (var key in new[] { "PostedDate", "DeliveredDate", "ComposedDate", "FormDate" })
        {
            try
            {
                var raw = DominoCom.ItemText(docObj, key);
                if (string.IsNullOrWhiteSpace(raw)) continue;
                if (DateTime.TryParse(raw, out var dt))
                {
                    mail.Date = dt;
                    break;
                }
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Returns text from the Body MIME entity, or from the document's top MIME entity when there is
    /// no Body entity. It returns null when neither exists or reading fails.
    /// </summary>
    private static string? TryMimeHtml(object docObj)
    {
        try
        {
            dynamic doc = docObj;
            dynamic? body = null;
            try { body = doc.GetMIMEEntity("Body"); }
            catch { /* ignore */ }

            if (body == null)
            {
                try { body = doc.GetMIMEEntity(); }
                catch { /* ignore */ }
            }
            if (body == null)
                return null;

            try
            {
                string contentType;
                try { contentType = (string)body.ContentType ?? ""; }
                catch { contentType = ""; }

                // Multipart is matched both as a bare type and as a type/subtype string.
                if (contentType.Equals("multipart", StringComparison.OrdinalIgnoreCase)
                    || contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
                {
                    dynamic? child = null;
                    try { child = body.GetFirstChildEntity(); }
                    catch { child = null; }

                    string? bestHtml = null;
                    string? bestPlain = null;

                    // Walks the parts depth first, keeping the first text/html part and the first
                    // other text part. A non-text part counts as HTML only if LooksLikeHtml
                    // accepts it and no HTML was found yet.
                    while (child != null)
                    {
                        try
                        {
                            string ct = "";
                            try { ct = (string)child.ContentType ?? ""; } catch { /* ignore */ }
                            string sub = "";
                            try { sub = (string)child.ContentSubType ?? ""; } catch { /* ignore */ }

                            // Each part is decoded as the single-part entity below, so a
                            // base64 or quoted-printable part is read as text.
                            string? txt = null;
                            try { child.DecodeContent(); } catch { /* ignore */ }
                            try { txt = (string)child.ContentAsText; }
                            catch { txt = null; }

                            if (!string.IsNullOrWhiteSpace(txt))
                            {
                                // text/html wins regardless of part order. For example, a
                                // multipart/alternative with plain text first and HTML second
                                // returns the HTML part.
                                if (ct.Equals("text", StringComparison.OrdinalIgnoreCase)
                                    && sub.Contains("html", StringComparison.OrdinalIgnoreCase))
                                    bestHtml ??= txt;
                                else if (ct.Equals("text", StringComparison.OrdinalIgnoreCase))
                                    bestPlain ??= txt;
                                else if (LooksLikeHtml(txt!) && bestHtml is null)
                                    bestHtml = txt;
                            }
                        }
                        catch { /* ignore part */ }

                        // The next part is the first child, else the next sibling, else the
                        // parent's next sibling. The walk climbs only one level at a time.
                        dynamic? next = null;
                        try { next = child.GetFirstChildEntity(); } catch { /* ignore */ }
                        if (next == null)
                        {
                            try { next = child.GetNextSibling(); } catch { /* ignore */ }
                        }
                        if (next == null)
                        {
                            try
                            {
                                dynamic? parentEnt = child.GetParentEntity();
                                next = parentEnt == null ? null : parentEnt.GetNextSibling();
                            }
                            catch { next = null; }
                        }
                        // Each visited part is released once its successor has been looked up.
                        DominoCom.TryRelease(child);
                        child = next;
                    }

                    // HTML is preferred over plain text; null when no part had text.
                    return bestHtml ?? bestPlain;
                }

                // Decode failures are ignored and the content is read as it stands.
                try { body.DecodeContent(); } catch { /* ignore */ }
                try { return (string)body.ContentAsText; }
                catch { return null; }
            }
            finally
            {
                // The root entity is released on every outcome, including the multipart return.
                DominoCom.TryRelease(body);
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Needs both angle brackets plus one listed tag opening, case-insensitively. "a &lt; b &gt; c"
    /// is false, while text containing "&lt;pre&gt;" is true because it contains "&lt;p".
    /// </summary>
    private static bool LooksLikeHtml(string s)
    {
        return s.Contains('<') && s.Contains('>')
               && (s.Contains("<html", StringComparison.OrdinalIgnoreCase)
                   || s.Contains("<body", StringComparison.OrdinalIgnoreCase)
                   || s.Contains("<div", StringComparison.OrdinalIgnoreCase)
                   || s.Contains("<p", StringComparison.OrdinalIgnoreCase)
                   || s.Contains("<br", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// With no Form item, a document counts as a contact when it has a person field and no Subject.
    /// Otherwise the form name decides, and a form containing "group" counts only without "mail",
    /// so MailGroup fails that test.
    /// </summary>
    private static bool IsContactDocument(object docObj)
    {
        var form = (DominoCom.ItemText(docObj, "Form") ?? "").Trim();
        if (form.Length == 0)
        {
            var hasPersonData = !string.IsNullOrWhiteSpace(DominoCom.ItemText(docObj, "FullName"))
                                || !string.IsNullOrWhiteSpace(DominoCom.ItemText(docObj, "FirstName"))
                                || !string.IsNullOrWhiteSpace(DominoCom.ItemText(docObj, "MailAddress"));
            var hasMailSubject = !string.IsNullOrWhiteSpace(DominoCom.ItemText(docObj, "Subject"));
            return hasPersonData && !hasMailSubject;
        }

        return form.Equals("Person", StringComparison.OrdinalIgnoreCase)
               || form.Equals("Group", StringComparison.OrdinalIgnoreCase)
               || form.Equals("Contact", StringComparison.OrdinalIgnoreCase)
               || form.Equals("PersonDoc", StringComparison.OrdinalIgnoreCase)
               || form.Equals("ContactDoc", StringComparison.OrdinalIgnoreCase)
               || form.Contains("person", StringComparison.OrdinalIgnoreCase)
               || form.Contains("contact", StringComparison.OrdinalIgnoreCase)
               || (form.Contains("group", StringComparison.OrdinalIgnoreCase)
                   && !form.Contains("mail", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A matching form name is enough. Otherwise the document needs both a start field and a
    /// Location or Chair.
    /// </summary>
    private static bool IsCalendarDocument(object docObj)
    {
        var form = (DominoCom.ItemText(docObj, "Form") ?? "").Trim();
        if (form.Equals("Appointment", StringComparison.OrdinalIgnoreCase)
            || form.Equals("Notice", StringComparison.OrdinalIgnoreCase)
            || form.Equals("Meeting", StringComparison.OrdinalIgnoreCase)
            || form.Equals("CalendarEntry", StringComparison.OrdinalIgnoreCase)
            || form.Equals("AppointmentDoc", StringComparison.OrdinalIgnoreCase)
            || form.Contains("appointment", StringComparison.OrdinalIgnoreCase)
            || form.Contains("meeting", StringComparison.OrdinalIgnoreCase)
            || form.Contains("calendar", StringComparison.OrdinalIgnoreCase))
            return true;

        var hasCalendarFields = !string.IsNullOrWhiteSpace(DominoCom.ItemText(docObj, "StartDateTime"))
                                || !string.IsNullOrWhiteSpace(DominoCom.ItemText(docObj, "CalendarDateTime"));
        var hasLocationOrChair = !string.IsNullOrWhiteSpace(DominoCom.ItemText(docObj, "Location"))
                                 || !string.IsNullOrWhiteSpace(DominoCom.ItemText(docObj, "Chair"));
        return hasCalendarFields && hasLocationOrChair;
    }

    /// <summary>
    /// Replaces the subject and From set earlier in ToMailMessage when a name or email exists. It
    /// sets both bodies: an HTML card and plain text derived from that card.
    /// </summary>
    private static void ApplyContactFields(MailMessage mail, object docObj)
    {
        var displayName = ResolveContactDisplayName(docObj);
        if (!string.IsNullOrWhiteSpace(displayName))
            mail.Subject = displayName;

        var email = FirstNonEmpty(
            DominoCom.ItemText(docObj, "MailAddress"),
            DominoCom.ItemText(docObj, "InternetAddress"),
            DominoCom.ItemText(docObj, "ShortName"));
        if (!string.IsNullOrWhiteSpace(email))
            ApplyAddress(mail, email, isFrom: true);

        var sb = new System.Text.StringBuilder();
        sb.Append("<div style=\"font-family:Segoe UI,sans-serif;font-size:13px;line-height:1.45\">");
        // The name is HTML-encoded; an empty name still gives an empty heading, because only null
        // maps to "(contact)".
        sb.Append("<h3 style=\"margin:0 0 8px\">").Append(System.Net.WebUtility.HtmlEncode(displayName ?? "(contact)")).Append("</h3>");

        AppendContactLine(sb, "Email", email);
        AppendContactLine(sb, "First name", DominoCom.ItemText(docObj, "FirstName"));
        AppendContactLine(sb, "Last name", DominoCom.ItemText(docObj, "LastName"));
        AppendContactLine(sb, "Company", DominoCom.ItemText(docObj, "CompanyName"));
        AppendContactLine(sb, "Title", DominoCom.ItemText(docObj, "Title"));
        AppendContactLine(sb, "Department", DominoCom.ItemText(docObj, "Department"));
        AppendContactLine(sb, "Office phone", DominoCom.ItemText(docObj, "OfficePhoneNumber"));
        AppendContactLine(sb, "Mobile", DominoCom.ItemText(docObj, "CellPhoneNumber"));
        AppendContactLine(sb, "City", FirstNonEmpty(
            DominoCom.ItemText(docObj, "OfficeCity"),
            DominoCom.ItemText(docObj, "City")));
        AppendContactLine(sb, "Country", DominoCom.ItemText(docObj, "OfficeCountry"));
        sb.Append("</div>");

        mail.HtmlBody = sb.ToString();
        mail.IsBodyHtml = true;
        // Tags become spaces, entities are decoded and whitespace runs collapse. For example,
        // <p><b>Email:</b> x@y</p> becomes Email: x@y.
        mail.Body = System.Text.RegularExpressions.Regex.Replace(
            System.Net.WebUtility.HtmlDecode(
                System.Text.RegularExpressions.Regex.Replace(sb.ToString(), "<[^>]+>", " ")),
            @"\s+",
            " ").Trim();
    }

    /// <summary>
    /// Blank values add no line, so the card lists only fields that are set; label and value are
    /// both HTML-encoded.
    /// </summary>
    private static void AppendContactLine(System.Text.StringBuilder sb, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        sb.Append("<p style=\"margin:2px 0\"><b>")
          .Append(System.Net.WebUtility.HtmlEncode(label))
          .Append(":</b> ")
          .Append(System.Net.WebUtility.HtmlEncode(value.Trim()))
          .Append("</p>");
    }

    /// <summary>
    /// FullName wins and is cleaned of Notes name markers. Otherwise first and last names are
    /// joined, then an email-like item is used, then empty.
    /// </summary>
    private static string ResolveContactDisplayName(object docObj)
    {
        var fullName = DominoCom.ItemText(docObj, "FullName");
        if (!string.IsNullOrWhiteSpace(fullName))
            return CleanNotesName(fullName);

        var first = DominoCom.ItemText(docObj, "FirstName")?.Trim() ?? "";
        var last = DominoCom.ItemText(docObj, "LastName")?.Trim() ?? "";
        // Either part may be missing. A blank first name with last name Smith gives Smith, with no
        // leading space.
        var combined = (first + " " + last).Trim();
        if (!string.IsNullOrWhiteSpace(combined))
            return combined;

        return FirstNonEmpty(
            DominoCom.ItemText(docObj, "MailAddress"),
            DominoCom.ItemText(docObj, "InternetAddress"),
            DominoCom.ItemText(docObj, "ShortName")) ?? "";
    }

    /// <summary>
    /// Subject is returned trimmed but otherwise as stored; fallback items go through
    /// CleanNotesName.
    /// </summary>
    private static string ResolveSubject(object docObj)
    {
        var subj = DominoCom.ItemText(docObj, "Subject");
        if (!string.IsNullOrWhiteSpace(subj))
            return subj!.Trim();

        foreach (var key in new[] {
                     "Title", "Topic", "Headline", "Summary", "Name", "Heading",
                     "Description", "FullName", "DatabaseTitle", "PageTitle" })
        {
            var v = DominoCom.ItemText(docObj, key);
            if (!string.IsNullOrWhiteSpace(v))
            {
                var vc = CleanNotesName(v);
                // Values over 220 characters are cut to 217 plus an ellipsis, so a 300-character
                // title becomes 218 characters.
                if (vc.Length > 220) vc = vc[..217] + "…";
                return vc;
            }
        }

        var form = DominoCom.ItemText(docObj, "Form");
        // After the items come the form name in brackets, then the first 8 UNID characters in
        // upper case, then a fixed placeholder.
        if (!string.IsNullOrWhiteSpace(form))
            return "[" + form!.Trim() + "]";

        var unid = TryGetUnid(docObj);
        if (!string.IsNullOrEmpty(unid) && unid!.Length >= 8)
            return "(doc " + unid[..8].ToUpperInvariant() + "…)";

        return "(no subject)";
    }

    private static string? ResolveFrom(object docObj)
    {
        // Internet sender items are tried before Notes name items, with $UpdatedBy last.
        var from = FirstNonEmpty(
            DominoCom.ItemText(docObj, "INetFrom"),
            DominoCom.ItemText(docObj, "InetFrom"),
            DominoCom.ItemText(docObj, "From"),
            DominoCom.ItemText(docObj, "Sender"),
            DominoCom.ItemText(docObj, "Principal"),
            DominoCom.ItemText(docObj, "$UpdatedBy"));
        if (!string.IsNullOrWhiteSpace(from))
            return CleanNotesName(from)!;
        return null;
    }

    /// <summary>
    /// For example, "CN=User One/OU=Sales/O=Org" becomes User One/Sales/Org. /O= is replaced before
    /// O= so the slash is kept. Text is cut at the first line break unless that break is the first
    /// character.
    /// </summary>
    private static string CleanNotesName(string raw)
    {
        var s = raw.Replace("\"", "").Trim();
        s = s.Replace("CN=", "", StringComparison.OrdinalIgnoreCase)
             .Replace("OU=", "", StringComparison.OrdinalIgnoreCase)
             .Replace("/O=", "/", StringComparison.OrdinalIgnoreCase)
             .Replace("O=", "", StringComparison.OrdinalIgnoreCase)
             .Replace(".;", ";");
        var sep = s.IndexOfAny(new[] { '\r', '\n' });
        if (sep > 0) s = s[..sep].Trim();
        return s.Trim();
    }

    /// <summary>
    /// Returns the first non-blank value as passed, untrimmed, or null when all are null or blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v;
        }
        return null;
    }

    /// <summary>
    /// With isFrom false nothing is set. When the MailAddress constructor rejects the text, an
    /// explicit conversion from string is tried; if that also fails, From is unchanged.
    /// </summary>
    private static void ApplyAddress(MailMessage mail, string? raw, bool isFrom)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;
        try
        {
            if (isFrom)
                mail.From = new MailAddress(raw.Trim());
        }
        catch
        {
            try { if (isFrom) mail.From = (MailAddress)raw.Trim(); } catch { /* ignore */ }
        }
    }

    private static void AddAddresses(MailAddressCollection list, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;
        // Each comma- or semicolon-separated piece is added on its own, so an unparsable piece is
        // dropped without losing the rest.
        foreach (var part in raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            try { list.Add(part.Trim()); }
            catch { /* ignore bad address */ }
        }
    }
}
