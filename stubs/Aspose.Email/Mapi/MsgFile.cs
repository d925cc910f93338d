// Stands in for Aspose.Email's Outlook .msg reader and writer: the MS-OXMSG layout of a MAPI property
// bag in an OLE compound file, handed to OpenMcdf for the compound file itself.
using System.Buffers.Binary;
using System.Text;
using OpenMcdf;
using CfbStorage = OpenMcdf.Storage;
using static Aspose.Email.Mapi.MapiPropertyTag;

namespace Aspose.Email.Mapi;

internal static class MsgFile
{
    private const string PropsStream = "__properties_version1.0";
    private const string NameIdStorage = "__nameid_version1.0";
    private const string EmbeddedStorage = "__substg1.0_3701000D";

    static MsgFile() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    // ---- writing ----

    public static void Write(MapiMessage message, Stream stream)
    {
        using var root = RootStorage.Create(stream, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen);
        var names = new NameMap();
        WriteMessage(root, message, names, 32);
        names.Write(root.CreateStorage(NameIdStorage));
    }

    private static void WriteMessage(CfbStorage st, MapiMessage m, NameMap names, int headerSize)
    {
        // Top level header: 8 reserved, next recipient id, next attachment id, the two counts, and
        // 8 more reserved bytes that an embedded message leaves out.
        var header = new byte[headerSize];
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), m.Recipients.Count);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), m.Attachments.Count);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), m.Recipients.Count);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(20), m.Attachments.Count);
        WriteProps(st, m.Props, names, header, null);
        for (var i = 0; i < m.Recipients.Count; i++)
            WriteProps(st.CreateStorage($"__recip_version1.0_#{i:X8}"), m.Recipients[i], names, new byte[8], null);
        for (var i = 0; i < m.Attachments.Count; i++)
        {
            var att = m.Attachments[i];
            var ast = st.CreateStorage($"__attach_version1.0_#{i:X8}");
            WriteProps(ast, att.Properties, names, new byte[8], att.Embedded);
            if (att.Embedded != null)
                WriteMessage(ast.CreateStorage(EmbeddedStorage), att.Embedded, names, 24);
        }
    }

    private static void WriteProps(CfbStorage st, MapiPropertyCollection bag, NameMap names, byte[] header, MapiMessage? embedded)
    {
        using var table = new MemoryStream();
        table.Write(header);
        var all = bag.Select(p => (Tag: (uint)p.Key, p.Value))
            .Concat(bag.Named.Select(n => (Tag: ((uint)names.IdOf(n.Key) << 16) | n.Value.Type, n.Value)));
        foreach (var (tag, prop) in all)
            WriteProp(st, table, tag, prop.Value);
        // The embedded message itself is a storage; its entry only marks that it is there.
        if (embedded != null)
            table.Write(Entry((uint)PR_ATTACH_DATA_OBJ, 0xFFFFFFFF));
        Put(st, PropsStream, table.ToArray());
    }

    private static void WriteProp(CfbStorage st, MemoryStream table, uint tag, object value)
    {
        var type = (ushort)tag;
        var name = $"__substg1.0_{tag:X8}";
        var fixedValue = new byte[8];
        switch (value)
        {
            case string s:
                var text = Encoding.Unicode.GetBytes(s);
                Put(st, name, text);
                // The size counts the terminating null that the stream leaves out.
                table.Write(Entry(tag, (ulong)text.Length + 2));
                return;
            case string[] list:
                WriteMulti(st, table, tag, list.Select(x => Encoding.Unicode.GetBytes(x + "\0")).ToArray(), 4);
                return;
            case byte[][] blobs:
                WriteMulti(st, table, tag, blobs, 8);
                return;
            case byte[] raw when IsFixed(type):
                raw.AsSpan(0, Math.Min(8, raw.Length)).CopyTo(fixedValue);
                break;
            case byte[] raw:
                Put(st, name, raw);
                table.Write(Entry(tag, (ulong)raw.Length));
                return;
            case DateTime d:
                BinaryPrimitives.WriteInt64LittleEndian(fixedValue, d == default ? 0 : d.ToUniversalTime().ToFileTimeUtc());
                break;
            case bool b:
                fixedValue[0] = (byte)(b ? 1 : 0);
                break;
            case short v: BinaryPrimitives.WriteInt16LittleEndian(fixedValue, v); break;
            case int v: BinaryPrimitives.WriteInt32LittleEndian(fixedValue, v); break;
            case long v: BinaryPrimitives.WriteInt64LittleEndian(fixedValue, v); break;
            case float v: BinaryPrimitives.WriteSingleLittleEndian(fixedValue, v); break;
            case double v: BinaryPrimitives.WriteDoubleLittleEndian(fixedValue, v); break;
            default:
                return;
        }
        table.Write(Entry(tag, BinaryPrimitives.ReadUInt64LittleEndian(fixedValue)));
    }

    // Multi-valued strings and binaries: a stream of lengths (4 bytes each for strings, 8 for
    // binaries) and one stream per value, named with the value's index.
    private static void WriteMulti(CfbStorage st, MemoryStream table, uint tag, byte[][] values, int lengthSize)
    {
        var lengths = new byte[values.Length * lengthSize];
        for (var i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(lengths.AsSpan(i * lengthSize), values[i].Length);
            Put(st, $"__substg1.0_{tag:X8}-{i:X8}", values[i]);
        }
        Put(st, $"__substg1.0_{tag:X8}", lengths);
        table.Write(Entry(tag, (ulong)lengths.Length));
    }

    private static byte[] Entry(uint tag, ulong value)
    {
        var e = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(e, tag);
        BinaryPrimitives.WriteUInt32LittleEndian(e.AsSpan(4), 6); // readable | writable
        BinaryPrimitives.WriteUInt64LittleEndian(e.AsSpan(8), value);
        return e;
    }

    private static void Put(CfbStorage st, string name, byte[] data)
    {
        using var s = st.CreateStream(name);
        s.Write(data, 0, data.Length);
    }

    private static bool IsFixed(ushort type) => type is 0x0001 or PT_SHORT or PT_LONG or PT_FLOAT or PT_DOUBLE
        or PT_CURRENCY or PT_APPTIME or PT_ERROR or PT_BOOLEAN or PT_I8 or PT_SYSTIME;

    // ---- reading ----

    public static MapiMessage Read(Stream stream)
    {
        using var root = RootStorage.Open(stream, StorageModeFlags.LeaveOpen);
        var names = root.TryOpenStorage(NameIdStorage, out var nameStorage) ? ReadNames(nameStorage!) : new();
        return ReadMessage(root, names, 32, null);
    }

    private static MapiMessage ReadMessage(CfbStorage st, Dictionary<int, (Guid, int, string?)> names, int headerSize, Encoding? parentEncoding)
    {
        var m = new MapiMessage();
        var entries = Entries(Get(st, PropsStream), headerSize);
        // ANSI strings are in the message's code page (or its internet code page), else Windows-1252.
        var cp = entries.FirstOrDefault(e => e.Tag == PR_MESSAGE_CODEPAGE).Value;
        if (cp == 0) cp = entries.FirstOrDefault(e => e.Tag == PR_INTERNET_CPID).Value;
        Encoding enc;
        try { enc = cp != 0 ? Encoding.GetEncoding((int)cp) : parentEncoding ?? Encoding.GetEncoding(1252); }
        catch { enc = parentEncoding ?? Encoding.Latin1; }
        Fill(st, m.Props, entries, names, enc);

        foreach (var e in st.EnumerateEntries().Where(x => x.Type == EntryType.Storage).OrderBy(x => x.Name, StringComparer.Ordinal))
        {
            if (e.Name.StartsWith("__recip_version1.0_", StringComparison.Ordinal))
            {
                var r = new MapiPropertyCollection();
                var rs = st.OpenStorage(e.Name);
                Fill(rs, r, Entries(Get(rs, PropsStream), 8), names, enc);
                m.Recipients.Add(r);
            }
            else if (e.Name.StartsWith("__attach_version1.0_", StringComparison.Ordinal))
            {
                var att = new MapiAttachment();
                var ast = st.OpenStorage(e.Name);
                Fill(ast, att.Properties, Entries(Get(ast, PropsStream), 8), names, enc);
                // An attached Outlook item is a message storage of its own (other OLE objects are not).
                if (ast.TryOpenStorage(EmbeddedStorage, out var inner) && inner!.ContainsEntry(PropsStream))
                    att.Embedded = ReadMessage(inner, names, 24, enc);
                m.Attachments.Add(att);
            }
        }
        return m;
    }

    private static List<(uint Tag, ulong Value)> Entries(byte[] table, int headerSize)
    {
        var list = new List<(uint, ulong)>();
        for (var i = headerSize; i + 16 <= table.Length; i += 16)
            list.Add((BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i)), BinaryPrimitives.ReadUInt64LittleEndian(table.AsSpan(i + 8))));
        return list;
    }

    private static void Fill(CfbStorage st, MapiPropertyCollection bag, List<(uint Tag, ulong Value)> entries,
        Dictionary<int, (Guid, int, string?)> names, Encoding enc)
    {
        foreach (var (tag, raw) in entries)
        {
            var type = (ushort)tag;
            var id = (int)(tag >> 16);
            object? value;
            var name = $"__substg1.0_{tag:X8}";
            switch (type)
            {
                case PT_SHORT: value = (short)raw; break;
                case PT_LONG or PT_ERROR: value = (int)(uint)raw; break;
                case PT_BOOLEAN: value = (raw & 0xFF) != 0; break;
                case PT_I8 or PT_CURRENCY: value = (long)raw; break;
                case PT_DOUBLE or PT_APPTIME: value = BitConverter.Int64BitsToDouble((long)raw); break;
                case PT_FLOAT: value = BitConverter.Int32BitsToSingle((int)(uint)raw); break;
                case PT_SYSTIME: value = FromFileTime((long)raw); break;
                case PT_UNICODE: value = TrimNull(Encoding.Unicode.GetString(Get(st, name))); break;
                case PT_STRING8: value = TrimNull(enc.GetString(Get(st, name))); type = PT_UNICODE; break;
                case PT_MV_UNICODE: value = Multi(st, name, 4).Select(b => TrimNull(Encoding.Unicode.GetString(b))).ToArray(); break;
                case PT_MV_STRING8: value = Multi(st, name, 4).Select(b => TrimNull(enc.GetString(b))).ToArray(); type = PT_MV_UNICODE; break;
                case PT_MV_BINARY: value = Multi(st, name, 8); break;
                case PT_OBJECT: continue;
                default:
                    value = IsFixed(type) ? BitConverter.GetBytes(raw) : st.ContainsEntry(name) ? Get(st, name) : null;
                    break;
            }
            if (value == null)
                continue;
            if (id >= 0x8000)
            {
                // A named property whose name is not in the mapping cannot be told apart; it is dropped.
                if (names.TryGetValue(id, out var key))
                    bag.Named[key] = new MapiProperty(type, value);
                continue;
            }
            bag[((long)id << 16) | type] = new MapiProperty(((long)id << 16) | type, value);
        }
    }

    private static byte[][] Multi(CfbStorage st, string name, int lengthSize)
    {
        var lengths = Get(st, name);
        var values = new byte[lengths.Length / lengthSize][];
        for (var i = 0; i < values.Length; i++)
            values[i] = Get(st, $"{name}-{i:X8}");
        return values;
    }

    // Outlook writes 4501-01-01 for "no date"; both that and zero read as unset.
    private static DateTime FromFileTime(long ft)
    {
        if (ft <= 0 || ft >= 0x0CB34557A3DD4000) return default;
        try { return DateTime.FromFileTimeUtc(ft); }
        catch { return default; }
    }

    private static string TrimNull(string s) => s.TrimEnd('\0');

    private static byte[] Get(CfbStorage st, string name)
    {
        if (!st.TryOpenStream(name, out var s))
            return Array.Empty<byte>();
        using (s)
        {
            var data = new byte[s!.Length];
            s.ReadExactly(data);
            return data;
        }
    }

    // ---- named property mapping (MS-OXMSG 2.2.3) ----

    private static Dictionary<int, (Guid, int, string?)> ReadNames(CfbStorage st)
    {
        var guids = Get(st, "__substg1.0_00020102");
        var entries = Get(st, "__substg1.0_00030102");
        var strings = Get(st, "__substg1.0_00040102");
        var map = new Dictionary<int, (Guid, int, string?)>();
        for (var i = 0; i + 8 <= entries.Length; i += 8)
        {
            var nameOrOffset = BinaryPrimitives.ReadInt32LittleEndian(entries.AsSpan(i));
            var info = BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(i + 4));
            var guidIndex = (int)((info >> 1) & 0x7FFF);
            var set = guidIndex switch
            {
                1 => PropertyDescriptor.PsMapi,
                2 => PropertyDescriptor.PsPublicStrings,
                _ when (guidIndex - 3) * 16 + 16 <= guids.Length && guidIndex >= 3 => new Guid(guids.AsSpan((guidIndex - 3) * 16, 16)),
                _ => Guid.Empty
            };
            if (set == Guid.Empty)
                continue;
            string? name = null;
            if ((info & 1) == 1 && nameOrOffset >= 0 && nameOrOffset + 4 <= strings.Length)
            {
                var len = BinaryPrimitives.ReadInt32LittleEndian(strings.AsSpan(nameOrOffset));
                name = Encoding.Unicode.GetString(strings, nameOrOffset + 4, Math.Min(len, strings.Length - nameOrOffset - 4));
            }
            map[0x8000 + (int)(info >> 16)] = (set, name == null ? nameOrOffset : 0, name);
        }
        return map;
    }

    /// <summary>Gives each named property of the message tree an id (0x8000 + its index) as the file is written.</summary>
    private sealed class NameMap
    {
        private readonly List<(Guid Set, int Lid, string? Name)> _entries = new();

        public ushort IdOf((Guid, int, string?) key)
        {
            var i = _entries.IndexOf(key);
            if (i < 0)
            {
                _entries.Add(key);
                i = _entries.Count - 1;
            }
            return (ushort)(0x8000 + i);
        }

        public void Write(CfbStorage st)
        {
            var guids = new List<Guid>();
            using var entryStream = new MemoryStream();
            using var stringStream = new MemoryStream();
            var buckets = new SortedDictionary<int, MemoryStream>();
            for (var i = 0; i < _entries.Count; i++)
            {
                var (set, lid, name) = _entries[i];
                int guidIndex;
                if (set == PropertyDescriptor.PsMapi) guidIndex = 1;
                else if (set == PropertyDescriptor.PsPublicStrings) guidIndex = 2;
                else
                {
                    if (!guids.Contains(set)) guids.Add(set);
                    guidIndex = 3 + guids.IndexOf(set);
                }
                var kind = name == null ? 0u : 1u;
                var info = ((uint)i << 16) | ((uint)guidIndex << 1) | kind;
                uint idOrOffset, hashKey;
                if (name == null)
                {
                    idOrOffset = hashKey = (uint)lid;
                }
                else
                {
                    var bytes = Encoding.Unicode.GetBytes(name);
                    idOrOffset = (uint)stringStream.Length;
                    hashKey = Crc32(bytes);
                    stringStream.Write(BitConverter.GetBytes(bytes.Length));
                    stringStream.Write(bytes);
                    while (stringStream.Length % 4 != 0) stringStream.WriteByte(0);
                }
                entryStream.Write(BitConverter.GetBytes(idOrOffset));
                entryStream.Write(BitConverter.GetBytes(info));
                // Name-to-id lookup buckets: streams 0x1000 + (key XOR (guid index << 1 | kind)) mod 0x1F.
                var bucket = (int)((hashKey ^ (((uint)guidIndex << 1) | kind)) % 0x1F);
                if (!buckets.TryGetValue(bucket, out var b)) buckets[bucket] = b = new MemoryStream();
                b.Write(BitConverter.GetBytes(hashKey));
                b.Write(BitConverter.GetBytes(info));
            }
            Put(st, "__substg1.0_00020102", guids.SelectMany(g => g.ToByteArray()).ToArray());
            Put(st, "__substg1.0_00030102", entryStream.ToArray());
            Put(st, "__substg1.0_00040102", stringStream.ToArray());
            foreach (var (bucket, b) in buckets)
                Put(st, $"__substg1.0_{0x1000 + bucket:X4}0102", b.ToArray());
        }

        // CRC-32 as MS-OXMSG uses it for string names: reflected polynomial, initial value 0, no final inversion.
        private static uint Crc32(byte[] data)
        {
            uint crc = 0;
            foreach (var x in data)
            {
                crc ^= x;
                for (var k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return crc;
        }
    }
}
