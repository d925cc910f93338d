// Stands in for Aspose.Email.Mapi.MapiContact and its property sets: an Outlook contact as plain
// fields, read from a vCard (VCardReader) or from an IPM.Contact message, and saved as one (.msg) with
// the tags and named properties Outlook uses for each field (MS-OXOCNTC).
using System.Text;
using static Aspose.Email.Mapi.MapiPropertyTag;

namespace Aspose.Email.Mapi;

public enum ContactSaveFormat
{
    Msg
}

public enum MapiContactGender
{
    Unspecified = 0,
    Female = 1,
    Male = 2
}

/// <summary>PidTagSensitivity values.</summary>
public enum MapiSensitivity
{
    None = 0,
    Personal = 1,
    Private = 2,
    CompanyConfidential = 3
}

public class MapiContact : IMapiMessageItem
{
    public MapiContactNamePropertySet NameInfo { get; } = new();
    public MapiContactElectronicAddressPropertySet ElectronicAddresses { get; } = new();
    public MapiContactTelephonePropertySet Telephones { get; } = new();
    public MapiContactPhysicalAddressPropertySet PhysicalAddresses { get; } = new();
    public MapiContactProfessionalPropertySet ProfessionalInfo { get; } = new();
    public MapiContactPersonalInfoPropertySet PersonalInfo { get; } = new();
    public MapiContactEventPropertySet Events { get; set; } = new();
    public MapiContactOtherPropertySet OtherFields { get; } = new();
    public string[]? Categories { get; set; }
    public string? Mileage { get; set; }
    public string? Billing { get; set; }
    public MapiSensitivity Sensitivity { get; set; }

    /// <summary>The first card of a vCard file (2.1, 3.0 or 4.0) read as UTF-8.</summary>
    public static MapiContact FromVCard(string path) => VCardReader.Read(File.ReadAllText(path, Encoding.UTF8));

    public void Save(string path, ContactSaveFormat format) => ToMapiMessage().Save(path);

    private static readonly PropertyDescriptor Keywords = PropertyDescriptor.Named(PropertyDescriptor.PsPublicStrings, "Keywords", PT_MV_UNICODE);
    private const long PR_GENDER = 0x3A4D0002, PR_BIRTHDAY = 0x3A420040, PR_WEDDING_ANNIVERSARY = 0x3A410040;

    private static PropertyDescriptor Tag(int id) => PropertyDescriptor.Of(((long)id << 16) | PT_UNICODE);
    private static PropertyDescriptor Addr(int lid) => PropertyDescriptor.Named(PropertyDescriptor.PsetidAddress, lid, PT_UNICODE);
    private static PropertyDescriptor Common(int lid) => PropertyDescriptor.Named(PropertyDescriptor.PsetidCommon, lid, PT_UNICODE);

