// Stands in for Aspose.Email.Mapi's property types: a MAPI property (tag + typed value), the property
// bag of a message / recipient / attachment, the tags and named properties the callers ask for.
using System.Text;

namespace Aspose.Email.Mapi;

/// <summary>One MAPI property. Tag is (id &lt;&lt; 16) | type; Value is string, byte[], DateTime (UTC),
/// short/int/long/double/bool, string[] or byte[][]; types this code does not read stay raw bytes.</summary>
public class MapiProperty
{
    internal MapiProperty(long tag, object value)
    {
        Tag = tag;
        Value = value;
    }

    internal long Tag { get; }
    internal object Value { get; }
    internal ushort Type => (ushort)(Tag & 0xFFFF);

    public string GetString() => Value switch
    {
        string s => s,
        string[] list => string.Join("; ", list),
        byte[] b => Encoding.UTF8.GetString(b),
        _ => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) ?? ""
    };

    public DateTime GetDateTime() => Value is DateTime d ? d : default;
}

/// <summary>Properties keyed by tag; named properties (ids 0x8000 and up in a file) are kept apart,
/// keyed by property set and name, because their ids are only assigned when a file is written.</summary>
public class MapiPropertyCollection : Dictionary<long, MapiProperty>
{
    internal Dictionary<(Guid Set, int Lid, string? Name), MapiProperty> Named { get; } = new();

    internal MapiProperty? Find(PropertyDescriptor d)
    {
        if (d.IsNamed)
            return Named.TryGetValue(d.Key, out var n) ? n : null;
        return TryGetValue(d.Tag, out var p) ? p : null;
    }

    /// <summary>Sets a value; null, "" and empty lists remove it, so absent and empty read alike
    /// (empty binary data, such as a 0-byte attachment, is kept).</summary>
    internal void Set(PropertyDescriptor d, object? value)
    {
        var empty = value is null or string { Length: 0 } or string[] { Length: 0 } or byte[][] { Length: 0 };
        if (d.IsNamed)
        {
            if (empty) Named.Remove(d.Key);
            else Named[d.Key] = new MapiProperty(d.Type, value!);
            return;
        }
        if (empty) Remove(d.Tag);
        else this[d.Tag] = new MapiProperty(d.Tag, value!);
    }

    internal void Set(long tag, object? value) => Set(PropertyDescriptor.Of(tag), value);

    internal string? Str(PropertyDescriptor d) => Find(d)?.Value is string s ? s : null;
    internal string? Str(long tag) => Str(PropertyDescriptor.Of(tag));
    internal DateTime? Date(PropertyDescriptor d) => Find(d)?.Value is DateTime t && t != default ? t : null;
    internal DateTime? Date(long tag) => Date(PropertyDescriptor.Of(tag));
    internal byte[]? Bytes(long tag) => Find(PropertyDescriptor.Of(tag))?.Value as byte[];

    internal int? Int(PropertyDescriptor d) => Find(d)?.Value switch
    {
        int i => i,
        short s => s,
        bool b => b ? 1 : 0,
        _ => null
    };

    internal int? Int(long tag) => Int(PropertyDescriptor.Of(tag));
}

/// <summary>A property as callers name it: a plain tag, or a named property (set GUID plus a number
/// or a string name) with its type.</summary>
public class PropertyDescriptor
{
    private PropertyDescriptor(long tag, Guid set, int lid, string? name)
    {
        Tag = tag;
        Set = set;
        Lid = lid;
        Name = name;
    }

    internal long Tag { get; }
    internal Guid Set { get; }
    internal int Lid { get; }
    internal string? Name { get; }
    internal bool IsNamed => Set != Guid.Empty;
    internal ushort Type => (ushort)(Tag & 0xFFFF);
    internal (Guid, int, string?) Key => (Set, Name == null ? Lid : 0, Name);

    internal static PropertyDescriptor Of(long tag) => new(tag, Guid.Empty, 0, null);
    internal static PropertyDescriptor Named(Guid set, int lid, ushort type) => new(type, set, lid, null);
    internal static PropertyDescriptor Named(Guid set, string name, ushort type) => new(type, set, 0, name);

    internal static readonly Guid PsMapi = new("00020328-0000-0000-C000-000000000046");
    internal static readonly Guid PsPublicStrings = new("00020329-0000-0000-C000-000000000046");
    internal static readonly Guid PsetidCommon = new("00062008-0000-0000-C000-000000000046");
    internal static readonly Guid PsetidAddress = new("00062004-0000-0000-C000-000000000046");
    internal static readonly Guid PsetidAppointment = new("00062002-0000-0000-C000-000000000046");
}

