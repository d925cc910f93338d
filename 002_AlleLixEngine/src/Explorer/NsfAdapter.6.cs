/*
 * Builds one page of mail summaries from an open Notes database, either by walking a named view
 * or, for a reserved view name, by trying several enumeration modes in turn. The view walk turns
 * each document into a summary and filters it in C#. It keeps only the requested window and
 * releases each COM document before moving on. The total is the number of matching entries seen,
 * raised to the view's own entry count when no filter is set.
 */
using System;
using System.Collections.Generic;
using AlleLix.Engine.Converters.Core;
using AlleLix.Engine.Explorer;
using static AlleLix.Engine.Converters.Core.DominoCom;

namespace AlleLix.Engine.Explorer;

public sealed partial class NsfAdapter : ISourceAdapter, IDisposable
{
    /// <summary>Enumerates one Notes view and filters in C#.</summary>
    private ItemPage ListFromView(string viewName, string folderId, int offset, int limit, string? query, bool? hasAttachment, string? kind = null)
    {
        // This reserved name is not a real view, so it is sent to the all-documents path.
        if (viewName == "__ALL_DOCUMENTS__")
            return ListFromAllDocuments(folderId, offset, limit, query, hasAttachment, kind);

        dynamic? view = null;
        try { view = _db!.GetView(viewName); }
        catch { view = null; }

        // A view that cannot be opened gives an empty page with zero total, not an error.
        if (view == null) return new ItemPage { Offset = offset, Limit = limit, Total = 0 };

        var items = new List<MailItemSummary>();
        var index = 0;

        // EntryCount is only a valid total when no filter is applied; otherwise walk the view (C# filters).
        var useRawEntryCount = string.IsNullOrWhiteSpace(query) && !hasAttachment.HasValue
            && string.IsNullOrWhiteSpace(kind);
        int? viewEntryCount = null;
        if (useRawEntryCount)
        {
            // If this read fails the total falls back to the number of entries walked.
            try { viewEntryCount = (int)view.EntryCount; }
            catch { viewEntryCount = null; }
        }

        dynamic? cur = null;
        try
        {
            try { cur = view.GetFirstDocument(); }
            catch { cur = null; }

            while (cur != null)
            {
                try
                {
                    var s = ToSummary(cur, folderId);
                    // Filter in C#, not via COM filters.
                    if (PassesFilters(s, query, hasAttachment, kind))
                    {
                        // Aliases are recorded for every matching entry, including those outside
                        // the requested window.
                        RememberAliases(s.Id, cur);
                        // With offset 20 and limit 10, matches at index 20 through 29 are kept.
                        if (index >= offset && items.Count < limit)
                        {
                            items.Add(s);
                            TryCachePreview(s.Id, cur);
                        }
                        index++;
                        // Stopping early is allowed only without filters, because EntryCount then
                        // supplies the total; with filters every entry must be counted.
                        if (useRawEntryCount && items.Count >= limit && index >= offset + limit)
                            break; // page full
                    }
                }
                catch { /* skip a bad entry */ }

                dynamic? next = null;
                // The next document is fetched before cur is released because GetNextDocument uses
                // cur as its position.
                try { next = view.GetNextDocument(cur); }
                catch { next = null; }
                TryRelease(cur);
                cur = next;
            }
        }
        finally
        {
            // Releases the document still held if the loop ended by break or exception.
            TryRelease(cur);
            TryRelease(view);
        }

        // After an early break index equals offset plus limit, so a view count of 500 replaces it
        // as the total.
        if (useRawEntryCount && viewEntryCount.HasValue && viewEntryCount.Value > index)
            index = viewEntryCount.Value;

        return new ItemPage { Items = items, Offset = offset, Limit = limit, Total = index };
    }

    /// <summary>Pages through all documents, trying each enumeration mode in turn.</summary>
    private ItemPage ListFromAllDocuments(string folderId, int offset, int limit, string? query, bool? hasAttachment, string? kind = null)
    {
        Exception? last = null;
        // The first mode that returns without throwing wins; each failure overwrites the saved
        // exception.
        foreach (var mode in new[] { "AllDocuments", "Search", "RawWalk" })
        {
            try { return EnumerateDocumentPage(folderId, offset, limit, query, hasAttachment, mode, kind); }
            catch (Exception ex) { last = ex; }
        }

        // Only the last mode's error is reported and attached as the inner exception.
        throw new InvalidOperationException("Notes COM failed listing documents (" + FormatComError(last) +
            "). Usually Notes UI was launched/closed or NOTESINI was missing. Restart AlleLix (do not close Notes mid-browse) " +
            "and reopen the NSF.", last);
    }
}