    // Each text field and the property Outlook keeps it in.
    private static readonly List<(PropertyDescriptor Prop, Func<MapiContact, string?> Get, Action<MapiContact, string?> Set)> Fields = new()
    {
        (Tag(0x3001), c => c.NameInfo.DisplayName, (c, v) => c.NameInfo.DisplayName = v),
        (Tag(0x3A45), c => c.NameInfo.DisplayNamePrefix, (c, v) => c.NameInfo.DisplayNamePrefix = v),
        (Tag(0x3A05), c => c.NameInfo.Generation, (c, v) => c.NameInfo.Generation = v),
        (Tag(0x3A06), c => c.NameInfo.GivenName, (c, v) => c.NameInfo.GivenName = v),
        (Tag(0x3A0A), c => c.NameInfo.Initials, (c, v) => c.NameInfo.Initials = v),
        (Tag(0x3A44), c => c.NameInfo.MiddleName, (c, v) => c.NameInfo.MiddleName = v),
        (Tag(0x3A4F), c => c.NameInfo.Nickname, (c, v) => c.NameInfo.Nickname = v),
        (Tag(0x3A11), c => c.NameInfo.Surname, (c, v) => c.NameInfo.Surname = v),
        (Tag(0x3A16), c => c.ProfessionalInfo.CompanyName, (c, v) => c.ProfessionalInfo.CompanyName = v),
        (Tag(0x3A18), c => c.ProfessionalInfo.DepartmentName, (c, v) => c.ProfessionalInfo.DepartmentName = v),
        (Tag(0x3A4E), c => c.ProfessionalInfo.ManagerName, (c, v) => c.ProfessionalInfo.ManagerName = v),
        (Tag(0x3A46), c => c.ProfessionalInfo.Profession, (c, v) => c.ProfessionalInfo.Profession = v),
        (Tag(0x3A17), c => c.ProfessionalInfo.Title, (c, v) => c.ProfessionalInfo.Title = v),
        (Tag(0x3A08), c => c.Telephones.BusinessTelephoneNumber, (c, v) => c.Telephones.BusinessTelephoneNumber = v),
        (Tag(0x3A09), c => c.Telephones.HomeTelephoneNumber, (c, v) => c.Telephones.HomeTelephoneNumber = v),
        (Tag(0x3A1C), c => c.Telephones.MobileTelephoneNumber, (c, v) => c.Telephones.MobileTelephoneNumber = v),
        (Tag(0x3A21), c => c.Telephones.PagerTelephoneNumber, (c, v) => c.Telephones.PagerTelephoneNumber = v),
        (Tag(0x3A1A), c => c.Telephones.PrimaryTelephoneNumber, (c, v) => c.Telephones.PrimaryTelephoneNumber = v),
        (Addr(0x8083), c => c.ElectronicAddresses.Email1.EmailAddress, (c, v) => c.ElectronicAddresses.Email1.EmailAddress = v),
        (Addr(0x8093), c => c.ElectronicAddresses.Email2.EmailAddress, (c, v) => c.ElectronicAddresses.Email2.EmailAddress = v),
        (Addr(0x80A3), c => c.ElectronicAddresses.Email3.EmailAddress, (c, v) => c.ElectronicAddresses.Email3.EmailAddress = v),
        (Tag(0x3A24), c => c.ElectronicAddresses.BusinessFax.FaxNumber, (c, v) => c.ElectronicAddresses.BusinessFax.FaxNumber = v),
        (Tag(0x3A25), c => c.ElectronicAddresses.HomeFax.FaxNumber, (c, v) => c.ElectronicAddresses.HomeFax.FaxNumber = v),
        (Tag(0x3A51), c => c.PersonalInfo.BusinessHomePage, (c, v) => c.PersonalInfo.BusinessHomePage = v),
        (Tag(0x3A50), c => c.PersonalInfo.PersonalHomePage, (c, v) => c.PersonalInfo.PersonalHomePage = v),
        (Tag(0x3A43), c => c.PersonalInfo.Hobbies, (c, v) => c.PersonalInfo.Hobbies = v),
        (Tag(0x3A0D), c => c.PersonalInfo.Location, (c, v) => c.PersonalInfo.Location = v),
        (Tag(0x3A48), c => c.PersonalInfo.SpouseName, (c, v) => c.PersonalInfo.SpouseName = v),
        (Tag(0x1000), c => c.PersonalInfo.Notes, (c, v) => c.PersonalInfo.Notes = v),
        (Addr(0x804F), c => c.OtherFields.UserField1, (c, v) => c.OtherFields.UserField1 = v),
        (Addr(0x8050), c => c.OtherFields.UserField2, (c, v) => c.OtherFields.UserField2 = v),
        (Addr(0x8051), c => c.OtherFields.UserField3, (c, v) => c.OtherFields.UserField3 = v),
        (Common(0x8534), c => c.Mileage, (c, v) => c.Mileage = v),
        (Common(0x8535), c => c.Billing, (c, v) => c.Billing = v),
    };

    static MapiContact()
    {
        // Home, work (Outlook's business address) and other address: street, city, state, postal
        // code, country tags, then the full address and country code named properties.
        AddAddress(s => s.HomeAddress, 0x3A5D, 0x3A59, 0x3A5C, 0x3A5B, 0x3A5A, 0x801A, 0x80DA);
        AddAddress(s => s.WorkAddress, 0x3A29, 0x3A27, 0x3A28, 0x3A2A, 0x3A26, 0x801B, 0x80DB);
        AddAddress(s => s.OtherAddress, 0x3A63, 0x3A5F, 0x3A62, 0x3A61, 0x3A60, 0x801C, 0x80DC);
    }

    private static void AddAddress(Func<MapiContactPhysicalAddressPropertySet, MapiContactPhysicalAddress> pick,
        int street, int city, int state, int postal, int country, int full, int countryCode)
    {
        MapiContactPhysicalAddress A(MapiContact c) => pick(c.PhysicalAddresses);
        Fields.Add((Tag(street), c => A(c).Street, (c, v) => A(c).Street = v));
        Fields.Add((Tag(city), c => A(c).City, (c, v) => A(c).City = v));
        Fields.Add((Tag(state), c => A(c).StateOrProvince, (c, v) => A(c).StateOrProvince = v));
        Fields.Add((Tag(postal), c => A(c).PostalCode, (c, v) => A(c).PostalCode = v));
        Fields.Add((Tag(country), c => A(c).Country, (c, v) => A(c).Country = v));
        Fields.Add((Addr(full), c => A(c).Address, (c, v) => A(c).Address = v));
        Fields.Add((Addr(countryCode), c => A(c).CountryCode, (c, v) => A(c).CountryCode = v));
    }

