/*
 * Writes optional side outputs next to a conversion: attachment files, .ics calendars, vCards, a
 * contacts CSV and harvested e-mail addresses. TryCreate returns null unless a toggle is set and
 * an output path exists; the caller then feeds each message through ProcessMailMessage,
 * ProcessMapiMessage or the field-based methods with its relative folder and index. All output
 * goes under one root directory. The CSV, TXT and combined-vCard writers open lazily on first use,
 * stay open in shared fields, and are only flushed and closed by Dispose. Writes go through the
 * _gate lock, which is reentrant, so nested locking from ProcessMailMessage into SaveContact or
 * SaveIcs does not block.
 */
using System.Text;
using Aspose.Email.Calendar;
using Aspose.Email.Mapi;
using Aspose.Email.Mime;
using Aspose.Email;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Optional extra output streams driven by JobOptions toggles:
/// attachments (download), ICS calendars, VCF contacts, email addresses (CSV + TXT).
/// Thread-safe; dispose to flush CSV/VCF writers.
/// </summary>
public sealed class SideExportSession : IDisposable
{
    readonly string _root;
    readonly JobOptions _options;
    readonly HashSet<string> _allowedExt;
    readonly bool _extractAttachments;
    readonly bool _exportIcs;
    readonly bool _exportVcf;
    readonly bool _exportCsv;
    readonly bool _exportEmails;
    readonly bool _attachByType;
    readonly bool _vcfSingle;
    readonly bool _emailCsv;
    readonly bool _emailTxt;

    StreamWriter? _emailCsvWriter;
    StreamWriter? _emailTxtWriter;
    StreamWriter? _contactsCsv;
    StreamWriter? _combinedVcf;
    /// <summary>
    /// Case-insensitive, and fed lowercased addresses, so each address is written at most once per
    /// session across all messages and all roles.
    /// </summary>
    readonly HashSet<string> _seenEmails = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the lazy writers, the counters, _seenEmails and the pick-then-write step of
    /// UniquePath.
    /// </summary>
    readonly object _gate = new();
    int _icsCount;
    int _vcfCount;
    int _attCount;
    int _emailCount;
    bool _disposed;

    /// <summary>
    /// Common formats when attachment filter is "popular" and no explicit list is set.
    /// </summary>
    public static readonly string[] DefaultPopularExtensions =
    {
        "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx",
        "zip", "rar", "7z", "jpg", "jpeg", "png", "gif", "txt",
    };

    SideExportSession(string root, JobOptions options, HashSet<string> allowedExt)
    {
        _root = root;
        _options = options;
        _allowedExt = allowedExt;
        _extractAttachments = options.ExtractAttachments;
        _exportIcs = options.ExportCalendarsIcs;
        _exportVcf = options.ExportContactsVcf;
        _exportCsv = options.ExportContactsCsv;
        _exportEmails = options.ExportEmailAddresses;
        // Any layout other than "byType", including null, gives the per-message attachment layout;
        // any VCF mode other than "single" gives one file per contact.
        _attachByType = string.Equals(options.AttachmentLayout?.Trim(), "byType", StringComparison.OrdinalIgnoreCase);
        _vcfSingle = string.Equals(options.ContactsVcfMode?.Trim(), "single", StringComparison.OrdinalIgnoreCase);
        string emailFmt = (options.EmailAddressFormat ?? "csv").Trim().ToLowerInvariant();
        // A null format defaults to "csv", and an empty one counts as csv as well.
        _emailCsv = emailFmt is "csv" or "both" or "";
        _emailTxt = emailFmt is "txt" or "both";
        // An unrecognised format such as "json" leaves both flags false; with address export on,
        // CSV is then forced so the harvested addresses still have an output.
        if (_exportEmails && !_emailCsv && !_emailTxt)
            _emailCsv = true;
        Directory.CreateDirectory(_root);
    }

    /// <summary>True when any extra stream toggle is enabled.</summary>
    public static bool IsEnabled(JobOptions? options)
    {
        if (options == null)
            return false;
        return options.ExtractAttachments
            || options.ExportCalendarsIcs
            || options.ExportContactsVcf
            || options.ExportContactsCsv
            || options.ExportEmailAddresses;
    }

