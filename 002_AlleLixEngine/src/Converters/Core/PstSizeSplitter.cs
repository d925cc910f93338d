/*
 * Reads the job options to decide whether PST splitting is on and how large each part may be.
 * After a PST has been written, SplitIfNeeded asks Aspose.Email to split an oversized file into a
 * temporary chunk folder. It then moves each part next to the source as base_partNNN.pst and
 * deletes the source once at least two parts exist. IsEnabled and ResolveSizeBytes feed
 * SplitIfNeeded. An empty result means no split was done or the split failed.
 */
using Aspose.Email.Storage.Pst;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Splits a single PST into multiple PSTs when the configured size limit is reached (Aspose <c>SplitInto</c>).
/// </summary>
public static class PstSizeSplitter
{
    /// <summary>
    /// Limits are in megabytes; ResolveSizeMb uses DefaultSizeMb when no size is set and clamps any
    /// other value into MinSizeMb..MaxSizeMb.
    /// </summary>
    public const int DefaultSizeMb = 2048;
    public const int MinSizeMb = 5;
    public const int MaxSizeMb = 20480;

    public static bool IsEnabled(JobOptions? options)
    {
        if (options == null)
            return false;

        // The mode is trimmed and lowercased, and a null mode becomes empty, so in that case only
        // the SplitPst flag can turn splitting on.
        var mode = (options.PstSplitMode ?? "").Trim().ToLowerInvariant();
        if (mode == "multiple" || mode == "split" || mode == "size")
            return true;

        // SplitPst enables splitting unless the mode says single, off or none, e.g. SplitPst true
        // with mode " Single " gives false.
        return options.SplitPst && mode != "single" && mode != "off" && mode != "none";
    }

    public static int ResolveSizeMb(JobOptions? options)
    {
        var mb = options?.PstSplitSizeMb ?? 0;
        // Zero or negative means unset: 0 becomes 2048, 3 becomes 5 and 30000 becomes 20480.
        if (mb <= 0)
            mb = DefaultSizeMb;
        if (mb < MinSizeMb)
            mb = MinSizeMb;
        if (mb > MaxSizeMb)
            mb = MaxSizeMb;
        return mb;
    }

    /// <summary>
    /// The math is done in long because 20480 MB is 21474836480 bytes, which is beyond int.
    /// </summary>
    public static long ResolveSizeBytes(JobOptions? options) =>
        (long)ResolveSizeMb(options) * 1024L * 1024L;

    /// <summary>
    /// After a successful PST write, split into multiple PSTs when over the limit.
    /// Returns the part paths, or an empty list when no split was performed.
    /// </summary>
    public static IReadOnlyList<string> SplitIfNeeded(string pstPath, JobOptions? options, Action<string>? log = null)
    {
        if (!IsEnabled(options) || string.IsNullOrWhiteSpace(pstPath) || !File.Exists(pstPath))
            return Array.Empty<string>();

        var size = new FileInfo(pstPath).Length;
        var limit = ResolveSizeBytes(options);
        // A file exactly at the limit is not split.
        if (size <= limit)
        {
            log?.Invoke($"PST size {FormatMb(size)} ≤ split limit {FormatMb(limit)} — no split needed");
            return Array.Empty<string>();
        }

        var folder = Path.GetDirectoryName(pstPath) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(pstPath);
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "export";
        // SplitInto writes into a separate base_Chunks folder, so the .pst files listed below stay
        // apart from the source PST in the same folder.
        var splitFolder = Path.Combine(folder, baseName + "_Chunks");
        Directory.CreateDirectory(splitFolder);

        log?.Invoke($"Splitting PST ({FormatMb(size)}) into ~{ResolveSizeMb(options)} MB parts…");

        try
        {
            using var pst = PersonalStorage.FromFile(pstPath);
            pst.SplitInto(limit, splitFolder);
        }
        catch (Exception ex)
        {
            log?.Invoke("PST SplitInto failed: " + ex.Message);
            // On failure the chunk folder and its contents are removed and an empty list is
            // returned, so the source PST stays as the only output.
            try { Directory.Delete(splitFolder, recursive: true); } catch { /* ignore */ }
            return Array.Empty<string>();
        }

        var parts = Directory.GetFiles(splitFolder, "*.pst", SearchOption.TopDirectoryOnly);
        // The ordinal case-insensitive name order decides which part gets which number.
        Array.Sort(parts, StringComparer.OrdinalIgnoreCase);
        if (parts.Length == 0)
        {
            log?.Invoke("PST split produced no part files");
            try { Directory.Delete(splitFolder, recursive: false); } catch { /* ignore */ }
            return Array.Empty<string>();
        }

        var results = new List<string>(parts.Length);
        for (var i = 0; i < parts.Length; i++)
        {
            // Numbering starts at 001 with three digits, e.g. the third part of report.pst becomes
            // report_part003.pst; an existing file with that name is replaced.
            var dest = Path.Combine(folder, $"{baseName}_part{(i + 1):000}.pst");
            try
            {
                if (File.Exists(dest))
                    File.Delete(dest);
                // Move (not Copy) avoids duplicating SplitInto content — roughly halves PST part disk usage.
                File.Move(parts[i], dest);
                results.Add(dest);
            }
            catch (Exception ex)
            {
                log?.Invoke("Could not move split part: " + ex.Message);
                // A part that could not be moved is returned at its chunk-folder path, and the
                // folder then stays because it is not empty.
                results.Add(parts[i]);
            }
        }

        try
        {
            if (Directory.Exists(splitFolder) && Directory.GetFiles(splitFolder).Length == 0
                && Directory.GetDirectories(splitFolder).Length == 0)
                Directory.Delete(splitFolder);
        }
        catch
        {
            /* ignore leftover folder */
        }

        // The source is deleted only when two or more parts exist; with a single part, both the
        // part and the source remain.
        if (results.Count >= 2)
        {
            try { File.Delete(pstPath); } catch { /* ignore */ }
            log?.Invoke($"PST split complete: {results.Count} part(s) → {baseName}_part001.pst …");
        }
        else if (results.Count == 1)
        {
            log?.Invoke("PST split produced 1 part (kept original if present)");
        }

        return results;
    }

    private static string FormatMb(long bytes) =>
        $"{bytes / (1024.0 * 1024.0):0.#} MB";
}
