// Stands in for Aspose.Email.Mapi.MapiMessage and its attachments: an Outlook item held as a MAPI
// property bag (with recipients and attachments), read from and written to .msg files by MsgFile, and
// converted to and from MailMessage through MimeKit (MailMessage.FromMime / ToMime).
using System.Text;
using MimeKit;
using static Aspose.Email.Mapi.MapiPropertyTag;

namespace Aspose.Email.Mapi;

/// <summary>An Outlook item of a given kind (contact, distribution list, appointment, or the message itself).</summary>
public interface IMapiMessageItem
{
}

/// <summary>
/// Carries no settings in this stub, while Aspose's MapiConversionOptions holds settings for the
/// conversion, such as the output format.
/// </summary>
public class MapiConversionOptions
{
}

public class MapiMessage : IMapiMessageItem, IDisposable
{
    internal MapiPropertyCollection Props { get; } = new();
    internal List<MapiPropertyCollection> Recipients { get; } = new();
    public MapiAttachmentCollection Attachments { get; } = new();

    public string Subject => Props.Str(PR_SUBJECT) ?? "";
    public string MessageClass => Props.Str(PR_MESSAGE_CLASS) ?? "";
    public string Body => Props.Str(PR_BODY) ?? "";
    public string SenderName => Props.Str(PR_SENDER_NAME) ?? Props.Str(PR_SENT_REPRESENTING_NAME) ?? "";

    // Exchange senders carry an X.500 address; the SMTP one, when Outlook kept it, is what callers want.
    public string SenderEmailAddress => Props.Str(PR_SENDER_SMTP_ADDRESS) ?? Props.Str(PR_SENDER_EMAIL)
        ?? Props.Str(PR_SENT_REPRESENTING_SMTP_ADDRESS) ?? Props.Str(PR_SENT_REPRESENTING_EMAIL) ?? "";

    public string DisplayTo => Props.Str(PR_DISPLAY_TO) ?? "";
    public DateTime ClientSubmitTime => Props.Date(PR_CLIENT_SUBMIT_TIME) ?? default;

    /// <summary>PR_HTML is bytes in the message's internet code page (UTF-8 when none is given); some
    /// writers keep it as a string instead.</summary>
    public string BodyHtml
    {
        get
        {
            var html = Props.Bytes(PR_HTML);
            if (html == null) return Props.Str(PR_BODY_HTML) ?? "";
            var cp = Props.Int(PR_INTERNET_CPID) ?? 65001;
            try { return Encoding.GetEncoding(cp).GetString(html).TrimEnd('\0'); }
            catch { return Encoding.UTF8.GetString(html).TrimEnd('\0'); }
        }
    }

    public MapiProperty? GetProperty(PropertyDescriptor descriptor) => Props.Find(descriptor);

    public string? TryGetPropertyString(long propertyTag)
    {
        // ANSI strings are kept as Unicode once read, so an ANSI tag finds its Unicode twin.
        if ((propertyTag & 0xFFFF) == PT_STRING8) propertyTag = (propertyTag & ~0xFFFFL) | PT_UNICODE;
        return Props.Str(propertyTag);
    }

    public bool TryGetPropertyDateTime(long propertyTag, ref DateTime value)
    {
        var date = Props.Date(propertyTag);
        if (date == null) return false;
        value = date.Value;
        return true;
    }

    public static MapiMessage FromFile(string path)
    {
        using var fs = File.OpenRead(path);
        return Load(fs);
    }

    public static MapiMessage Load(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        ms.Position = 0;
        var message = MsgFile.Read(ms);
        // Outlook often keeps an HTML body only inside the compressed RTF; MsgReader unpacks it.
        if (message.Props.Bytes(PR_HTML) == null && message.Props.Bytes(PR_RTF_COMPRESSED) != null)
        {
            try
            {
                ms.Position = 0;
                using var reader = new MsgReader.Outlook.Storage.Message(ms, FileAccess.Read, false);
                var html = reader.BodyHtml;
                if (!string.IsNullOrWhiteSpace(html))
                {
                    message.Props.Set(PR_HTML, Encoding.UTF8.GetBytes(html));
                    message.Props.Set(PR_INTERNET_CPID, 65001);
                }
            }
            catch { /* no HTML then; the plain body stays */ }
        }
        return message;
    }

