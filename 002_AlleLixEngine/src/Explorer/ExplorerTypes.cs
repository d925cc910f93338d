/*
 * Types for browsing a source: item kinds, source kinds and ISourceAdapter. ISourceAdapter is a
 * disposable per-session adapter that analyzes a source and lists folders. It pages and searches
 * items by offset and limit with optional filters, and fetches single items and attachments by
 * index.
 */
using System;

namespace AlleLix.Engine.Explorer;

public enum DataItemKind
{
    Email,
    Contact,
    Calendar,
    Attachment,
    Unknown
}

public enum ExplorerSourceKind
{
    EmlFiles,
    EmlxFiles,
    MsgFiles,
    MboxFiles,
    TgzArchive,
    NsfFile,
    PstFile,
    OstFile
}

public interface ISourceAdapter : IDisposable
{
    string SessionId { get; }
    ExplorerSourceKind Kind { get; }
    string Path { get; }
    SourceAnalysis Analyze();
    IReadOnlyList<FolderNode> ListFolders(string? parentId = null, int depth = 0);
    ItemPage ListItems(string folderId, int offset, int limit, string? query, bool? hasAttachment = null, string? kind = null);
    ItemPage SearchItems(string folderId, int offset, int limit, string? query, bool? hasAttachment = null, string? kind = null);
    MailItemDetail GetItem(string itemId);
    AttachmentPayload GetAttachment(string itemId, int attachmentIndex);
    ExplorerSessionOptions SessionOptions { get; }
}
