using System.Globalization;
using System.Text;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// vCard helpers shared by the contact converters: counting and splitting cards, reading a card
/// into a MapiContact, writing a contact as vCard 2.1 / 3.0 / 4.0 text, re-stamping whole cards to
/// another version, output file naming, and handing contacts to a PST folder or a Notes document.
/// </summary>
internal static class VcfExport
{
    private const string Crlf = "\r\n";
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    /// <summary>
    /// Only "single" in contactsVcfMode gives one combined file; the default "separate" writes a
    /// file per contact. This is not the CSV rule (ContactsCsvExport.IsSingleFile reads
    /// contactsCsvMode, which defaults to a single file).
    /// </summary>
    public static bool IsSingleFile(JobOptions? options) =>
        string.Equals(options?.ContactsVcfMode?.Trim(), "single", StringComparison.OrdinalIgnoreCase);

    /// <summary>"2", "2.1", "v2.1" give 2.1; "4", "4.0" give 4.0; anything else the default 3.0.</summary>
    public static string NormalizeVersion(JobOptions? options)
    {
        var v = (options?.VcardVersion ?? "").Trim().TrimStart('v', 'V');
        return v.StartsWith('2') ? "2.1" : v.StartsWith('4') ? "4.0" : "3.0";
    }

    /// <summary>Number of BEGIN:VCARD blocks; an unreadable file counts as none so an estimate never fails.</summary>
    public static int CountCards(string path)
    {
        try { return SplitVcards(ReadAllTextSniff(path)).Count(); }
        catch { return 0; }
    }

    /// <summary>
    /// Yields the file itself when it holds at most one card (an empty or unreadable file too, so
    /// LoadContact reports it), else one temp file per card. Temp files are written only as the
    /// caller asks for them, so a caller that stops early leaves none unused behind.
    /// </summary>
    public static IEnumerable<(string Path, bool IsTemp)> ExpandCards(string path)
    {
        List<string> cards;
        try { cards = SplitVcards(ReadAllTextSniff(path)).ToList(); }
        catch { cards = []; }
        if (cards.Count <= 1)
        {
            yield return (path, false);
            yield break;
        }
        foreach (var card in cards)
        {
            var tmp = Path.Combine(Path.GetTempPath(), $"allelix_card_{Guid.NewGuid():N}.vcf");
            File.WriteAllText(tmp, card, Utf8NoBom);
            yield return (tmp, true);
        }
    }

    public static void DeleteIfTemp(string path, bool isTemp)
    {
        if (!isTemp) return;
        try { File.Delete(path); } catch { /* ignore */ }
    }