    public void Save(string path)
    {
        using var fs = File.Create(path);
        Save(fs);
    }

    public void Save(Stream stream) => MsgFile.Write(this, stream);

    /// <summary>The typed item for the message class; any other message is returned as it is.</summary>
    public IMapiMessageItem ToMapiMessageItem()
    {
        // Tasks, sticky notes and journal entries come back as the message itself in this stub,
        // while Aspose returns its MapiTask, MapiNote or MapiJournal for them.
        var mc = MessageClass;
        if (mc.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase)) return MapiContact.FromMapi(this);
        if (mc.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase)) return MapiDistributionList.FromMapi(this);
        if (mc.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase)
            || mc.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase))
            return MapiCalendar.FromMapi(this);
        return this;
    }

    /// <summary>
    /// Does nothing in this stub, while Aspose's MapiMessage releases the resources it holds when
    /// disposed.
    /// </summary>
    public void Dispose()
    {
    }

    // ---- MailMessage -> MapiMessage ----

    public static MapiMessage FromMailMessage(MailMessage mail, MapiConversionOptions options)
    {
        // The options argument is ignored in this stub, while Aspose applies its settings when
        // converting.
        var mime = mail.ToMime();
        var m = new MapiMessage();
        var p = m.Props;
        p.Set(PR_MESSAGE_CLASS, "IPM.Note");
        p.Set(PR_SUBJECT, mime.Subject);
        p.Set(PR_STORE_SUPPORT_MASK, 0x00040000); // STORE_UNICODE_OK: every string here is Unicode
        p.Set(PR_INTERNET_CPID, 65001);
        if ((mime.From.Mailboxes.FirstOrDefault() ?? mime.Sender) is { } from)
        {
            var name = string.IsNullOrEmpty(from.Name) ? from.Address : from.Name;
            p.Set(PR_SENDER_NAME, name);
            p.Set(PR_SENDER_EMAIL, from.Address);
            p.Set(PR_SENDER_ADDRTYPE, "SMTP");
            p.Set(PR_SENDER_SMTP_ADDRESS, from.Address);
            p.Set(PR_SENT_REPRESENTING_NAME, name);
            p.Set(PR_SENT_REPRESENTING_EMAIL, from.Address);
            p.Set(PR_SENT_REPRESENTING_ADDRTYPE, "SMTP");
            p.Set(PR_SENT_REPRESENTING_SMTP_ADDRESS, from.Address);
        }
        if (mime.Headers.Contains(HeaderId.Date))
        {
            p.Set(PR_CLIENT_SUBMIT_TIME, mime.Date.UtcDateTime);
            p.Set(PR_MESSAGE_DELIVERY_TIME, mime.Date.UtcDateTime);
        }
        if (!string.IsNullOrEmpty(mime.MessageId))
            p.Set(PR_INTERNET_MESSAGE_ID, "<" + mime.MessageId + ">");
        using (var headers = new MemoryStream())
        {
            mime.Headers.WriteTo(headers);
            p.Set(PR_TRANSPORT_MESSAGE_HEADERS, Encoding.UTF8.GetString(headers.ToArray()));
        }

        m.AddRecipients(mime.To, 1, PR_DISPLAY_TO);
        m.AddRecipients(mime.Cc, 2, PR_DISPLAY_CC);
        m.AddRecipients(mime.Bcc, 3, PR_DISPLAY_BCC);

        // As MailMessage reads MIME: the first inline text/plain and text/html parts are the bodies,
        // every other leaf part or attached message is an attachment.
        string? text = null, html = null;
        foreach (var entity in mime.BodyParts)
        {
            if (entity is TextPart t && !t.IsAttachment && t.FileName == null
                && ((t.IsPlain && text == null) || (t.IsHtml && html == null)))
            {
                if (t.IsPlain) text = t.Text;
                else html = t.Text;
                continue;
            }
            m.Attachments.Add(MapiAttachment.FromMime(entity, m.Attachments.Count));
        }
        p.Set(PR_BODY, text);
        p.Set(PR_HTML, html == null ? null : Encoding.UTF8.GetBytes(html));
        p.Set(PR_MESSAGE_FLAGS, 1 | (m.Attachments.Count > 0 ? 0x10 : 0)); // read, has attachments
        return m;
    }

    private void AddRecipients(InternetAddressList list, int type, long displayTag)
    {
        var names = new List<string>();
        foreach (var box in list.Mailboxes)
        {
            var r = new MapiPropertyCollection();
            var name = string.IsNullOrEmpty(box.Name) ? box.Address : box.Name;
            r.Set(PR_RECIPIENT_TYPE, type);
            r.Set(PR_DISPLAY_NAME, name);
            r.Set(PR_EMAIL_ADDRESS, box.Address);
            r.Set(PR_ADDRTYPE, "SMTP");
            r.Set(PR_SMTP_ADDRESS, box.Address);
            r.Set(PR_OBJECT_TYPE, 6); // MAPI_MAILUSER
            r.Set(PR_DISPLAY_TYPE, 0);
            r.Set(PR_ROWID, Recipients.Count);
            Recipients.Add(r);
            names.Add(name);
        }
        Props.Set(displayTag, string.Join("; ", names));
    }

    // ---- MapiMessage -> MailMessage ----

    public MailMessage ToMailMessage(MailConversionOptions options) => MailMessage.FromMime(ToMime());

    internal MimeMessage ToMime()
    {
        var mime = new MimeMessage();
        // Headers Outlook kept from the internet message (Received, X-..., In-Reply-To) go back on it;
        // the ones below are rebuilt from the properties.
        if (Props.Str(PR_TRANSPORT_MESSAGE_HEADERS) is { } raw)
        {
            try
            {
                using var hs = new MemoryStream(Encoding.UTF8.GetBytes(raw.TrimEnd() + "\r\n\r\n"));
                foreach (var h in HeaderList.Load(hs))
                {
                    if (h.Id is not (HeaderId.From or HeaderId.Sender or HeaderId.To or HeaderId.Cc or HeaderId.Bcc
                            or HeaderId.Subject or HeaderId.Date or HeaderId.MessageId or HeaderId.MimeVersion)
                        && !h.Field.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                        mime.Headers.Add(h);
                }
            }
            catch { /* headers that do not parse are left out */ }
        }

        if (Mailbox(SenderName, SenderEmailAddress) is { } from)
            mime.From.Add(from);
        foreach (var r in Recipients)
        {
            var box = Mailbox(r.Str(PR_DISPLAY_NAME), r.Str(PR_SMTP_ADDRESS) ?? r.Str(PR_EMAIL_ADDRESS));
            if (box == null) continue;
            (r.Int(PR_RECIPIENT_TYPE) switch { 2 => mime.Cc, 3 => mime.Bcc, _ => mime.To }).Add(box);
        }
        mime.Subject = Subject;
        var date = Props.Date(PR_CLIENT_SUBMIT_TIME) ?? Props.Date(PR_MESSAGE_DELIVERY_TIME);
        if (date != null) mime.Date = new DateTimeOffset(date.Value);
        else mime.Headers.Remove(HeaderId.Date);
        var id = Props.Str(PR_INTERNET_MESSAGE_ID)?.Trim().Trim('<', '>');
        if (!string.IsNullOrEmpty(id)) mime.MessageId = id;
        else mime.Headers.Remove(HeaderId.MessageId);

        var builder = new BodyBuilder();
        var html = BodyHtml;
        if (Body.Length > 0) builder.TextBody = Body;
        if (html.Length > 0) builder.HtmlBody = html;
        foreach (var att in Attachments)
        {
            var entity = att.ToMime();
            if (entity == null) continue;
            // A part the HTML shows by its Content-ID goes with the body, the others are attachments.
            var cid = entity.ContentId;
            if (!string.IsNullOrEmpty(cid) && html.Contains("cid:" + cid, StringComparison.OrdinalIgnoreCase))
                builder.LinkedResources.Add(entity);
            else
                builder.Attachments.Add(entity);
        }
        mime.Body = builder.ToMessageBody();
        return mime;
    }

    private static MailboxAddress? Mailbox(string? name, string? address)
    {
        if (string.IsNullOrWhiteSpace(address) && string.IsNullOrWhiteSpace(name)) return null;
        if (string.IsNullOrWhiteSpace(address)) address = name!;
        // A display name that only repeats the address is not written twice.
        return new MailboxAddress(string.Equals(name, address, StringComparison.OrdinalIgnoreCase) ? "" : name ?? "", address);
    }
}

