// Stands in for Aspose.Email's vCard import (MapiContact.FromVCard): reads the first card of a vCard
// 2.1, 3.0 or 4.0 text into a MapiContact, the fields mapped as the contact converters write them.
using System.Globalization;
using System.Text;

namespace Aspose.Email.Mapi;

internal static class VCardReader
{
    public static MapiContact Read(string text)
    {
        var c = new MapiContact();
        var depth = 0;
        var emails = 0;
        foreach (var line in Unfold(text))
        {
            var colon = HeadEnd(line);
            if (colon <= 0) continue;
            var head = SplitOutsideQuotes(line[..colon], ';');
            var name = head[0].Trim().ToUpperInvariant();
            name = name[(name.LastIndexOf('.') + 1)..]; // "item1.EMAIL" groups
            var raw = line[(colon + 1)..];
            if (name == "BEGIN") { depth++; continue; }
            if (name == "END" && --depth == 0) break; // only the first card is read
            // Lines of a nested 2.1 AGENT card belong to someone else.
            if (depth != 1) continue;

            var types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? encoding = null, charset = null;
            foreach (var prm in head.Skip(1))
            {
                var eq = prm.IndexOf('=');
                var key = eq < 0 ? "" : prm[..eq].Trim().ToUpperInvariant();
                var val = (eq < 0 ? prm : prm[(eq + 1)..]).Trim().Trim('"');
                // 2.1 writes types and encodings as bare words ("TEL;WORK;VOICE", "NOTE;QUOTED-PRINTABLE").
                if (key == "" && val.ToUpperInvariant() is "QUOTED-PRINTABLE" or "BASE64" or "8BIT" or "7BIT") encoding = val.ToUpperInvariant();
                else if (key is "" or "TYPE") types.UnionWith(val.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                else if (key == "ENCODING") encoding = val.ToUpperInvariant();
                else if (key == "CHARSET") charset = val;
                else if (key == "PREF") types.Add("PREF");
            }
            // Photos, sounds and keys are not contact fields here.
            if (encoding is "BASE64" or "B") continue;
            var value = encoding == "QUOTED-PRINTABLE" ? QpDecode(raw, charset) : raw;
            var parts = SplitEscaped(value, ';');
            string? Part(int i) => i < parts.Count && parts[i].Trim().Length > 0 ? parts[i].Trim() : null;
            var whole = string.Join(";", parts).Trim();
            if (whole.Length == 0) continue;

            switch (name)
            {
                case "FN":
                    c.NameInfo.DisplayName = whole;
                    break;
                case "N":
                    c.NameInfo.Surname = Part(0);
                    c.NameInfo.GivenName = Part(1);
                    c.NameInfo.MiddleName = Part(2);
                    c.NameInfo.DisplayNamePrefix = Part(3);
                    c.NameInfo.Generation = Part(4);
                    break;
                case "NICKNAME":
                    c.NameInfo.Nickname = whole;
                    break;
                case "EMAIL":
                    var e = c.ElectronicAddresses;
                    var slot = emails++ switch { 0 => e.Email1, 1 => e.Email2, 2 => e.Email3, _ => null };
                    if (slot != null) slot.EmailAddress = StripScheme(whole, "mailto:");
                    break;
                case "TEL":
                    SetPhone(c, types, StripScheme(whole, "tel:"));
                    break;
                case "ADR":
                    var a = PickAddress(c, types);
                    if (a.Street != null || a.City != null || a.PostalCode != null || a.Country != null) break;
                    a.Street = Part(2) ?? Part(1) ?? Part(0);
                    a.City = Part(3);
                    a.StateOrProvince = Part(4);
                    a.PostalCode = Part(5);
                    a.Country = Part(6);
                    break;
                case "LABEL":
                    PickAddress(c, types).Address ??= whole;
                    break;
                case "ORG":
                    c.ProfessionalInfo.CompanyName = Part(0);
                    c.ProfessionalInfo.DepartmentName = Part(1);
                    break;
                case "TITLE":
                    c.ProfessionalInfo.Title = whole;
                    break;
                case "ROLE":
                    c.ProfessionalInfo.Profession = whole;
                    break;
                case "URL":
                    if (types.Contains("WORK")) c.PersonalInfo.BusinessHomePage ??= whole;
                    else if (c.PersonalInfo.PersonalHomePage == null) c.PersonalInfo.PersonalHomePage = whole;
                    else c.PersonalInfo.BusinessHomePage ??= whole;
                    break;
                case "NOTE":
                    c.PersonalInfo.Notes = whole;
                    break;
                case "BDAY":
                    c.Events.Birthday = ParseDate(whole);
                    break;
                case "ANNIVERSARY" or "X-ANNIVERSARY" or "X-MS-ANNIVERSARY":
                    c.Events.WeddingAnniversary = ParseDate(whole);
                    break;
                case "CATEGORIES":
                    c.Categories = SplitEscaped(value, ',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                    break;
                case "GENDER" or "X-GENDER":
                    var g = (Part(0) ?? "").ToUpperInvariant();
                    c.PersonalInfo.Gender = g is "M" or "MALE" ? MapiContactGender.Male : g is "F" or "FEMALE" ? MapiContactGender.Female : MapiContactGender.Unspecified;
                    break;
                case "X-MS-MANAGER" or "X-MANAGER":
                    c.ProfessionalInfo.ManagerName = whole;
                    break;
                case "X-MS-SPOUSE" or "X-SPOUSE":
                    c.PersonalInfo.SpouseName = whole;
                    break;
            }
        }
        return c;
    }

    private static void SetPhone(MapiContact c, HashSet<string> types, string number)
    {
        var t = c.Telephones;
        var e = c.ElectronicAddresses;
        if (types.Contains("FAX"))
        {
            if (types.Contains("HOME")) e.HomeFax.FaxNumber ??= number;
            else e.BusinessFax.FaxNumber ??= number;
        }
        else if (types.Contains("CELL") || types.Contains("MOBILE")) t.MobileTelephoneNumber ??= number;
        else if (types.Contains("PAGER")) t.PagerTelephoneNumber ??= number;
        else if (types.Contains("WORK")) t.BusinessTelephoneNumber ??= number;
        else if (types.Contains("HOME")) t.HomeTelephoneNumber ??= number;
        else t.PrimaryTelephoneNumber ??= number;
    }

    private static MapiContactPhysicalAddress PickAddress(MapiContact c, HashSet<string> types) =>
        types.Contains("WORK") ? c.PhysicalAddresses.WorkAddress
        : types.Contains("HOME") ? c.PhysicalAddresses.HomeAddress
        : c.PhysicalAddresses.OtherAddress;

    private static string StripScheme(string value, string scheme) =>
        value.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) ? value[scheme.Length..] : value;

    /// <summary>The date part of "1980-05-17", "19800517" or "1980-05-17T00:00:00Z" (no year: unset).</summary>
    private static DateTime ParseDate(string value)
    {
        var date = value.Split('T')[0].Trim();
        return DateTime.TryParseExact(date, new[] { "yyyy-MM-dd", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
               || DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
            ? d.Date
            : default;
    }

    /// <summary>Joins folded lines: a leading space or tab continues a line, and so does a 2.1
    /// quoted-printable soft break ("=" at the end).</summary>
    private static List<string> Unfold(string text)
    {
        var lines = new List<string>();
        var qpSoft = false;
        foreach (var raw in text.ReplaceLineEndings("\n").Split('\n'))
        {
            if (lines.Count > 0 && (qpSoft || (raw.Length > 0 && raw[0] is ' ' or '\t')))
                lines[^1] += qpSoft ? raw : raw[1..];
            else if (raw.Length > 0)
                lines.Add(raw);
            else
                continue;
            var last = lines[^1];
            var colon = HeadEnd(last);
            qpSoft = last.EndsWith('=') && colon > 0 && last[..colon].Contains("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase);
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

    /// <summary>Splits on unescaped separators and undoes the escapes (\n, \, \; \\).</summary>
    private static List<string> SplitEscaped(string value, char sep)
    {
        var parts = new List<string>();
        var sb = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (ch == '\\' && i + 1 < value.Length)
            {
                var next = value[++i];
                sb.Append(next is 'n' or 'N' ? '\n' : next);
            }
            else if (ch == sep)
            {
                parts.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(ch);
            }
        }
        parts.Add(sb.ToString());
        return parts;
    }

    private static string QpDecode(string value, string? charset)
    {
        var bytes = new List<byte>();
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '=' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
            {
                bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
            }
        }
        Encoding enc;
        try { enc = string.IsNullOrEmpty(charset) ? Encoding.UTF8 : CodePagesEncodingProvider.Instance.GetEncoding(charset) ?? Encoding.GetEncoding(charset); }
        catch { enc = Encoding.UTF8; }
        return enc.GetString(bytes.ToArray());
    }
}
