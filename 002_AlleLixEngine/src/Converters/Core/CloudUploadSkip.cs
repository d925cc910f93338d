using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Aspose.Email.Clients.Imap;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>Normalize Message-Id for skip lists (source + destination).</summary>
public static class CloudUploadSkip
{
    /// <summary>
    /// Strips one pair of angle brackets and lower-cases, so "&lt;ABC@x&gt;" and "abc@x" give the
    /// same key; blank input gives null.
    /// </summary>
    public static string? NormalizeMessageId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;
        var t = id.Trim();
        if (t.Length >= 2 && t[0] == '<' && t[^1] == '>')
            t = t.Substring(1, t.Length - 2);
        t = t.Trim();
        return t.Length == 0 ? null : t.ToLowerInvariant();
    }

    public static string? FromMail(Aspose.Email.MailMessage mail) =>
        NormalizeMessageId(mail.MessageId);

    /// <summary>
    /// Skip key: Message-Id when present, else fingerprint (from address + date + subject), the
    /// fields an IMAP destination listing also has. Used when Outlook IMAP doesn't expose
    /// Message-Id headers.
    /// </summary>
    public static string? SkipKey(Aspose.Email.MailMessage mail)
    {
        var id = FromMail(mail);
        if (id != null)
            return id;

        var fromAddr = mail.From?.Address ?? mail.From?.ToString();
        return Fingerprint(fromAddr, mail.Date, mail.Subject);
    }

    /// <summary>
    /// Gives a rough size from attachment streams and body text; any part that cannot be read
    /// counts as zero instead of failing.
    /// </summary>
    public static void EstimateMailHints(Aspose.Email.MailMessage mail, out long sizeBytes, out int attachmentCount)
    {
        sizeBytes = 0;
        attachmentCount = 0;
        try
        {
            if (mail.Attachments != null)
            {
                attachmentCount = mail.Attachments.Count;
                foreach (var att in mail.Attachments)
                {
                    try
                    {
                        // Only seekable streams report a Length, so others add nothing to the
                        // size.
                        if (att.ContentStream != null && att.ContentStream.CanSeek)
                            sizeBytes += att.ContentStream.Length;
                    }
                    catch { /* ignore */ }
                }
            }

            if (!string.IsNullOrEmpty(mail.Body))
                sizeBytes += Encoding.UTF8.GetByteCount(mail.Body);
            if (!string.IsNullOrEmpty(mail.HtmlBody))
                sizeBytes += Encoding.UTF8.GetByteCount(mail.HtmlBody);
        }
        catch { /* ignore */ }
    }

    /// <summary>Stable id for mail with no Message-Id (cloud vs MSG export often strips headers).</summary>
    public static string? Fingerprint(string? from, DateTime date, string? subject,
        long sizeBytes = 0, int attachmentCount = 0)
    {
        var f = (from ?? "").Trim().ToLowerInvariant();
        var s = (subject ?? "").Trim().ToLowerInvariant();
        // A date with no kind is taken as already UTC, so both sides hash the same clock time
        // without a local-zone shift.
        var utc = date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date.ToUniversalTime();
        var ds = utc.ToString("yyyy-MM-ddTHH:mm:ssZ");
        // With no sender, subject or date the fingerprint would match unrelated mail, so no key is
        // produced.
        if (string.IsNullOrEmpty(f) && string.IsNullOrEmpty(s) && date == default)
            return null;

        // Round to ~1 KB so MSG vs cloud minor representation differences still match.
        var sizeBucket = sizeBytes <= 0 ? 0 : sizeBytes / 1024;
        // Example: 2500 bytes falls in bucket 2, so sizes 2048 to 3071 give the same key.
        var raw = $"{f}|{ds}|{s}|{sizeBucket}|{attachmentCount}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // "fp:" keeps fingerprints apart from Message-Ids in the same set; 32 hex chars keep 128
        // bits of the hash.
        return "fp:" + Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    public static HashSet<string> LoadImapExistingIds(ImapClient client, string folder, IProgressReporter? progress = null)
    {
        // Ordinal comparison is enough because every key stored here is already lower-cased.
        var existing = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            client.SelectFolder(folder);
            var list = client.ListMessages();
            if (list == null)
                return existing;
            foreach (ImapMessageInfo info in list)
            {
                var norm = NormalizeMessageId(info.MessageId);
                if (norm != null)
                    existing.Add(norm);
                else
                {
                    DateTime dt = default;
                    // Each header read is guarded so one unreadable field still leaves a partial
                    // fingerprint.
                    try { dt = info.Date; } catch { /* ignore */ }
                    string? from = null;
                    try { from = info.From?.Address; } catch { /* ignore */ }
                    var fp = Fingerprint(from, dt, info.Subject);
                    if (fp != null) existing.Add(fp);
                }
            }
            progress?.Log("Info", $"Destination IMAP folder '{folder}' has {existing.Count} existing id/fingerprint(s) for skip check");
        }
        catch (Exception ex)
        {
            progress?.Log("Warning", "Could not list destination Message-IDs for skip: " + ex.Message);
        }

        return existing;
    }

    public static HashSet<string> LoadGraphExistingIds(GraphMailClient graph, string folderId,
        System.Threading.CancellationToken ct, IProgressReporter? progress = null)
    {
        // Blocks on the async call because callers of this method are synchronous.
        var existing = graph.CollectInternetMessageIdsAsync(folderId, ct).GetAwaiter().GetResult();
        progress?.Log("Info", $"Destination Graph folder has {existing.Count} existing id/fingerprint(s) for skip check");
        return existing;
    }

    public static bool ShouldSkip(JobOptions options, HashSet<string>? existing, Aspose.Email.MailMessage mail)
    {
        // With skipping off or an empty set, no key is computed and nothing is skipped.
        if (!options.SkipExistingMessages || existing == null || existing.Count == 0)
            return false;
        var key = SkipKey(mail);
        return key != null && existing.Contains(key);
    }

    /// <summary>Skip check by Message-Id alone, before the full message is downloaded.</summary>
    public static bool ShouldSkipId(JobOptions options, HashSet<string>? existing, string? messageId)
    {
        if (!options.SkipExistingMessages || existing == null || existing.Count == 0)
            return false;
        var norm = NormalizeMessageId(messageId);
        return norm != null && existing.Contains(norm);
    }

    /// <summary>
    /// Adds the key of an uploaded message so a second copy later in the same run is skipped too.
    /// </summary>
    public static void Remember(HashSet<string>? existing, Aspose.Email.MailMessage mail)
    {
        var key = SkipKey(mail);
        if (key != null)
            existing?.Add(key);
    }
}
