/*
 * Turns Aspose.Email MapiContact objects into CSV text for five column layouts. The option readers
 * take the profile, delimiter, encoding and single-or-separate mode from JobOptions. HeadersFor
 * gives the header row and RowFor the matching data row for a profile. FormatLine joins a row with
 * the delimiter and quotes each field through Escape, and SafeFileName names per-contact files.
 * Profile strings should come from NormalizeProfile, since HeadersFor and RowFor both send any
 * other value to the generic layout. Every field read falls back to an empty string, so a row
 * never holds null.
 */
using System.Text;
using Aspose.Email.Mapi;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Shared helpers for contact → CSV (Outlook / Gmail / Yahoo / Thunderbird / Generic).
/// Uses Aspose.Email MapiContact.
/// </summary>
internal static class ContactsCsvExport
{
    /// <summary>
    /// Any value other than "separate", compared trimmed and case-insensitive, means one file; a
    /// null options object or a null mode also gives true.
    /// </summary>
    public static bool IsSingleFile(JobOptions? options) =>
        !string.Equals(options?.ContactsCsvMode?.Trim(), "separate", StringComparison.OrdinalIgnoreCase);

    public static string NormalizeProfile(JobOptions? options)
    {
        // Null becomes "generic", and the value is trimmed and lower-cased, so " Gmail " yields
        // "gmail"; anything outside the five known names, such as "apple", also falls back to
        // "generic".
        var p = (options?.ContactsCsvProfile ?? "generic").Trim().ToLowerInvariant();
        return p is "outlook" or "gmail" or "yahoo" or "thunderbird" or "generic" ? p : "generic";
    }

    public static char Delimiter(JobOptions? options)
    {
        // Accepts the word or the literal character: "Semicolon" or ";" give ';', "tab" or the two
        // characters backslash-t give a tab, and anything else, null included, gives a comma.
        var d = (options?.ContactsCsvDelimiter ?? "comma").Trim().ToLowerInvariant();
        return d switch
        {
            "semicolon" or ";" => ';',
            "tab" or "\\t" => '\t',
            _ => ',',
        };
    }

    public static Encoding EncodingOf(JobOptions? options)
    {
        var enc = (options?.TextEncoding ?? "utf8").Trim().ToLowerInvariant();
        // The three legacy names ask for Windows code page 1252; if that code page cannot be
        // loaded, GetEncoding throws, the empty catch swallows it and the method falls through to
        // UTF-8.
        if (enc is "ansi" or "windows-1252" or "legacy")
        {
            try { return Encoding.GetEncoding(1252); } catch { }
        }
        // UTF-8 is built with the byte-order mark switched on, so text written with this encoding
        // starts with a BOM.
        return new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
    }

    /// <summary>
    /// Each header array lines up column for column with the array RowFor returns for the same
    /// profile, so adding, removing or reordering a header needs the same change there; the profile
    /// strings here must match RowFor's case labels.
    /// </summary>
    public static string[] HeadersFor(string profile) => profile switch
    {
        "outlook" => new[]
        {
            "Title", "First Name", "Middle Name", "Last Name", "Suffix", "Company", "Department", "Job Title",
            "Business Street", "Business City", "Business State", "Business Postal Code", "Business Country/Region",
            "Home Street", "Home City", "Home State", "Home Postal Code", "Home Country/Region",
            "Business Fax", "Business Phone", "Home Phone", "Mobile Phone", "E-mail Address", "E-mail 2 Address", "E-mail 3 Address",
            "Web Page", "Birthday", "Notes",
        },
        "gmail" => new[]
        {
            "Name", "Given Name", "Additional Name", "Family Name", "Name Prefix", "Name Suffix",
            "E-mail 1 - Type", "E-mail 1 - Value",
            "Phone 1 - Type", "Phone 1 - Value", "Phone 2 - Type", "Phone 2 - Value",
            "Organization 1 - Name", "Organization 1 - Title",
            "Address 1 - Type", "Address 1 - Street", "Address 1 - City", "Address 1 - Region", "Address 1 - Postal Code", "Address 1 - Country",
            "Birthday", "Notes",
        },
        "yahoo" => new[]
        {
            "First", "Middle", "Last", "Nickname", "Email", "Alternate Email 1", "Alternate Email 2",
            "Phone", "Mobile", "Fax", "Pager", "Company", "Job Title",
            "Home Street", "Home City", "Home State", "Home ZIP", "Home Country",
            "Work Street", "Work City", "Work State", "Work ZIP", "Work Country",
            "Birthday", "Notes", "Web Page",
        },
        "thunderbird" => new[]
        {
            "First Name", "Last Name", "Display Name", "Nickname", "Primary Email", "Secondary Email",
            "Work Phone", "Home Phone", "Fax Number", "Pager Number", "Mobile Number",
            "Home Address", "Home Address 2", "Home City", "Home State", "Home ZipCode", "Home Country",
            "Work Address", "Work Address 2", "Work City", "Work State", "Work ZipCode", "Work Country",
            "Job Title", "Department", "Organization", "Web Page 1", "Birth Year", "Birth Month", "Birth Day", "Notes",
        },
        _ => new[] // generic
        {
            "DisplayName", "FirstName", "LastName", "Title", "Email", "Email2", "Email3", "Company", "JobTitle",
            "Department", "Phone", "Mobile", "HomePhone", "BusinessPhone", "Fax", "Website",
            "BusinessStreet", "BusinessCity", "BusinessState", "BusinessPostalCode", "BusinessCountry",
            "HomeStreet", "HomeCity", "HomeState", "HomePostalCode", "HomeCountry",
            "Birthday", "Notes",
        },
    };