    /// <summary>
    /// Reads the first card of a .vcf file. A file without a card gives an empty contact, which
    /// HasContactPayload then turns away. FromVCard reads UTF-8, so a card in a legacy code page
    /// goes through a UTF-8 copy.
    /// </summary>
    public static MapiContact LoadContact(string path)
    {
        var text = Decode(File.ReadAllBytes(path), out var legacy);
        if (text.IndexOf("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase) < 0) return new MapiContact();
        if (!legacy) return MapiContact.FromVCard(path);
        var tmp = Path.Combine(Path.GetTempPath(), $"allelix_card_{Guid.NewGuid():N}.vcf");
        try
        {
            File.WriteAllText(tmp, text, Utf8NoBom);
            return MapiContact.FromVCard(tmp);
        }
        finally { DeleteIfTemp(tmp, true); }
    }

    /// <summary>A contact is worth writing when it has a name, an address, a phone number or a company.</summary>
    public static bool HasContactPayload(MapiContact? contact)
    {
        if (contact is null) return false;
        var n = contact.NameInfo;
        var e = contact.ElectronicAddresses;
        var t = contact.Telephones;
        return new[]
        {
            n?.DisplayName, n?.GivenName, n?.Surname, n?.Nickname,
            e?.Email1?.EmailAddress, e?.Email2?.EmailAddress, e?.Email3?.EmailAddress,
            t?.MobileTelephoneNumber, t?.BusinessTelephoneNumber, t?.HomeTelephoneNumber, t?.PrimaryTelephoneNumber,
            contact.ProfessionalInfo?.CompanyName,
        }.Any(s => !string.IsNullOrWhiteSpace(s));
    }

    /// <summary>One vCard (CRLF lines, folded at 75 characters) in the given version ("2.1", "3.0" or "4.0").</summary>
    public static string ContactToVcardText(MapiContact contact, string version)
    {
        var v21 = version == "2.1";
        var n = contact.NameInfo;
        var e = contact.ElectronicAddresses;
        var t = contact.Telephones;
        var p = contact.ProfessionalInfo;
        var a = contact.PhysicalAddresses;
        var info = contact.PersonalInfo;
        var sb = new StringBuilder("BEGIN:VCARD" + Crlf + "VERSION:" + version + Crlf);

        // N and FN are written even when blank: 2.1 and 3.0 require N, 3.0 and 4.0 require FN.
        Line(sb, version, "N", "", Join(v21, ';', n?.Surname, n?.GivenName, n?.MiddleName, n?.DisplayNamePrefix, n?.Generation));
        var display = FirstNonBlank(n?.DisplayName, $"{n?.GivenName} {n?.Surname}", e?.Email1?.EmailAddress) ?? "";
        Line(sb, version, "FN", "", Join(v21, ';', display));
        Line(sb, version, "NICKNAME", "", Join(v21, ';', n?.Nickname));
        Line(sb, version, "ORG", "", Join(v21, ';', p?.CompanyName, p?.DepartmentName));
        Line(sb, version, "TITLE", "", Join(v21, ';', p?.Title));
        Line(sb, version, "ROLE", "", Join(v21, ';', p?.Profession));
        foreach (var mail in new[] { e?.Email1, e?.Email2, e?.Email3 })
            Line(sb, version, "EMAIL", "INTERNET", Join(v21, ';', mail?.EmailAddress));

        var phones = new List<(string Types, string? Number)>
        {
            ("CELL", t?.MobileTelephoneNumber), ("WORK,VOICE", t?.BusinessTelephoneNumber),
            ("HOME,VOICE", t?.HomeTelephoneNumber), ("PAGER", t?.PagerTelephoneNumber),
            ("WORK,FAX", e?.BusinessFax?.FaxNumber), ("HOME,FAX", e?.HomeFax?.FaxNumber),
        };
        // The primary number often repeats one of the others; it is written only when it adds one.
        if (!phones.Any(x => string.Equals(x.Number?.Trim(), t?.PrimaryTelephoneNumber?.Trim(), StringComparison.Ordinal)))
            phones.Insert(0, ("VOICE,PREF", t?.PrimaryTelephoneNumber));
        foreach (var (types, number) in phones)
            Line(sb, version, "TEL", types, Join(v21, ';', number));

        foreach (var (addr, types) in new[] { (a?.WorkAddress, "WORK"), (a?.HomeAddress, "HOME"), (a?.OtherAddress, "") })
            Line(sb, version, "ADR", types, Join(v21, ';', "", "", addr?.Street, addr?.City, addr?.StateOrProvince, addr?.PostalCode, addr?.Country));

        Line(sb, version, "URL", "WORK", Join(v21, ';', info?.BusinessHomePage));
        Line(sb, version, "URL", "HOME", Join(v21, ';', info?.PersonalHomePage));
        // 4.0 dates are basic format (19800131); dates before 1800 are unset placeholders.
        var dateFormat = version == "4.0" ? "yyyyMMdd" : "yyyy-MM-dd";
        var birthday = contact.Events?.Birthday ?? default;
        if (birthday.Year >= 1800) Line(sb, version, "BDAY", "", birthday.ToString(dateFormat, CultureInfo.InvariantCulture));
        var wedding = contact.Events?.WeddingAnniversary ?? default;
        if (wedding.Year >= 1800) Line(sb, version, version == "4.0" ? "ANNIVERSARY" : "X-ANNIVERSARY", "", wedding.ToString(dateFormat, CultureInfo.InvariantCulture));
        // Categories are a comma list; in 2.1 the comma is not escaped.
        Line(sb, version, "CATEGORIES", "", Join(v21, ',', contact.Categories ?? []));
        Line(sb, version, "NOTE", "", Join(v21, ';', info?.Notes));
        sb.Append("END:VCARD").Append(Crlf);
        return sb.ToString();
    }

    /// <summary>
    /// Re-stamps every card in the text to the given version, keeping all its properties: 2.1's
    /// bare type words and quoted-printable values become TYPE= lists and escaped text going up,
    /// and the reverse going down. Cards already in that version are left as they are.
    /// </summary>
    public static string ApplyVersion(string text, string version)
    {
        var sb = new StringBuilder();
        foreach (var card in SplitVcards(text))
            sb.Append(ConvertCard(card, version));
        return sb.ToString();
    }

    /// <summary>Each BEGIN:VCARD … END:VCARD block (nested 2.1 AGENT cards stay inside theirs), CRLF lines.</summary>
    public static IEnumerable<string> SplitVcards(string text)
    {
        var sb = new StringBuilder();
        var depth = 0;
        foreach (var line in text.ReplaceLineEndings("\n").Split('\n'))
        {
            // Compared trimmed but kept whole: a folded line may end in a space that belongs to the value.
            var tag = line.TrimEnd();
            if (tag.Equals("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase)) depth++;
            if (depth == 0) continue;
            sb.Append(line).Append(Crlf);
            if (tag.Equals("END:VCARD", StringComparison.OrdinalIgnoreCase) && --depth == 0)
            {
                yield return sb.ToString();
                sb.Clear();
            }
        }
    }

    /// <summary>
    /// The file's text with its encoding detected: a BOM wins; else valid UTF-8 is UTF-8; else
    /// Windows-1252 (Latin-1 when that code page is missing), what older phones and Outlook write.
    /// </summary>
    public static string ReadAllTextSniff(string path) => Decode(File.ReadAllBytes(path), out _);

    public static void WriteVcfFile(string path, string text)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // vCard lines end in CRLF whatever the platform; callers join cards with AppendLine.
        File.WriteAllText(path, text.ReplaceLineEndings(Crlf), Utf8NoBom);
    }

    /// <summary>
    /// "&lt;name&gt;.vcf" in the output folder (contact_N when the name is blank). When it exists,
    /// fileConflictMode decides: "skip" gives null, "overwrite" the same path, anything else
    /// ("rename") the first free name_1, name_2, ….
    /// </summary>
    public static string? ResolveOutputPath(string outputDir, string name, int index, string? conflictMode)
    {
        var baseName = string.IsNullOrWhiteSpace(name) ? "contact_" + index.ToString(CultureInfo.InvariantCulture) : name.Trim();
        var path = Path.Combine(outputDir, baseName + ".vcf");
        if (!File.Exists(path)) return path;
        switch ((conflictMode ?? "").Trim().ToLowerInvariant())
        {
            case "skip": return null;
            case "overwrite": return path;
        }
        for (var n = 1; ; n++)
        {
            var candidate = Path.Combine(outputDir, $"{baseName}_{n}.vcf");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>The combined file, named after the source ("contacts.pst" gives "contacts.vcf"), never over an earlier one.</summary>
    public static string SingleOutputPath(string outputDir, string sourceName) =>
        ResolveOutputPath(outputDir, Path.GetFileNameWithoutExtension(sourceName), 0, "rename")!;

    /// <summary>
    /// Stores the contact in the folder as the IPM.Contact message Outlook keeps; the .msg file is
    /// the route from a MapiContact to a MapiMessage.
    /// </summary>
    public static void AddContactToPstFolder(FolderInfo folder, MapiContact contact)
    {
        var tmp = Path.Combine(Path.GetTempPath(), $"allelix_contact_{Guid.NewGuid():N}.msg");
        try
        {
            contact.Save(tmp, ContactSaveFormat.Msg);
            using var msg = MapiMessage.FromFile(tmp);
            folder.AddMessage(msg);
        }
        finally { DeleteIfTemp(tmp, true); }
    }

    /// <summary>
    /// Fills a Notes Person document (names.nsf template) with the items NsfToVcfConverter reads
    /// back; blank values leave the item unset.
    /// </summary>
    public static void WriteContactToNotesPersonDoc(dynamic doc, MapiContact contact)
    {
        var n = contact.NameInfo;
        var t = contact.Telephones;
        var p = contact.ProfessionalInfo;
        var w = contact.PhysicalAddresses?.WorkAddress;
        var items = new (string Item, string? Value)[]
        {
            ("FirstName", n?.GivenName), ("LastName", n?.Surname),
            ("MiddleInitial", n?.MiddleName),
            ("FullName", FirstNonBlank(n?.DisplayName, $"{n?.GivenName} {n?.Surname}")),
            ("InternetAddress", contact.ElectronicAddresses?.Email1?.EmailAddress),
            ("CellPhoneNumber", t?.MobileTelephoneNumber), ("OfficePhoneNumber", t?.BusinessTelephoneNumber),
            ("HomePhoneNumber", t?.HomeTelephoneNumber), ("CompanyName", p?.CompanyName), ("JobTitle", p?.Title),
            ("Department", p?.DepartmentName), ("WebSite", contact.PersonalInfo?.BusinessHomePage),
            ("OfficeStreetAddress", w?.Street), ("OfficeCity", w?.City), ("OfficeState", w?.StateOrProvince),
            ("OfficeZIP", w?.PostalCode), ("OfficeCountry", w?.Country),
        };
        doc.ReplaceItemValue("Form", "Person");
        foreach (var (item, value) in items)
        {
            if (!string.IsNullOrWhiteSpace(value)) doc.ReplaceItemValue(item, value.Trim());
        }
    }

    private static string Decode(byte[] b, out bool legacy)
    {
        legacy = false;
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xFE && b[2] == 0 && b[3] == 0) return Encoding.UTF32.GetString(b, 4, b.Length - 4);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        try { return StrictUtf8.GetString(b); }
        catch (DecoderFallbackException) { }
        legacy = true;
        return (CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1).GetString(b);
    }

    private static string ConvertCard(string card, string version)
    {
        var lines = Unfold(card);
        var from = lines.Where(l => l.StartsWith("VERSION:", StringComparison.OrdinalIgnoreCase))
            .Select(l => l[8..].Trim()).FirstOrDefault();
        if (from == version) return card;
        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            if (line.StartsWith("VERSION:", StringComparison.OrdinalIgnoreCase)) continue;
            sb.Append(ConvertLine(line, from ?? "3.0", version));
            // VERSION must follow BEGIN directly in 4.0; the same place suits the others.
            if (line.Equals("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase)) sb.Append("VERSION:").Append(version).Append(Crlf);
        }
        return sb.ToString();
    }

    private static string ConvertLine(string line, string from, string to)
    {
        var colon = HeadEnd(line);
        if (colon < 0 || line.StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("END:", StringComparison.OrdinalIgnoreCase))
            return line + Crlf;
        var head = SplitOutsideQuotes(line[..colon], ';');
        var value = line[(colon + 1)..];
        var types = new List<string>();
        var others = new StringBuilder();
        string? encoding = null, charset = null;
        foreach (var prm in head.Skip(1))
        {
            var eq = prm.IndexOf('=');
            var key = eq < 0 ? "" : prm[..eq].Trim().ToUpperInvariant();
            var val = eq < 0 ? prm.Trim() : prm[(eq + 1)..].Trim().Trim('"');
            // 2.1 writes encodings and types as bare words ("TEL;WORK;VOICE", "PHOTO;JPEG;BASE64").
            if (key == "" && val.ToUpperInvariant() is "QUOTED-PRINTABLE" or "BASE64" or "8BIT" or "7BIT") encoding = val.ToUpperInvariant();
            else if (key is "" or "TYPE") types.AddRange(val.Split(',', StringSplitOptions.RemoveEmptyEntries));
            else if (key == "ENCODING") encoding = val.ToUpperInvariant();
            else if (key == "CHARSET") charset = val;
            else if (key == "PREF") types.Add("PREF");
            else others.Append(';').Append(prm);
        }
        var binary = encoding is "BASE64" or "B";
        var sb = new StringBuilder();
        if (encoding == "QUOTED-PRINTABLE") value = QpDecode(value, charset);
        var name = head[0];
        if (binary && to == "4.0")
        {
            // 4.0 has no ENCODING parameter: inline binaries are data: URIs ("JPEG" gives image/jpeg).
            var kind = types.FirstOrDefault(x => !x.Equals("PREF", StringComparison.OrdinalIgnoreCase))?.ToLowerInvariant() ?? "jpeg";
            value = $"data:image/{kind};base64,{value}";
            AppendFolded(sb, name + others + ":" + value, false);
            return sb.ToString();
        }
        var newHead = name + TypeParams(string.Join(",", types), to) + others;
        if (binary)
        {
            newHead += to == "2.1" ? ";ENCODING=BASE64" : ";ENCODING=b";
        }
        else if (to == "2.1")
        {
            if (from != "2.1") value = value.Replace("\\n", Crlf).Replace("\\N", Crlf).Replace("\\,", ",");
            if (NeedsQp(value))
            {
                newHead += ";CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE";
                AppendFolded(sb, newHead + ":" + QpEncode(value), true);
                return sb.ToString();
            }
        }
        else if (from == "2.1")
        {
            value = value.Replace("\r\n", "\\n").Replace("\n", "\\n");
        }
        AppendFolded(sb, newHead + ":" + value, false);
        return sb.ToString();
    }

    /// <summary>Joins folded lines: a leading space or tab continues a line, and so does a 2.1 quoted-printable soft break ("=" at the end).</summary>
    private static List<string> Unfold(string card)
    {
        var lines = new List<string>();
        var qpSoft = false;
        foreach (var raw in card.ReplaceLineEndings("\n").Split('\n'))
        {
            if (lines.Count > 0 && (qpSoft || (raw.Length > 0 && raw[0] is ' ' or '\t')))
                lines[^1] += qpSoft ? raw : raw[1..];
            else if (raw.Length > 0)
                lines.Add(raw);
            else
                continue;
            var last = lines[^1];
            qpSoft = last.EndsWith('=') && HeadEnd(last) is var c && c > 0 && last[..c].Contains("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase);
            if (qpSoft) lines[^1] = last[..^1];
        }
        return lines;
    }

    private static int HeadEnd(string line)
    {
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == ':' && !quoted) return i;
        }
        return -1;
    }

    private static List<string> SplitOutsideQuotes(string s, char sep)
    {
        var parts = new List<string>();
        var quoted = false;
        var start = 0;
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '"') quoted = !quoted;
            else if (s[i] == sep && !quoted) { parts.Add(s[start..i]); start = i + 1; }
        }
        parts.Add(s[start..]);
        return parts;
    }

    /// <summary>
    /// Type list per version: 2.1 bare words (";WORK;VOICE"), 3.0 ";TYPE=WORK,VOICE", 4.0 lower
    /// case with PREF as ";PREF=1" and no INTERNET (every 4.0 EMAIL is one).
    /// </summary>
    private static string TypeParams(string types, string version)
    {
        var list = types.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (version == "2.1") return string.Concat(list.Select(x => ";" + x.ToUpperInvariant()));
        if (version != "4.0") return list.Count == 0 ? "" : ";TYPE=" + string.Join(",", list.Select(x => x.ToUpperInvariant()));
        var pref = list.RemoveAll(x => x.Equals("PREF", StringComparison.OrdinalIgnoreCase)) > 0;
        list.RemoveAll(x => x.Equals("INTERNET", StringComparison.OrdinalIgnoreCase));
        return (list.Count == 0 ? "" : ";TYPE=" + string.Join(",", list.Select(x => x.ToLowerInvariant()))) + (pref ? ";PREF=1" : "");
    }

    /// <summary>Escapes each part and joins them; all-blank parts give "".</summary>
    private static string Join(bool v21, char sep, params string?[] parts)
    {
        if (parts.All(string.IsNullOrWhiteSpace)) return "";
        // 3.0/4.0 escape \ ; , and line breaks; 2.1 escapes only ; (line breaks go quoted-printable).
        return string.Join(sep, parts.Select(x => v21
            ? (x ?? "").Trim().Replace(";", "\\;").ReplaceLineEndings(Crlf)
            : (x ?? "").Trim().Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").ReplaceLineEndings("\\n")));
    }

    /// <summary>Appends one property; an empty value writes nothing except for N and FN, which every card carries.</summary>
    private static void Line(StringBuilder sb, string version, string name, string types, string value)
    {
        if (value.Length == 0 && name is not ("N" or "FN")) return;
        var head = name + TypeParams(types, version);
        if (version == "2.1" && NeedsQp(value))
            AppendFolded(sb, head + ";CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:" + QpEncode(value), true);
        else
            AppendFolded(sb, head + ":" + (value.Length == 0 && name == "N" ? ";;;;" : value), false);
    }

    private static bool NeedsQp(string value) => value.Any(ch => ch > 126 || ch == '\r' || ch == '\n');

    private static string QpEncode(string value)
    {
        var sb = new StringBuilder();
        var bytes = Encoding.UTF8.GetBytes(value);
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            // A space is literal except at the end, where a reader would strip it.
            if ((b >= 33 && b <= 126 && b != '=') || (b == ' ' && i < bytes.Length - 1)) sb.Append((char)b);
            else sb.Append('=').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    private static string QpDecode(string value, string? charset)
    {
        var bytes = new List<byte>();
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '=' && i + 2 < value.Length && byte.TryParse(value.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
            {
                bytes.Add(b);
                i += 2;
            }
            else bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
        }
        Encoding enc;
        try { enc = string.IsNullOrWhiteSpace(charset) ? Encoding.UTF8 : CodePagesEncodingProvider.Instance.GetEncoding(charset) ?? Encoding.GetEncoding(charset); }
        catch { enc = Encoding.UTF8; }
        return enc.GetString(bytes.ToArray());
    }

    /// <summary>
    /// Folds at 75 characters: quoted-printable lines with a soft break ("=" then CRLF, never inside
    /// an =XX triplet), other lines with CRLF and a leading space (never inside a surrogate pair).
    /// </summary>
    private static void AppendFolded(StringBuilder sb, string line, bool qp)
    {
        var first = true;
        while (line.Length > (qp || first ? 75 : 74))
        {
            var cut = qp ? 74 : first ? 75 : 74;
            if (qp && line[cut - 1] == '=') cut -= 1;
            else if (qp && line[cut - 2] == '=') cut -= 2;
            else if (!qp && char.IsHighSurrogate(line[cut - 1])) cut--;
            sb.Append(first || qp ? "" : " ").Append(line[..cut]).Append(qp ? "=" : "").Append(Crlf);
            line = line[cut..];
            first = false;
        }
        sb.Append(first || qp ? "" : " ").Append(line).Append(Crlf);
    }

    private static string? FirstNonBlank(params string?[] values) =>
        values.Select(v => v?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v));
}