    /// <summary>Create a session rooted at outputFolderPrefix-aware base dir (file or directory output path).</summary>
    public static SideExportSession? TryCreate(string? outputRoot, JobOptions options)
    {
        if (!IsEnabled(options))
            return null;
        if (string.IsNullOrWhiteSpace(outputRoot))
            return null;
        string leaf = outputRoot;
        // A path that exists as a file, or that does not exist but has an extension, is treated as
        // a file and replaced by its parent; for example "out/report.pst" becomes "out". A
        // parentless name is kept as it stands.
        if (File.Exists(leaf) || (!Directory.Exists(leaf) && !string.IsNullOrEmpty(Path.GetExtension(leaf))))
        {
            string? parent = Path.GetDirectoryName(leaf);
            if (!string.IsNullOrWhiteSpace(parent))
                leaf = parent;
        }

        if (!string.IsNullOrWhiteSpace(options.OutputFolderPrefix))
        {
            // Trailing slashes are removed before combining, so the prefix "Extras/" turns "out"
            // into "out/Extras".
            string prefix = options.OutputFolderPrefix.Trim().TrimEnd('\\', '/');
            leaf = Path.Combine(leaf, prefix);
        }

        Directory.CreateDirectory(leaf);
        return new SideExportSession(leaf, options, BuildAllowedExtensions(options));
    }

