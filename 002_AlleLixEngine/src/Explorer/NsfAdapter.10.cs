/*
 * Finds a document in _db by trying the id as a note ID, then as a UNID, then again through
 * reflection, and returns the first non-null result or null.
 */
using System;

namespace AlleLix.Engine.Explorer
{
    public sealed partial class NsfAdapter : ISourceAdapter, IDisposable
    {
        private object? TryGetDocumentOnce(string id)
        {
            dynamic? doc = null;
            // Exceptions count as not found, so the next attempt still runs.
            try { doc = _db.GetDocumentByID(id); if (doc != null) return doc; } catch { doc = null; }
            if (id.Length == 32)
            {
                // Tries the original casing first, then upper and lower case.
                foreach (string variant in new[] { id, id.ToUpperInvariant(), id.ToLowerInvariant() })
                {
                    try { doc = _db.GetDocumentByUNID(variant); if (doc != null) return doc; } catch { doc = null; }
                }
            }
            else
            {
                try { doc = _db.GetDocumentByUNID(id); if (doc != null) return doc; } catch { doc = null; }
            }
            // Repeats the lookups through reflection by method name.
            try { doc = _db.GetType().InvokeMember("GetDocumentByID", System.Reflection.BindingFlags.InvokeMethod, null, _db, new object[] { id }); if (doc != null) return doc; } catch { doc = null; }
            if (id.Length == 32)
            {
                try { doc = _db.GetType().InvokeMember("GetDocumentByUNID", System.Reflection.BindingFlags.InvokeMethod, null, _db, new object[] { id.ToUpperInvariant() }); if (doc != null) return doc; } catch { doc = null; }
            }
            return null;
        }
    }
}
