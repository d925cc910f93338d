/*
 * Classifies a mailbox as large from its total bytes, message count and folder count, and derives
 * per-session paging and caching hints from that. Detect builds the options, ApplyToAnalysis
 * copies part of them onto a SourceAnalysis, and BuildHint and FormatBytes produce the message
 * shown to the user.
 */
namespace AlleLix.Engine.Explorer;

/// <summary>Per-session UX & paging hints for very large mailboxes (2GB+, 100k+ items).</summary>
public sealed class ExplorerSessionOptions
{
    public bool LargeMailboxMode { get; set; }
    /// <summary>
    /// Starts at the normal-size defaults until Detect sets values.
    /// </summary>
    public int RecommendedPageSize { get; set; } = LargeMailboxHelper.DefaultPageSize;
    public int MaxDetailCache { get; set; } = LargeMailboxHelper.DefaultDetailCache;
    public bool SkipHeavyCounts { get; set; }
    public string? PerformanceHint { get; set; }
}

public static class LargeMailboxHelper
{
    /// <summary>2GB+ sources are treated as “large” for optimized UX.</summary>
    public const long LargeFileBytes = 2L * 1024 * 1024 * 1024; // 2 GiB
    public const int LargeMessageCount = 100_000;
    public const int LargeFolderCount = 1_000;
    public const int DefaultPageSize = 50;
    public const int LargePageSize = 150;
    public const int DefaultDetailCache = 2_000;
    public const int LargeDetailCache = 500;

    public static ExplorerSessionOptions Detect(long totalBytes, int messageCount, int folderCount)
    {
        // Reaching any one threshold is enough; for example 1,500 folders with 10 MB and 200
        // messages still turns on large mode, with page size 150, detail cache 500 and heavy
        // counts skipped.
        var large = totalBytes >= LargeFileBytes || messageCount >= LargeMessageCount || folderCount >= LargeFolderCount;
        var pageSize = large ? LargePageSize : DefaultPageSize;
        var hint = large
            ? BuildHint(totalBytes, messageCount)
            : null;

        return new ExplorerSessionOptions
        {
            LargeMailboxMode = large,
            RecommendedPageSize = pageSize,
            MaxDetailCache = large ? LargeDetailCache : DefaultDetailCache,
            SkipHeavyCounts = large,
            PerformanceHint = hint
        };
    }

    /// <summary>
    /// Copies only the mode, page size and hint; MaxDetailCache and SkipHeavyCounts stay on the
    /// options object.
    /// </summary>
    public static void ApplyToAnalysis(SourceAnalysis analysis, ExplorerSessionOptions options)
    {
        analysis.LargeMailboxMode = options.LargeMailboxMode;
        analysis.RecommendedPageSize = options.RecommendedPageSize;
        analysis.PerformanceHint = options.PerformanceHint;
    }

    public static string BuildHint(long totalBytes, int messageCount)
    {
        // Omits the item count when it is zero or negative.
        if (messageCount > 0)
            return $"Large mailbox detected ({FormatBytes(totalBytes)}, {messageCount:N0} items). Optimized mode enabled for best performance.";
        return $"Large mailbox detected ({FormatBytes(totalBytes)}). Optimized mode enabled for best performance.";
    }

    /// <summary>
    /// Uses binary units with one decimal below a gigabyte and two above; for example 1,536 gives
    /// "1.5 KB" and 3,221,225,472 gives "3.00 GB".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024L * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }
}
