using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Email.Clients.Imap;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Controls how source folders map onto one destination folder (cloud IMAP).
/// flat = everything goes into TargetImapFolder itself (e.g. allelix migration).
/// preserveUnder = keep source folder names under TargetImapFolder (e.g. allelix migration/Projects/Inbox).
/// </summary>
public static class CloudFolderMigrate
{
    /// <summary>
    /// A single selected folder id equal to this value, "all" or "entire" means every source folder
    /// is migrated.
    /// </summary>
    public const string AllFoldersSentinel = "*";

    /// <summary>
    /// Builds the destination folder path for one source folder, using CloudFolderMode when set and
    /// PreserveFolderStructure otherwise.
    /// </summary>
    public static string ResolveCloudDestPath(JobOptions options, string relativeFolder)
    {
        // Mode is compared without case or underscores, so "Preserve_Under" and "preserveunder"
        // pick the same branch.
        var mode = (options.CloudFolderMode ?? "")
            .Trim()
            .ToLowerInvariant()
            .Replace("_", "");

        // Empty = legacy PreserveFolderStructure flag
        if (string.IsNullOrEmpty(mode))
            mode = options.PreserveFolderStructure ? "preserveunder" : "flat";

        var target = string.IsNullOrWhiteSpace(options.TargetImapFolder)
            ? "allelix migration"
            : options.TargetImapFolder.Trim();
        // "." or "/" as the target means the mailbox root, so folders are placed at top level
        // instead of under a parent folder.
        if (target == "." || target == "/")
            target = "";

        var prefix = options.OutputFolderPrefix?.Trim().TrimEnd('\\', '/');
        var pathRelative = OutputNaming.PrefixedRelativeFolder(prefix, relativeFolder);
        var prefixSeg = string.IsNullOrWhiteSpace(prefix) ? null : prefix;

        // In flat mode the source folder name is dropped and only a non-empty prefix adds a level;
        // any unrecognised mode keeps source names when the legacy flag or a prefix is set.
        return mode switch
        {
            "flat" => CombineTargetPath(target, prefixSeg, preserve: !string.IsNullOrWhiteSpace(prefixSeg)),
            "preserve" or "preserveunder" or "under" => CombineTargetPath(target, pathRelative, preserve: true),
            _ => CombineTargetPath(target, pathRelative, preserve: options.PreserveFolderStructure || !string.IsNullOrWhiteSpace(prefix))
        };
    }

    /// <summary>
    /// Joins a base folder and a relative path with "/" separators; when preserve is false the
    /// relative path is ignored and an empty base (the mailbox root) means Inbox.
    /// </summary>
    public static string CombineTargetPath(string? baseFolder, string? relativeFolder, bool preserve)
    {
        var baseT = (baseFolder ?? "").Trim().Trim('/');
        if (!preserve)
            return string.IsNullOrEmpty(baseT) ? "Inbox" : baseT;

        var rel = (relativeFolder ?? "")
            .Replace('\\', '/')
            .Trim()
            .Trim('/');
        // An empty, "root" or "." relative folder stands for the source top level, which maps to
        // the base itself, or to Inbox when there is no base.
        if (string.IsNullOrEmpty(rel) || rel.Equals("root", StringComparison.OrdinalIgnoreCase)
            || rel.Equals(".", StringComparison.Ordinal))
        {
            return string.IsNullOrEmpty(baseT) ? "Inbox" : baseT;
        }

        if (string.IsNullOrEmpty(baseT) || baseT == ".")
            return rel;

        // A relative path that already starts with the base is returned as is, so "allelix
        // migration/Inbox" under base "allelix migration" is not doubled.
        if (rel.StartsWith(baseT + "/", StringComparison.OrdinalIgnoreCase) ||
            rel.Equals(baseT, StringComparison.OrdinalIgnoreCase))
            return rel;

        return baseT.TrimEnd('/') + "/" + rel;
    }

    /// <summary>
    /// Creates each level of the path in turn, because a child folder cannot be created before its
    /// parent on many IMAP servers.
    /// </summary>
    public static void EnsureImapFolder(ImapClient client, string? folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return;

        var parts = folderPath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return;

        var acc = "";
        foreach (var part in parts)
        {
            acc = string.IsNullOrEmpty(acc) ? part : $"{acc}/{part}";
            try
            {
                // A failure here is expected when the folder already exists, so it is swallowed
                // and the next level is still tried.
                client.CreateFolder(acc);
            }
            catch
            {
                /* exists or parent rules */
            }
        }

        try
        {
            client.SelectFolder(folderPath);
        }
        catch
        {
            try
            {
                // acc is the path rebuilt with "/" from trimmed parts, so it can differ from the
                // raw path when the input used backslashes or padding.
                client.SelectFolder(acc);
            }
            catch
            {
                /* UploadMessages may still create the mailbox */
            }
        }
    }

    /// <summary>
    /// Walks the folder tree from the root and returns each folder name once, ignoring case, in the
    /// order found.
    /// </summary>
    public static List<string> ListAllImapFolders(ImapClient client)
    {
        var rows = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddRow(ImapFolderInfo info)
        {
            var name = info.Name?.Trim();
            if (string.IsNullOrEmpty(name))
                return;
            // Gmail's All Mail holds copies of mail already in other labels, so listing it would
            // migrate the same messages twice.
            if (name.Equals("[Gmail]/All Mail", StringComparison.OrdinalIgnoreCase))
                return;
            if (!seen.Add(name))
                return;
            rows.Add(name);
        }

        void Walk(string? parent)
        {
            ImapFolderInfoCollection? list;
            try
            {
                // A listing error for one branch skips only that branch; the rest of the tree is
                // still walked.
                list = string.IsNullOrEmpty(parent)
                    ? client.ListFolders()
                    : client.ListFolders(parent, true);
            }
            catch
            {
                return;
            }

            if (list == null)
                return;

            foreach (ImapFolderInfo folder in list)
            {
                AddRow(folder);
                if (!string.IsNullOrWhiteSpace(folder.Name))
                    Walk(folder.Name);
            }
        }

        Walk(null);
        // With nothing listed, Inbox is returned so the caller always has at least one folder.
        if (rows.Count == 0)
            rows.Add("Inbox");
        return rows;
    }

    /// <summary>
    /// Explicit selected ids win over ImapFolder; an empty or "*" ImapFolder means all folders.
    /// </summary>
    public static List<string> ResolveImapMigrationFolders(ImapClient source, JobOptions options)
    {
        var ids = options.SelectedFolderIds
            ?.Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (ids is { Count: > 0 })
        {
            if (ids.Count == 1 && (ids[0] == AllFoldersSentinel
                || ids[0].Equals("all", StringComparison.OrdinalIgnoreCase)
                || ids[0].Equals("entire", StringComparison.OrdinalIgnoreCase)))
            {
                return ListAllImapFolders(source);
            }

            // The sentinel among several ids is dropped rather than expanding to all folders.
            return ids.Where(s => s != AllFoldersSentinel).ToList();
        }

        if (string.IsNullOrWhiteSpace(options.ImapFolder) || options.ImapFolder.Trim() == AllFoldersSentinel)
            return ListAllImapFolders(source);

        return new List<string> { options.ImapFolder.Trim() };
    }
}
