// Stands in for Aspose.Email.Clients.Imap.ImapFolderInfo and ImapFolderInfoCollection: one folder
// of a listing, named by its full path with "/" between levels.
using MailKit;

namespace Aspose.Email.Clients.Imap;

public class ImapFolderInfo
{
    internal ImapFolderInfo(IMailFolder folder)
    {
        Name = folder.DirectorySeparator is '/' or '\0' ? folder.FullName : folder.FullName.Replace(folder.DirectorySeparator, '/');
        TotalMessageCount = folder.Count;
    }

    public string Name { get; }

    public int TotalMessageCount { get; }
}

public class ImapFolderInfoCollection : List<ImapFolderInfo>
{
}