public class MapiAttachmentCollection : List<MapiAttachment>
{
}

public class MapiAttachment
{
    public MapiPropertyCollection Properties { get; } = new();

    /// <summary>An attached Outlook item (attach method 5), kept as a message of its own.</summary>
    internal MapiMessage? Embedded { get; set; }

    public byte[]? BinaryData => Properties.Bytes(PR_ATTACH_DATA_BIN);
    public object? Content => BinaryData;
    public string? DisplayName => Properties.Str(PR_DISPLAY_NAME);
    public string? FileName => Properties.Str(PR_ATTACH_FILENAME);
    public string? LongFileName => Properties.Str(PR_ATTACH_LONG_FILENAME);
    public string? MimeTag => Properties.Str(PR_ATTACH_MIME_TAG);

    internal static MapiAttachment FromMime(MimeEntity entity, int index)
    {
        var att = new MapiAttachment();
        var p = att.Properties;
        byte[] data;
        string? name;
        using (var ms = new MemoryStream())
        {
            if (entity is MessagePart mp)
            {
                mp.Message?.WriteTo(ms);
                name = mp.ContentDisposition?.FileName ?? (string.IsNullOrWhiteSpace(mp.Message?.Subject) ? "message" : mp.Message.Subject) + ".eml";
            }
            else
            {
                ((MimePart)entity).Content?.DecodeTo(ms);
                name = ((MimePart)entity).FileName;
            }
            data = ms.ToArray();
        }
        p.Set(PR_ATTACH_NUM, index);
        p.Set(PR_ATTACH_METHOD, 1); // ATTACH_BY_VALUE
        p.Set(PR_ATTACH_DATA_BIN, data);
        p.Set(PR_ATTACH_LONG_FILENAME, name);
        p.Set(PR_ATTACH_FILENAME, name);
        p.Set(PR_DISPLAY_NAME, name);
        p.Set(PR_ATTACH_MIME_TAG, entity.ContentType.MimeType);
        p.Set(PR_RENDERING_POSITION, -1);
        if (!string.IsNullOrEmpty(entity.ContentId))
        {
            p.Set(PR_ATTACH_CONTENT_ID, entity.ContentId);
            // Inline images of the HTML body are hidden from Outlook's attachment list.
            p.Set(PR_ATTACHMENT_HIDDEN, entity.ContentDisposition?.IsAttachment != true);
        }
        return att;
    }