    internal MapiMessage ToMapiMessage()
    {
        var m = new MapiMessage();
        var p = m.Props;
        foreach (var (prop, get, _) in Fields)
            p.Set(prop, get(this));
        var name = NameInfo.DisplayName;
        p.Set(PR_MESSAGE_CLASS, "IPM.Contact");
        p.Set(PR_SUBJECT, name);
        p.Set(PR_STORE_SUPPORT_MASK, 0x00040000);
        p.Set(PR_MESSAGE_FLAGS, 1);
        p.Set(Addr(0x8005), name); // File As
        // Outlook shows each e-mail entry by its display name and needs its address type.
        var emails = new[] { ElectronicAddresses.Email1, ElectronicAddresses.Email2, ElectronicAddresses.Email3 };
        for (var i = 0; i < emails.Length; i++)
        {
            var address = emails[i].EmailAddress;
            if (string.IsNullOrEmpty(address)) continue;
            p.Set(Addr(0x8080 + 0x10 * i), string.IsNullOrEmpty(name) ? address : $"{name} ({address})");
            p.Set(Addr(0x8082 + 0x10 * i), "SMTP");
        }
        if (PersonalInfo.Gender != MapiContactGender.Unspecified) p.Set(PR_GENDER, (short)PersonalInfo.Gender);
        // Dates without a zone are the local day; they are stored in UTC as MAPI times are.
        if (Events.Birthday != default) p.Set(PR_BIRTHDAY, Events.Birthday.ToUniversalTime());
        if (Events.WeddingAnniversary != default) p.Set(PR_WEDDING_ANNIVERSARY, Events.WeddingAnniversary.ToUniversalTime());
        if (Sensitivity != MapiSensitivity.None) p.Set(PR_SENSITIVITY, (int)Sensitivity);
        p.Set(Keywords, Categories?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
        return m;
    }

    internal static MapiContact FromMapi(MapiMessage m)
    {
        var c = new MapiContact();
        var p = m.Props;
        foreach (var (prop, _, set) in Fields)
            set(c, p.Str(prop));
        if (string.IsNullOrEmpty(c.NameInfo.DisplayName) && m.Subject.Length > 0)
            c.NameInfo.DisplayName = m.Subject;
        c.PersonalInfo.Gender = (MapiContactGender)(p.Int(PR_GENDER) ?? 0);
        c.Events.Birthday = p.Date(PR_BIRTHDAY)?.ToLocalTime() ?? default;
        c.Events.WeddingAnniversary = p.Date(PR_WEDDING_ANNIVERSARY)?.ToLocalTime() ?? default;
        c.Sensitivity = (MapiSensitivity)(p.Int(PR_SENSITIVITY) ?? 0);
        c.Categories = p.Find(Keywords)?.Value as string[];
        return c;
    }
}

public class MapiContactNamePropertySet
{
    public string? DisplayName { get; set; }
    public string? DisplayNamePrefix { get; set; }
    public string? Generation { get; set; }
    public string? GivenName { get; set; }
    public string? Initials { get; set; }
    public string? MiddleName { get; set; }
    public string? Nickname { get; set; }
    public string? Surname { get; set; }
}

public class MapiContactElectronicAddress
{
    public string? EmailAddress { get; set; }
    public string? FaxNumber { get; set; }
}

public class MapiContactElectronicAddressPropertySet
{
    public MapiContactElectronicAddress Email1 { get; } = new();
    public MapiContactElectronicAddress Email2 { get; } = new();
    public MapiContactElectronicAddress Email3 { get; } = new();
    public MapiContactElectronicAddress BusinessFax { get; } = new();
    public MapiContactElectronicAddress HomeFax { get; } = new();

    /// <summary>The first of Email1..3 that holds an address (Email1 when none does).</summary>
    public MapiContactElectronicAddress DefaultEmailAddress =>
        new[] { Email1, Email2, Email3 }.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.EmailAddress)) ?? Email1;
}

public class MapiContactTelephonePropertySet
{
    public string? BusinessTelephoneNumber { get; set; }
    public string? HomeTelephoneNumber { get; set; }
    public string? MobileTelephoneNumber { get; set; }
    public string? PagerTelephoneNumber { get; set; }
    public string? PrimaryTelephoneNumber { get; set; }
}

public class MapiContactPhysicalAddress
{
    public string? Address { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? StateOrProvince { get; set; }
    public string? PostalCode { get; set; }
    public string? Country { get; set; }
    public string? CountryCode { get; set; }
}

public class MapiContactPhysicalAddressPropertySet
{
    public MapiContactPhysicalAddress HomeAddress { get; } = new();
    public MapiContactPhysicalAddress WorkAddress { get; } = new();
    public MapiContactPhysicalAddress OtherAddress { get; } = new();
}

public class MapiContactProfessionalPropertySet
{
    public string? CompanyName { get; set; }
    public string? DepartmentName { get; set; }
    public string? ManagerName { get; set; }
    public string? Profession { get; set; }
    public string? Title { get; set; }
}

public class MapiContactPersonalInfoPropertySet
{
    public string? BusinessHomePage { get; set; }
    public string? PersonalHomePage { get; set; }
    public MapiContactGender Gender { get; set; }
    public string? Hobbies { get; set; }
    public string? Location { get; set; }
    public string? Notes { get; set; }
    public string? SpouseName { get; set; }
}

public class MapiContactEventPropertySet
{
    public DateTime Birthday { get; set; }
    public DateTime WeddingAnniversary { get; set; }
}

public class MapiContactOtherPropertySet
{
    public string? UserField1 { get; set; }
    public string? UserField2 { get; set; }
    public string? UserField3 { get; set; }
}
