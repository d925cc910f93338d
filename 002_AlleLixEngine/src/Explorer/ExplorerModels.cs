namespace AlleLix.Engine.Explorer;

/// <summary>
/// One node of a source's folder tree. Children holds only what has been discovered so far;
/// HasChildren says whether more can be listed under this node.
/// </summary>
public sealed class FolderNode
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ParentId { get; set; }
    public string? ContainerClass { get; set; }
    public int MessageCount { get; set; }
    public bool HasChildren { get; set; }
    public List<FolderNode> Children { get; set; } = new();
}

public sealed class MailItemSummary
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string FolderId { get; set; } = "";
    public string? Subject { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public string? Date { get; set; }
    public long Size { get; set; }
    public bool HasAttachment { get; set; }
    public string? Path { get; set; }
}

public sealed class MailItemDetail
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string? Subject { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public string? Cc { get; set; }
    public string? Date { get; set; }
    public string? HtmlBody { get; set; }
    public string? TextBody { get; set; }
    public string? Headers { get; set; }
    public string? RawSource { get; set; }
    public Dictionary<string, string> Properties { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<AttachmentMeta> Attachments { get; set; } = new();
}

public sealed class AttachmentMeta
{
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string? ContentType { get; set; }
}

public sealed class AttachmentPayload
{
    public string Name { get; set; } = "";
    public string? ContentType { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// One page of a folder listing or a search: Total counts every match, Items only this page.
/// </summary>
public sealed class ItemPage
{
    public List<MailItemSummary> Items { get; set; } = new();
    public int Offset { get; set; }
    public int Limit { get; set; }
    public int Total { get; set; }
}

public sealed class SourceAnalysis
{
    public bool Valid { get; set; }
    public string SourceKind { get; set; } = "";
    public string Path { get; set; } = "";
    public int MessageCount { get; set; }
    public int FolderCount { get; set; }
    public int AttachmentCount { get; set; }
    public long TotalBytes { get; set; }
    public int CorruptedCount { get; set; }
    public bool UnicodePst { get; set; }
    public bool LargeMailboxMode { get; set; }
    public int RecommendedPageSize { get; set; }
    public string? PerformanceHint { get; set; }
    public bool Ready { get; set; }
    public List<string> Warnings { get; set; } = new();
}