/// <summary>Named properties of appointments (MS-OXOCAL / MS-OXPROPS).</summary>
public static class KnownPropertyList
{
    public static PropertyDescriptor AppointmentStartWhole { get; } = PropertyDescriptor.Named(PropertyDescriptor.PsetidAppointment, 0x820D, MapiPropertyTag.PT_SYSTIME);
    public static PropertyDescriptor AppointmentEndWhole { get; } = PropertyDescriptor.Named(PropertyDescriptor.PsetidAppointment, 0x820E, MapiPropertyTag.PT_SYSTIME);
    public static PropertyDescriptor Location { get; } = PropertyDescriptor.Named(PropertyDescriptor.PsetidAppointment, 0x8208, MapiPropertyTag.PT_UNICODE);
    public static PropertyDescriptor CommonStart { get; } = PropertyDescriptor.Named(PropertyDescriptor.PsetidCommon, 0x8516, MapiPropertyTag.PT_SYSTIME);
    public static PropertyDescriptor CommonEnd { get; } = PropertyDescriptor.Named(PropertyDescriptor.PsetidCommon, 0x8517, MapiPropertyTag.PT_SYSTIME);
}

/// <summary>Property tags (MS-OXPROPS): the public ones the callers use, the internal ones this stand-in uses.</summary>
public static class MapiPropertyTag
{
    internal const ushort PT_SHORT = 0x0002, PT_LONG = 0x0003, PT_FLOAT = 0x0004, PT_DOUBLE = 0x0005,
        PT_CURRENCY = 0x0006, PT_APPTIME = 0x0007, PT_ERROR = 0x000A, PT_BOOLEAN = 0x000B, PT_OBJECT = 0x000D,
        PT_I8 = 0x0014, PT_STRING8 = 0x001E, PT_UNICODE = 0x001F, PT_SYSTIME = 0x0040,
        PT_MV_STRING8 = 0x101E, PT_MV_UNICODE = 0x101F, PT_MV_BINARY = 0x1102;

    public const long PR_ATTACH_CONTENT_ID = 0x3712001F;
    public const long PR_LOCATION = 0x3A0D001F;
    public const long PR_START_DATE = 0x00600040;
    public const long PR_END_DATE = 0x00610040;

    internal const long PR_MESSAGE_CLASS = 0x001A001F, PR_SUBJECT = 0x0037001F, PR_SENSITIVITY = 0x00360003,
        PR_CLIENT_SUBMIT_TIME = 0x00390040, PR_SENT_REPRESENTING_NAME = 0x0042001F,
        PR_SENT_REPRESENTING_EMAIL = 0x0065001F, PR_SENT_REPRESENTING_ADDRTYPE = 0x0064001F,
        PR_TRANSPORT_MESSAGE_HEADERS = 0x007D001F, PR_SENDER_NAME = 0x0C1A001F, PR_SENDER_EMAIL = 0x0C1F001F,
        PR_SENDER_ADDRTYPE = 0x0C1E001F, PR_RECIPIENT_TYPE = 0x0C150003, PR_DISPLAY_BCC = 0x0E02001F,
        PR_DISPLAY_CC = 0x0E03001F, PR_DISPLAY_TO = 0x0E04001F, PR_MESSAGE_DELIVERY_TIME = 0x0E060040,
        PR_MESSAGE_FLAGS = 0x0E070003, PR_BODY = 0x1000001F, PR_RTF_COMPRESSED = 0x10090102, PR_HTML = 0x10130102,
        PR_BODY_HTML = 0x1013001F, PR_INTERNET_MESSAGE_ID = 0x1035001F, PR_DISPLAY_NAME = 0x3001001F,
        PR_ADDRTYPE = 0x3002001F, PR_EMAIL_ADDRESS = 0x3003001F, PR_STORE_SUPPORT_MASK = 0x340D0003, PR_ROWID = 0x30000003,
        PR_OBJECT_TYPE = 0x0FFE0003, PR_DISPLAY_TYPE = 0x39000003, PR_SMTP_ADDRESS = 0x39FE001F,
        PR_ATTACH_DATA_BIN = 0x37010102, PR_ATTACH_DATA_OBJ = 0x3701000D, PR_ATTACH_FILENAME = 0x3704001F,
        PR_ATTACH_METHOD = 0x37050003, PR_ATTACH_LONG_FILENAME = 0x3707001F, PR_RENDERING_POSITION = 0x370B0003,
        PR_ATTACH_MIME_TAG = 0x370E001F, PR_ATTACHMENT_HIDDEN = 0x7FFE000B, PR_ATTACH_NUM = 0x0E210003,
        PR_INTERNET_CPID = 0x3FDE0003, PR_MESSAGE_CODEPAGE = 0x3FFD0003, PR_SENDER_SMTP_ADDRESS = 0x5D01001F,
        PR_SENT_REPRESENTING_SMTP_ADDRESS = 0x5D02001F;
}