    internal MimeEntity? ToMime()
    {
        var name = LongFileName ?? FileName ?? DisplayName;
        if (Embedded != null)
        {
            var inner = Embedded.ToMime();
            var stem = !string.IsNullOrWhiteSpace(inner.Subject) ? inner.Subject
                : string.IsNullOrWhiteSpace(name) ? "message" : Path.GetFileNameWithoutExtension(name);
            return new MessagePart
            {
                Message = inner,
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = stem + ".eml" }
            };
        }
        var data = BinaryData;
        if (data == null) return null;
        var type = MimeTag;
        if (string.IsNullOrWhiteSpace(type) || !ContentType.TryParse(type, out var contentType))
            contentType = ContentType.Parse(MimeTypes.GetMimeType(name ?? "file.bin"));
        if (contentType.IsMimeType("message", "rfc822"))
        {
            try { return new MessagePart { Message = MimeMessage.Load(new MemoryStream(data)), ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = name } }; }
            catch { /* not a message after all: attached as bytes */ }
        }
        var cid = Properties.Str(PR_ATTACH_CONTENT_ID);
        return new MimePart(contentType)
        {
            Content = new MimeContent(new MemoryStream(data)),
            ContentDisposition = new ContentDisposition(cid != null ? ContentDisposition.Inline : ContentDisposition.Attachment) { FileName = name },
            ContentTransferEncoding = ContentEncoding.Base64,
            ContentId = cid,
        };
    }
}
