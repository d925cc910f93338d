/*
 * Counts messages or folders in a PST/OST store by walking its folder tree recursively. The path
 * overloads open the store through PersonalStorageOpener and release it, temporary copy included,
 * with DisposeOwned in a finally; the overloads taking a storage leave its lifetime to the caller.
 */
using System.IO;
using System.Threading;
using Aspose.Email.Storage.Pst;

namespace AlleLix.Engine.Converters.Core;

public static class PstEstimateHelper
{
    /// <summary>
    /// A missing file returns 0 without opening anything; open failures, including password errors,
    /// propagate from OpenRead.
    /// </summary>
    public static int CountMessages(string pstPath, CancellationToken ct = default, string? password = null)
    {
        if (!File.Exists(pstPath))
        {
            return 0;
        }

        var pst = PersonalStorageOpener.OpenRead(pstPath, password);
        try
        {
            return CountFolderRecursive(pst.RootFolder, ct);
        }
        finally
        {
            PersonalStorageOpener.DisposeOwned(pst);
        }
    }

    public static int CountFolders(string pstPath, CancellationToken ct = default, string? password = null)
    {
        if (!File.Exists(pstPath))
        {
            return 0;
        }

        var pst = PersonalStorageOpener.OpenRead(pstPath, password);
        try
        {
            return CountFoldersRecursive(pst.RootFolder, ct);
        }
        finally
        {
            PersonalStorageOpener.DisposeOwned(pst);
        }
    }

    public static int CountFolders(PersonalStorage pst, CancellationToken ct = default)
    {
        return CountFoldersRecursive(pst.RootFolder, ct);
    }

    public static int CountMessages(PersonalStorage pst, CancellationToken ct = default)
    {
        return CountFolderRecursive(pst.RootFolder, ct);
    }

    /// <summary>
    /// Adds each folder's ContentCount to its subfolders' totals. A folder whose count cannot be
    /// read adds 0, one whose subfolders cannot be listed counts as a leaf, and errors raised while
    /// iterating subs are not caught. Cancellation is checked once per folder.
    /// </summary>
    private static int CountFolderRecursive(FolderInfo folder, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var count = 0;
        try
        {
            count = folder.ContentCount;
        }
        catch
        {
            count = 0;
        }

        FolderInfoCollection? subs = null;
        try
        {
            subs = folder.GetSubFolders();
        }
        catch
        {
            subs = null;
        }

        if (subs == null)
        {
            return count;
        }

        foreach (var sub in subs)
        {
            count += CountFolderRecursive(sub, ct);
        }

        return count;
    }

    private static int CountFoldersRecursive(FolderInfo folder, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Starts at 1 so each folder, root included, counts itself: a root with two subfolders
        // each holding one child gives 1 + 2 + 2 = 5.
        int total = 1;
        FolderInfoCollection? subs = null;
        try
        {
            subs = folder.GetSubFolders();
        }
        catch
        {
            subs = null;
        }

        if (subs == null)
        {
            return total;
        }

        foreach (var sub in subs)
        {
            total += CountFoldersRecursive(sub, ct);
        }

        return total;
    }
}
