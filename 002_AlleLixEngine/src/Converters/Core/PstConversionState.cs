namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Folder progress of one PST read: FolderTotal is counted once, and each folder entered moves
/// FolderIndex on, so progress events can say "folder 3 of 12".
/// </summary>
public sealed class PstConversionState
{
    public int FolderTotal { get; set; }
    public int FolderIndex { get; private set; }
    public string? FolderName { get; private set; }

    public void EnterFolder(string folderName)
    {
        FolderIndex++;
        FolderName = folderName;
    }
}
