// Stands in for Aspose.Email.Mapi.MapiDistributionList: an Outlook contact group (IPM.DistList) whose
// members are read from the one-off entry ids Outlook keeps for each of them (MS-OXOCNTC 2.2.2).
using System.Buffers.Binary;
using System.Text;
using static Aspose.Email.Mapi.MapiPropertyTag;

namespace Aspose.Email.Mapi;

public class MapiDistributionList : IMapiMessageItem
{
    public MapiDistributionListMemberCollection Members { get; } = new();

    private static readonly PropertyDescriptor OneOffMembers = PropertyDescriptor.Named(PropertyDescriptor.PsetidAddress, 0x8054, PT_MV_BINARY);
    private static readonly PropertyDescriptor MemberIds = PropertyDescriptor.Named(PropertyDescriptor.PsetidAddress, 0x8055, PT_MV_BINARY);
    private static readonly byte[] OneOffProvider = Convert.FromHexString("812B1FA4BEA310199D6E00DD010F5402");

    internal static MapiDistributionList FromMapi(MapiMessage m)
    {
        var list = new MapiDistributionList();
        // Members that are contacts in a store are wrapped entry ids with no address in them; the
        // one-off list beside them holds each member's name and address.
        var ids = m.Props.Find(OneOffMembers)?.Value as byte[][] ?? m.Props.Find(MemberIds)?.Value as byte[][] ?? [];
        foreach (var id in ids)
        {
            if (ReadOneOff(id) is { } member)
                list.Members.Add(member);
        }
        return list;
    }

    // One-off entry id (MS-OXCDATA 2.2.5.1): flags, provider uid, version, flags (0x8000 =
    // Unicode), then display name, address type and address, each ending in a null.
    private static MapiDistributionListMember? ReadOneOff(byte[] id)
    {
        if (id.Length < 24 || !id.AsSpan(4, 16).SequenceEqual(OneOffProvider))
            return null;
        var unicode = (BinaryPrimitives.ReadUInt16LittleEndian(id.AsSpan(22)) & 0x8000) != 0;
        var text = (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(id, 24, (id.Length - 24) & (unicode ? ~1 : ~0));
        var parts = text.Split('\0');
        return parts.Length < 3 ? null : new MapiDistributionListMember { DisplayName = parts[0], EmailAddress = parts[2] };
    }
}

public class MapiDistributionListMemberCollection : List<MapiDistributionListMember>
{
}

public class MapiDistributionListMember
{
    public string? DisplayName { get; internal set; }
    public string? EmailAddress { get; internal set; }
}
