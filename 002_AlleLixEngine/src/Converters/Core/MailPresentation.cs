using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Email;
using AlleLix.Engine.Explorer;
using AlleLix.Engine.Licensing;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// How the explorer shows one message: bodies, headers, raw source, attachment list and the
/// Properties tab, with the same size caps for every source kind.
/// </summary>
public static class MailPresentation
{
    private const int MaxHtml = 400_000;
    private const int MaxText = 200_000;
    private const int MaxRaw = 500_000;
    private const int MaxHeaders = 100_000;

    private static readonly Regex Tags = new("<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex StyleOrScript = new(@"<(style|script)\b[^>]*>.*?</\1\s*>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// HTML and text bodies without the evaluation notice. HTML that renders as nothing is dropped,
    /// and a message with only HTML gets a text body from it, so both views have content. Headers
    /// are filled when the adapter has not set them.
    /// </summary>
    public static void ApplyExplorerBodies(MailItemDetail detail, MailMessage mail)
    {
        var html = AsposeEvaluationWatermark.Strip(mail.HtmlBody);
        if (IsVisuallyEmptyHtml(html))
            html = "";
        var text = AsposeEvaluationWatermark.Strip(mail.Body);
        if (string.IsNullOrWhiteSpace(text) && html.Length > 0)
            text = HtmlToText(html);
        detail.HtmlBody = html.Length == 0 ? null : TruncateBody(html, MaxHtml);
        detail.TextBody = TruncateBody(text, MaxText);
        if (string.IsNullOrWhiteSpace(detail.Headers))
            detail.Headers = FormatHeaders(mail);
    }

    /// <summary>
    /// Lists the file attachments (unnamed inline parts are not files); ReadAttachment uses the
    /// same list, so an index from here always fetches the attachment shown.
    /// </summary>
    public static void FillAttachments(MailItemDetail detail, MailMessage mail)
    {
        detail.Attachments = FileAttachments(mail)
            .Select(a => new AttachmentMeta
            {
                Name = AttachmentName(a),
                Size = SafeLength(a.ContentStream),
                ContentType = a.ContentType?.MediaType
            })
            .ToList();
    }

    /// <summary>
    /// The message's standard fields in the Properties tab; the adapter's own entries (path,
    /// source, ...) are added last and win on a clash.
    /// </summary>
    public static void FillStandardProperties(MailItemDetail detail, MailMessage mail, Dictionary<string, string> extra)
    {
        var p = detail.Properties;
        p["subject"] = mail.Subject ?? "";
        p["from"] = mail.From?.ToString() ?? "";
        p["to"] = mail.To?.ToString() ?? "";
        p["cc"] = mail.CC?.ToString() ?? "";
        p["date"] = mail.Date == default ? "" : mail.Date.ToUniversalTime().ToString("O");
        p["messageId"] = mail.MessageId ?? "";
        p["bodyFormat"] = string.IsNullOrWhiteSpace(mail.HtmlBody) ? "text" : "html";
        p["attachments"] = FileAttachments(mail).Count().ToString();
        foreach (var kv in extra)
            p[kv.Key] = kv.Value ?? "";
    }

    /// <summary>The header block of the message as written out (everything before the first blank line).</summary>
    public static string FormatHeaders(MailMessage mail)
    {
        var raw = Serialize(mail);
        var end = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0)
            end = raw.IndexOf("\n\n", StringComparison.Ordinal);
        return TruncateBody(end < 0 ? raw : raw[..end], MaxHeaders);
    }

    /// <summary>The message as RFC 822 text, capped for the preview.</summary>
    public static string CaptureRawSource(MailMessage mail) => TruncateBody(Serialize(mail), MaxRaw);

    public static bool HasFileAttachments(MailMessage mail) => FileAttachments(mail).Any();

    /// <summary>
    /// Bytes of one attachment by its FillAttachments index. An index outside the list throws
    /// InvalidOperationException, which the adapters pass on so the user sees why.
    /// </summary>
    public static AttachmentPayload ReadAttachment(MailMessage mail, int index)
    {
        var list = FileAttachments(mail).ToList();
        if (index < 0 || index >= list.Count)
            throw new InvalidOperationException(
                $"Attachment index {index} is out of range (the message has {list.Count} attachment(s)).");
        var att = list[index];
        using var ms = new MemoryStream();
        att.Save(ms);
        return new AttachmentPayload
        {
            Name = AttachmentName(att),
            ContentType = att.ContentType?.MediaType ?? "application/octet-stream",
            Data = ms.ToArray()
        };
    }

    public static bool IsVisuallyEmptyHtml(string? html) => EmlMimeBodyNormalizer.IsVisuallyEmptyHtml(html);

    /// <summary>
    /// Null gives ""; longer text is cut at max characters (never inside a surrogate pair) and
    /// marked, so the preview says it is not the whole body.
    /// </summary>
    public static string TruncateBody(string? text, int max)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        if (max <= 0 || text.Length <= max)
            return text;
        var cut = max;
        if (char.IsHighSurrogate(text[cut - 1])) cut--;
        return text[..cut] + "\n\n… [truncated for preview] …";
    }

    private static IEnumerable<Attachment> FileAttachments(MailMessage mail) =>
        mail.Attachments.Where(SideExportSession.IsSavableFileAttachment);

    private static string AttachmentName(Attachment a) =>
        string.IsNullOrWhiteSpace(a.Name) ? "attachment" : a.Name;

    private static long SafeLength(Stream? s)
    {
        try { return s?.Length ?? 0; }
        catch { return 0; }
    }

    private static string Serialize(MailMessage mail)
    {
        try
        {
            using var ms = new MemoryStream();
            mail.Save(ms, SaveOptions.DefaultEml);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch
        {
            return "";
        }
    }

    private static string HtmlToText(string html)
    {
        var s = StyleOrScript.Replace(html, " ");
        s = Regex.Replace(s, @"<\s*(br|/p|/div|/tr|/li|/h\d)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        s = WebUtility.HtmlDecode(Tags.Replace(s, ""));
        return Regex.Replace(s, @"\n\s*\n\s*\n+", "\n\n").Trim();
    }
}
