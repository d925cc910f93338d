// Stands in for Aspose.Email's PST item summary (MessageInfo): the index columns one item has in the plain SQLite
// container of PersonalStorage.cs (not Outlook's PST format). The full item comes from PersonalStorage.ExtractMessage.
namespace Aspose.Email.Storage.Pst;

public sealed class MessageInfoCollection : List<MessageInfo>
{
}

public sealed class MessageInfo
{
    public string EntryIdString { get; internal init; } = "";

    public string? Subject { get; internal init; }

    public string? DisplayTo { get; internal init; }

    public string? MessageClass { get; internal init; }

    // The engine reads the next four by name through reflection (PstMessageInfoHelper) for its list rows.
    public string? SenderName { get; internal init; }

    public DateTime ClientSubmitTime { get; internal init; }

    public bool HasAttachments { get; internal init; }

    /// <summary>Size of the stored .msg bytes.</summary>
    public long MessageSize { get; internal init; }
}
