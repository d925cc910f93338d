// Stands in for Aspose.Email.Clients.Imap.ImapClient: an IMAP account, handed on to MailKit. Folder
// paths use "/" between levels whatever the server's own separator; message ids are UID strings.
using MailKit;
using MailKit.Security;

namespace Aspose.Email.Clients.Imap;

public class ImapClient : IDisposable
{
    private readonly MailKit.Net.Imap.ImapClient _client = new();
    private readonly string _host;
    private readonly int _port;
    private readonly string _user;
    private readonly string _password;
    private IMailFolder? _selected;

    public ImapClient(string host, int port, string username, string password, bool autoConnect)
    {
        _host = host;
        _port = port;
        _user = username;
        _password = password;
    }

    /// <summary>Read when the connection opens, so it may be set after construction.</summary>
    public SecurityOptions SecurityOptions { get; set; }

    /// <summary>Top-level folders of the personal namespace.</summary>
    public ImapFolderInfoCollection ListFolders() => List(Root());

    /// <summary>Direct children of <paramref name="parent"/>.</summary>
    public ImapFolderInfoCollection ListFolders(string parent, bool allFolders) => List(Folder(parent));

    public void SelectFolder(string folderPath)
    {
        var folder = Folder(folderPath);
        folder.Open(FolderAccess.ReadOnly);
        _selected = folder;
    }

    /// <summary>Every message of the selected folder, oldest first.</summary>
    public ImapMessageInfoCollection ListMessages()
    {
        var folder = Selected();
        var list = new ImapMessageInfoCollection();
        if (folder.Count == 0)
            return list;
        var items = MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Size | MessageSummaryItems.InternalDate;
        foreach (var summary in folder.Fetch(0, -1, items))
            list.Add(new ImapMessageInfo(summary));
        return list;
    }

    public MailMessage FetchMessage(string uniqueId)
    {
        var folder = Selected();
        if (!UniqueId.TryParse(uniqueId, out var uid))
            throw new ArgumentException($"Not an IMAP UID: '{uniqueId}'.", nameof(uniqueId));
        return MailMessage.FromMime(folder.GetMessage(uid));
    }

    public void AppendMessage(string folderPath, MailMessage message)
    {
        var mime = message.ToMime();
        // The message's own date becomes the INTERNALDATE, so the copy keeps its place in date order.
        var date = mime.Headers.Contains(MimeKit.HeaderId.Date) ? mime.Date : DateTimeOffset.Now;
        Folder(folderPath).Append(mime, MessageFlags.Seen, date);
    }

    /// <summary>Creates the last level of the path under its parent; fails if it exists or the parent is missing.</summary>
    public void CreateFolder(string folderPath)
    {
        var path = folderPath.Replace('\\', '/').Trim('/');
        var cut = path.LastIndexOf('/');
        var parent = cut < 0 ? Root() : Folder(path[..cut]);
        parent.Create(path[(cut + 1)..], true);
    }

    public void Dispose()
    {
        try
        {
            if (_client.IsConnected)
                _client.Disconnect(true);
        }
        catch
        {
            // the connection may already be gone; disposing is all that is left
        }
        _client.Dispose();
    }

    // Connects and logs in on first use; a wrong password surfaces as MailKit's AuthenticationException.
    private MailKit.Net.Imap.ImapClient Connected()
    {
        if (!_client.IsConnected)
        {
            var security = SecurityOptions == SecurityOptions.SSLImplicit ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None;
            _client.Connect(_host, _port, security);
        }
        if (!_client.IsAuthenticated)
            _client.Authenticate(_user, _password);
        return _client;
    }

    private IMailFolder Root()
    {
        var client = Connected();
        return client.GetFolder(client.PersonalNamespaces[0]);
    }

    private IMailFolder Folder(string folderPath)
    {
        var client = Connected();
        var path = folderPath.Replace('\\', '/').Trim('/');
        if (path.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
            return client.Inbox;
        var separator = client.PersonalNamespaces[0].DirectorySeparator;
        return client.GetFolder(separator == '/' ? path : path.Replace('/', separator));
    }

    private IMailFolder Selected()
        => _selected ?? throw new InvalidOperationException("No IMAP folder selected.");

    private static ImapFolderInfoCollection List(IMailFolder parent)
    {
        var list = new ImapFolderInfoCollection();
        foreach (var folder in parent.GetSubfolders(StatusItems.Count))
            list.Add(new ImapFolderInfo(folder));
        return list;
    }
}
