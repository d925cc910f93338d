// Stands in for Aspose.Email's PersonalStorage (Outlook PST/OST files). This is NOT Outlook's PST/OST format: no
// served package reads or writes that format, so a "PST" of this build is a plain container of its own: one SQLite
// database (Microsoft.Data.Sqlite) holding the folder tree and every item as the .msg bytes MapiMessage.Save writes
// (read back by MapiMessage.Load). Outlook's own PST/OST files and any other file are refused on open.
using System.Security.Cryptography;
using System.Text;
using Aspose.Email.Mapi;
using Microsoft.Data.Sqlite;

namespace Aspose.Email.Storage.Pst;

/// <summary>Only one container format exists here; the version is accepted for the callers' signature.</summary>
public enum FileFormatVersion
{
    Unicode,
}

/// <summary>Well-known folders a store can create once and find again (the engine uses the contacts folder).</summary>
public enum StandardIpmFolder
{
    Contacts,
}

public sealed class MessageStore
{
    private readonly PersonalStorage _pst;

    internal MessageStore(PersonalStorage pst) => _pst = pst;

    /// <summary>A store is protected when its meta table carries a "password" row (SHA-256 hex of the UTF-8 text).</summary>
    public bool IsPasswordProtected => _pst.Meta("password") is not null;

