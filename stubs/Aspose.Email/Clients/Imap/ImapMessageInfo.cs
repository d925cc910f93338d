// Stands in for Aspose.Email.Clients.Imap.ImapMessageInfo and ImapMessageInfoCollection: the
// envelope of one message in the selected folder, as a listing returns it.
using MailKit;
using MimeKit;

namespace Aspose.Email.Clients.Imap;

public class ImapMessageInfo
{
    internal ImapMessageInfo(IMessageSummary summary)
    {
        var envelope = summary.Envelope;
        UniqueId = summary.UniqueId.ToString();
        Subject = envelope?.Subject ?? "";
        MessageId = envelope?.MessageId ?? "";
        var from = envelope?.From.Mailboxes.FirstOrDefault();
        From = from is null ? null : new MailAddress(from.Address, from.Name ?? "");
        // Without a Date header the server's arrival time stands in.
        Date = (envelope?.Date ?? summary.InternalDate)?.UtcDateTime ?? default;
        Size = summary.Size ?? 0;
    }

    /// <summary>The message's IMAP UID as text, as FetchMessage takes it.</summary>
    public string UniqueId { get; }

    public string Subject { get; }

    /// <summary>Message-ID without angle brackets; empty when the message has none.</summary>
    public string MessageId { get; }

    public MailAddress? From { get; }

    public DateTime Date { get; }

    public long Size { get; }
}

public class ImapMessageInfoCollection : List<ImapMessageInfo>
{
}