    /// <summary>Build one contact row for the given profile (Aspose.Email MapiContact fields).</summary>
    public static string[] RowFor(MapiContact contact, string profile)
    {
        // A null contact is replaced by a new empty one so the reads below still run and a row is
        // produced for the profile.
        contact ??= new MapiContact();
        var n = contact.NameInfo;
        var e = contact.ElectronicAddresses;
        var t = contact.Telephones;
        var p = contact.ProfessionalInfo;
        var a = contact.PhysicalAddresses;
        var home = a?.HomeAddress;
        var work = a?.WorkAddress;
        var personal = contact.PersonalInfo;

        // Safe turns an exception from the getter into null, and the ?? then gives an empty
        // string.
        var notes = Safe(() => personal?.Notes) ?? "";
        var bday = FormatBirthday(contact);
        // Splits the yyyy-MM-dd birthday into year, month and day strings for the Thunderbird
        // columns; an empty birthday leaves all three empty.
        BirthdayParts(bday, out var by, out var bm, out var bd);

        var display = n?.DisplayName ?? "";
        var first = n?.GivenName ?? "";
        var middle = n?.MiddleName ?? "";
        var last = n?.Surname ?? "";
        var prefix = n?.DisplayNamePrefix ?? "";
        var suffix = n?.Generation ?? "";
        var nick = n?.Nickname ?? "";
        var pfxForDisplay = n?.DisplayNamePrefix ?? "";
        // nameDisplay holds the display-name prefix, or empty when it is only whitespace; it fills
        // the Outlook and generic Title columns.
        var nameDisplay = string.IsNullOrWhiteSpace(pfxForDisplay) ? "" : pfxForDisplay;

        // Email1 comes first, then the default address; email2 and email3 have no fallback.
        var email = e?.Email1?.EmailAddress ?? e?.DefaultEmailAddress?.EmailAddress ?? "";
        var email2 = e?.Email2?.EmailAddress ?? "";
        var email3 = e?.Email3?.EmailAddress ?? "";
        var company = p?.CompanyName ?? "";
        var title = p?.Title ?? "";
        var dept = p?.DepartmentName ?? "";
        // PersonalHomePage wins; BusinessHomePage is tried only when the first read returns null
        // or throws.
        var web = Safe(() => personal?.PersonalHomePage) ?? Safe(() => personal?.BusinessHomePage) ?? "";

        var mobile = t?.MobileTelephoneNumber ?? "";
        var home_phone = t?.HomeTelephoneNumber ?? "";
        // The work phone falls back to the primary number when no business number is set.
        var work_phone = t?.BusinessTelephoneNumber ?? t?.PrimaryTelephoneNumber ?? "";
        var fax = e?.BusinessFax?.FaxNumber ?? "";
        var pager = t?.PagerTelephoneNumber ?? "";
        // Picks the first non-blank of primary, work, mobile and home. For example, a contact with
        // no primary or business number but with both a mobile and a home number gets the mobile.
        var primaryPhone = !string.IsNullOrWhiteSpace(t?.PrimaryTelephoneNumber)
            ? t!.PrimaryTelephoneNumber!
            : (!string.IsNullOrWhiteSpace(work_phone) ? work_phone : (!string.IsNullOrWhiteSpace(mobile) ? mobile : home_phone));

        switch (profile)
        {
            case "outlook":
                return new[]
                {
                    nameDisplay, first, middle, last, suffix, company, dept, title,
                    work?.Street ?? "", work?.City ?? "", work?.StateOrProvince ?? "", work?.PostalCode ?? "", work?.Country ?? "",
                    home?.Street ?? "", home?.City ?? "", home?.StateOrProvince ?? "", home?.PostalCode ?? "", home?.Country ?? "",
                    fax, work_phone, home_phone, mobile, email, email2, email3, web, bday, notes,
                };
            // Gmail gets at most two phones. Phone 1 is the mobile labelled "Mobile", else the
            // work phone labelled "Work", and Phone 2 is the home phone. The e-mail type is "* "
            // only when an address exists, and the address type is always "Home".
            case "gmail":
                return new[]
                {
                    display, first, middle, last, prefix, suffix,
                    string.IsNullOrEmpty(email) ? "" : "* ", email,
                    !string.IsNullOrEmpty(mobile) ? "Mobile" : (!string.IsNullOrEmpty(work_phone) ? "Work" : ""),
                    !string.IsNullOrEmpty(mobile) ? mobile : work_phone,
                    string.IsNullOrEmpty(home_phone) ? "" : "Home",
                    home_phone,
                    company, title,
                    "Home",
                    home?.Street ?? "", home?.City ?? "", home?.StateOrProvince ?? "", home?.PostalCode ?? "", home?.Country ?? "",
                    bday, notes,
                };
            case "yahoo":
                return new[]
                {
                    first, middle, last, nick, email, email2, email3,
                    primaryPhone, mobile, fax, pager, company, title,
                    home?.Street ?? "", home?.City ?? "", home?.StateOrProvince ?? "", home?.PostalCode ?? "", home?.Country ?? "",
                    work?.Street ?? "", work?.City ?? "", work?.StateOrProvince ?? "", work?.PostalCode ?? "", work?.Country ?? "",
                    bday, notes, web,
                };
            // The two Address 2 columns are filled with empty strings, and the birthday is split
            // across three columns.
            case "thunderbird":
                return new[]
                {
                    first, last, display, nick, email, email2,
                    work_phone, home_phone, fax, pager, mobile,
                    home?.Street ?? "", "", home?.City ?? "", home?.StateOrProvince ?? "", home?.PostalCode ?? "", home?.Country ?? "",
                    work?.Street ?? "", "", work?.City ?? "", work?.StateOrProvince ?? "", work?.PostalCode ?? "", work?.Country ?? "",
                    title, dept, company, web, by, bm, bd, notes,
                };
            // Any profile not matched above, an unnormalized one included, gets the generic
            // layout.
            default:
                return new[]
                {
                    display, first, last, nameDisplay, email, email2, email3, company, title, dept,
                    primaryPhone, mobile, home_phone, work_phone, fax, web,
                    work?.Street ?? "", work?.City ?? "", work?.StateOrProvince ?? "", work?.PostalCode ?? "", work?.Country ?? "",
                    home?.Street ?? "", home?.City ?? "", home?.StateOrProvince ?? "", home?.PostalCode ?? "", home?.Country ?? "",
                    bday, notes,
                };
        }
    }

