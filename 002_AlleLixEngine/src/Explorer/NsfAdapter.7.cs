/*
 * Walks the opened database's documents one at a time and builds one page of mail summaries. The
 * mode picks the source: the AllDocuments collection, an @All search collection, or the database's
 * own first/next iteration. Each document passes a form check and then the caller's filters. Every
 * match counts toward Total and has its aliases remembered, but only those inside the offset/limit
 * window are returned and get a cached preview. Each COM handle is released once the next one has
 * been fetched.
 */
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

/// <summary>
/// Source adapter that exposes the contents of an opened Lotus Notes v6
/// .nsf file (via Domino COM legacy API) for browsing and selection before
/// the existing single-shot converter conversion flow runs.
/// </summary>
public sealed partial class NsfAdapter : ISourceAdapter, IDisposable
{
    private ItemPage EnumerateDocumentPage(string folderId, int offset, int limit, string? query, bool? hasAttachment, string mode, string? kind = null)
    {
        var all = new List<MailItemSummary>();
        var inspectedCount = 0;
        dynamic? iterator = null;
        dynamic? rawDoc = null;
        var useDatabaseIterator = false;

        try
        {
            if (mode == "AllDocuments")
            {
                iterator = _db.AllDocuments;
                try { rawDoc = iterator.GetFirstDocument(); }
                catch { rawDoc = null; }
            }
            else if (mode == "Search")
            {
                iterator = TrySearchAllDocumentsCollection();
                if (iterator == null)
                {
                    // An absent search collection fails the whole page rather than falling back to
                    // another mode.
                    throw new InvalidOperationException("Search(@All) returned no collection.");
                }
                try { rawDoc = iterator.GetFirstDocument(); }
                catch { rawDoc = null; }
            }
            else
            {
                useDatabaseIterator = true;
                try { rawDoc = _db.GetFirstDocument(); }
                catch { rawDoc = null; }
            }

            while (rawDoc != null)
            {
                var doc = rawDoc;
                try
                {
                    var formRaw = (DominoCom.ItemText(doc, "Form") ?? "").Trim().ToLowerInvariant();
                    var skip = false;
                    // An empty or missing Form counts as mail, so such documents are never skipped
                    // here.
                    if (!string.IsNullOrEmpty(formRaw) && formRaw is not ("memo" or "reply" or "reply with history" or "phone message" or "notice" or "return receipt" or "delivery report" or ""))
                    {
                        // Non-mail forms are only kept when they carry a subject.
                        skip = string.IsNullOrWhiteSpace(DominoCom.ItemText(doc, "Subject"));
                    }

                    if (!skip)
                    {
                        var summary = ToSummary(doc, folderId);
                        if (PassesFilters(summary, query, hasAttachment, kind))
                        {
                            RememberAliases(summary.Id, doc);
                            // With offset 20 and limit 10, matches 0–19 are only counted, matches
                            // 20–29 are returned, and later matches are still counted.
                            if (inspectedCount >= offset && all.Count < limit)
                            {
                                all.Add(summary);
                                TryCachePreview(summary.Id, doc);
                            }
                            inspectedCount++;
                        }
                    }
                }
                catch
                {
                }

                // The next document is fetched before the current one is released because the
                // iterator needs it as the position. A fetch error ends the loop early.
                dynamic? next;
                try { next = useDatabaseIterator ? _db.GetNextDocument(doc) : iterator!.GetNextDocument(doc); }
                catch { next = null; }
                DominoCom.TryRelease(doc);
                rawDoc = next;
            }
        }
        finally
        {
            // This handle is still held only if an exception escaped mid-loop. After a normal exit
            // it is null.
            DominoCom.TryRelease(rawDoc);
            DominoCom.TryRelease(iterator);
        }

        return new ItemPage { Items = all, Offset = offset, Limit = limit, Total = inspectedCount };
    }
}
