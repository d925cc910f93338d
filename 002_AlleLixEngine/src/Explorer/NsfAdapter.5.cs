using System.Collections;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AlleLix.Engine.Explorer;

public sealed partial class NsfAdapter : ISourceAdapter, IDisposable
{
    /// <summary>
    /// Returns every non-null view object the open database exposes; an empty list when no database
    /// is open or nothing could be resolved.
    /// </summary>
    private List<object> CollectViews()
    {
        var list = new List<object>();
        dynamic Db = _db;
        if (Db == null) return list;


        try {
            dynamic viewsObj = Db.Views;
            if (viewsObj != null) {
                // Strings are IEnumerable too, so one is excluded here so it is never walked
                // character by character.
                if (viewsObj is IEnumerable enumerable and not string) {
                    foreach (object? view in enumerable) { if (view != null) list.Add(view); }
                } else {
                    try {
                        foreach (object view in (object[])viewsObj) { if (view != null) list.Add(view); }
                    } catch {
                        // ignore if dynamic doesn't support enumeration
                    }
                }
            }
        } catch {
            // some interop wrappers may not expose Views collection
        }

        // Fallback: try to resolve common view names directly (common in Lotus/Notes NSF)
        if (list.Count == 0) {
            // Only probed when enumeration yielded nothing, so resolved views are never listed
            // twice.
            foreach (string viewName in CommonViewNamesToProbe) {
                try {
                    dynamic? view = Db.GetView(viewName);
                    if (view != null) list.Add(view);
                } catch {
                    // ignore - COM interop may not support lookup by arbitrary name
                }
            }
        }

        return list;
    }
}
