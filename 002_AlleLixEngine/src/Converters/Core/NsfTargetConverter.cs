/*
 * Writes mailbox messages of one source kind into a single Notes database through late-bound
 * Domino COM calls. Validate checks the template, input and output first, and Estimate counts
 * inputs for progress. RunAsync hands the synchronous Run to StaRunner. Run opens one session and
 * one output database, then for each loaded message makes an EML round-trip copy, picks a Notes
 * folder and writes a Memo document with MIME HTML body, address items, dates and attachments.
 * Per-message failures are counted and logged, not rethrown. The database and session are released
 * in a finally block however the loop ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using Aspose.Email;
using Aspose.Email.Mime;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

[SupportedOSPlatform("windows")]
public sealed class NsfTargetConverter : IConverter
{
    /// <summary>
    /// Passed to input enumeration and message loading, and also decides the default folder name
    /// and whether the output folder prefix is applied.
    /// </summary>
    private readonly MailSourceKind _source;
    public NsfTargetConverter(string name, MailSourceKind source) { Name = name; _source = source; }
    public string Name { get; }
    public void Validate(ConversionJob job)
    {
        // Only "names", matched case-insensitively, selects the names template; any other value,
        // including null, selects "mail". Run repeats the same test to choose the output base
        // name.
        DominoCom.EnsureTemplate(string.Equals(job.Options.NsfTemplate, "names", StringComparison.OrdinalIgnoreCase) ? "names" : "mail");
        // The input may be a directory or a single file. The output directory is created here
        // before any session is opened.
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input)) throw new InvalidOperationException("Input not found: " + job.Input);
        Directory.CreateDirectory(job.Output);
    }

    // Each input yields one or more messages (MSG/EMLX = 1, MBOX may be many).
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) =>
        Math.Max(MailPipeline.EnumerateInputs(job.Input, _source, job.Options.Recursive, cancellationToken, job.Options).Count(), 1);

    /// <summary>
    /// The cancellation token goes both to StaRunner and into Run, where it is checked once per
    /// input file.
    /// </summary>
    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct)
        => StaRunner.Run(() => Run(job, progress, ct), ct);

    private JobResult Run(ConversionJob job, IProgressReporter progress, CancellationToken ct)
    {
        // ok counts written messages and failed counts messages whose append threw; bytes sums the
        // sizes of input files.
        var sw = System.Diagnostics.Stopwatch.StartNew(); int ok = 0, failed = 0; long bytes = 0;
        // A DemoLimit of zero or less means no cap; with DemoLimit 10, the eleventh message stops
        // the run.
        var limit = job.Options.DemoLimit > 0 ? job.Options.DemoLimit : int.MaxValue;
        // dynamic gives late binding to the COM objects. Both stay null when no inputs are found,
        // and both are passed to TryRelease in the finally block.
        dynamic? session = null, db = null;
        string outPath = job.Output;
        progress.Log("Info", "Starting " + Name);
        try
        {
            // Materialized once so the count can be logged and used as the progress total before
            // iterating.
            var inputs = MailPipeline.EnumerateInputs(job.Input, _source, job.Options.Recursive, ct, job.Options).ToList();
            if (inputs.Count == 0)
            {
                progress.Log("Warning", "No mailbox inputs found for NSF conversion");
                // outPath stays the output directory here, so File.Exists is false at the end and
                // OutputBytes reports 0.
                outPath = job.Output;
            }
            else
            {
                progress.Log("Info", $"Opening Domino session for {inputs.Count} input(s)…");
                session = DominoCom.CreateSession(job.Options.NotesIdPath, job.Options.NotesIdPassword);
                progress.Log("Info", "Creating NSF from mail template…");
                // The returned object is read dynamically for its Path and Database members; the
                // base name follows the same "names" test as Validate.
                dynamic created = DominoCom.CreateAndOpenOutputNsf(session, job.Output, string.Equals(job.Options.NsfTemplate, "names", StringComparison.OrdinalIgnoreCase) ? "NSF_Names" : "NSF_Mails", job.Options.NsfTemplate);
                outPath = ((string)created.Path);
                db = created.Database;
                progress.Log("Info", "Writing NSF " + outPath);
                var progressTotal = Math.Max(inputs.Count, 1);
                progress.ReportProgress(0, progressTotal);
                // Each distinct folder name is logged once, compared case-insensitively.
                var loggedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var limitReached = false;
                foreach (var file in inputs)
                {
                    // This check sits outside the per-message try, so cancellation leaves Run
                    // through the finally that releases the COM objects.
                    ct.ThrowIfCancellationRequested();
                    // Inputs that are not existing files add nothing to InputBytes.
                    if (File.Exists(file))
                        bytes += new FileInfo(file).Length;
                    // relativeRoot makes relativeFolder relative to the job input, which
                    // ResolveNotesFolder then maps to a Notes folder.
                    foreach (var (srcPath, relativeFolder, msg) in MailPipeline.LoadMessages(file, _source, ct, job.Options, relativeRoot: job.Input))
                    {
                        // The check runs before each message, so exactly limit messages are
                        // written; break ends this file and the flag ends the outer loop.
                        if (ok >= limit) { progress.Log("Warning", $"Demo limit {limit}"); limitReached = true; break; }
                        try
                        {
                            // msg is disposed here; the normalized copy is disposed in the inner
                            // finally only when it is a different instance.
                            using (msg)
                            {
                                var domino = StabilizeForDomino(msg);
                                try
                                {
                                    var notesFolder = ResolveNotesFolder(job.Options, relativeFolder);
                                    if (loggedFolders.Add(notesFolder))
                                        progress.Log("Info", "NSF folder ← \"" + notesFolder + "\"");
                                    AppendMail(session, db, domino, notesFolder);
                                }
                                finally
                                {
                                    if (!ReferenceEquals(domino, msg))
                                        domino.Dispose();
                                }
                            }
                            // Reached only when AppendMail returned normally; any exception in
                            // this block goes to the catch below and the loop moves on to the next
                            // message.
                            ok++;
                            progress.ReportProgress(ok, Math.Max(progressTotal, ok), Path.GetFileName(srcPath));
                            // Every 50th written message triggers a non-blocking, optimized full
                            // collection.
                            if (ok % 50 == 0) GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, false);
                        }                        
                        catch (Exception ex) { failed++; progress.Log("Error", "NSF append failed (" + Path.GetFileName(srcPath) + "): " + ex.Message); }
                    }
                    if (limitReached) break;
                }
            }
        }
        finally
        {
            // The database is released before the session it was opened from.
            DominoCom.TryRelease(db);
            DominoCom.TryRelease(session);
        }
        sw.Stop();
        // Warnings is always 0; Errors is the count of messages whose append failed.
        return new JobResult
        {
            OutputPath = outPath,
            Files = ok,
            DurationMs = sw.ElapsedMilliseconds,
            InputBytes = bytes,
            OutputBytes = File.Exists(outPath) ? new FileInfo(outPath).Length : 0,
            Warnings = 0,
            Errors = failed
        };
    }

    /// <summary>
    /// Round-trips the message through EML to get a separate, normalized copy. Any failure disposes
    /// a loaded copy and returns the same instance instead, which callers must check before
    /// disposing.
    /// </summary>
    private static Aspose.Email.MailMessage StabilizeForDomino(Aspose.Email.MailMessage source)
    {
        // Declared outside the try so the catch can dispose a copy that loaded but then failed
        // normalization.
        Aspose.Email.MailMessage? copy = null;
        try
        {
            using var ms = new MemoryStream();
            source.Save(ms, Aspose.Email.SaveOptions.DefaultEml);
            // Rewound so Load reads the EML just written from its start.
            ms.Position = 0;
            copy = Aspose.Email.MailMessage.Load(ms, MailInternational.EmlLoadOptions());
            EmlMimeBodyNormalizer.Normalize(copy);
            return copy;
        }
        catch
        {
            copy?.Dispose();
            return source;
        }
    }

    /// <summary>Default Notes folder name per source kind.</summary>
    private string DefaultNotesFolder() => _source switch
    {
        MailSourceKind.MsgFiles => "MSG Files",
        MailSourceKind.EmlxFiles => "EMLX Files",
        MailSourceKind.MboxFiles => "MBOX Files",
        MailSourceKind.PstFile => "PST Files",
        MailSourceKind.TgzArchive => "TGZ Files",
        MailSourceKind.LooseMailFiles => "Mail Files",
        _ => "EML Files"
    };

    /// <summary>Resolve one NSF folder per source file (MBOX = one folder per file).</summary>
    private string ResolveNotesFolder(JobOptions options, string relativeFolder)
    {
        // The selected-folder match wins, then the non-blank relative folder, then the per-source
        // default.
        var mailbox = MatchSelectedThunderbirdFolder(options, relativeFolder)
                      ?? (string.IsNullOrWhiteSpace(relativeFolder) ? null : relativeFolder);
        if (string.IsNullOrWhiteSpace(mailbox))
            mailbox = DefaultNotesFolder();

        // Do not prefix MBOX names like "Inbox.sbd" or a second "MBOX Files" root.
        if (_source != MailSourceKind.MboxFiles)
            mailbox = OutputNaming.PrefixedRelativeFolder(options.OutputFolderPrefix, mailbox);

        // Normalization runs after prefixing, so the prefix and folder name are normalized
        // together.
        mailbox = OutputNaming.NormalizeRelativeFolder(mailbox);

        // Notes nests folders with backslashes: a value "/Inbox//Work/" becomes "\Inbox\\Work\",
        // then "Inbox\\Work", then "Inbox\Work" after the loop.
        mailbox = mailbox.Replace('/', '\\').Trim('\\');
        while (mailbox.Contains("\\\\", StringComparison.Ordinal))
            mailbox = mailbox.Replace("\\\\", "\\", StringComparison.Ordinal);

        // Trimming can leave an empty name, for example from "\\", so the default is applied
        // again.
        return string.IsNullOrWhiteSpace(mailbox) ? DefaultNotesFolder() : mailbox;
    }

    // Map the source folder to one of the folder paths the user selected.
    private static string? MatchSelectedThunderbirdFolder(JobOptions options, string relativeFolder)
    {
        // With no selection there is nothing to match, and the caller falls back to the relative
        // folder.
        if (options.SelectedFolderNamePaths is not { Count: > 0 }) return null;

        static string Norm(string s) => s.Replace('/', '\\').Trim('\\');
        // The leaf is the last path segment: "Local Folders/Inbox" gives "Inbox".
        var leaf = string.IsNullOrWhiteSpace(relativeFolder) ? null : Path.GetFileName(Norm(relativeFolder));
        string? first = null;
        foreach (var raw in options.SelectedFolderNamePaths)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var name = Norm(raw);
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Remembers the first non-blank selection for the single-selection fallback after the
            // loop.
            first ??= name;
            if (leaf is not null)
            {
                var nameLeaf = Path.GetFileName(name);
                // Entries are tried in list order and the first match wins: "Mail\Inbox.mbox"
                // matches leaf "Inbox" through the ".mbox" rule.
                if (nameLeaf.Equals(leaf, StringComparison.OrdinalIgnoreCase) ||
                    nameLeaf.Equals(leaf + ".mbox", StringComparison.OrdinalIgnoreCase) ||
                    nameLeaf.Equals(leaf + ".mbx", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals(leaf, StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith("\\" + leaf, StringComparison.OrdinalIgnoreCase))
                    return name;
            }
        }

        // Single-folder job: map the whole selection to that one Notes folder.
        return options.SelectedFolderNamePaths.Count == 1 ? first : null;
    }

    private static void AppendMail(dynamic session, dynamic db, Aspose.Email.MailMessage message, string notesFolder)
    {
        // Runs before any item is written so every value below comes from the prepared message.
        MailInternational.PrepareForUnicodeWrite(message);

        // doc is released in the finally block even when saving or filing throws.
        dynamic doc = db.CreateDocument();
        try
        {
            var body = ResolveHtmlBody(message);
            // The body goes in first; the header items follow on the same document.
            WriteMimeHtmlBody(session, doc, body);

            doc.ReplaceItemValue("Form", "Memo");
            doc.ReplaceItemValue("Subject", message.Subject ?? "");
            doc.ReplaceItemValue("SendTo", message.To?.ToString() ?? "");
            doc.ReplaceItemValue("CopyTo", message.CC?.ToString() ?? "");
            doc.ReplaceItemValue("BlindCopyTo", message.Bcc?.ToString() ?? "");
            // Prefers the bare address and falls back to the formatted From value.
            doc.ReplaceItemValue("From", message.From?.Address ?? message.From?.ToString() ?? "");
            WriteMailDates(session, doc, message);

            TryEmbedAttachments(doc, message);

            // Saved before PutInNotesFolder so the filed document is the stored one.
            doc.Save(true, false);
            PutInNotesFolder(doc, notesFolder);
        }
        finally
        {
            DominoCom.TryRelease(doc);
        }
    }

    private static void WriteMailDates(dynamic session, dynamic doc, Aspose.Email.MailMessage message)
    {
        DateTime? sent = null;
        try
        {
            // A default Date means no date. Unspecified kinds are taken as local and others are
            // converted, so 12:00 UTC on a UTC+2 machine becomes 14:00.
            if (message.Date != default)
                sent = message.Date.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(message.Date, DateTimeKind.Local)
                    : message.Date.ToLocalTime();
        }
        catch { sent = null; }
        // Messages without a usable date get the current local time.
        sent ??= DateTime.Now;

        try
        {
            dynamic? nd = null;
            // A Notes date-time is built from the formatted string; if that fails, the plain
            // DateTime is written instead.
            try { nd = session.CreateDateTime(sent.Value.ToString("yyyy-MM-dd HH:mm:ss")); } catch { nd = null; }
            if (nd != null)
            {
                try { doc.ReplaceItemValue("DeliveredDate", nd); } catch { }
                try { doc.ReplaceItemValue("PostedDate", nd); } catch { }
                DominoCom.TryRelease(nd);
            }
            else
            {
                doc.ReplaceItemValue("DeliveredDate", sent.Value);
                doc.ReplaceItemValue("PostedDate", sent.Value);
            }
        }
        catch
        {
            // Reached when writing the Notes date-time or the plain values throws; one more plain
            // attempt is made and its failure is ignored.
            try
            {
                doc.ReplaceItemValue("DeliveredDate", sent.Value);
                doc.ReplaceItemValue("PostedDate", sent.Value);
            }
            catch { }
        }

        // Written last, with any failure ignored so the message is still saved.
        try { doc.ReplaceItemValue("ExcludeFromView", "D"); } catch { }
    }

    private static void PutInNotesFolder(dynamic doc, string notesFolder)
    {
        // A blank name leaves the document unfiled.
        if (string.IsNullOrWhiteSpace(notesFolder)) return;
        try
        {
            dynamic d = doc;
            // The second argument lets the folder be created if missing; the catch retries without
            // creation.
            d.PutInFolder(notesFolder, true);
        }
        catch
        {
            // Retry without creating the folder.
            try
            {
                dynamic d = doc;
                d.PutInFolder(notesFolder, false);
            }
            catch { }
        }
    }

    /// <summary>Prefer HtmlBody; synthesize plain-text HTML so the viewer form always has MIME text.</summary>
    private static string ResolveHtmlBody(Aspose.Email.MailMessage message)
    {
        var html = message.HtmlBody;
        // Plain text is HTML-encoded inside a pre block, so "a < b" is stored as "a &lt; b".
        if (string.IsNullOrWhiteSpace(html))
        {
            var text = message.Body ?? "";
            html = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" /></head><body><pre style=\"font-family:inherit;white-space:pre-wrap\">" +
                   System.Net.WebUtility.HtmlEncode(text) +
                   "</pre></body></html>";
        }

        // Guard against pathological sizes that can hang Notes bulk add.
        if (html.Length > 1_500_000)
            html = html.Substring(0, 1_500_000) + "\n<!-- AlleLix: body truncated for Notes stability -->";
        // Bodies over 1,500,000 characters were cut to that length and end with a marker comment.
        return html;
    }

    private static void TryEmbedAttachments(dynamic doc, Aspose.Email.MailMessage message)
    {
        try
        {
            // Returns before any temporary directory is created when there is nothing to embed.
            if (message.Attachments == null || message.Attachments.Count == 0) return;
            // A fresh GUID-named directory per message, deleted with its contents in the finally
            // block.
            var temp = Path.Combine(Path.GetTempPath(), "wc_nsf_att_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            dynamic? rt = null;
            try
            {
                rt = doc.CreateRichTextItem("Attachment");
                int i = 0, embedded = 0;
                foreach (var att in message.Attachments)
                {
                    // At most 25 attachments are embedded; i still counts skipped ones, so
                    // fallback names keep their list position.
                    if (embedded >= 25) break;
                    i++;
                    string? tmp = null;
                    try
                    {
                        var name = MailPipeline.Sanitize(string.IsNullOrWhiteSpace(att.Name) ? $"file_{i}.bin" : att.Name);
                        if (string.IsNullOrWhiteSpace(name)) name = $"file_{i}.bin";
                        // Notes can choke on non-ASCII file names during EmbedObject.
                        var safeName = ToAsciiFileName(name, i);
                        tmp = Path.Combine(temp, safeName);
                        att.Save(tmp);
                        // Missing files, empty files and files over 15 MiB (15,728,640 bytes) are
                        // skipped without counting as embedded.
                        if (!File.Exists(tmp)) continue;
                        var len = new FileInfo(tmp).Length;
                        if (len <= 0 || len > 15 * 1024 * 1024) continue;
                        rt.EmbedObject(1454, "", tmp, "Attachment");
                        embedded++;
                    }
                    catch
                    {
                        // Skip unreadable attachments (MIME-damaged, huge, or inline-only parts).
                    }
                }
            }
            finally
            {
                DominoCom.TryRelease(rt);
                try { Directory.Delete(temp, true); } catch { }
            }
        }
        catch { }
    }

    private static string ToAsciiFileName(string name, int index)
    {
        var ext = Path.GetExtension(name);
        // Extensions longer than 12 characters, counting the dot, become ".bin"; shorter ones pass
        // through unfiltered.
        if (ext.Length > 12) ext = ".bin";
        var sb = new System.Text.StringBuilder();
        var baseName = Path.GetFileNameWithoutExtension(name);
        foreach (var c in baseName)
        {
            // Only ASCII letters, digits, '-' and '_' survive, up to 40: "Rechnung März.pdf" gives
            // "RechnungMrz.pdf", and "日本.doc" at index 3 gives "att3.doc".
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')
                sb.Append(c);
            if (sb.Length >= 40) break;
        }
        if (sb.Length == 0) sb.Append("att").Append(index);
        return sb + (string.IsNullOrEmpty(ext) ? ".bin" : ext);
    }

    private static void WriteMimeHtmlBody(dynamic session, dynamic doc, string? html)
    {
        // Notes MIME parser occasionally crashes on Aspose HTML; plain text is the safest fallback.
        try { session.ConvertMime = false; } catch { }
        dynamic? stream = null;
        try
        {
            stream = session.CreateStream();
            // Null HTML is written as an empty string.
            stream.WriteText(html ?? "");
            dynamic mime = doc.CreateMIMEEntity();
            try
            {
                // The stream's text becomes the MIME entity's HTML content, declared as UTF-8.
                mime.SetContentFromText(stream, "text/HTML;charset=UTF-8", 1725);
            }
            finally
            {
                // mime is released even when setting its content throws.
                DominoCom.TryRelease(mime);
            }
        }
        catch
        {
            // Fallback: tags become spaces and entities are decoded, so "<p>a&amp;b</p>" is stored
            // as "a&b".
            try
            {
                var strip = System.Text.RegularExpressions.Regex.Replace(html ?? "", "<[^>]+>", " ");
                doc.ReplaceItemValue("Body", System.Net.WebUtility.HtmlDecode(strip).Trim());
            }
            catch
            {
                // Last resort stores the raw HTML text as the Body item; a failure here propagates
                // to AppendMail.
                doc.ReplaceItemValue("Body", html ?? "");
            }
        }
        finally
        {
            // The stream is released on both the MIME and fallback paths.
            DominoCom.TryRelease(stream);
        }
    }
}
