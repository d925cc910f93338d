namespace AlleLix.Engine.Host;

using AlleLix.Engine.Contracts;

/// <summary>
/// One command line read from stdin. Every field but Type is optional; each handler reads the
/// ones it needs. Jobs holds the entries of startBatchJob, each shaped like a startJob command.
/// </summary>
internal sealed class IncomingCommand
{
    public string? Type { get; set; }
    public string? RequestId { get; set; }
    public string? JobId { get; set; }
    public string? Converter { get; set; }
    public string? Input { get; set; }
    public string? Output { get; set; }
    public JobOptions? Options { get; set; }
    public List<IncomingCommand>? Jobs { get; set; }

    // Explorer
    public string? SessionId { get; set; }
    public string? SourceKind { get; set; }
    public string? Path { get; set; }
    public string? FolderId { get; set; }
    public string? ParentId { get; set; }
    public int? Depth { get; set; }
    public int? Offset { get; set; }
    public int? Limit { get; set; }
    public string? Query { get; set; }
    public bool? HasAttachment { get; set; }
    public string? Kind { get; set; }
    public string? ItemId { get; set; }
    public int? AttachmentIndex { get; set; }
    public bool? Recursive { get; set; }

    // testImap: "source" or "target" account of the options; peekTabularHeaders: "excel" or "csv".
    public string? Role { get; set; }

    // activateLicense
    public string? Key { get; set; }
}
