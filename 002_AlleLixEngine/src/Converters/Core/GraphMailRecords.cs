namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// A mail folder as GraphMailClient lists it; DisplayPath joins the parent names with "/".
/// </summary>
public sealed record GraphMailFolder(string Id, string DisplayPath, int TotalItemCount);

public sealed record GraphMessagePreview(string Id, string? Subject, string? From, DateTimeOffset? Received);
