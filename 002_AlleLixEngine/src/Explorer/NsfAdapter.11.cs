/*
 * Helper members for the Notes adapter: a list of view names to probe and the subset treated as
 * mail system views, plus routines that count documents with a fallback, reword COM errors, bound
 * the detail cache, derive stable folder ids and display names from view names, read boolean view
 * properties defensively, and count folder tree nodes. They share the class's _db handle and
 * _detailCache dictionary.
 */
using System.Text;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

/// <summary>
/// Reads Lotus Notes NSF databases via DominoCOM. No file conversion — direct data access.
/// </summary>
public sealed partial class NsfAdapter : ISourceAdapter, IDisposable
{
    // Common view names to probe
    private static readonly string[] CommonViewNamesToProbe =
    [
        "($Inbox)", "($Drafts)", "($Sent)", "($All)", "($Trash)", "($JunkMail)",
        "($Follow-Up)", "($Calendar)", "($Meetings)", "($Contacts)",
        "($ToDo)", "($Alarms)", "($Journal)", "($EML)",
        "Inbox", "Drafts", "Sent", "Calendar", "Contacts", "All Documents"
    ];

    // Known mail-only system views
    private static readonly HashSet<string> SystemMailViews = new(StringComparer.OrdinalIgnoreCase)
    {
        "($Inbox)", "($Drafts)", "($Sent)", "($All)", "($Trash)",
        "($JunkMail)", "($Follow-Up)", "($EML)", "($Journal)", "($Alarms)"
    };

    /// <summary>
    /// Each COM collection is released in finally even when Count throws. If AllDocuments fails,
    /// the search collection is tried instead. A null search result or any second failure returns
    /// 0, so 0 can mean either empty or unreadable.
    /// </summary>
    private int TryCountAllDocuments()
    {
        try
        {
            var docs = ((dynamic)_db!).AllDocuments;
            try { return (int)docs.Count; }
            finally { DominoCom.TryRelease(docs); }
        }
        catch
        {
            // Fallback: try SearchAllDocuments, release after count
            try
            {
                var search = TrySearchAllDocumentsCollection();
                if (search == null) return 0;
                try { return (int)search.Count; }
                finally { DominoCom.TryRelease(search); }
            }
            catch { return 0; }
        }
    }

    private static string FormatComError(Exception ex)
    {
        // Any message containing "RPC" matches too, so it gets the fixed disconnect text even with
        // a different HResult; other errors pass through unchanged.
        if (ex.HResult == unchecked((int)0x800706BA) ||
            ex.Message.Contains("0x800706BA", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("RPC", StringComparison.OrdinalIgnoreCase))
            return "RPC 0x800706BA — Notes session disconnected";
        return ex.Message;
    }

    private void CacheDetail(string id, MailItemDetail detail)
    {
        // Capped at 2000 entries: a new id evicts whichever key enumeration yields first, while an
        // existing id is simply overwritten.
        if (_detailCache.Count >= 2000 && !_detailCache.ContainsKey(id))
        {
            var evict = _detailCache.Keys.FirstOrDefault();
            if (evict is not null) _detailCache.Remove(evict);
        }
        _detailCache[id] = detail;
    }

    /// <summary>
    /// Same name always gives the same id: "nsf_" plus the first 12 hex characters of the SHA-256
    /// hash, 16 characters in all.
    /// </summary>
    private static string MakeFolderId(string viewName)
        => "nsf_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(viewName))).Substring(0, 12);

    private static string CleanViewDisplayName(string vName)
    {
        // "($Inbox)" and "(Inbox)" both become "Inbox"; "()" trims to empty, so the original vName
        // is returned.
        var name = vName.Trim();
        // Strip outer parentheses such as ($Inbox) or (Inbox)
        if (name.StartsWith("($", StringComparison.Ordinal) && name.EndsWith(')'))
            name = name[2..^1];
        else if (name.StartsWith('(') && name.EndsWith(')')) name = name[1..^1];
        return string.IsNullOrWhiteSpace(name) ? vName : name;
    }

    private static bool TryBool(dynamic view, string prop)
    {
        try
        {
            // Non-bool results count as false. If reflection throws, only three property names are
            // read directly, with "IsDefault" mapped to IsDefaultView.
            var result = view.GetType().InvokeMember(prop,
                System.Reflection.BindingFlags.GetProperty, null, view, null);
            return result is bool b && b;
        }
        catch
        {
            try { return prop switch { "IsCalendar" => (bool)view.IsCalendar, "IsFolder" => (bool)view.IsFolder, "IsDefault" or "IsDefaultView" => (bool)view.IsDefaultView, _ => false }; }
            catch { return false; }
        }
    }

    private static int CountFolders(FolderNode node)
    {
        if (node is null) return 0;
        // The node counts itself, so a root with two leaf children gives 3.
        var count = 1;
        foreach (var child in node.Children)
            count += CountFolders(child);
        return count;
    }
}
