/*
 * Turns a UI folder selection into Domino view names and decides which documents a job exports.
 * BuildViewCatalog first gets view handles from CollectViews, which probes well-known names and
 * then walks db.Views. It copies their names into a ViewCatalog of id and display-name maps plus
 * ordered mail and user-folder lists, then releases every handle. ListStructureViews and
 * ResolveViewNames each build a fresh catalog on every call. ResolveViewNames falls back to
 * display-name matching and then to live GetView probes when catalog ids match nothing. A null
 * result means no view filter, while IncludeDocument applies the per-document filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using AlleLix.Engine.Contracts;
namespace AlleLix.Engine.Converters.Core
{
    /// <summary>
    /// Maps NSF selection UI folder ids to Domino view names. Export = selected views only;
    /// all documents = synthetic id "__ALL_DOCUMENTS__".
    /// </summary>
    public static class NsfSelection
    {
        /// <summary>
        /// The id is "nsf_" plus the first 12 uppercase hex characters of the SHA-256 of the UTF-8
        /// name. The same name always gives the same id, and catalog lookups compare ids
        /// case-insensitively.
        /// </summary>
        public static string MakeFolderId(string viewName) =>
            "nsf_" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(viewName)))[..12];
        /// <summary>
        /// Computes the output folder that should receive mail extracted from a given
        /// Notes/Domino view.
        /// Returns <c>{prefix}\&lt;cleaned view path&gt;</c> for named views (with
        /// <see cref="CleanViewDisplayName"/> applied to strip the
        /// <c>($Name)</c> wrapping), or <c>{prefix}\All Documents</c> when
        /// the view is empty/null/<c>"__ALL_DOCUMENTS__"</c>. Forward slashes → backslashes.
        /// </summary>
        public static string OutputRelativeFolder(string outputFolderPrefix, string viewName)
        {
            // Example: viewName "($Inbox)" cleans to "Inbox", so prefix "Export\" gives
            // "Export\Inbox". A null, blank or "__ALL_DOCUMENTS__" name gives "Export\All
            // Documents".
            string leaf = string.IsNullOrWhiteSpace(viewName) ||
                          viewName.Equals("__ALL_DOCUMENTS__", StringComparison.OrdinalIgnoreCase)
                ? "All Documents"
                : CleanViewDisplayName(viewName);
            // Normalise separators to '\', trim leading/trailing separators and join
            // with a single '\'.
            leaf = leaf.Replace('/', '\\').Trim('\\');
            // With no usable prefix, the result is the bare leaf, which can itself be empty.
            if (string.IsNullOrWhiteSpace(outputFolderPrefix)) return leaf;
            // Only surrounding whitespace and trailing separators are removed from the prefix;
            // forward slashes inside it are kept as they are.
            string prefix = outputFolderPrefix.Trim().TrimEnd('\\', '/');
            // The leaf is empty when the view name held only separators, e.g. "/" becomes "" after
            // the trim, so the prefix alone is returned.
            if (string.IsNullOrEmpty(leaf)) return prefix;
            return prefix + "\\" + leaf;
        }
        /// <summary>
        /// User-visible folder name — strips Domino's
        /// <c>($Name)</c> / <c>(Name)</c> system-view wrapper.
        /// </summary>
        public static string ToDisplayFolderName(string viewName) =>
            CleanViewDisplayName(viewName);
        /// <summary>
        /// Lists Notes structure views in UI order: top-level Mail first, then User Folders.
        /// </summary>
        public static List<string> ListStructureViews(object dbObj)
        {
            var catalog = BuildViewCatalog(dbObj);
            var list = new List<string>();
            // Case-insensitive de-duplication where the first occurrence wins. A name present in
            // both lists keeps its position among the mail views.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string viewName)
            {
                if (!seen.Add(viewName))
                {
                    return;
                }
                list.Add(viewName);
            }
            foreach (string name in catalog.MailViews)
            {
                Add(name);
            }
            foreach (string name in catalog.UserFolderViews)
            {
                Add(name);
            }
            if (list.Count == 0)
            {
                foreach (string name in catalog.ProbedMailViews)
                {
                    Add(name);
                }
            }
            return list;
        }
        /// <summary>
        /// Resolves UI selection to actual Domino view names. Returns null when export should run over all domino views.
        /// </summary>
        public static List<string> ResolveViewNames(object dbObj, JobOptions? options)
        {
            // A null result, per the summary, means the export runs over all views. It is returned
            // when there are no options or when SelectionFilter reports no selection.
            if (options is null || !SelectionFilter.HasSelection(options))
            {
                return null;
            }
            IReadOnlyCollection<string>? rawFolders = options.SelectedFolderIds;
            // Ids are trimmed, blanks are dropped and duplicates merge case-insensitively. A null
            // SelectedFolderIds yields a null set.
            HashSet<string>? ids = rawFolders?.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (ids is null || ids.Count == 0)
            {
                return null;
            }
            if (ids.Contains("root") || ids.Contains("all") || ids.Contains("*"))
            {
                // A root/all selection exports every view.
                return null;
            }
            ViewCatalog catalog = BuildViewCatalog(dbObj);
            var resolved = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void AddView(string viewName)
            {
                if (seen.Add(viewName))
                {
                    resolved.Add(viewName);
                }
            }
            // HashSet enumeration order is not guaranteed, so the order of the resolved views need
            // not follow the order of the selection.
            foreach (string id in ids)
            {
                // Example: "nsfdb:mail/nsf_0A1B2C3D4E5F" becomes "nsf_0A1B2C3D4E5F", which can
                // then match a hashed catalog id.
                string key = StripCatalogPrefix(id);
                // The "grp_mails" group expands to every catalogued mail view, including
                // "__ALL_DOCUMENTS__" when an All Documents view was found.
                if (key.Equals("grp_mails", StringComparison.OrdinalIgnoreCase))
                {
                    if (catalog.MailViews.Count > 0)
                    {
                        foreach (string name in catalog.MailViews)
                        {
                            AddView(name);
                        }
                        continue;
                    }
                    foreach (string name in catalog.ProbedMailViews)
                    {
                        AddView(name);
                    }
                    continue;
                }
                // The user-folder group expands to the non-default folders collected by
                // BuildViewCatalog.
                if (key.Equals("grp_userfolders", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string name in catalog.UserFolderViews)
                    {
                        AddView(name);
                    }
                    continue;
                }
                // Hashed ids come from both raw and cleaned view names, and the seeded All
                // Documents id maps to "__ALL_DOCUMENTS__".
                if (catalog.IdToView.TryGetValue(key, out string actual))
                {
                    AddView(actual);
                    continue;
                }
                // An id that is not a known hash is treated as a view name or path and matched
                // against display names.
                TryAddByDisplayKey(key, catalog, AddView);
            }
            // Name paths are consulted only when no folder id resolved to anything.
            if (resolved.Count == 0 && options.SelectedFolderNamePaths is { Count: > 0 })
            {
                foreach (string path in options.SelectedFolderNamePaths)
                {
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }
                    TryAddByDisplayKey(path.Trim(), catalog, AddView);
                }
            }
            // When catalog matching by path still finds nothing, each path's candidate names are
            // passed straight to GetView. This can reach views the catalog skipped, such as a name
            // in parentheses without '$'.
            if (resolved.Count == 0 && options.SelectedFolderNamePaths is { Count: > 0 })
            {
                foreach (string path in options.SelectedFolderNamePaths)
                {
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }
                    foreach (string candidate in ViewNameCandidates(path.Trim()))
                    {
                        if (TryGetViewName(dbObj, candidate, out string actual))
                        {
                            AddView(actual);
                        }
                    }
                }
            }
            // The last resort probes the raw ids as view names. Hashed "nsf_" ids and "grp_" group
            // keys are skipped because they are not real view names.
            if (resolved.Count == 0)
            {
                foreach (string id in ids)
                {
                    string key = StripCatalogPrefix(id);
                    if (key.StartsWith("nsf_", StringComparison.OrdinalIgnoreCase) ||
                        key.StartsWith("grp_", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    foreach (string candidate in ViewNameCandidates(key))
                    {
                        if (TryGetViewName(dbObj, candidate, out string actual))
                        {
                            AddView(actual);
                        }
                    }
                }
            }
            // The list may be empty, which unlike null means a selection existed but matched no
            // view.
            return resolved;
        }
        private static IEnumerable<string> ViewNameCandidates(string pathOrName)
        {
            // Normalise all path separators (Domino accepts '\' internally, callers may
            // pass '/' too) before splitting so "Parent\Sub" and "Parent/Sub" both
            // produce the same leaf name.
            string normalised = pathOrName.Replace('/', '\\').Trim('\\');
            // Example: "Parent/Sub" normalises to "Parent\Sub", so the leaf is "Sub" and the
            // candidates include "Sub" and "($Sub)".
            string leaf = normalised;
            int slash = normalised.LastIndexOf('\\');
            if (slash >= 0 && slash < normalised.Length - 1)
            {
                leaf = normalised[(slash + 1)..];
            }
            // Input made only of separators normalises to an empty string, so nothing is yielded.
            if (string.IsNullOrWhiteSpace(leaf))
            {
                yield break;
            }
            yield return leaf;
            // Domino system views are stored with a ($...) wrapping; the UI label
            // may have been sanitised, so probe the wrapped form too.
            if (!leaf.StartsWith("($", StringComparison.Ordinal))
            {
                yield return "($" + leaf + ")";
            }
            if (!leaf.Equals("All Documents", StringComparison.OrdinalIgnoreCase))
            {
                yield return leaf;
            }
        }
        /// <summary>
        /// Looks up a view late-bound and reports the name Domino stores for it. A failed or null
        /// GetView gives false, and a blank stored name falls back to the requested name.
        /// </summary>
        private static bool TryGetViewName(object dbObj, string name, out string actualName)
        {
            actualName = null;
            try
            {
                dynamic db = dbObj;
                dynamic view = null;
                try
                {
                    view = db.GetView(name);
                }
                catch
                {
                    view = null;
                }
                if (view == null)
                {
                    return false;
                }
                try
                {
                    // The name is read before the finally block releases the handle, so only the
                    // string leaves this method.
                    actualName = (string)view.Name;
                    if (string.IsNullOrWhiteSpace(actualName))
                    {
                        actualName = name;
                    }
                    return true;
                }
                finally
                {
                    DominoCom.TryRelease(view);
                }
            }
            catch
            {
                // The outer catch also covers a failing Name read or release. In that case false
                // is returned, though actualName may already be set.
                return false;
            }
        }
        /// <summary>
        /// Tries the whole normalised path first, then only its last segment; at most one view is
        /// added. Example: "Projects/Alpha" tries "Projects\Alpha", then "Alpha".
        /// </summary>
        private static void TryAddByDisplayKey(string key, ViewCatalog catalog, Action<string> addView)
        {
            string normalised = key.Replace('/', '\\').Trim('\\');
            string leaf = normalised;
            int lastSlash = normalised.LastIndexOf('\\');
            if (lastSlash >= 0 && lastSlash < normalised.Length - 1)
            {
                leaf = normalised[(lastSlash + 1)..];
            }
            if (catalog.DisplayToView.TryGetValue(normalised, out string? viewName) ||
                catalog.DisplayToView.TryGetValue(leaf, out viewName))
            {
                addView(viewName);
            }
        }
        /// <summary>
        /// Blank ids come back unchanged. Only "nsfdb:" and "pstdb:" ids lose their prefix, cut at
        /// the first '/', so "pstdb:store/Inbox/Sub" becomes "Inbox/Sub". An id with no '/' after
        /// its prefix is returned whole.
        /// </summary>
        private static string StripCatalogPrefix(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return id;
            if (id.StartsWith("nsfdb:", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("pstdb:", StringComparison.OrdinalIgnoreCase))
            {
                // Strip "<kind>db:..." up to the first '/' down to the view path.
                int slash = id.IndexOf('/');
                if (slash > 0 && slash < id.Length - 1)
                {
                    return id[(slash + 1)..];
                }
            }
            return id;
        }
        /// <summary>
        /// IdToView maps hashed ids to stored view names, and DisplayToView maps cleaned and raw
        /// names to stored names. ProbedMailViews is filled alongside MailViews.
        /// </summary>
        private sealed class ViewCatalog
        {
            public Dictionary<string, string> IdToView { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> DisplayToView { get; } = new(StringComparer.OrdinalIgnoreCase);
            public List<string> MailViews { get; } = new();
            public List<string> UserFolderViews { get; } = new();
            public List<string> ProbedMailViews { get; } = new();
        }
        public static bool IncludeDocument(JobOptions? options, string? noteId, string? unid)
        {
            // With no item selection every document is included.
            if (options?.SelectedItemIds is not { Count: > 0 })
            {
                return true;
            }
            // The id set is rebuilt on each call, and items are matched case-insensitively without
            // trimming. A document is kept if either its note id or its UNID is listed.
            HashSet<string> ids = options.SelectedItemIds.Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (noteId is not null && ids.Contains(noteId))
            {
                return true;
            }
            if (unid is not null && ids.Contains(unid))
            {
                return true;
            }
            return false;
        }
        private static ViewCatalog BuildViewCatalog(object dbObj)
        {
            var catalog = new ViewCatalog();
            // All Documents is seeded first with the synthetic marker, so its id and display name
            // resolve even if the database has no such view.
            string allDocId = MakeFolderId("All Documents");
            catalog.IdToView[allDocId] = "__ALL_DOCUMENTS__";
            catalog.DisplayToView["All Documents"] = "__ALL_DOCUMENTS__";
            var views = CollectViews(dbObj);
            foreach (dynamic view in views)
            {
                string name = null;
                try
                {
                    name = (string)view.Name;
                }
                catch
                {
                    name = null;
                }
                // Blank names are dropped, as are parenthesised names unless they start with "($"
                // or are listed system mail views. Example: "(Rules)" is skipped while "($Inbox)"
                // is kept.
                if (string.IsNullOrWhiteSpace(name) || (name.StartsWith("(", StringComparison.Ordinal) && !name.StartsWith("($", StringComparison.Ordinal) && !SystemMailViews.Contains(name)))
                {
                    continue;
                }
                bool isFolder = TryBool(view, "IsFolder");
                bool isDefault = TryBool(view, "IsDefault") || TryBool(view, "IsDefaultView");
                bool isCalendar = TryBool(view, "IsCalendar");
                // Contact views are recognised only by a name containing "contact" or "people".
                bool isContact = name.Contains("contact", StringComparison.OrdinalIgnoreCase) || name.Contains("people", StringComparison.OrdinalIgnoreCase);
                string displayName = CleanViewDisplayName(name);
                // The raw-name id always overwrites, while the cleaned-name id and display entries
                // keep their first owner. Since "($Inbox)" is collected before "Inbox", the id of
                // "Inbox" ends up mapped to "Inbox" while display name "Inbox" stays mapped to
                // "($Inbox)".
                string id = MakeFolderId(name);
                catalog.IdToView[id] = name;
                string displayId = MakeFolderId(displayName);
                if (!catalog.IdToView.ContainsKey(displayId))
                {
                    catalog.IdToView[displayId] = name;
                }
                if (!catalog.DisplayToView.ContainsKey(displayName))
                {
                    catalog.DisplayToView[displayName] = name;
                }
                if (!catalog.DisplayToView.ContainsKey(name))
                {
                    catalog.DisplayToView[name] = name;
                }
                // Listed system views and the plain Inbox, Drafts, Sent and All Documents names
                // count as mail views. An All Documents view is stored as "__ALL_DOCUMENTS__".
                if (SystemMailViews.Contains(name) || name.Equals("Inbox", StringComparison.OrdinalIgnoreCase) || name.Equals("Drafts", StringComparison.OrdinalIgnoreCase) || name.Equals("Sent", StringComparison.OrdinalIgnoreCase) || name.Equals("All Documents", StringComparison.OrdinalIgnoreCase))
                {
                    string mailViewName = name.Equals("All Documents", StringComparison.OrdinalIgnoreCase) ? "__ALL_DOCUMENTS__" : name;
                    catalog.MailViews.Add(mailViewName);
                    catalog.ProbedMailViews.Add(mailViewName);
                    continue;
                }
                // Folders that are not default views are user folders.
                if (isFolder && !isDefault)
                {
                    catalog.UserFolderViews.Add(name);
                    continue;
                }
                // Calendar and contact views join the mail list, as do default folders, since
                // non-default folders were handled above. Other views stay out of both lists but
                // remain in the lookup maps.
                if ((isCalendar || isContact) || isFolder)
                {
                    catalog.MailViews.Add(name);
                }
            }
            // The catalog keeps only names, so every collected view handle is released.
            foreach (var view in views)
            {
                DominoCom.TryRelease(view);
            }
            return catalog;
        }
        /// <summary>
        /// Collects view handles that the caller must release. Well-known names are probed first,
        /// then db.Views is enumerated, with case-insensitive de-duplication by name.
        /// </summary>
        private static List<object> CollectViews(dynamic db)
        {
            var list = new List<object>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void TryAdd(string name)
            {
                // Probed names are de-duplicated by the requested name, not by the name the
                // returned view reports.
                if (!seen.Add(name))
                {
                    return;
                }
                try
                {
                    dynamic view = db.GetView(name);
                    if (view != null)
                    {
                        list.Add(view);
                    }
                }
                catch
                {
                }
            }
            foreach (string name in CommonViewNamesToProbe)
            {
                TryAdd(name);
            }
            try
            {
                dynamic views = db.Views;
                if (views != null)
                {
                    // If Count cannot be read, the count stays 0 and enumeration is skipped.
                    int count = 0;
                    try
                    {
                        count = (int)views.Count;
                    }
                    catch
                    {
                        count = 0;
                    }
                    // GetNth is called with indexes starting at 1, from 1 up to Count.
                    for (int i = 1; i <= count; i++)
                    {
                        try
                        {
                            dynamic view = views.GetNth(i);
                            string name = null;
                            try
                            {
                                name = (string)view.Name;
                            }
                            catch
                            {
                                name = null;
                            }
                            if (!string.IsNullOrWhiteSpace(name) && seen.Add(name))
                            {
                                list.Add(view);
                            }
                            else
                            {
                                // Unnamed and already-seen views are released at once, because
                                // they do not enter the returned list.
                                DominoCom.TryRelease(view);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            return list;
        }
        // Well-known view names probed by name before enumerating db.Views.
        private static readonly string[] CommonViewNamesToProbe = new[]
        {
            "($Inbox)",
            "($Drafts)",
            "($Sent)",
            "($All)",
            "($Trash)",
            "($JunkMail)",
            "($Follow-Up)",
            "($Calendar)",
            "($Meetings)",
            "($Contacts)",
            "($ToDo)",
            "($Alarms)",
            "($Journal)",
            "($EML)",
            "Inbox",
            "Drafts",
            "Sent",
            "Calendar",
            "Contacts",
            "All Documents",
        };
        /// <summary>
        /// All these names start with "($". BuildViewCatalog uses the set to classify them as mail
        /// views.
        /// </summary>
        private static readonly HashSet<string> SystemMailViews = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "($Inbox)",
            "($Drafts)",
            "($Sent)",
            "($All)",
            "($Trash)",
            "($JunkMail)",
            "($Follow-Up)",
            "($EML)",
            "($Journal)",
            "($Alarms)",
        };
        /// <summary>
        /// Strips Domino's system-view <c>($Name)</c> / <c>(Name)</c> wrapping off the view's
        /// stored name. Falls back to the original name when nothing would remain.
        /// </summary>
        private static string CleanViewDisplayName(string vName)
        {
            // Examples: "($Inbox)" becomes "Inbox" and "(Rules)" becomes "Rules". For "()" or
            // "($)" nothing would remain, so the original untrimmed name is returned.
            string name = vName.Trim();
            if (name.StartsWith("($", StringComparison.Ordinal) && name.EndsWith(')'))
            {
                name = name[2..^1];
            }
            else if (name.StartsWith('(') && name.EndsWith(')'))
            {
                name = name[1..^1];
            }
            return !string.IsNullOrWhiteSpace(name) ? name : vName;
        }
        private static bool TryBool(object view, string prop)
        {
            try
            {
                // Reads the property late-bound through reflection, so the same call works for any
                // view object exposing the property.
                object value = view.GetType().InvokeMember(prop, BindingFlags.GetProperty, null, view, null);
                // Only a true boolean counts; a non-boolean value, a missing property or any
                // exception all read as false.
                return value is bool b && b;
            }
            catch
            {
                return false;
            }
        }
    }
}