    public bool IsPasswordValid(string password)
    {
        var hash = _pst.Meta("password");
        return hash is null || hash.Equals(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? ""))), StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class PersonalStorage : IDisposable
{
    private const string FormatMark = "AlleLix plain PST stand-in, v1";
    private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

    private const string Schema = """
        CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT);
        CREATE TABLE folders(id INTEGER PRIMARY KEY, parent INTEGER, entry_id TEXT UNIQUE NOT NULL, name TEXT NOT NULL,
            container_class TEXT NOT NULL, ipm INTEGER);
        CREATE TABLE items(id INTEGER PRIMARY KEY, folder INTEGER NOT NULL, entry_id TEXT UNIQUE NOT NULL, subject TEXT,
            display_to TEXT, sender TEXT, message_class TEXT, submit_ticks INTEGER, has_attachments INTEGER NOT NULL,
            size INTEGER NOT NULL, data BLOB NOT NULL);
        CREATE INDEX items_folder ON items(folder, id);
        """;

    internal const string InsertItemSql = """
        INSERT INTO items(folder, entry_id, subject, display_to, sender, message_class, submit_ticks, has_attachments, size, data)
        VALUES($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8, $p9)
        """;

    private readonly SqliteConnection _db;
    private readonly Stream? _ownedStream;
    private readonly string _path;

    private PersonalStorage(string path, SqliteOpenMode mode, Stream? ownedStream)
    {
        _path = path;
        _ownedStream = ownedStream;
        // No pooling: a disposed store must release its file at once (callers move, split and delete them).
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
        _db.Open();
        Store = new MessageStore(this);
    }

    public MessageStore Store { get; }

    public FolderInfo RootFolder => ReadFolders("parent IS NULL").FirstOrDefault()
        ?? throw new InvalidDataException("The PST container has no root folder.");

    /// <summary>Creates a new, empty container at path (an existing file there is replaced).</summary>
    public static PersonalStorage Create(string path, FileFormatVersion version)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        var pst = new PersonalStorage(path, SqliteOpenMode.ReadWriteCreate, null);
        pst.Exec(Schema);
        pst.Exec("INSERT INTO meta(key, value) VALUES($p0, $p1)", "format", FormatMark);
        pst.InsertFolder(null, NewEntryId(), "", "IPF.Note", null);
        return pst;
    }

    public static PersonalStorage FromFile(string path) => FromFile(path, false);

    /// <summary>Opens an existing container; readOnly opens it without write access (the opener's fallback).</summary>
    public static PersonalStorage FromFile(string path, bool readOnly)
    {
        using (var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            EnsureContainerHeader(probe, path);
        }

        return OpenChecked(path, readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, null);
    }

    /// <summary>Opens the container behind a file stream (read-only unless the stream can write); the storage owns the stream.</summary>
    public static PersonalStorage FromStream(Stream stream, bool readOnly)
    {
        // SQLite opens files by path, so only streams over a file can be read.
        if (stream is not FileStream fs)
        {
            throw new NotSupportedException("A PST container can only be opened from a file stream.");
        }

        fs.Position = 0;
        EnsureContainerHeader(fs, fs.Name);
        return OpenChecked(fs.Name, !fs.CanWrite ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, fs);
    }

    public FolderInfo? GetPredefinedFolder(StandardIpmFolder folder) =>
        ReadFolders("ipm = $p0", (int)folder).FirstOrDefault();

    public FolderInfo CreatePredefinedFolder(string name, StandardIpmFolder folder)
    {
        var id = InsertFolder(RootFolder.Id, NewEntryId(), name, "IPF.Contact", (int)folder);
        return ReadFolders("id = $p0", id).Single();
    }

    public MapiMessage ExtractMessage(MessageInfo info) => ExtractMessage(info.EntryIdString);

    public MapiMessage ExtractMessage(string entryId)
    {
        using var cmd = Command("SELECT data FROM items WHERE entry_id = $p0", entryId);
        if (cmd.ExecuteScalar() is not byte[] data)
        {
            throw new ArgumentException("No item with entry id " + entryId + " in this PST container.", nameof(entryId));
        }

        return MapiMessage.Load(new MemoryStream(data, writable: false));
    }

    /// <summary>
    /// Writes the items into new containers in folderPath (name_001.pst, name_002.pst, ...), starting a new part when
    /// the next item would take the current one past partSize bytes of item data. Each part repeats the folders
    /// (same names, classes and entry ids) that hold its items.
    /// </summary>
    public void SplitInto(long partSize, string folderPath)
    {
        Directory.CreateDirectory(folderPath);
        var baseName = Path.GetFileNameWithoutExtension(_path);
        var folders = new Dictionary<long, (long? Parent, string EntryId, string Name, string Class, int? Ipm)>();
        using (var cmd = Command("SELECT id, parent, entry_id, name, container_class, ipm FROM folders"))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                folders[r.GetInt64(0)] = (r.IsDBNull(1) ? null : r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4),
                    r.IsDBNull(5) ? null : r.GetInt32(5));
            }
        }

        var items = new List<(long Id, long Folder, long Size)>();
        using (var cmd = Command("SELECT id, folder, size FROM items ORDER BY folder, id"))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                items.Add((r.GetInt64(0), r.GetInt64(1), r.GetInt64(2)));
            }
        }

        PersonalStorage? part = null;
        var partFolders = new Dictionary<long, long>();
        long used = 0;
        var partNo = 0;
        try
        {
            foreach (var item in items)
            {
                if (part is not null && used > 0 && used + item.Size > partSize)
                {
                    part.Dispose();
                    part = null;
                }

                if (part is null)
                {
                    part = Create(Path.Combine(folderPath, $"{baseName}_{++partNo:000}.pst"), FileFormatVersion.Unicode);
                    partFolders.Clear();
                    used = 0;
                }

                var target = MapFolder(part, item.Folder, folders, partFolders);
                using (var cmd = Command("""
                    SELECT entry_id, subject, display_to, sender, message_class, submit_ticks, has_attachments, size, data
                    FROM items WHERE id = $p0
                    """, item.Id))
                using (var r = cmd.ExecuteReader())
                {
                    r.Read();
                    var row = new object?[10];
                    row[0] = target;
                    for (var i = 0; i < 9; i++)
                    {
                        row[i + 1] = r.IsDBNull(i) ? null : r.GetValue(i);
                    }

                    part.Exec(InsertItemSql, row);
                }

                used += item.Size;
            }
        }
        finally
        {
            part?.Dispose();
        }
    }

    public void Dispose()
    {
        _db.Dispose();
        _ownedStream?.Dispose();
    }

    internal string? Meta(string key)
    {
        using var cmd = Command("SELECT value FROM meta WHERE key = $p0", key);
        return cmd.ExecuteScalar() as string;
    }

    internal SqliteCommand Command(string sql, params object?[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < args.Length; i++)
        {
            cmd.Parameters.AddWithValue("$p" + i, args[i] ?? DBNull.Value);
        }

        return cmd;
    }

    internal void Exec(string sql, params object?[] args)
    {
        using var cmd = Command(sql, args);
        cmd.ExecuteNonQuery();
    }

    internal long InsertFolder(long? parent, string entryId, string name, string containerClass, int? ipm)
    {
        using var cmd = Command(
            "INSERT INTO folders(parent, entry_id, name, container_class, ipm) VALUES($p0, $p1, $p2, $p3, $p4) RETURNING id",
            parent, entryId, name, containerClass, ipm);
        return (long)cmd.ExecuteScalar()!;
    }

    internal List<FolderInfo> ReadFolders(string where, params object?[] args)
    {
        var list = new List<FolderInfo>();
        using var cmd = Command("SELECT id, entry_id, name, container_class FROM folders WHERE " + where + " ORDER BY id", args);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new FolderInfo(this, r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3)));
        }

        return list;
    }

    internal static string NewEntryId() => Guid.NewGuid().ToString("N").ToUpperInvariant();

    private static long MapFolder(PersonalStorage part, long sourceId,
        Dictionary<long, (long? Parent, string EntryId, string Name, string Class, int? Ipm)> folders, Dictionary<long, long> partFolders)
    {
        if (partFolders.TryGetValue(sourceId, out var mapped))
        {
            return mapped;
        }

        var f = folders[sourceId];
        // The source root maps onto the part's own root.
        mapped = f.Parent is null
            ? part.RootFolder.Id
            : part.InsertFolder(MapFolder(part, f.Parent.Value, folders, partFolders), f.EntryId, f.Name, f.Class, f.Ipm);
        partFolders[sourceId] = mapped;
        return mapped;
    }

    private static void EnsureContainerHeader(Stream stream, string path)
    {
        var head = new byte[16];
        var n = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        if (n == head.Length && head.AsSpan().SequenceEqual(SqliteHeader))
        {
            return;
        }

        var name = Path.GetFileName(path);
        if (n >= 4 && Encoding.ASCII.GetString(head, 0, 4) == "!BDN")
        {
            throw new InvalidDataException($"'{name}' is an Outlook PST/OST file; this build reads only its own PST container files.");
        }

        throw new InvalidDataException($"'{name}' is not a PST container file of this build.");
    }

    private static PersonalStorage OpenChecked(string path, SqliteOpenMode mode, Stream? ownedStream)
    {
        var pst = new PersonalStorage(path, mode, ownedStream);
        try
        {
            if (pst.Meta("format") == FormatMark)
            {
                return pst;
            }
        }
        catch (SqliteException)
        {
            // Another SQLite database (no meta table): refused below like any other foreign file.
        }

        pst._db.Dispose();
        throw new InvalidDataException($"'{Path.GetFileName(path)}' is not a PST container file of this build.");
    }
}