    public static HashSet<string> BuildAllowedExtensions(JobOptions options)
    {
        string mode = (options.AttachmentFilterMode ?? "popular").Trim().ToLowerInvariant();
        // An empty set in "all" mode is never consulted, because AllowsExtension returns true
        // before it looks at the set.
        if (mode == "all")
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // An explicit list replaces the defaults completely; entries are trimmed, stripped of a
        // leading dot and lowercased, so ".PDF" and "pdf" both match the same files.
        IEnumerable<string> list = options.AttachmentExtensions is { Count: > 0 }
            ? options.AttachmentExtensions
            : DefaultPopularExtensions;
        return list
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(e => e.Trim().TrimStart('.').ToLowerInvariant())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public bool AllowsExtension(string? fileNameOrExt)
    {
        // Any mode other than "all" filters against _allowedExt; for example "Report.PDF"
        // normalises to "pdf", and a name with no extension normalises to empty and is rejected.
        string mode = (_options.AttachmentFilterMode ?? "popular").Trim().ToLowerInvariant();
        if (mode == "all")
            return true;
        string e = NormalizeExt(fileNameOrExt);
        return e.Length > 0 && _allowedExt.Contains(e);
    }

    // --- MIME (MailMessage) ---

    public void ProcessMailMessage(MailMessage? message, string? relativeFolder, int index)
    {
        if (_disposed || message == null)
            return;

        // Attachments are saved first, then addresses are harvested, then embedded .ics and .vcf
        // attachments are exported; a failure inside one attachment is caught there and does not
        // stop the other steps.
        lock (_gate)
        {
            if (_extractAttachments)
                SaveAttachments(message, relativeFolder, index);
            if (_exportEmails)
                HarvestEmailsUnlocked(message, relativeFolder);
            if (_exportIcs || _exportVcf || _exportCsv)
                TryExportEmbeddedCalendarAndContacts(message, relativeFolder, index);
        }
    }

    // --- MAPI (PST / OST / MBOX) ---

    public void ProcessMapiMessage(MapiMessage? mapi, string? relativeFolder, int index)
    {
        if (_disposed || mapi == null)
            return;

        string mc = mapi.MessageClass ?? "";
        try
        {
            // Appointment and meeting classes become .ics files and return early, so an item is
            // never also treated as a contact.
            if (_exportIcs && (mc.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase)
                               || mc.StartsWith("IPM.Schedule", StringComparison.OrdinalIgnoreCase)))
            {
                // The cast throws if the converted item is not the expected type; the catch below
                // turns that into a skip of this item.
                var cal = (MapiCalendar)mapi.ToMapiMessageItem();
                SaveIcs(cal, relativeFolder, index, mapi.Subject);
                return;
            }

            if ((_exportVcf || _exportCsv) && mc.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase))
            {
                var c = (MapiContact)mapi.ToMapiMessageItem();
                SaveContact(c, relativeFolder, index);
            }
        }
        catch
        {
            // Best-effort harvest only.
        }
    }

    // --- Cloud / generic contact record ---

    public void ProcessContactFields(string? displayName, string? email, string? company,
        string? phone, string? relativeFolder, int index)
    {
        if (_disposed || (!_exportVcf && !_exportCsv))
            return;
        // A record with neither a name nor an e-mail is dropped, since there is nothing to name
        // the vCard file or the CSV row by.
        if (string.IsNullOrWhiteSpace(displayName) && string.IsNullOrWhiteSpace(email))
            return;

        try
        {
            var contact = new MapiContact();
            // A blank display name counts as missing, so the e-mail names the contact.
            contact.NameInfo.DisplayName = !string.IsNullOrWhiteSpace(displayName) ? displayName : email ?? $"contact_{index}";
            if (!string.IsNullOrWhiteSpace(email))
                contact.ElectronicAddresses.Email1.EmailAddress = email;
            if (!string.IsNullOrWhiteSpace(company))
                contact.ProfessionalInfo.CompanyName = company;
            if (!string.IsNullOrWhiteSpace(phone))
                contact.Telephones.PrimaryTelephoneNumber = phone;
            SaveContact(contact, relativeFolder, index);
        }
        catch
        {
        }
    }

    public void ProcessCalendarFields(string? subject, DateTime? start, DateTime? end,
        string? location, string? description, string? relativeFolder, int index)
    {
        if (_disposed || !_exportIcs)
            return;
        try
        {
            // A missing start becomes the current local time and a missing end becomes one hour
            // after the start, so a record with no dates still produces a valid one-hour event.
            var s = start ?? DateTime.Now;
            var e = end ?? s.AddHours(1);
            var cal = new MapiCalendar
            {
                Subject = subject ?? $"Event_{index}",
                Location = location ?? "",
                StartDate = s,
                EndDate = e,
                Body = description ?? "",
            };
            // The raw subject is passed on, so a missing subject names the file Event_{index+1}
            // even though the calendar subject is Event_{index}.
            SaveIcs(cal, relativeFolder, index, subject);
        }
        catch
        {
        }
    }

    // --- Summary for job log ---

    public string Summarize()
    {
        return $"Side-export: attachments={_attCount}, ics={_icsCount}, vcf={_vcfCount}, emails={_emailCount}";
    }

    public string DescribeOptions()
    {
        string layout = _attachByType ? "byType" : "byMessage";
        string vcfMode = _exportVcf
            ? (_vcfSingle ? "single" : "separate")
            : "off";
        string mailFmt = _exportEmails
            ? (_emailCsv && _emailTxt ? "both" : _emailTxt ? "txt" : "csv")
            : "off";
        return $"Side-export options: attachments={(_extractAttachments ? layout : "off")}, vcf={vcfMode}, emails={mailFmt}";
    }

    // --- Attachments ---

    void SaveAttachments(MailMessage message, string? relativeFolder, int index)
    {
        if (message.Attachments == null || message.Attachments.Count == 0)
            return;
        // The base name is built once per message and shared by every attachment: in byMessage
        // mode it names the message's folder, and in byType mode it is the prefix of each file
        // name.
        string subjectBase = OutputNaming.BuildBaseName(message, index, _options, false);
        string rel = OutputNaming.NormalizeRelativeFolder(relativeFolder);
        string baseDir;
        string? allInOneDir = null;
        int attIdx = 0;
        // attIdx counts every attachment, including skipped ones, so fallback and collision
        // suffixes keep each attachment's position in the message.
        foreach (Attachment att in message.Attachments)
        {
            attIdx++;
            try
            {
                if (!IsSavableFileAttachment(att))
                    continue;
                string attName = string.IsNullOrWhiteSpace(att.Name)
                    ? $"attachment_{attIdx}"
                    : OutputNaming.SanitizeFolderSegment(att.Name);
                // The sanitised name is checked rather than the raw one, so an unnamed attachment
                // becomes "attachment_N", has no extension and is rejected unless the filter mode
                // is "all".
                if (!AllowsExtension(attName))
                    continue;
                if (_attachByType)
                {
                    string typeFolder = AttachmentTypeFolder(NormalizeExt(attName));
                    baseDir = string.IsNullOrEmpty(rel)
                        ? Path.Combine(_root, "Attachments", typeFolder)
                        : Path.Combine(_root, "Attachments", typeFolder, rel);
                }
                else
                {
                    // The per-message folder is made only when the first attachment passes the
                    // filters, so messages whose attachments are all filtered out leave no empty
                    // folder.
                    if (allInOneDir == null)
                    {
                        allInOneDir = string.IsNullOrEmpty(rel)
                            ? Path.Combine(_root, "Attachments", OutputNaming.SanitizeFolderSegment(subjectBase))
                            : Path.Combine(_root, "Attachments", rel, OutputNaming.SanitizeFolderSegment(subjectBase));
                    }
                    baseDir = allInOneDir;
                }
                Directory.CreateDirectory(baseDir);
                string savedName = _attachByType
                    ? OutputNaming.SanitizeFolderSegment(subjectBase) + "_" + attName
                    : attName;
                string path = Path.Combine(baseDir, savedName);
                // A single suffix is tried on collision: if "a.pdf" exists and this is attachment
                // 3, it becomes "a_3.pdf"; if that also exists, the save call decides what
                // happens.
                if (File.Exists(path))
                    path = Path.Combine(baseDir, $"{Path.GetFileNameWithoutExtension(savedName)}_{attIdx}{Path.GetExtension(savedName)}");
                att.Save(path);
                _attCount++;
            }
            catch
            {
                // Best-effort per attachment.
            }
        }
    }

    /// <summary>Maps a file extension to an Outlook-style attachment category folder name.</summary>
    public static string AttachmentTypeFolder(string ext) => (ext ?? "").Trim().TrimStart('.').ToLowerInvariant() switch
    {
        "xls" or "xlsx" or "xlsm" or "xlsb" or "ods" or "csv" => "Excel",
        "doc" or "docx" or "docm" or "rtf" or "odt" => "Word",
        "ppt" or "pptx" or "pptm" or "odp" => "PowerPoint",
        "pdf" => "PDF",
        "jpg" or "jpeg" or "png" or "gif" or "bmp" or "webp" or "tif" or "tiff" or "heic" or "svg" => "Images",
        "zip" or "rar" or "7z" or "tar" or "gz" or "tgz" => "Archives",
        "txt" or "log" or "md" => "Text",
        "eml" or "msg" or "emlx" => "Email",
        "mp3" or "wav" or "m4a" or "aac" or "flac" => "Audio",
        "mp4" or "mov" or "avi" or "mkv" or "wmv" => "Video",
        _ => "Other",
    };

    /// <summary>
    /// True for a savable attachment; unnamed inline parts are skipped.
    /// </summary>
    public static bool IsSavableFileAttachment(Attachment? att)
    {
        // Only an attachment that is both inline and unnamed is refused; a failure while reading
        // the disposition counts as savable.
        if (att == null)
            return false;
        try
        {
            ContentDisposition? cd = att.ContentDisposition;
            if (cd != null
                && cd.Inline
                && string.IsNullOrWhiteSpace(att.Name))
            {
                return false;
            }
        }
        catch
        {
            // Fall through.
        }

        return true;
    }

    // --- Email addresses ---

    void HarvestEmailsUnlocked(MailMessage message, string? relativeFolder)
    {
        // Each address is read in separate try blocks, and the address falls back to the whole
        // formatted value when the address property is blank, so a malformed header still has a
        // chance to produce an address.
        void addAddr(string role, MailAddress? a)
        {
            if (a == null)
                return;
            string? address = null;
            string? display = null;
            try { address = a.Address; } catch { }
            try { display = a.DisplayName; } catch { }
            if (string.IsNullOrWhiteSpace(address))
            {
                try { address = a.ToString(); } catch { }
            }
            string? email = ExtractEmailAddress(address, display);
            if (string.IsNullOrWhiteSpace(email))
                return;
            string normalized = email.ToLowerInvariant();
            if (!_seenEmails.Add(normalized))
                return;

            if (_emailCsv)
            {
                EnsureEmailCsv();
                string name = Csv(display ?? "");
                string folder = Csv(relativeFolder ?? "");
                string subj = Csv(message.Subject ?? "");
                // The role is written unquoted; the other columns go through Csv, since names,
                // folders and subjects may hold commas or quotes.
                _emailCsvWriter!.WriteLine($"{name},{Csv(email)},{role},{folder},{subj}");
            }
            if (_emailTxt)
            {
                EnsureEmailTxt();
                _emailTxtWriter!.WriteLine(email);
            }
            // One count per new unique address, even when both the CSV and the TXT file receive
            // it.
            _emailCount++;
        }

        addAddr("From", message.From);
        if (message.To != null)
            foreach (MailAddress ma in message.To)
                addAddr("To", ma);
        if (message.CC != null)
            foreach (MailAddress ma in message.CC)
                addAddr("Cc", ma);
        if (message.Bcc != null)
            foreach (MailAddress ma in message.Bcc)
                addAddr("Bcc", ma);
        try
        {
            // Only the reply-to list is wrapped in a try block; a failure while reading it ends
            // the harvest of this message quietly, after the other roles are already recorded.
            if (message.ReplyToList != null)
                foreach (MailAddress ma in message.ReplyToList)
                    addAddr("Reply-To", ma);
        }
        catch
        {
        }
    }

    static string? ExtractEmailAddress(string? address, string? displayName)
    {
        // The address is tried first and the display name second, and the first candidate that
        // looks like an address wins.
        foreach (string? part in new[] { address, displayName })
        {
            if (string.IsNullOrWhiteSpace(part))
                continue;
            string s = part.Trim();
            int lt = s.LastIndexOf('<');
            int gt = s.LastIndexOf('>');
            // If the text holds a bracketed part, only what lies between the last '<' and the last
            // '>' is kept, which removes a leading display name.
            if (lt >= 0 && gt > lt)
                s = s[(lt + 1)..gt].Trim();
            s = s.Trim().Trim('<', '>', '"', '\'', ' ');
            // A candidate is accepted only if it has an '@', no spaces and at least three
            // characters; it is not validated any further.
            if (s.Contains('@') && s.IndexOf(' ') < 0 && s.Length >= 3)
                return s;
        }
        return null;
    }

    void HarvestEmails(MailMessage message, string? relativeFolder)
    {
        lock (_gate)
            HarvestEmailsUnlocked(message, relativeFolder);
    }

    void TryExportEmbeddedCalendarAndContacts(MailMessage message, string? relativeFolder, int index)
    {
        if (message.Attachments == null)
            return;
        int a = 0;
        foreach (Attachment att in message.Attachments)
        {
            a++;
            string name = att.Name ?? "";
            string ext = NormalizeExt(name);
            try
            {
                if (_exportIcs && ext == "ics")
                {
                    string dir = CalendarsDir(relativeFolder);
                    string baseName = Path.GetFileNameWithoutExtension(name);
                    // An embedded .ics keeps its own base name, and an attachment named only
                    // ".ics" falls back to event_{index}_{a}; UniquePath then adds _1, _2 and so
                    // on on collision.
                    string path = UniquePath(dir, baseName.Length > 0 ? baseName : $"event_{index}_{a}", ".ics");
                    att.Save(path);
                    _icsCount++;
                    continue;
                }
                if ((_exportVcf || _exportCsv) && ext == "vcf")
                {
                    // The vCard is saved to a uniquely named temporary file because FromVCard
                    // reads from a path, and finally removes that file even when parsing fails.
                    string tmp = Path.Combine(Path.GetTempPath(), $"wc_{Guid.NewGuid():N}.vcf");
                    try
                    {
                        att.Save(tmp);
                        var contact = MapiContact.FromVCard(tmp);
                        // The index is widened so contacts from different attachments are
                        // distinguishable: message index 2, attachment 3 gives 2003, which becomes
                        // "contact_2004" if the card has no name and no e-mail.
                        SaveContact(contact, relativeFolder, (index * 1000) + a);
                    }
                    finally
                    {
                        try { File.Delete(tmp); }
                        catch { }
                    }
                }
            }
            catch
            {
            }
        }
    }

    void SaveIcs(MapiCalendar cal, string? relativeFolder, int index, string? subject)
    {
        // Under the lock, as for separate vCards: two threads never pick the same path.
        lock (_gate)
        {
            string dir = CalendarsDir(relativeFolder);
            // The subject is sanitised into a file name; a blank subject uses the index plus one,
            // so index 0 gives "Event_1.ics".
            string baseName = OutputNaming.SanitizeFolderSegment(string.IsNullOrWhiteSpace(subject) ? $"Event_{index + 1}" : subject);
            string path = UniquePath(dir, baseName, ".ics");
            cal.Save(path, AppointmentSaveFormat.Ics);
            _icsCount++;
        }
    }

    void SaveContact(MapiContact contact, string? relativeFolder, int index)
    {
        // The contact is named by its display name, then by its first e-mail, then by
        // "contact_{index+1}"; this single name is used both for the separate .vcf file and for
        // the CSV row.
        string displayName = !string.IsNullOrWhiteSpace(contact.NameInfo?.DisplayName)
                             ? contact.NameInfo.DisplayName
                             : contact.ElectronicAddresses?.Email1?.EmailAddress ?? $"contact_{index + 1}";

        string versionTag = VcfExport.NormalizeVersion(_options);

        if (_exportVcf)
        {
            if (_vcfSingle)
            {
                lock (_gate)
                {
                    EnsureCombinedVcf();
                    // In single mode each card is trimmed and followed by one blank line, and a
                    // card that renders as empty is neither written nor counted.
                    string block = VcfExport.ContactToVcardText(contact, versionTag).Trim();
                    if (!string.IsNullOrEmpty(block))
                    {
                        _combinedVcf!.WriteLine(block);
                        _combinedVcf.WriteLine();
                        _vcfCount++;
                    }
                }
            }
            else
            {
                // UniquePath plus the write run under the lock, so two threads saving contacts with
                // the same name never pick the same file, and the count loses no increment.
                lock (_gate)
                {
                    string dir = ContactsDir(relativeFolder);
                    string vcfFile = UniquePath(dir, OutputNaming.SanitizeFolderSegment(displayName), ".vcf");
                    VcfExport.WriteVcfFile(vcfFile, VcfExport.ContactToVcardText(contact, versionTag));
                    _vcfCount++;
                }
            }
        }

        if (_exportCsv)
        {
            lock (_gate)
            {
                EnsureContactsCsv();
                string email = contact.ElectronicAddresses?.Email1?.EmailAddress ?? "";
                string company = contact.ProfessionalInfo?.CompanyName ?? "";
                // The phone column uses the first non-null of the primary, mobile and home
                // numbers; an empty string stops the chain just like a real number.
                string phone = contact.Telephones?.PrimaryTelephoneNumber
                               ?? contact.Telephones?.MobileTelephoneNumber
                               ?? contact.Telephones?.HomeTelephoneNumber
                               ?? "";
                _contactsCsv!.WriteLine($"{Csv(displayName)},{Csv(email)},{Csv(company)},{Csv(phone)}");
            }
        }
    }

    string CalendarsDir(string? relativeFolder)
    {
        string rel = OutputNaming.NormalizeRelativeFolder(relativeFolder);
        string dir = string.IsNullOrEmpty(rel)
            ? Path.Combine(_root, "Calendars")
            : Path.Combine(_root, "Calendars", rel);
        Directory.CreateDirectory(dir);
        return dir;
    }

    string ContactsDir(string? relativeFolder)
    {
        string rel = OutputNaming.NormalizeRelativeFolder(relativeFolder);
        string dir = string.IsNullOrEmpty(rel)
            ? Path.Combine(_root, "Contacts")
            : Path.Combine(_root, "Contacts", rel);
        Directory.CreateDirectory(dir);
        return dir;
    }

    void EnsureEmailCsv()
    {
        if (_emailCsvWriter != null)
            return;
        string path = Path.Combine(_root, "EmailAddresses.csv");
        // The header is written only when the file is new, because the writer appends; a second
        // session into the same root adds rows under the header already there.
        bool existed = File.Exists(path);
        _emailCsvWriter = new StreamWriter(path, append: true, Encoding.UTF8);
        if (!existed)
            _emailCsvWriter.WriteLine("Name,Email,Role,SourceFolder,MessageSubject");
    }

    void EnsureEmailTxt()
    {
        if (_emailTxtWriter != null)
            return;
        string path = Path.Combine(_root, "EmailAddresses.txt");
        // The TXT list has no header and, like the combined vCard, appends to any file left by an
        // earlier session.
        _emailTxtWriter = new StreamWriter(path, append: true, Encoding.UTF8);
    }

    void EnsureCombinedVcf()
    {
        if (_combinedVcf != null)
            return;
        string dir = Path.Combine(_root, "Contacts");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "all_contacts.vcf");
        _combinedVcf = new StreamWriter(path, append: true, Encoding.UTF8);
    }

    void EnsureContactsCsv()
    {
        if (_contactsCsv != null)
            return;
        string path = Path.Combine(_root, "Contacts", "contacts.csv");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        bool existed = File.Exists(path);
        _contactsCsv = new StreamWriter(path, append: true, Encoding.UTF8);
        if (!existed)
            _contactsCsv.WriteLine("DisplayName,Email,Company,Phone");
    }

    /// <summary>
    /// The plain name is returned if it is free; otherwise the suffix counts up from 1, so with
    /// "Meeting.ics" and "Meeting_1.ics" taken, the result is "Meeting_2.ics".
    /// </summary>
    static string UniquePath(string dir, string baseName, string ext)
    {
        string path = Path.Combine(dir, baseName + ext);
        if (!File.Exists(path))
            return path;
        int n = 1;
        while (File.Exists(path))
        {
            path = Path.Combine(dir, $"{baseName}_{n}{ext}");
            n++;
        }
        return path;
    }

    static string NormalizeExt(string? fileNameOrExt)
    {
        if (string.IsNullOrWhiteSpace(fileNameOrExt))
            return "";
        string s = fileNameOrExt.Trim();
        // Input with a dot is treated as a file name and reduced to its extension, while input
        // without one is taken as a bare extension; "Report.PDF" and "pdf" both give "pdf".
        if (s.Contains('.'))
            s = Path.GetExtension(s);
        return s.TrimStart('.').ToLowerInvariant();
    }

    static string Csv(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        // A value is quoted only if it holds a quote, comma or line break, with inner quotes
        // doubled: a,b becomes "a,b" and say "hi" becomes "say ""hi""".
        if (value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set before anything closes, so a second Dispose returns at once, and later
        // Process calls see it and write nothing.
        _disposed = true;
        // Each writer is closed in its own try block, so a failure on one still lets the others
        // flush.
        try
        {
            _emailCsvWriter?.Flush();
            _emailCsvWriter?.Dispose();
        }
        catch
        {
        }

        try
        {
            _emailTxtWriter?.Flush();
            _emailTxtWriter?.Dispose();
        }
        catch
        {
        }

        try
        {
            _contactsCsv?.Flush();
            _contactsCsv?.Dispose();
        }
        catch
        {
        }

        try
        {
            _combinedVcf?.Flush();
            _combinedVcf?.Dispose();
        }
        catch
        {
        }

        _emailCsvWriter = null;
        _emailTxtWriter = null;
        _contactsCsv = null;
        _combinedVcf = null;
    }
}
