using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Email.Mapi;
using ClosedXML.Excel;
using ExcelDataReader;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Maps CSV / Excel contact rows to Aspose MAPI contacts. Header matching is intentionally loose
/// so Outlook, Google, and Apple exports all land on the right contact fields without a UI
/// round-trip; saved aliases (<see cref="JobOptions.ContactsColumnMap"/>) always win.
/// </summary>
public static class TabularContactMap
{
    /// <summary>
    /// Canonical fields the contacts UI offers in the column-map dropdown.
    /// </summary>
    public static readonly string[] BellanoFields =
        [
            "FirstName", "MiddleName", "LastName", "DisplayName", "NickName", "FullName",
            "EmailAddress", "EmailAddress2", "EmailAddress3",
            "JobTitle", "CompanyName", "BusinessAddress", "BusinessAddressCity",
            "BusinessAddressCountry", "BusinessAddressPostalCode", "BusinessAddressState",
            "BusinessAddressStreet", "BusinessFaxNumber", "BusinessHomePage",
            "BusinessTelephoneNumber", "Department", "HomeAddress", "HomeAddressCity",
            "HomeAddressCountry", "HomeAddressPostalCode", "HomeAddressState",
            "HomeAddressStreet", "HomeFaxNumber", "HomeTelephoneNumber",
            "MobileTelephoneNumber", "HomeAddress_CountryCode", "OtherAddress_CountryCode",
            "WorkAddress_CountryCode", "PersonalHomePage", "Notes", "Categories1",
            "Categories2", "Categories3", "Mileage", "OtherFields_UserField1",
            "OtherFields_UserField2", "OtherFields_UserField3", "NameInfo_DisplayNamePrefix",
            "NameInfo_Initials", "Hobbies", "Birthday", "Senstivity", "Occupation", "Location",
            "Billing_Information", "WeddingAnniversary", "GivenName", "SpouseName", "Gender",
            "Manager_Name",
        ];

