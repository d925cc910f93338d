// Stands in for Aspose.Email's PST folder (FolderInfo): one row of the plain SQLite container of PersonalStorage.cs
// (not Outlook's PST format). Items are stored as the .msg bytes MapiMessage.Save writes, with a few index columns.
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst;

public sealed class FolderInfoCollection : List<FolderInfo>
{
    internal FolderInfoCollection(IEnumerable<FolderInfo> folders) : base(folders)
    {
    }
}

public sealed class FolderInfo
{
    private readonly PersonalStorage _pst;

    internal FolderInfo(PersonalStorage pst, long id, string entryId, string displayName, string containerClass)
    {
        _pst = pst;
        Id = id;
        EntryIdString = entryId;
        DisplayName = displayName;
        ContainerClass = containerClass;
    }

    internal long Id { get; }

    public string DisplayName { get; }

    public string ContainerClass { get; }

    public string EntryIdString { get; }

    public int ContentCount
    {
        get
        {
            using var cmd = _pst.Command("SELECT COUNT(*) FROM items WHERE folder = $p0", Id);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    /// <summary>Subfolders in the order they were added (the engine's positional folder ids rely on a stable order).</summary>
    public FolderInfoCollection GetSubFolders() => new(_pst.ReadFolders("parent = $p0", Id));

    public FolderInfo? GetSubFolder(string name) =>
        _pst.ReadFolders("parent = $p0 AND name = $p1", Id, name).FirstOrDefault();

    /// <summary>Adds a subfolder with this folder's container class (mail folders stay IPF.Note).</summary>
    public FolderInfo AddSubFolder(string name)
    {
        var id = _pst.InsertFolder(Id, PersonalStorage.NewEntryId(), name, ContainerClass, null);
        return _pst.ReadFolders("id = $p0", id).Single();
    }

    public MessageInfoCollection GetContents() => GetContents(0, -1);

    /// <summary>The index always carries the same columns, so the flag changes nothing here: the whole folder is read.</summary>
    public MessageInfoCollection GetContents(bool fullRead) => GetContents();

    /// <summary>Items startIndex .. startIndex + count - 1 in the order they were added; a negative count reads to the end.</summary>
    public MessageInfoCollection GetContents(int startIndex, int count)
    {
        var list = new MessageInfoCollection();
        using var cmd = _pst.Command("""
            SELECT entry_id, subject, display_to, sender, message_class, submit_ticks, has_attachments, size
            FROM items WHERE folder = $p0 ORDER BY id LIMIT $p1 OFFSET $p2
            """, Id, count, Math.Max(0, startIndex));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new MessageInfo
            {
                EntryIdString = r.GetString(0),
                Subject = r.IsDBNull(1) ? null : r.GetString(1),
                DisplayTo = r.IsDBNull(2) ? null : r.GetString(2),
                SenderName = r.IsDBNull(3) ? null : r.GetString(3),
                MessageClass = r.IsDBNull(4) ? null : r.GetString(4),
                ClientSubmitTime = r.IsDBNull(5) ? default : new DateTime(r.GetInt64(5), DateTimeKind.Utc),
                HasAttachments = r.GetInt64(6) != 0,
                MessageSize = r.GetInt64(7),
            });
        }

        return list;
    }

    /// <summary>Stores the message as .msg bytes (written now, so the caller may dispose it); returns its entry id.</summary>
    public string AddMessage(MapiMessage message)
    {
        using var ms = new MemoryStream();
        message.Save(ms);
        var entryId = PersonalStorage.NewEntryId();
        var submit = message.ClientSubmitTime == default ? (long?)null : message.ClientSubmitTime.ToUniversalTime().Ticks;
        var sender = string.IsNullOrWhiteSpace(message.SenderName) ? message.SenderEmailAddress : message.SenderName;
        _pst.Exec(PersonalStorage.InsertItemSql, Id, entryId, message.Subject, message.DisplayTo, sender, message.MessageClass,
            submit, message.Attachments?.Count > 0 ? 1 : 0, ms.Length, ms.ToArray());
        return entryId;
    }
}
