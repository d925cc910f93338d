/*
 * Reads Zimbra `.meta` sidecar files into a `MetaInfo` record and renders contact or appointment
 * records as small HTML fragments. `TryParse` reads the file and pulls type, path, sender, date,
 * metadata and subject from the JSON. When the JSON does not parse, it falls back to a regex and a
 * hand scanner. It then scans the bencoded `metadata` string for a fixed key list, resolves a
 * `MetaKind`, and derives the subject and ISO date. The HTML builders use only the finished
 * `MetaInfo` and HTML-encode every value they emit.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlleLix.Engine.Explorer;

/// <summary>Zimbra <c>.meta</c> sidecars — JSON wrapper + bencoded <c>metadata</c>.</summary>
internal static class ZimbraMetaParser
{
    /// <summary>
    /// Used only when `JsonDocument` parsing fails. It matches the five keys in any letter case,
    /// with either a bare integer in `num` or a quoted string with backslash escapes in `str`, so
    /// `"path"` matches as well as `"Path"`.
    /// </summary>
    private static readonly Regex RxJsonString = new(
        "\"(?<k>Path|sender|type|date|id)\"\\s*:\\s*(?:(?<num>-?\\d+)|\"(?<str>(?:\\\\.|[^\"])*)\")",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public enum MetaKind
    {
        Folder,
        MessageSidecar,
        Contact,
        Appointment,
        Unknown
    }

    /// <summary>
    /// Result of `TryParse`; `Fields` uses case-insensitive keys, so `"EMAIL"` and `"email"` find
    /// the same entry.
    /// </summary>
    public sealed class MetaInfo
    {
        /// <summary>Zimbra item type code from JSON <c>"type"</c>.</summary>
        public int TypeCode { get; init; }

        /// <summary>
        /// `TryParse` trims this and substitutes `"/"` when the source path is blank.
        /// </summary>
        public string Path { get; init; } = "/";
        public string Sender { get; init; } = "";
        public string Subject { get; init; } = "";
        /// <summary>
        /// Stays null unless a positive date converts; otherwise it holds a UTC round-trip `"O"`
        /// string.
        /// </summary>
        public string? DateIso { get; init; }
        public MetaKind Kind { get; init; }
        public string Raw { get; init; } = "";

        /// <summary>Bencoded fields from <c>metadata</c> (email, firstName, company, …).</summary>
        public Dictionary<string, string> Fields { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches by file name suffix only, ignoring case; `"a.EML.meta"` is true, `"a.meta"` is
    /// false.
    /// </summary>
    public static bool IsEmlSidecarMeta(string filePath)
    {
        var name = Path.GetFileName(filePath);
        return name.EndsWith(".eml.meta", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".emlx.meta", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".msg.meta", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsAppointmentMeta(string filePath)
    {
        var name = Path.GetFileName(filePath);
        return name.EndsWith(".appt.meta", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".appointment.meta", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Parse Zimbra JSON metadata.</summary>
    public static MetaInfo? TryParse(string filePath)
    {
        // Returns null for a blank path, a missing or unreadable file, or text whose first
        // character is not `{`; leading whitespace before the brace also rejects the file.
        if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
            return null;

        string raw;
        try
        {
            raw = System.IO.File.ReadAllText(filePath);
        }
        catch
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(raw) || raw[0] != '{')
            return null;

        var typeCode = 0;
        var zimbraPath = "/";
        var sender = "";
        long? epoch = null;
        string? metadata = null;
        string? subject = null;

        try
        {
            // `TryGetProperty` is case-sensitive, hence the separate `"Path"` and `"path"`
            // lookups. If a property has the wrong JSON kind, `GetString` throws and the whole
            // parse drops into the regex fallback below.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.TryGetProperty("type", out var typeEl) && typeEl.TryGetInt32(out var t))
                typeCode = t;
            if (root.TryGetProperty("Path", out var pathEl))
                zimbraPath = pathEl.GetString() ?? "/";
            else if (root.TryGetProperty("path", out var path2El))
                zimbraPath = path2El.GetString() ?? "/";
            if (root.TryGetProperty("sender", out var sEl))
                sender = sEl.GetString() ?? "";
            // Only a JSON number that fits in 64 bits is used; a quoted date is ignored.
            if (root.TryGetProperty("date", out var dEl) && dEl.TryGetInt64(out var ep))
                epoch = ep;
            if (root.TryGetProperty("metadata", out var mdEl))
                metadata = mdEl.GetString();
            if (root.TryGetProperty("subject", out var subjEl))
                subject = subjEl.GetString();
        }
        catch
        {
            // Later regex matches overwrite earlier ones. A numeric `Path` or `sender` is skipped,
            // and so is a quoted `type` or `date`.
            foreach (Match m in RxJsonString.Matches(raw))
            {
                var key = m.Groups["k"].Value;
                if (m.Groups["num"].Success)
                {
                    if (key.Equals("type", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(m.Groups["num"].Value, out var ti))
                        typeCode = ti;
                    if (key.Equals("date", StringComparison.OrdinalIgnoreCase)
                        && long.TryParse(m.Groups["num"].Value, out var dv))
                        epoch = dv;
                    continue;
                }

                var val = UnescapeJson(m.Groups["str"].Value);
                if (key.Equals("Path", StringComparison.OrdinalIgnoreCase))
                    zimbraPath = val;
                else if (key.Equals("sender", StringComparison.OrdinalIgnoreCase))
                    sender = val;
            }

            // These keys are not in the regex, so a plain scan reads them; it needs `":"` directly
            // after the key with no whitespace.
            metadata = ExtractQuotedJsonValue(raw, "metadata");
            subject = ExtractQuotedJsonValue(raw, "subject");
        }

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(metadata))
            ExtractBencodeStrings(metadata, fields);

        // Uses the untrimmed `zimbraPath` and runs before the subject fallback, which does not
        // affect the kind.
        var kind = ResolveKind(filePath, typeCode, zimbraPath, metadata);
        if (string.IsNullOrWhiteSpace(subject))
        {
            if (fields.TryGetValue("subject", out var subj))
                subject = subj;
            else if (fields.TryGetValue("name", out var nm))
                subject = nm;
            else if (fields.TryGetValue("firstName", out var fn) || fields.TryGetValue("lastName", out var ln))
            {
                fields.TryGetValue("firstName", out fn);
                fields.TryGetValue("lastName", out ln);
                subject = string.Join(" ",
                    new[] { fn, ln }.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
        }

        if (string.IsNullOrWhiteSpace(subject))
        {
            // Strips two extensions: `"x/msg.eml.meta"` becomes `"msg.eml"`, then `"msg"`.
            subject = Path.GetFileNameWithoutExtension(
                Path.GetFileNameWithoutExtension(filePath));
        }

        string? dateIso = null;
        if (epoch is > 0)
        {
            try
            {
                // Values above ten billion are read as milliseconds, so `1700000000000` becomes
                // `1700000000` seconds. An out-of-range value throws in `FromUnixTimeSeconds` and
                // leaves `DateIso` null.
                var sec = epoch.Value > 10_000_000_000L ? epoch.Value / 1000 : epoch.Value;
                dateIso = DateTimeOffset.FromUnixTimeSeconds(sec).UtcDateTime.ToString("O");
            }
            catch
            {
            }
        }

        return new MetaInfo
        {
            Kind = kind,
            Path = string.IsNullOrWhiteSpace(zimbraPath) ? "/" : zimbraPath.Trim(),
            Sender = sender ?? "",
            Subject = subject ?? "",
            DateIso = dateIso,
            TypeCode = typeCode,
            Raw = raw,
            Fields = fields
        };
    }

    /// <summary>
    /// Order decides ties: file suffix or type code 5 wins first, so a `.eml.meta` file under
    /// `/Contacts` is still a message sidecar. Path and metadata hints are used only when no type
    /// code matched.
    /// </summary>
    private static MetaKind ResolveKind(string filePath, int typeCode, string path, string? metadata)
    {
        if (IsEmlSidecarMeta(filePath) || typeCode == 5)
            return MetaKind.MessageSidecar;
        if (IsAppointmentMeta(filePath) || typeCode == 11)
            return MetaKind.Appointment;
        if (typeCode == 6)
            return MetaKind.Contact;
        if (typeCode == 1)
            return MetaKind.Folder;

        // The checks are substring tests after normalising backslashes, so `"/ContactsOld"` also
        // counts. The last test uses the host's directory separator on the real file path.
        var p = (path ?? "").Replace('\\', '/');
        if (p.Contains("/Contacts", StringComparison.OrdinalIgnoreCase)
            || p.Contains("/Emailed Contacts", StringComparison.OrdinalIgnoreCase)
            || filePath.Contains($"{Path.DirectorySeparatorChar}Contacts{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            return MetaKind.Contact;
        // A case-sensitive search for the bencoded string `"3:ape"` anywhere in the metadata.
        if (p.Contains("/Calendar", StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrEmpty(metadata) && metadata.Contains("3:ape", StringComparison.Ordinal)))
            return MetaKind.Appointment;

        return MetaKind.Unknown;
    }

    /// <summary>Map Zimbra virtual path (e.g. /Camera/DCIM) to folder_rel key.</summary>
    public static string FolderRelFromZimbraPath(string zimbraPath)
    {
        // Example: `"/Camera/DCIM/"` gives `"Camera\DCIM"` on Windows. Blank input, `"/"` or a
        // string made only of slashes gives `""`.
        if (string.IsNullOrWhiteSpace(zimbraPath) || zimbraPath == "/")
            return "";
        var t = zimbraPath.Trim().TrimStart('/').TrimEnd('/');
        return t.Length == 0 ? "" : t.Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// The heading is always written, even with an empty subject. Each `Line` call writes a
    /// paragraph only when the field exists and is not blank, in the fixed order below.
    /// </summary>
    public static string BuildContactHtml(MetaInfo info)
    {
        var sb = new StringBuilder();
        void Line(string label, string key)
        {
            if (!info.Fields.TryGetValue(key, out var v) || string.IsNullOrWhiteSpace(v))
                return;
            sb.Append("<p style=\"margin:2px 0\"><b>")
                .Append(Html(label))
                .Append(":</b> ")
                .Append(Html(v))
                .Append("</p>");
        }

        sb.Append("<div style=\"font-family:Segoe UI,sans-serif;font-size:13px;line-height:1.45\">");
        sb.Append("<h3 style=\"margin:0 0 8px\">").Append(Html(info.Subject)).Append("</h3>");
        Line("Email", "email");
        Line("Email 2", "email2");
        Line("First name", "firstName");
        Line("Last name", "lastName");
        Line("Company", "company");
        Line("Job title", "jobTitle");
        Line("Department", "department");
        Line("Work phone", "workPhone");
        Line("Mobile", "mobilePhone");
        Line("Work city", "workCity");
        Line("Work street", "workStreet");
        Line("Work URL", "workURL");
        if (!string.IsNullOrWhiteSpace(info.Sender))
            sb.Append("<p style=\"margin:2px 0\"><b>Sender:</b> ")
                .Append(Html(info.Sender))
                .Append("</p>");
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// The date is written as the stored ISO string, without reformatting; location, name and
    /// fragment appear only when present and not blank.
    /// </summary>
    public static string BuildAppointmentHtml(MetaInfo info)
    {
        var sb = new StringBuilder();
        sb.Append("<div style=\"font-family:Segoe UI,sans-serif;font-size:13px;line-height:1.45\">");
        sb.Append("<h3 style=\"margin:0 0 8px\">").Append(Html(info.Subject)).Append("</h3>");
        if (!string.IsNullOrWhiteSpace(info.DateIso))
            sb.Append("<p style=\"margin:2px 0\"><b>Date:</b> ")
                .Append(Html(info.DateIso))
                .Append("</p>");
        if (info.Fields.TryGetValue("loc", out var loc) && !string.IsNullOrWhiteSpace(loc))
            sb.Append("<p style=\"margin:2px 0\"><b>Location:</b> ")
                .Append(Html(loc))
                .Append("</p>");
        if (info.Fields.TryGetValue("name", out var nm) && !string.IsNullOrWhiteSpace(nm))
            sb.Append("<p style=\"margin:2px 0\"><b>Name:</b> ")
                .Append(Html(nm))
                .Append("</p>");
        if (info.Fields.TryGetValue("frag", out var frag) && !string.IsNullOrWhiteSpace(frag))
            sb.Append("<p style=\"margin:8px 0\">")
                .Append(Html(frag))
                .Append("</p>");
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes `""`, so callers can pass missing values straight through.
    /// </summary>
    private static string Html(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Finds only the first case-insensitive occurrence of `"key":"` and copies up to the next
    /// unescaped quote, or to the end if unterminated. A backslash keeps just the following
    /// character, so `\n` yields `n`. An empty result returns null.
    /// </summary>
    private static string? ExtractQuotedJsonValue(string raw, string key)
    {
        var token = "\"" + key + "\":\"";
        var idx = raw.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return null;
        idx += token.Length;
        var sb = new StringBuilder();
        for (var i = idx; i < raw.Length; i++)
        {
            var c = raw[i];
            if (c == '\\' && i + 1 < raw.Length)
            {
                sb.Append(raw[i + 1]);
                i++;
                continue;
            }

            if (c == '"')
                break;
            sb.Append(c);
        }

        return sb.Length > 0 ? sb.ToString() : null;
    }

    // One pass reads each escape once, so an escaped backslash before "n" or "t" stays a backslash.
    private static string UnescapeJson(string s) =>
        Regex.Replace(s, @"\\([""\\nt])", m => m.Groups[1].Value switch { "n" => "\n", "t" => "\t", var c => c });

    /// <summary>
    /// For each key, only the first case-insensitive `":key"` is examined. It must be followed at
    /// once by digits and a colon, and that many characters are taken. For example,
    /// `"5:email3:a@b"` gives `email` = `"a@b"`; a first occurrence without a length skips the key
    /// even if a later one has one.
    /// </summary>
    private static void ExtractBencodeStrings(string meta, Dictionary<string, string> fields)
    {
        string[] keys =
        {
            "email", "email2", "firstName", "lastName", "middleName", "company", "jobTitle",
            "department", "mobilePhone", "workPhone", "homePhone", "workCity", "workStreet",
            "workState", "workCountry", "workPostalCode", "workURL", "homeCity", "homeStreet",
            "nickname", "name", "subject", "loc", "frag", "workFax", "pager"
        };

        foreach (var metaKey in keys)
        {
            // Swallowing per key lets one bad entry leave the other keys unaffected.
            try
            {
                var token = ":" + metaKey;
                var start = meta.IndexOf(token, StringComparison.OrdinalIgnoreCase);
                if (start < 0)
                    continue;
                var i = start + token.Length;
                if (i >= meta.Length || !char.IsDigit(meta[i]))
                    continue;
                var numStart = i;
                while (i < meta.Length && char.IsDigit(meta[i]))
                    i++;
                if (i >= meta.Length || meta[i] != ':')
                    continue;
                // Lengths above 8000 or past the end of the string are skipped rather than
                // truncated.
                if (!int.TryParse(meta.AsSpan(numStart, i - numStart), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var len) || len < 0 || len > 8000)
                    continue;
                var valueStart = i + 1;
                if (valueStart + len > meta.Length)
                    continue;
                var val = meta.Substring(valueStart, len);
                // An existing entry is kept, so an earlier value is never overwritten.
                if (!fields.ContainsKey(metaKey))
                    fields[metaKey] = val;
            }
            catch
            {
            }
        }
    }
}
