/*
 * Turns a parsed mail message into a standalone HTML file or a PDF. Both public writers call
 * EnsureLicensed first, have Aspose save the message as DefaultHtml into a temp .htm, and can add
 * a generated header block and saved attachments. The HTML writer then copies that file to the
 * target. The PDF writer strips remote references from it and renders it with wkhtmltopdf through
 * NReco, retrying with stricter arguments when no valid PDF comes out. Around PDF work the OS
 * default printer may be switched to Microsoft Print to PDF and restored, either per call or once
 * per batch through BeginPrinterSafeScope, with all shared static state guarded by Gate.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Email;
using Microsoft.Win32;
using NReco.PdfGenerator;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Renders mail as HTML via Aspose DefaultHtml and as PDF via NReco wkhtmltopdf.
/// </summary>
public static class HtmlPdfRenderer
{
    /// <summary>
    /// One lock for the lazy tool setup and for every read or change of the printer-scope fields
    /// and of the OS default printer.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Set only after the tool folder is resolved and wkhtmltopdf.exe is confirmed; EnsureLicensed
    /// reads it once without the lock as a fast path.
    /// </summary>
    private static bool _ready;
    private static string _toolPath;

    /// <summary>
    /// wkhtmltopdf 0.12.5: fast archive settings — offline-safe (no external fetches). Local files
    /// the mail names are not read; inline images arrive as data: URIs in the page.
    /// </summary>
    private const string FastWkHtmlArgs =
        "--encoding utf-8 --disable-javascript --javascript-delay 0 --no-stop-slow-scripts " +
        "--disable-external-links --load-error-handling ignore --load-media-error-handling ignore " +
        "--disable-local-file-access --quiet";

    /// <summary>Local-only fallback when wkhtmltopdf reports UnknownNetworkError — no remote/image loads.</summary>
    private const string OfflineNoImagesArgs =
        "--encoding utf-8 --disable-javascript --javascript-delay 0 --no-images " +
        "--disable-external-links --load-error-handling ignore --load-media-error-handling ignore " +
        "--disable-local-file-access --quiet";

    // wkhtmltopdf fetches remote <link>/<img>/CSS that pin a worker thread on hung connections.
    // Strip active remote refs before rendering.
    private static readonly Regex RemoteStylesheet = new(
        @"<link\b[^>]*\bhref\s*=\s*[""']https?://[^""']+[""'][^>]*/?>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Protocol-relative values such as //host/a.png are matched as well as http, https and ftp,
    /// while data: and cid: values do not match and stay in place.
    /// </summary>
    private static readonly Regex RemoteAttrUrl = new(
        // Matches href="http://…", href='//…', src="http://…", etc. Replacing the whole URL with an empty
        // value keeps the attribute well-formed while killing the network fetch.
        @"(\b(?:src|href|background|poster)\s*=\s*[""'])(?:https?://|ftp://|//)[^""']*([""'])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex RemoteCssUrl = new(
        @"url\(\s*['""]?(?:https?://|ftp://|//)[^)'""]+['""]?\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Win32 spooler imports used to read and change the current user's default printer; the
    /// callers here only test the returned bool.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDefaultPrinter(string printerName);

    /// <summary>
    /// Called twice by TryGetDefaultPrinter: once with a null buffer to learn the needed length in
    /// characters, then with a buffer of that size.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinter(System.Text.StringBuilder pszBuffer, ref int pcchBuffer);

    /// <summary>
    /// Target printer when the current default is judged risky; when it is already the default, no
    /// switch is made.
    /// </summary>
    private const string SafePdfPrinter = "Microsoft Print to PDF";

    /// <summary>Parallel PDF workers: 1 on machines with two or fewer cores, otherwise 2.</summary>
    public static int RecommendedParallelism =>
        Math.Clamp(Environment.ProcessorCount <= 2 ? 1 : 2, 1, 2);

    /// <summary>
    /// Nesting count of open batch scopes; while it is above zero, WritePdf leaves the default
    /// printer alone.
    /// </summary>
    private static int _printerScopeDepth;
    /// <summary>
    /// Default printer saved by the outermost scope, restored and cleared when the depth returns to
    /// zero; null when the scope made no switch.
    /// </summary>
    private static string _printerScopePrevious;

    /// <summary>One switch for a whole PDF export batch (fast). Nested Html calls do not change the printer.</summary>
    public static IDisposable BeginPrinterSafeScope()
    {
        lock (Gate)
        {
            // Only the outermost scope switches the printer; inner scopes just raise the depth, so
            // two nested scopes switch once and restore once.
            if (_printerScopeDepth == 0)
                _printerScopePrevious = TrySwitchAwayFromOfflinePrinter();
            _printerScopeDepth++;
        }

        // Each returned object lowers the depth once when disposed; if it is never disposed the
        // depth stays up and the printer is never restored.
        return new PrinterScope();
    }

    private sealed class PrinterScope : IDisposable
    {
        /// <summary>
        /// Makes Dispose idempotent, so a double dispose cannot lower the shared depth twice and
        /// end an outer scope early.
        /// </summary>
        private bool _done;

        public void Dispose()
        {
            if (_done)
                return;
            _done = true;
            EndPrinterSafeScope();
        }
    }

    /// <summary>Resolves the wkhtmltopdf tool folder once and checks that the executable is present.</summary>
    public static void EnsureLicensed()
    {
        // Double-checked setup: the unlocked read skips the lock once ready, and the second check
        // inside the lock stops two threads from both resolving the path.
        if (_ready)
            return;

        lock (Gate)
        {
            if (_ready)
                return;

            _toolPath = ResolveToolPath();
            // Throws FileNotFoundException when the executable is still missing, leaving _ready
            // false so a later call tries again.
            EnsureWkHtmlPresent(_toolPath);
            _ready = true;
        }
    }

    /// <summary>Tool folder is %AppData%\\common\\pdf; wkhtmltopdf.exe is copied there from the app's pdf folder when missing.</summary>
    public static string ResolveToolPath()
    {
        // Once EnsureLicensed has cached the folder, later calls skip the directory and copy work.
        if (!string.IsNullOrEmpty(_toolPath))
            return _toolPath;

        var roamingPdf = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "common",
            "pdf");
        Directory.CreateDirectory(roamingPdf);
        var wk = Path.Combine(roamingPdf, "wkhtmltopdf.exe");
        if (!File.Exists(wk))
        {
            var fromApp = Path.Combine(AppContext.BaseDirectory, "pdf", "wkhtmltopdf.exe");
            if (File.Exists(fromApp))
            {
                // Copy failures are swallowed; EnsureWkHtmlPresent then reports the executable as
                // missing.
                try { File.Copy(fromApp, wk, overwrite: false); } catch { /* copy best-effort */ }
            }
        }

        // Returns the folder rather than the exe path, because NReco's PdfToolPath takes the
        // directory that holds wkhtmltopdf.exe.
        return roamingPdf;
    }

    public static void WriteHtml(
        MailMessage message,
        string htmlPath,
        bool includeHeader,
        string attachmentsFolder = null,
        bool saveAttachments = false)
    {
        // HTML export does not run wkhtmltopdf, but this call still throws here when the
        // executable is missing.
        EnsureLicensed();
        // GetFullPath first, so a bare file name still yields a directory (the current one) for
        // CreateDirectory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(htmlPath)));
        string tempHtm = null;
        try
        {
            tempHtm = includeHeader
                ? ReturnHtmlPdfWithHeader(message, attachmentsFolder, saveAttachments)
                : ReturnHtmlPdf(message, attachmentsFolder, saveAttachments);
            if (string.IsNullOrWhiteSpace(tempHtm) || !File.Exists(tempHtm))
                throw new InvalidOperationException("Could not create HTML export (Aspose DefaultHtml).");

            var html = File.ReadAllText(tempHtm, Encoding.UTF8);
            // Written back as UTF-8 with a byte-order mark, after the temp file was read as UTF-8.
            File.WriteAllText(htmlPath, html, new UTF8Encoding(true));
        }
        finally
        {
            // Deletes the temp file unless it is the target itself, compared case-insensitively as
            // Windows paths are.
            if (!string.IsNullOrEmpty(tempHtm) && !string.Equals(tempHtm, htmlPath, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(tempHtm); } catch { }
            }
        }
    }

    public static void WritePdf(
        MailMessage message,
        string pdfPath,
        bool includeHeader,
        string attachmentsFolder = null,
        bool saveAttachments = false)
    {
        EnsureLicensed();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pdfPath)));
        string prevPrinter = null;
        bool ownsPrinterScope;
        lock (Gate)
        {
            // With a batch scope open (depth above zero) the batch already handled the printer, so
            // this call neither switches nor restores; otherwise it owns the switch for its own
            // duration.
            ownsPrinterScope = _printerScopeDepth == 0;
            if (ownsPrinterScope)
                prevPrinter = TrySwitchAwayFromOfflinePrinter();
        }

        string tempHtm = null;
        try
        {
            tempHtm = includeHeader
                ? ReturnHtmlPdfWithHeader(message, attachmentsFolder, saveAttachments)
                : ReturnHtmlPdf(message, attachmentsFolder, saveAttachments);
            if (string.IsNullOrWhiteSpace(tempHtm) || !File.Exists(tempHtm))
                throw new InvalidOperationException("InstallProject step failed: could not create temp .htm (Aspose DefaultHtml).");

            // Strips remote references in place before rendering, so wkhtmltopdf has nothing to
            // fetch over the network.
            SanitizeHtmlFileForOfflinePdf(tempHtm);
            GeneratePdfFromHtmlFile(tempHtm, pdfPath);
            // Final guard: the job fails, naming the tool folder, if pdfPath does not start with
            // the %PDF signature.
            if (!IsValidPdfFile(pdfPath))
                throw new InvalidOperationException(
                    $"NReco produced no PDF at '{pdfPath}'. PdfToolPath={ResolveToolPath()}");
        }
        finally
        {
            // The temp .htm is removed whether or not rendering succeeded.
            if (!string.IsNullOrEmpty(tempHtm))
            {
                try { File.Delete(tempHtm); } catch { }
            }

            // Restores only what this call itself changed; prevPrinter stays null when nothing was
            // switched.
            if (ownsPrinterScope && !string.IsNullOrWhiteSpace(prevPrinter))
            {
                lock (Gate)
                {
                    TrySetDefaultPrinter(prevPrinter);
                }
            }
        }
    }

    /// <summary>
    /// Saves attachments without listing them and writes Aspose's DefaultHtml to a GUID-named temp
    /// file, which the caller must delete.
    /// </summary>
    private static string ReturnHtmlPdf(MailMessage mailMessage, string attFolder, bool saveAttachments)
    {
        AppendAttachmentNamesAndSaveFiles(mailMessage, attFolder, saveAttachments, null);
        var fileNamex = Path.GetTempPath() + Guid.NewGuid() + ".htm";
        try
        {
            // UTF-8 here matches the UTF-8 reads that follow; if setting it throws, Aspose's own
            // default is kept.
            mailMessage.BodyEncoding = Encoding.UTF8;
        }
        catch
        {
            // body encoding defaults are fine on failure
        }

        mailMessage.Save(fileNamex, SaveOptions.DefaultHtml);
        return fileNamex;
    }

    /// <summary>
    /// Builds Subject, From, Date, To and CC spans as a header block, HTML-encoding the text
    /// fields, then merges the block into the Aspose HTML through GetNewFile.
    /// </summary>
    private static string ReturnHtmlPdfWithHeader(MailMessage mailMessage, string attFolder, bool saveAttachments)
    {
        var s = new StringBuilder();
        s.AppendLine(
            "<span style='line-height:150%;font-size:16px;font-weight:bold;font-family:verdana;margin-bottom:10px'>Subject:  </span><span style='line-height:150%;font-size:18px;font-weight:300;font-family:verdana;margin-bottom:10px'>" +
            System.Net.WebUtility.HtmlEncode(mailMessage.Subject) + "</span><br />");
        s.AppendLine(
            "<span style='line-height:150%;font-size:16px;font-weight:bold;font-family:verdana;margin-bottom:10px'>From:  </span><span style='line-height:150%;font-size:18px;font-weight:300;font-family:verdana;margin-bottom:10px'>" +
            System.Net.WebUtility.HtmlEncode(mailMessage.From?.ToString()) + "</span><br />");
        // Date is not HTML-encoded; its ToString uses the current culture's format.
        s.AppendLine(
            "<span style='line-height:150%;font-size:16px;font-weight:bold;font-family:verdana;margin-bottom:10px'>Date:  </span><span style='line-height:150%;font-size:18px;font-weight:300;font-family:verdana;margin-bottom:10px'>" +
            mailMessage.Date.ToString() + "</span><br />");
        s.AppendLine(
            "<span style='line-height:150%;font-size:16px;font-weight:bold;font-family:verdana;margin-bottom:10px'>To:  </span><span style='line-height:150%;font-size:18px;font-weight:300;font-family:verdana;margin-bottom:10px'>" +
            System.Net.WebUtility.HtmlEncode(mailMessage.To?.ToString()) + "</span><br />");
        s.AppendLine(
            "<span style='line-height:150%;font-size:16px;font-weight:bold;font-family:verdana;margin-bottom:10px'>CC:  </span><span style='line-height:150%;font-size:18px;font-weight:300;font-family:verdana;margin-bottom:10px'>" +
            System.Net.WebUtility.HtmlEncode(mailMessage.CC?.ToString()) + "</span><br /><br />");

        // Adds the 'Attachments:' label and the saved file names to the header, but only when
        // attachments are actually saved.
        AppendAttachmentNamesAndSaveFiles(mailMessage, attFolder, saveAttachments, s);

        var fileNamex = Path.GetTempPath() + Guid.NewGuid() + ".htm";
        try
        {
            mailMessage.BodyEncoding = Encoding.UTF8;
        }
        catch
        {
            // body encoding defaults are fine on failure
        }

        mailMessage.Save(fileNamex, SaveOptions.DefaultHtml);
        // Returns the merged temp file; GetNewFile deletes the Aspose file, or hands it back
        // unchanged when merging fails.
        return GetNewFile(fileNamex, s.ToString());
    }

    /// <summary>
    /// Saves each savable attachment into attFolder under a cleaned name that does not collide, and
    /// lists those names in header when one is given; does nothing unless saveAttachments is true
    /// and attFolder is set.
    /// </summary>
    private static void AppendAttachmentNamesAndSaveFiles(
        MailMessage mailMessage,
        string attFolder,
        bool saveAttachments,
        StringBuilder header)
    {
        if (!saveAttachments || string.IsNullOrWhiteSpace(attFolder))
            return;

        try
        {
            if (mailMessage.Attachments == null || mailMessage.Attachments.Count == 0)
                return;

            var headerWritten = false;
            foreach (var attachment in mailMessage.Attachments)
            {
                // Items that the side-export rule rejects are neither saved nor listed.
                if (!SideExportSession.IsSavableFileAttachment(attachment))
                    continue;

                var fileName = ReturnValidFileName(attachment.Name ?? "attachment");
                // The folder and the 'Attachments:' label are created on first use, so a mail with
                // no savable attachment creates neither.
                if (!headerWritten)
                {
                    Directory.CreateDirectory(attFolder);
                    header?.Append(
                        "<span style='line-height:150%;font-size:16px;font-weight:bold;font-family:verdana;margin-bottom:10px'>Attachments:  </span>");
                    headerWritten = true;
                }

                var path = Path.Combine(attFolder, fileName);
                var counter = 1;
                // Collision loop: if report.pdf exists it tries report_1.pdf, then report_2.pdf
                // and so on until a name is free, so existing files are never overwritten.
                while (File.Exists(path))
                {
                    fileName = ReturnValidFileName(Path.GetFileNameWithoutExtension(attachment.Name ?? "attachment"))
                        + "_" + counter + Path.GetExtension(attachment.Name);
                    path = Path.Combine(attFolder, fileName);
                    counter++;
                }

                // The name comes from the mail, so it is HTML-encoded before it goes into the
                // page.
                try { header?.Append(System.Net.WebUtility.HtmlEncode(fileName)); } catch { }
                // A failed save skips only this attachment; the loop continues with the next one.
                try { attachment.Save(path); }
                catch
                {
                    // skip attachment
                }
            }
        }
        catch
        {
            // best-effort attachment names — never abort PDF for header failures
        }
    }

    /// <summary>
    /// Inserts the header block into the Aspose-emitted HTML and writes the result to a new temp file.
    /// </summary>
    private static string GetNewFile(string fileNamex, string headerHtml)
    {
        // Insertion point, in order: the first </head>, so the header lands just before the body;
        // otherwise the first <body>; otherwise the front of the whole text. Each branch also adds
        // a UTF-8 charset meta tag.
        try
        {
            var html = File.ReadAllText(fileNamex, Encoding.UTF8);

            if (html.Contains("</head>", StringComparison.OrdinalIgnoreCase))
            {
                html = ReplaceOnceIgnoreCase(html, "</head>",
                    "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" /></head>" +
                    headerHtml + "<br /><br /><br />");
            }
            else if (html.Contains("<body>", StringComparison.OrdinalIgnoreCase))
            {
                html = ReplaceOnceIgnoreCase(html, "<body>",
                    "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" /><body>" +
                    headerHtml + "<br /><br /><br />");
            }
            else
            {
                html = "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" /><body>" +
                       headerHtml + "<br /><br /><br />" + html;
            }

            // The Aspose output is no longer needed once its text is in memory.
            try { File.Delete(fileNamex); } catch { }

            // A full GUID name, as the other temp files use, so parallel workers never share it.
            var fileNamex3 = Path.GetTempPath() + Guid.NewGuid() + ".htm";
            File.WriteAllText(fileNamex3, html, Encoding.UTF8);
            return fileNamex3;
        }
        catch
        {
            // On any failure the unmerged Aspose file is returned, so the export goes on without a
            // header instead of failing.
            return fileNamex;
        }
    }

    /// <summary>
    /// Unlike string.Replace, changes only the first match: in "a&lt;/HEAD&gt;b&lt;/head&gt;" only
    /// &lt;/HEAD&gt; is replaced. Input with no match comes back unchanged.
    /// </summary>
    private static string ReplaceOnceIgnoreCase(string input, string oldValue, string newValue)
    {
        var idx = input.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return input;
        return input.Substring(0, idx) + newValue + input.Substring(idx + oldValue.Length);
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_', then trims spaces and trailing dots, so
    /// "a:b. " becomes "a_b"; a result that is empty or blank falls back to "attachment".
    /// </summary>
    private static string ReturnValidFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        name = name.Trim().TrimEnd('.', ' ');
        return string.IsNullOrWhiteSpace(name) ? "attachment" : name;
    }

    private static void GeneratePdfFromHtmlFile(string htmlPath, string pdfPath)
    {
        var dllPath = ResolveToolPath();
        Directory.CreateDirectory(dllPath);

        // Passed to --allow: only the page itself, not the temp folder it lies in, so a file: or
        // relative reference in the mail cannot reach other local files.
        var allowDir = Path.GetFullPath(htmlPath);

        // Per job logic: UnknownNetworkError does not always mean no PDF — some renders return rc=1 but PDF is valid.
        Exception renderError = null;
        try
        {
            // The first attempt writes straight to pdfPath and returns if a valid PDF is there. If
            // it throws, the exception is kept and the retry path runs, even if a file was
            // written.
            RunNReco(htmlPath, pdfPath, dllPath, FastWkHtmlArgs, allowDir);
            if (IsValidPdfFile(pdfPath))
                return;
        }
        catch (Exception ex)
        {
            renderError = ex;
        }

        // The retry renders into a fresh temp file, so a partial file from the first run cannot
        // pass the %PDF check.
        var tempPdf = Path.GetTempPath() + Guid.NewGuid().ToString("N") + ".pdf";
        try
        {
            // Removes whatever the first attempt left at pdfPath.
            if (File.Exists(pdfPath))
            {
                try { File.Delete(pdfPath); } catch { }
            }

            try
            {
                // Second try with the same fast arguments.
                RunNReco(htmlPath, tempPdf, dllPath, FastWkHtmlArgs, allowDir);
            }
            catch (Exception netEx) when (IsNetworkPdfError(netEx) || renderError != null)
            {
                // Offline fallback with --no-images runs when the second try throws a network-type
                // error, or whenever the first try also threw; any other exception propagates
                // after temp cleanup.
                RunNReco(htmlPath, tempPdf, dllPath, OfflineNoImagesArgs, allowDir);
            }

            // If there is still no valid file, the first attempt's exception is rethrown in
            // preference to a generic one.
            if (!IsValidPdfFile(tempPdf))
                throw renderError ?? new InvalidOperationException("NReco HtmlToPdfConverter.GeneratePdfFromFile produced no PDF.");

            // Copied over pdfPath only after the temp file has passed validation.
            File.Copy(tempPdf, pdfPath, overwrite: true);
        }
        finally
        {
            try { File.Delete(tempPdf); } catch { }
        }
    }

    private static bool IsNetworkPdfError(Exception ex)
    {
        // Matches known error phrases by case-insensitive substring; a null message is treated as
        // empty.
        var m = ex.Message ?? "";
        return m.Contains("UnknownNetworkError", StringComparison.OrdinalIgnoreCase)
               || m.Contains("network error", StringComparison.OrdinalIgnoreCase)
               || m.Contains("ContentNotFoundError", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Remove remote <c>&lt;link rel="stylesheet" href="http://…"&gt;</c> and any leftover remote
    /// <c>src/href/background/poster</c> URLs so wkhtmltopdf stays offline. Otherwise a slow remote host
    /// keeps a rendering thread occupied for a long time — enough to hang the whole job.
    /// </summary>
    private static void SanitizeHtmlFileForOfflinePdf(string htmlPath)
    {
        try
        {
            var raw = File.ReadAllText(htmlPath, Encoding.UTF8);
            var cleaned = SanitizeHtmlForOfflinePdf(raw);
            // Writes back only when the text changed; SanitizeHtmlForOfflinePdf returns the same
            // instance when there is nothing to strip.
            if (!ReferenceEquals(cleaned, raw) && !string.Equals(cleaned, raw, StringComparison.Ordinal))
                File.WriteAllText(htmlPath, cleaned, Encoding.UTF8);
        }
        catch
        {
            // best effort — rendering still proceeds with the original file
        }
    }

    internal static string SanitizeHtmlForOfflinePdf(string html)
    {
        if (string.IsNullOrEmpty(html))
            return html;
        if (html.IndexOf("http://", StringComparison.OrdinalIgnoreCase) < 0
            && html.IndexOf("https://", StringComparison.OrdinalIgnoreCase) < 0
            && html.IndexOf("=\"//", StringComparison.Ordinal) < 0
            && html.IndexOf("='//", StringComparison.Ordinal) < 0)
            return html;

        var result = RemoteStylesheet.Replace(html, string.Empty);
        result = RemoteAttrUrl.Replace(result, "$1$2");
        result = RemoteCssUrl.Replace(result, "none");
        return result;
    }

    private static void RunNReco(string htmlPath, string pdfPath, string dllPath, string wkArgs, string allowDir)
    {
        // A new converter per call, so parallel workers never share instance settings.
        var n = new HtmlToPdfConverter();
        var args = wkArgs;
        // Appends --allow with the quoted path unless the arguments already contain one; with
        // --disable-local-file-access, only the allowed path may be read.
        if (!string.IsNullOrWhiteSpace(allowDir) && args.IndexOf("--allow ", StringComparison.OrdinalIgnoreCase) < 0)
            args += " --allow \"" + allowDir + "\"";

        n.CustomWkHtmlArgs = args;

        // Must be the folder that contains wkhtmltopdf.exe
        n.PdfToolPath = dllPath;

        n.License.SetLicenseKey("YOUR_NRECO_LICENSE_OWNER", "YOUR_NRECO_LICENSE_KEY");
        n.GeneratePdfFromFile(htmlPath, "", pdfPath);
    }

    /// <summary>
    /// A file is valid only if it has at least 5 bytes and its first bytes read %PDF; any I/O error
    /// counts as invalid.
    /// </summary>
    private static bool IsValidPdfFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path) || new FileInfo(path).Length < 5)
            return false;
        try
        {
            using var fs = File.OpenRead(path);
            var buf = new byte[5];
            var n = fs.Read(buf, 0, 5);
            return Encoding.ASCII.GetString(buf, 0, n).StartsWith("%PDF", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Switches the OS default printer to Microsoft Print to PDF when the current default looks like a
    /// USB or consumer printer that can hang printing; returns the previous default, or null when unchanged.
    /// </summary>
    private static string TrySwitchAwayFromOfflinePrinter()
    {
        // Returns null, meaning nothing to restore, when there is no default, when it already is
        // the PDF printer, when it is not judged risky, or when the switch fails.
        var previous = TryGetDefaultPrinter();
        if (string.IsNullOrWhiteSpace(previous) || previous.Equals(SafePdfPrinter, StringComparison.OrdinalIgnoreCase))
            return null;

        if (!IsRiskyDefaultPrinter(previous))
            return null;

        if (!TrySetDefaultPrinter(SafePdfPrinter))
            return null;

        return previous;
    }

    private static bool IsRiskyDefaultPrinter(string printerName)
    {
        // Name check first, against a few vendor substrings and "USB"; "HP " includes the trailing
        // space, so names that merely contain "hp" inside a word do not match.
        if (printerName.Contains("Brother", StringComparison.OrdinalIgnoreCase)
            || printerName.Contains("Epson", StringComparison.OrdinalIgnoreCase)
            || printerName.Contains("Canon", StringComparison.OrdinalIgnoreCase)
            || printerName.Contains("HP ", StringComparison.OrdinalIgnoreCase)
            || printerName.Contains("USB", StringComparison.OrdinalIgnoreCase))
            return true;

        try
        {
            // Otherwise the printer's Port value under HKLM decides; a missing key or Port gives
            // "" and therefore false, and registry errors also give false.
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Control\Print\Printers\{printerName}");
            var port = key?.GetValue("Port")?.ToString() ?? "";
            return port.StartsWith("USB", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void EnsureWkHtmlPresent(string toolPath)
    {
        var wk = Path.Combine(toolPath, "wkhtmltopdf.exe");
        if (File.Exists(wk))
            return;
        throw new FileNotFoundException(
            "wkhtmltopdf.exe not found. InstallProject expects %AppData%\\common\\pdf\\wkhtmltopdf.exe (NReco PdfToolPath). Also place a copy under the engine pdf\\ bundle.",
            wk);
    }

    private static void EndPrinterSafeScope()
    {
        lock (Gate)
        {
            // Extra calls at depth zero are ignored, so the count never goes negative.
            if (_printerScopeDepth <= 0)
                return;
            _printerScopeDepth--;
            if (_printerScopeDepth == 0 && !string.IsNullOrWhiteSpace(_printerScopePrevious))
            {
                // Restores the saved default only when the outermost scope closes; nothing is
                // restored if the batch start made no switch.
                TrySetDefaultPrinter(_printerScopePrevious);
                _printerScopePrevious = null;
            }
        }
    }

    private static string TryGetDefaultPrinter()
    {
        try
        {
            var size = 0;
            // The first call, with a null buffer, only fills size with the required length; zero
            // means no default printer is set.
            GetDefaultPrinter(null, ref size);
            if (size <= 0)
                return null;
            var sb = new System.Text.StringBuilder(size);
            return GetDefaultPrinter(sb, ref size) ? sb.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool TrySetDefaultPrinter(string name)
    {
        try
        {
            // A blank name is refused and any exception from the interop call becomes false.
            return !string.IsNullOrWhiteSpace(name) && SetDefaultPrinter(name);
        }
        catch
        {
            return false;
        }
    }
}