    /// <summary>
    /// Each field is escaped for the same delimiter used to join, so a semicolon inside a value is
    /// quoted only when ';' is the delimiter.
    /// </summary>
    public static string FormatLine(IEnumerable<string> fields, char delim) =>
        string.Join(delim.ToString(), fields.Select(f => Escape(f, delim)));

    public static string Escape(string? value, char delim)
    {
        value ??= "";
        // A value is quoted when it holds the delimiter, a double quote or a line break, and inner
        // quotes are doubled. So 5" disk becomes "5"" disk", and Smith, John with a comma
        // delimiter becomes "Smith, John".
        if (value.IndexOf(delim) >= 0 || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    public static string SafeFileName(string? name, int index)
    {
        // A blank name falls back to contact_ plus the index, e.g. contact_3. Every character the
        // platform rejects in file names becomes an underscore, so Ann/Lee gives Ann_Lee, and the
        // result is cut to 80 characters.
        var s = string.IsNullOrWhiteSpace(name) ? $"contact_{index}" : name.Trim();
        foreach (var ch in Path.GetInvalidFileNameChars())
            s = s.Replace(ch, '_');
        if (s.Length > 80) s = s[..80];
        return s;
    }

    private static string FormatBirthday(MapiContact contact)
    {
        try
        {
            // A missing Events object or birthday yields default(DateTime), which the next check
            // turns into an empty string.
            var dt = contact.Events?.Birthday ?? default;
            // Years before 1800 count as no birthday and give an empty string.
            if (dt == default || dt.Year < 1800) return "";
            // Invariant culture keeps the output fixed, e.g. 1985-03-07, whatever the machine's
            // locale.
            return dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { return ""; }
    }

    private static void BirthdayParts(string birthday, out string y, out string m, out string d)
    {
        y = m = d = "";
        if (string.IsNullOrWhiteSpace(birthday)) return;
        // Splits on dashes or slashes and takes the first three parts, so 1985-03-07 gives 1985,
        // 03 and 07; fewer than three parts leave all three empty.
        var parts = birthday.Split('-', '/');
        if (parts.Length >= 3) { y = parts[0]; m = parts[1]; d = parts[2]; }
    }

    private static string? Safe(Func<string?> getter)
    {
        // Any exception from the getter is swallowed and becomes null, so callers can chain ??
        // fallbacks.
        try { return getter(); } catch { return null; }
    }
}
