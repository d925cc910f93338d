/*
 * Turns rows from CSV or Excel files into vCards for converters that supply their own row loader.
 * Run picks files by extension according to the converter name. It loads each file through the
 * loader into rows keyed by header, maps each row with TabularContactMap using the job's column
 * map, and writes the result through VcfExport. Output is either one .vcf per row or one combined
 * file for the whole job. The demo limit, the error count and the output byte total span all input
 * files.
 */
using System.Diagnostics;
using Aspose.Email.Mapi;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>Shared <c>CSV / Excel → vCard</c> path.</summary>
internal static class TabularToVcf
{
    public static JobResult Run(
        ConversionJob job,
        IProgressReporter progress,
        CancellationToken ct,
        string converterName,
        Func<string, List<Dictionary<string, string>>> loader)
    {
        var sw = Stopwatch.StartNew();
        // A converter name starting with EXCEL, in any case, selects .xlsx and .xls files; any
        // other name selects .csv files.
        var files = EnumerateTabular(job.Input, converterName.StartsWith("EXCEL", StringComparison.OrdinalIgnoreCase), ct).ToList();
        if (files.Count == 0)
        {
            throw new InvalidOperationException(
                converterName.StartsWith("EXCEL", StringComparison.OrdinalIgnoreCase)
                    ? "No Excel files found"
                    : "No CSV files found");
        }

        var filesDone = 0;
        var errors = 0;
        long inputBytes = 0;
        // Counts only the files this job writes; the output folder may hold others.
        long outputBytes = 0;
        var limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        var singleFile = VcfExport.IsSingleFile(job.Options);
        var version = VcfExport.NormalizeVersion(job.Options);
        // A null map means no column mapping is set. RowToContact then receives null, and the log
        // below warns that fields are guessed from header names.
        var map = TabularContactMap.NormalizeMap(job.Options);
        // One buffer serves every input file, so single-file mode produces a single .vcf for the
        // whole job.
        var combined = singleFile ? new System.Text.StringBuilder() : null;
        var limitReached = false;

        progress.ReportProgress(0, Math.Max(files.Count, 1));
        progress.Log("Info", "VCF export — " + (singleFile ? "single file" : "multiple files") + ", vCard " + version);
        if (map != null)
        {
            progress.Log("Info", $"Column mapping — {map.Count} mapped field(s)");
        }
        else
        {
            progress.Log("Warning", "No column map — guessing fields from header names (map columns for best results)");
        }

        foreach (var path in files)
        {
            ct.ThrowIfCancellationRequested();
            inputBytes += new FileInfo(path).Length;
            List<Dictionary<string, string>> rows;
            try
            {
                // A loader failure skips the whole file and counts one error. Rows already taken
                // from earlier files are kept.
                rows = loader(path);
            }
            catch (Exception fileEx)
            {
                errors++;
                progress.Log("Error", $"{path}: {fileEx.Message}");
                continue;
            }

            foreach (var row in rows)
            {
                // limitReached also stops the outer loop, so no further files are loaded once the
                // cap is met.
                if (filesDone >= limit)
                {
                    limitReached = true;
                    break;
                }

                try
                {
                    var contact = TabularContactMap.RowToContact(row, map);
                    // The fallback applies only when NameInfo or DisplayName is null, giving for
                    // example contact_3 for the fourth row taken. An empty name goes to Sanitize
                    // unchanged.
                    var baseName = MailPipeline.Sanitize(contact.NameInfo?.DisplayName
                        ?? "contact_" + filesDone.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    var text = VcfExport.ContactToVcardText(contact, version);
                    if (singleFile)
                    {
                        if (combined!.Length > 0)
                        {
                            combined.AppendLine();
                        }

                        combined.AppendLine(text.TrimEnd());
                        filesDone++;
                        progress.ReportProgress(filesDone, Math.Max(filesDone, 1), baseName);
                    }
                    else
                    {
                        var dest = VcfExport.ResolveOutputPath(job.Output, baseName, filesDone, job.Options.FileConflictMode);
                        // A null path skips this row under the conflict mode, but the row still
                        // counts toward filesDone and the limit.
                        if (dest == null)
                        {
                            filesDone++;
                            continue;
                        }

                        VcfExport.WriteVcfFile(dest, text);
                        outputBytes += new FileInfo(dest).Length;
                        filesDone++;
                        progress.ReportProgress(filesDone, Math.Max(filesDone, 1), Path.GetFileName(dest));
                    }
                }
                catch (Exception rowEx)
                {
                    errors++;
                    progress.Log("Error", rowEx.Message);
                }
            }

            if (limitReached)
            {
                break;
            }
        }

        if (singleFile && combined is not null && combined.Length > 0)
        {
            // The combined file is named after the first input file, even when several files
            // contributed rows.
            var singlePath = VcfExport.SingleOutputPath(job.Output, Path.GetFileName(files[0]));
            VcfExport.WriteVcfFile(singlePath, combined.ToString());
            outputBytes += new FileInfo(singlePath).Length;
        }

        sw.Stop();
        return new JobResult
        {
            OutputPath = job.Output,
            Files = filesDone,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = inputBytes,
            OutputBytes = outputBytes,
            Warnings = 0,
            Errors = errors,
        };
    }

    /// <summary>
    /// A single file counts only if its extension matches. In a folder, only the top level is
    /// searched, and all files with the first extension come before those with the second.
    /// </summary>
    private static IEnumerable<string> EnumerateTabular(string input, bool excel, CancellationToken ct)
    {
        var exts = excel
            ? new[] { ".xlsx", ".xls" }
            : new[] { ".csv" };

        if (File.Exists(input) && exts.Any(e => input.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
        {
            yield return input;
            yield break;
        }

        if (!Directory.Exists(input))
        {
            yield break;
        }

        foreach (var ext in exts)
        {
            foreach (var path in Directory.EnumerateFiles(input, "*" + ext, SearchOption.TopDirectoryOnly))
            {
                ct.ThrowIfCancellationRequested();
                yield return path;
            }
        }
    }
}