    /// <summary>
    /// Builds a trimmed source-header → field alias map from the job options, or null when the
    /// UI did not supply one. Blank headers and placeholder targets (<c>"Please Select"</c>,
    /// <c>"(none)"</c>, <c>"-"</c>) are dropped. Header keys are compared case-insensitively.
    /// </summary>
    public static Dictionary<string, string> NormalizeMap(JobOptions options)
    {
        Dictionary<string, string> raw = options?.ContactsColumnMap;
        if (raw is null || raw.Count == 0)
        {
            return null;
        }
        // Keys are case-insensitive, so "Email" and "EMAIL" in the saved map collapse to one entry
        // and the later one wins.
        Dictionary<string, string> pruned = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> kv in raw)
        {
            string key = (kv.Key ?? "").Trim();
            string value = (kv.Value ?? "").Trim();
            // A blank header, a blank target or a UI placeholder target means "not mapped" and is
            // dropped.
            if (string.IsNullOrEmpty(key)
                || string.IsNullOrEmpty(value)
                || value.Equals("Please Select", StringComparison.OrdinalIgnoreCase)
                || value.Equals("(none)", StringComparison.OrdinalIgnoreCase)
                || value == "-")
            {
                continue;
            }
            pruned[key] = value;
        }
        // Returns null rather than an empty dictionary, so callers can treat "nothing usable
        // saved" the same as "no map".
        return pruned.Count > 0 ? pruned : null;
    }

    /// <summary>
    /// Suggests a canonical field for a single source column header, or null when nothing is
    /// known. Used by the contacts UI to pre-populate the column-map dropdowns; the header is
    /// normalized and looked up in the alias table.
    /// </summary>
    public static string GuessField(string header)
    {
        string n = NormalizeKey(header);
        // Headers that normalize to nothing, such as null or punctuation only, get no suggestion.
        if (string.IsNullOrEmpty(n))
        {
            return null;
        }
        if (TryAlias(n, out string field))
        {
            return field;
        }
        return null;
    }

    /// <summary>
    /// Suggests a header → canonical field map for a set of source columns. Each canonical
    /// field is claimed at most once (first header in file order wins). Does not persist anywhere.
    /// </summary>
    public static Dictionary<string, string> AutoMap(IEnumerable<string> headers)
    {
        HashSet<string> claimed = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (string header in headers)
        {
            // Blank headers are never suggested, even though CSV and Excel loading give them
            // Column{N} names.
            if (string.IsNullOrWhiteSpace(header))
            {
                continue;
            }
            string field = GuessField(header);
            // HashSet.Add returns false for a field already taken, so only the first header in
            // enumeration order gets it. For example, with "Phone" then "Work", both alias to
            // BusinessTelephoneNumber and only "Phone" is mapped.
            if (field is not null && claimed.Add(field))
            {
                result[header] = field;
            }
        }
        return result;
    }

    /// <summary>
    /// Converts one tabular row (column name → cell text). Mapped imports copy every non-blank
    /// mapped cell; unmapped imports run <see cref="AutoMap"/> with the alias table.
    /// </summary>
    public static MapiContact RowToContact(
        Dictionary<string, string> row,
        Dictionary<string, string> columnMap)
    {
        // A null or empty map, which NormalizeMap returns when nothing usable was saved, falls
        // through to alias sniffing.
        if (columnMap is { Count: > 0 })
        {
            return MappedRowToContact(row, columnMap);
        }
        return FuzzyRowToContact(row);
    }

    /// <summary>
    /// Lists the source column headers: header row for Excel, first CSV line. Used to draw the
    /// column-map combobox rows.
    /// </summary>
    public static List<string> PeekHeaders(string path, bool excel)
    {
        return excel ? PeekExcelHeaders(path) : PeekCsvHeaders(path);
    }

    /// <summary>
    /// First matching tabular file for an export folder or a direct file path (csv or
    /// xlsx/xls); null when nothing matches.
    /// </summary>
    public static string FindFirstTabularFile(string input, bool excel)
    {
        string[] exts = excel ? [".xlsx", ".xls"] : [".csv"];
        // A direct path is accepted only when its extension fits the requested kind. An .xlsx
        // passed for a CSV import falls through to the directory check and yields null.
        if (File.Exists(input) && exts.Any(e => input.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
        {
            return input;
        }
        if (!Directory.Exists(input))
        {
            return null;
        }
        // Extensions are tried in order, so in a folder any .xlsx is preferred over .xls. Within
        // one extension, the file picked follows the file system's enumeration order.
        foreach (string ext in exts)
        {
            // Only the folder itself is searched, not its subfolders.
            string file = Directory.EnumerateFiles(input, "*" + ext, SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (file is not null)
            {
                return file;
            }
        }
        return null;
    }

    /// <summary>
    /// Loads CSV rows as insensitive dictionaries keyed by header. Header cells are trimmed and
    /// blank headers become <c>Column{N}</c>; duplicate headers keep every source column via
    /// <c>_2</c>, <c>_3</c> suffixes so no data is silently overwritten.
    /// </summary>
    public static List<Dictionary<string, string>> LoadCsvRows(string path)
    {
        // The first line is the header row. A record runs over several physical lines while a
        // quoted field in it holds line breaks.
        string[] lines = File.ReadAllLines(path, Encoding.UTF8);
        // An empty file yields no rows rather than an error.
        if (lines.Length == 0)
        {
            return [];
        }
        List<string> headers = SplitCsvLine(lines[0]);
        UniquifyHeaders(headers);
        List<Dictionary<string, string>> rows = [];
        for (int i = 1; i < lines.Length; i++)
        {
            // Whitespace-only lines are skipped rather than becoming empty rows.
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                continue;
            }
            string record = lines[i];
            // An odd count of quotes means a quoted field is still open, so the next line belongs
            // to it (doubled quotes inside a field count two).
            while (record.Count(ch => ch == '"') % 2 == 1 && i + 1 < lines.Length)
            {
                record += "\n" + lines[++i];
            }
            List<string> values = SplitCsvLine(record);
            Dictionary<string, string> row = new(StringComparer.OrdinalIgnoreCase);
            // A short row simply lacks keys for its missing trailing columns. Values beyond the
            // header count are dropped.
            for (int c = 0; c < headers.Count && c < values.Count; c++)
            {
                row[headers[c]] = values[c];
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Loads the first worksheet: first row = headers, later rows = data. Headers are trimmed,
    /// blank → <c>Column{N}</c>, duplicates get <c>_2</c>, <c>_3</c> suffixes.
    /// </summary>
    public static List<Dictionary<string, string>> LoadExcelRows(string path)
    {
        using XLWorkbook wb = OpenWorkbook(path);
        // Only the first worksheet is read; other sheets are ignored.
        IXLWorksheet ws = wb.Worksheets.First();
        IXLRange used = ws.RangeUsed();
        if (used is null)
        {
            return [];
        }
        // Headers come from the first used row, which need not be sheet row 1. Columns run over
        // the used range only.
        int firstRow = used.FirstRow().RowNumber();
        int lastRow = used.LastRow().RowNumber();
        int firstCol = used.FirstColumn().ColumnNumber();
        int lastCol = used.LastColumn().ColumnNumber();
        List<string> headers = [];
        for (int c = firstCol; c <= lastCol; c++)
        {
            // Header cells use the raw string, while data cells use the formatted string below.
            headers.Add(ws.Cell(firstRow, c).GetString()?.Trim() ?? "");
        }
        UniquifyHeaders(headers);
        List<Dictionary<string, string>> rows = [];
        for (int r = firstRow + 1; r <= lastRow; r++)
        {
            Dictionary<string, string> row = new(StringComparer.OrdinalIgnoreCase);
            bool any = false;
            for (int c = firstCol; c <= lastCol; c++)
            {
                string key = headers[c - firstCol];
                // The formatted string keeps the cell's displayed text, such as a date as shown in
                // the sheet. Birthday and anniversary parsing later work on that text.
                string value = ws.Cell(r, c).GetFormattedString() ?? "";
                if (!string.IsNullOrWhiteSpace(value))
                {
                    any = true;
                }
                // Every column gets a key, even a blank cell. The row is kept only if at least one
                // cell had text.
                row[key] = value;
            }
            if (any)
            {
                rows.Add(row);
            }
        }
        return rows;
    }

    /// <summary>
    /// Reads the first CSV line as the header row, trimming cells and dropping blanks, so the
    /// combobox list matches what <see cref="LoadCsvRows"/> would key on.
    /// </summary>
    private static List<string> PeekCsvHeaders(string path)
    {
        using StreamReader reader = new(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string line = reader.ReadLine();
        // A missing or blank first line means no headers at all.
        if (string.IsNullOrWhiteSpace(line))
        {
            return [];
        }
        List<string> headers = SplitCsvLine(line);
        UniquifyHeaders(headers);
        // UniquifyHeaders has already replaced blanks with Column{N}, so those names stay in the
        // list and match the keys LoadCsvRows produces.
        return headers.Where(h => !string.IsNullOrWhiteSpace(h)).ToList();
    }

    /// <summary>Reads one spreadsheet row as the header list (same trim/blank rule as peek CSV).</summary>
    private static List<string> PeekExcelHeaders(string path)
    {
        using XLWorkbook wb = OpenWorkbook(path);
        IXLWorksheet ws = wb.Worksheets.First();
        IXLRange used = ws.RangeUsed();
        if (used is null)
        {
            return [];
        }
        int firstRow = used.FirstRow().RowNumber();
        int firstCol = used.FirstColumn().ColumnNumber();
        int lastCol = used.LastColumn().ColumnNumber();
        List<string> headers = [];
        for (int c = firstCol; c <= lastCol; c++)
        {
            headers.Add(ws.Cell(firstRow, c).GetString()?.Trim() ?? "");
        }
        UniquifyHeaders(headers);
        // Keeps the same Column{N} and suffix names that LoadExcelRows keys on, so a mapping
        // picked in the UI finds the row values.
        return headers.Where(h => !string.IsNullOrWhiteSpace(h)).ToList();
    }

    /// <summary>
    /// Opens an .xlsx with ClosedXML. ClosedXML reads only the Open XML format, so an old binary
    /// .xls is read with ExcelDataReader and its first sheet copied cell by cell into a workbook.
    /// </summary>
    private static XLWorkbook OpenWorkbook(string path)
    {
        if (!path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
        {
            return new XLWorkbook(path);
        }
        // Binary workbooks carry text in Windows code pages, which .NET offers only through this
        // provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using FileStream stream = File.OpenRead(path);
        using IExcelDataReader reader = ExcelReaderFactory.CreateBinaryReader(stream);
        XLWorkbook wb = new();
        IXLWorksheet ws = wb.AddWorksheet();
        for (int r = 1; reader.Read(); r++)
        {
            for (int c = 0; c < reader.FieldCount; c++)
            {
                ws.Cell(r, c + 1).Value = XLCellValue.FromObject(reader.GetValue(c));
            }
        }
        return wb;
    }

    /// <summary>
    /// Turns raw header cells into unique keys: blank headers become <c>Column{N}</c> and
    /// repeats of the same name get a <c>_2</c>, <c>_3</c> ... suffix (header matching is
    /// case-insensitive, so casing variants count as duplicates). The first occurrence keeps
    /// its bare name; the existing fuzzy alias matching then runs against these keys.
    /// </summary>
    private static void UniquifyHeaders(List<string> headers)
    {
        Dictionary<string, int> seen = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < headers.Count; i++)
        {
            // The whitespace check runs before trimming, so a cell holding only spaces is named
            // Column{N}, not "".
            string name = string.IsNullOrWhiteSpace(headers[i])
                ? $"Column{i + 1}"
                : headers[i].Trim();
            // Duplicates are counted case-insensitively, and the first occurrence keeps its bare
            // name. For example, ["Email", "email", "", "Email"] becomes ["Email", "email_2",
            // "Column3", "Email_3"]. Blank cells are numbered by their 1-based position, not by
            // how many blanks came before.
            if (seen.TryGetValue(name, out int count))
            {
                count++;
                seen[name] = count;
                headers[i] = $"{name}_{count}";
            }
            else
            {
                seen[name] = 1;
                headers[i] = name;
            }
        }
    }

    /// <summary>
    /// Collapses a mapped row (source header → canonical field name) into a bag of canonical
    /// field → value, then fills the matching contact properties. Empty cells are skipped so a
    /// blank export column never wipes a value from another column mapped to the same field.
    /// </summary>
    private static MapiContact MappedRowToContact(
        Dictionary<string, string> row,
        Dictionary<string, string> columnMap)
    {
        Dictionary<string, string> bag = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> kv in row)
        {
            if (string.IsNullOrWhiteSpace(kv.Value)
                || !columnMap.TryGetValue(kv.Key, out string field)
                || string.IsNullOrWhiteSpace(field))
            {
                continue;
            }
            // A "DisplayName" target is treated as the full name.
            if (field.Equals("DisplayName", StringComparison.OrdinalIgnoreCase))
            {
                field = "FullName";
            }
            // Several source columns may map to the same field. A later non-blank cell overwrites
            // an earlier one, and blank cells never overwrite, because they were skipped above.
            bag[field] = kv.Value.Trim();
        }
        return BagToContact(bag);
    }

    /// <summary>
    /// Applies canonical field names onto a fresh contact. Keys are the canonical field names
    /// produced by <see cref="AutoMap"/>, the saved alias editor, or <see cref="TryAlias"/>.
    /// Soft failures (property not present, value not accepted) are swallowed per field; when
    /// no display name results, one is built from the name parts or the e-mail address.
    /// </summary>
    private static MapiContact BagToContact(Dictionary<string, string> bag)
    {
        MapiContact c = new();

        TrySet(() =>
        {
            // Falls back to GivenName when FirstName is absent, and otherwise leaves the existing
            // value in place instead of assigning null.
            c.NameInfo.GivenName = Get("FirstName") ?? Get("GivenName") ?? c.NameInfo.GivenName;
        });
        TrySet(() =>
        {
            string v = Get("MiddleName");
            if (v is not null)
            {
                c.NameInfo.MiddleName = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("LastName");
            if (v is not null)
            {
                c.NameInfo.Surname = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("NickName");
            if (v is not null)
            {
                c.NameInfo.Nickname = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("NameInfo_DisplayNamePrefix");
            if (v is not null)
            {
                c.NameInfo.DisplayNamePrefix = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("NameInfo_Initials");
            if (v is not null)
            {
                c.NameInfo.Initials = v;
            }
        });
        // Read once from the bag so the display-name step below uses the cell values, not whatever
        // the setters above managed to store.
        string full = Get("FullName");
        string given = Get("FirstName") ?? Get("GivenName");
        string last = Get("LastName");
        TrySet(() =>
        {
            // Prefer the explicit full name; otherwise combine first/last.
            if (!string.IsNullOrWhiteSpace(full))
            {
                c.NameInfo.DisplayName = full;
            }
            else if (!string.IsNullOrWhiteSpace(given) || !string.IsNullOrWhiteSpace(last))
            {
                // For example, given "Ann" and no last name gives "Ann" rather than "Ann " after
                // the trim.
                c.NameInfo.DisplayName = (given + " " + last).Trim();
            }
        });

        TrySet(() =>
        {
            string v = Get("EmailAddress");
            if (v is not null)
            {
                c.ElectronicAddresses.Email1.EmailAddress = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("EmailAddress2");
            if (v is not null)
            {
                c.ElectronicAddresses.Email2.EmailAddress = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("EmailAddress3");
            if (v is not null)
            {
                c.ElectronicAddresses.Email3.EmailAddress = v;
            }
        });

        TrySet(() =>
        {
            string v = Get("JobTitle");
            if (v is not null)
            {
                c.ProfessionalInfo.Title = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("CompanyName");
            if (v is not null)
            {
                c.ProfessionalInfo.CompanyName = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("Department");
            if (v is not null)
            {
                c.ProfessionalInfo.DepartmentName = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("Occupation");
            if (v is not null)
            {
                c.ProfessionalInfo.Profession = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("Manager_Name");
            if (v is not null)
            {
                c.ProfessionalInfo.ManagerName = v;
            }
        });

        TrySet(() =>
        {
            string v = Get("MobileTelephoneNumber");
            if (v is not null)
            {
                c.Telephones.MobileTelephoneNumber = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("BusinessTelephoneNumber");
            if (v is not null)
            {
                c.Telephones.BusinessTelephoneNumber = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("HomeTelephoneNumber");
            if (v is not null)
            {
                c.Telephones.HomeTelephoneNumber = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("BusinessFaxNumber");
            if (v is not null)
            {
                c.ElectronicAddresses.BusinessFax.FaxNumber = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("HomeFaxNumber");
            if (v is not null)
            {
                c.ElectronicAddresses.HomeFax.FaxNumber = v;
            }
        });

        SetWorkAddress(c, bag);
        SetHomeAddress(c, bag);

        TrySet(() =>
        {
            string v = Get("BusinessHomePage");
            if (v is not null)
            {
                c.PersonalInfo.BusinessHomePage = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("PersonalHomePage");
            if (v is not null)
            {
                c.PersonalInfo.PersonalHomePage = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("Notes");
            if (v is not null)
            {
                c.PersonalInfo.Notes = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("Hobbies");
            if (v is not null)
            {
                c.PersonalInfo.Hobbies = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("SpouseName");
            if (v is not null)
            {
                c.PersonalInfo.SpouseName = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("Location");
            if (v is not null)
            {
                c.PersonalInfo.Location = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("Gender");
            if (v is null)
            {
                return;
            }
            // Only the full words female, male and unspecified, in any case, are recognized.
            // Values like "F" or "M" leave Gender unchanged.
            if (v.Equals("female", StringComparison.OrdinalIgnoreCase))
            {
                c.PersonalInfo.Gender = MapiContactGender.Female;
            }
            else if (v.Equals("male", StringComparison.OrdinalIgnoreCase))
            {
                c.PersonalInfo.Gender = MapiContactGender.Male;
            }
            else if (v.Equals("unspecified", StringComparison.OrdinalIgnoreCase))
            {
                c.PersonalInfo.Gender = MapiContactGender.Unspecified;
            }
        });

        TrySet(() =>
        {
            // Keeps the order Categories1, Categories2, Categories3 and drops blanks. Categories
            // is assigned only when at least one remains.
            string[] cats = new[] { Get("Categories1"), Get("Categories2"), Get("Categories3") }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Cast<string>()
                .ToArray();
            if (cats.Length > 0)
            {
                c.Categories = cats;
            }
        });
        TrySet(() =>
        {
            string v = Get("Mileage");
            if (v is not null)
            {
                c.Mileage = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("OtherFields_UserField1");
            if (v is not null)
            {
                c.OtherFields.UserField1 = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("OtherFields_UserField2");
            if (v is not null)
            {
                c.OtherFields.UserField2 = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("OtherFields_UserField3");
            if (v is not null)
            {
                c.OtherFields.UserField3 = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("Billing_Information");
            if (v is not null)
            {
                c.Billing = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("Senstivity");
            if (v is null)
            {
                return;
            }
            // Sensitivity is reached through reflection, so the field is skipped when the contact
            // type has no such property. Enum.Parse ignores case, so "private" sets Private.
            PropertyInfo pi = c.GetType().GetProperty("Sensitivity");
            if (pi is null)
            {
                return;
            }
            Type enumType = pi.PropertyType;
            string[] wanted = { "CompanyConfidential", "None", "Personal", "Private" };
            foreach (string w in wanted)
            {
                if (v.Equals(w, StringComparison.OrdinalIgnoreCase) ||
                    (w == "CompanyConfidential" &&
                     v.Equals("companyconfidential", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        pi.SetValue(c, Enum.Parse(enumType, w, true));
                    }
                    catch
                    {
                    }
                    // Stops after the first matching name, whether or not Parse succeeded. Values
                    // outside the four names are ignored.
                    break;
                }
            }
        });
        TrySet(() =>
        {
            MapiContactEventPropertySet evt = new();
            bool any = false;
            string birthday = Get("Birthday");
            // The invariant culture reads month before day. "1980-05-17" and "05/17/1980" parse,
            // but "17/05/1980" fails and leaves Birthday unset. Times without an offset are taken
            // as local.
            if (birthday is not null && DateTime.TryParse(birthday, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime dob))
            {
                evt.Birthday = dob;
                any = true;
            }
            string anniv = Get("WeddingAnniversary");
            if (anniv is not null && DateTime.TryParse(anniv, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime a))
            {
                evt.WeddingAnniversary = a;
                any = true;
            }
            // Events is replaced only when at least one date parsed, so unparseable dates leave
            // the contact's default events untouched.
            if (any)
            {
                c.Events = evt;
            }
        });

        // Runs outside TrySet and after every field. A display name that failed to set or was
        // never supplied still ends up non-blank: first the contact's stored given name plus
        // surname, then the primary e-mail, then "contact".
        if (string.IsNullOrWhiteSpace(c.NameInfo.DisplayName))
        {
            string guessedName = ((c.NameInfo.GivenName ?? "") + " " + (c.NameInfo.Surname ?? "")).Trim();
            c.NameInfo.DisplayName = string.IsNullOrEmpty(guessedName) ? (Get("EmailAddress") ?? "contact") : guessedName;
        }

        return c;

        string Get(string k)
        {
            // Blank bag values count as absent, so no setter ever writes an empty or whitespace
            // string.
            return bag.TryGetValue(k, out string v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        }
    }

    private static void SetWorkAddress(MapiContact c, Dictionary<string, string> bag)
    {
        TrySet(() =>
        {
            string v = Get("BusinessAddress");
            if (v is not null)
            {
                c.PhysicalAddresses.WorkAddress.Address = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("BusinessAddressStreet");
            if (v is not null)
            {
                c.PhysicalAddresses.WorkAddress.Street = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("BusinessAddressCity");
            if (v is not null)
            {
                c.PhysicalAddresses.WorkAddress.City = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("BusinessAddressState");
            if (v is not null)
            {
                c.PhysicalAddresses.WorkAddress.StateOrProvince = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("BusinessAddressPostalCode");
            if (v is not null)
            {
                c.PhysicalAddresses.WorkAddress.PostalCode = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("BusinessAddressCountry");
            if (v is not null)
            {
                c.PhysicalAddresses.WorkAddress.Country = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("WorkAddress_CountryCode");
            if (v is not null)
            {
                c.PhysicalAddresses.WorkAddress.CountryCode = v;
            }
        });

        string Get(string k)
        {
            return bag.TryGetValue(k, out string v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        }
    }

    private static void SetHomeAddress(MapiContact c, Dictionary<string, string> bag)
    {
        TrySet(() =>
        {
            string v = Get("HomeAddress");
            if (v is not null)
            {
                c.PhysicalAddresses.HomeAddress.Address = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("HomeAddressStreet");
            if (v is not null)
            {
                c.PhysicalAddresses.HomeAddress.Street = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("HomeAddressCity");
            if (v is not null)
            {
                c.PhysicalAddresses.HomeAddress.City = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("HomeAddressState");
            if (v is not null)
            {
                c.PhysicalAddresses.HomeAddress.StateOrProvince = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("HomeAddressPostalCode");
            if (v is not null)
            {
                c.PhysicalAddresses.HomeAddress.PostalCode = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("HomeAddressCountry");
            if (v is not null)
            {
                c.PhysicalAddresses.HomeAddress.Country = v;
            }
        });
        TrySet(() =>
        {
            string v = Get("HomeAddress_CountryCode");
            if (v is not null)
            {
                c.PhysicalAddresses.HomeAddress.CountryCode = v;
            }
        });
        // The other-address country code is set here alongside the home fields; no other part of
        // the other address is filled.
        TrySet(() =>
        {
            string v = Get("OtherAddress_CountryCode");
            if (v is not null)
            {
                c.PhysicalAddresses.OtherAddress.CountryCode = v;
            }
        });

        string Get(string k)
        {
            return bag.TryGetValue(k, out string v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        }
    }

    /// <summary>
    /// No saved alias map: sniff common header spellings (Outlook, Google, Apple) via
    /// <see cref="AutoMap"/>; a row with no recognizable header yields a placeholder contact.
    /// </summary>
    private static MapiContact FuzzyRowToContact(Dictionary<string, string> row)
    {
        // Suggestions are rebuilt from each row's own keys. Excel rows all carry the same keys,
        // but a short CSV row can lack trailing columns and map differently.
        Dictionary<string, string> auto = AutoMap(row.Keys);
        if (auto.Count > 0)
        {
            return MappedRowToContact(row, auto);
        }
        // A row whose headers match no alias still produces a contact, so row counts line up with
        // the source file.
        return new MapiContact { NameInfo = { DisplayName = "contact" } };
    }

    /// <summary>
    /// Header-alias table: maps a normalized header (lowercase letters and digits only) to a
    /// canonical field name; returns false when the header is unknown.
    /// </summary>
    private static bool TryAlias(string n, out string field)
    {
        switch (n)
        {
            // Keys are NormalizeKey output, so every case must be lowercase letters and digits
            // only, with no spaces or punctuation.
            case "firstname" or "givenname" or "first" or "given": field = "FirstName"; break;
            case "middlename" or "middle" or "middleinitial": field = "MiddleName"; break;
            case "familyname" or "family" or "lastname" or "last" or "surname": field = "LastName"; break;
            case "display" or "displayname": field = "DisplayName"; break;
            case "nickname" or "nick": field = "NickName"; break;
            case "fullname" or "name": field = "FullName"; break;
            case "email" or "email1" or "email1value" or "emailaddress" or "primaryemail": field = "EmailAddress"; break;
            case "email2" or "emailaddress2" or "secondaryemail" or "alternateemail1": field = "EmailAddress2"; break;
            case "email3" or "emailaddress3" or "alternateemail2": field = "EmailAddress3"; break;
            // "title" means job title here; name prefixes use "prefix" or "titleprefix".
            case "title" or "jobtitle" or "organization1title": field = "JobTitle"; break;
            case "company" or "companyname" or "organization" or "organization1name": field = "CompanyName"; break;
            case "department" or "dept": field = "Department"; break;
            case "cellphone" or "mobile" or "mobilephone" or "phone1value" or "mobilenumber" or "mobiletelephonenumber": field = "MobileTelephoneNumber"; break;
            // Bare "phone", "telephone" and "work" go to the business number; only explicit mobile
            // or home spellings land elsewhere.
            case "telephone" or "workphone" or "phone" or "businessphone" or "work" or "businesstelephone" or "businesstelephonenumber": field = "BusinessTelephoneNumber"; break;
            case "homephone" or "hometelephone" or "hometelephonenumber": field = "HomeTelephoneNumber"; break;
            case "businessfax" or "businessfaxnumber" or "fax": field = "BusinessFaxNumber"; break;
            case "homefaxnumber" or "homefax": field = "HomeFaxNumber"; break;
            case "notes" or "note" or "body": field = "Notes"; break;
            case "birthdate" or "birthday" or "bday": field = "Birthday"; break;
            case "homepage" or "webpage" or "website" or "url" or "businesshomepage": field = "BusinessHomePage"; break;
            case "personalwebsite" or "personalhomepage": field = "PersonalHomePage"; break;
            case "workaddress" or "businessaddress": field = "BusinessAddress"; break;
            case "workstreet" or "businessstreet" or "businessaddressstreet": field = "BusinessAddressStreet"; break;
            case "workcity" or "businesscity" or "businessaddresscity": field = "BusinessAddressCity"; break;
            case "businessstate" or "businessaddressstate": field = "BusinessAddressState"; break;
            case "businesszip" or "businesspostalcode" or "businessaddresspostalcode": field = "BusinessAddressPostalCode"; break;
            case "businesscountry" or "businessaddresscountry": field = "BusinessAddressCountry"; break;
            case "homeaddress": field = "HomeAddress"; break;
            case "homestreet" or "homeaddressstreet": field = "HomeAddressStreet"; break;
            case "homecity" or "homeaddresscity": field = "HomeAddressCity"; break;
            case "homestate" or "homeaddressstate": field = "HomeAddressState"; break;
            case "homezip" or "homepostalcode" or "homeaddresspostalcode": field = "HomeAddressPostalCode"; break;
            case "homecountry" or "homeaddresscountry": field = "HomeAddressCountry"; break;
            case "categories" or "category" or "categories1": field = "Categories1"; break;
            case "spousename" or "spouse": field = "SpouseName"; break;
            case "gender" or "sex": field = "Gender"; break;
            case "occupation" or "profession": field = "Occupation"; break;
            case "office" or "location" or "officelocation": field = "Location"; break;
            case "manager" or "managername": field = "Manager_Name"; break;
            case "hobby" or "hobbies": field = "Hobbies"; break;
            case "anniversary" or "weddinganniversary": field = "WeddingAnniversary"; break;
            case "prefix" or "titleprefix" or "displaynameprefix": field = "NameInfo_DisplayNamePrefix"; break;
            case "initials": field = "NameInfo_Initials"; break;
            // An empty field doubles as the "unknown" marker that the return value tests.
            default: field = ""; break;
        }
        return !string.IsNullOrEmpty(field);
    }

    private static string NormalizeKey(string header)
    {
        // Removes every run of characters outside ASCII letters and digits, then lowercases. For
        // example, "E-mail Address" becomes "emailaddress" and "Phone 1 - Value" becomes
        // "phone1value". Letters outside ASCII are dropped too, so a header made only of them
        // normalizes to "" and gets no suggestion.
        return Regex.Replace(header ?? "", @"[^a-zA-Z0-9]+", "").ToLowerInvariant();
    }

    /// <summary>
    /// Each field is set in isolation. A setter that throws loses only that field, and the
    /// remaining fields are still applied.
    /// </summary>
    private static void TrySet(Action a)
    {
        try
        {
            a();
        }
        catch
        {
            // Property not supported or value rejected; other fields still need to be set.
        }
    }

    /// <summary>
    /// Splits a single CSV line on commas, honoring quoted segments and escaped double
    /// quotes.
    /// </summary>
    public static List<string> SplitCsvLine(string line)
    {
        List<string> values = [];
        StringBuilder sb = new();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // Inside a quoted segment a doubled quote yields one literal quote, and the index
                // skips the second one. For example, "a ""b"", c" splits to a single value: a "b",
                // c.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else
                {
                    // Any other quote only toggles quoting and is never copied, so the surrounding
                    // quotes vanish and a stray quote mid-field switches comma handling.
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                values.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }
        // The last value is always appended. So "a,b," gives three values (the last one empty),
        // and a line without commas gives one value.
        values.Add(sb.ToString());
        return values;
    }
}
