/*
 * Lists mail items, loads message details and extracts attachments from a Notes database. Folder
 * discovery, database opening and document lookup all happen under the shared _gate lock.
 * ListItems chooses a view for the folder and hands off to view-based or whole-document listing,
 * and SearchItems makes the same call. GetItem returns a cached detail only if it holds real
 * content; otherwise it loads the document, builds the detail, caches it and records aliases.
 * GetAttachment extracts one attachment into a throwaway temp folder and reads it into memory. COM
 * handles are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

public sealed partial class NsfAdapter : ISourceAdapter, IDisposable
{
    public ItemPage ListItems(string folderId, int offset, int limit, string query, bool? hasAttachment = null, string? kind = null)
    {
        // A non-positive limit becomes 200 and a negative offset becomes 0, so (offset -5, limit
        // 0) becomes (0, 200).
        if (limit <= 0) limit = 200;
        if (offset < 0) offset = 0;
        lock (_gate)
        {
            EnsureFoldersDiscovered();
            EnsureDatabaseForFolder(folderId);

            string? viewName = null;
            // A blank folderId, "root" or "all" means no specific folder. A named folder missing
            // from the map leaves viewName null, which leads to the whole-document walk.
            if (!string.IsNullOrWhiteSpace(folderId) && !folderId.Equals("root", StringComparison.OrdinalIgnoreCase)
                && !folderId.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                _folderIdToViewName.TryGetValue(folderId, out viewName);
            }
            else
            {
                // Preference order is $All, then $Inbox, then whatever view comes first in the
                // map.
                viewName = _folderIdToViewName.Values.FirstOrDefault(v => v.Equals("($All)", StringComparison.OrdinalIgnoreCase))
                           ?? _folderIdToViewName.Values.FirstOrDefault(v => v.Equals("($Inbox)", StringComparison.OrdinalIgnoreCase))
                           ?? _folderIdToViewName.Values.FirstOrDefault();
            }

            if (string.IsNullOrWhiteSpace(viewName))
            {
                // No Inbox or $All view — fall back to walking all documents.
                return ListFromAllDocuments(folderId, offset, limit, query, hasAttachment, kind);
            }

            return ListFromView(viewName!, folderId, offset, limit, query, hasAttachment, kind);
        }
    }

    public ItemPage SearchItems(string folderId, int offset, int limit, string query, bool? hasAttachment = null, string? kind = null)
        => ListItems(folderId, offset, limit, query, hasAttachment, kind);

    public MailItemDetail? GetItem(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId)) return null;
        lock (_gate)
        {
            // A cached detail is returned only if IsUsablePreview accepts it, so cached error
            // placeholders and empty bodies get reloaded.
            if (_detailCache.TryGetValue(itemId, out MailItemDetail? hit) && IsUsablePreview(hit))
                return hit;
        }

        dynamic? doc = null;
        try
        {
            lock (_gate)
            {
                EnsureFoldersDiscovered();
                // With no database open, catalog mode opens the first known NSF node key;
                // otherwise the root database is opened.
                if (_db is null)
                    EnsureDatabaseForFolder(_catalogMode ? _nsfNodeToPath.Keys.FirstOrDefault() : "root");
                doc = TryGetDocument(itemId);
            }
            if (doc is null)
            {
                lock (_gate)
                {
                    // If the lookup fails, a usable detail already in the cache is still returned;
                    // otherwise the result is null.
                    if (_detailCache.TryGetValue(itemId, out MailItemDetail? hit) && IsUsablePreview(hit))
                        return hit;
                }
                return null;
            }
            MailItemDetail detail;
            lock (_gate)
            {
                // Building, caching and alias recording run inside one lock.
                detail = NsfExplorerDetailBuilder.Build(doc, _session, itemId, Path);
                CacheDetail(itemId, detail);
                RememberAliases(itemId, doc);
            }
            return detail;
        }
        catch (Exception ex)
        {
            // Any failure becomes a placeholder detail marked with parseError. It is cached, but
            // IsUsablePreview rejects it, so the next GetItem tries the load again.
            MailItemDetail errDetail = new()
            {
                Id = itemId,
                Subject = "(message)",
                TextBody = "(Could not load full message body from NSF: " + ex.Message + ")",
            };
            errDetail.Properties["parseError"] = "true";
            errDetail.Properties["error"] = ex.Message;
            errDetail.Properties["source"] = "nsf";
            lock (_gate)
                CacheDetail(itemId, errDetail);
            return errDetail;
        }
        finally
        {
            DominoCom.TryRelease(doc);
        }
    }

    /// <summary>
    /// Rejects error placeholders, whether flagged or recognised by their message text. Accepts a
    /// detail that has any attachments, an HTML body, a text body other than "(empty body)",
    /// headers or raw source.
    /// </summary>
    private static bool IsUsablePreview(MailItemDetail d)
    {
        if (string.Equals(d.Properties.GetValueOrDefault("parseError"), "true", StringComparison.OrdinalIgnoreCase)) return false;
        if ((d.TextBody ?? "").Contains("Could not load full message body", StringComparison.OrdinalIgnoreCase)) return false;
        if (d.Attachments.Count > 0) return true;
        if (!string.IsNullOrWhiteSpace(d.HtmlBody)) return true;
        if (!string.IsNullOrWhiteSpace(d.TextBody) && d.TextBody != "(empty body)") return true;
        if (!string.IsNullOrWhiteSpace(d.Headers)) return true;
        return !string.IsNullOrWhiteSpace(d.RawSource);
    }

    /// <summary>
    /// Extracts the attachment into a fresh temp folder using the Notes/Domino API, then reads its bytes.
    /// </summary>
    public AttachmentPayload? GetAttachment(string itemId, int attachmentIndex)
    {
        if (string.IsNullOrWhiteSpace(itemId) || attachmentIndex < 0)
            return null;
        dynamic? doc = null;
        try
        {
            lock (_gate)
            {
                EnsureFoldersDiscovered();
                if (_db is null)
                    EnsureDatabaseForFolder(_catalogMode ? _nsfNodeToPath.Keys.FirstOrDefault() : "root");
                doc = TryGetDocument(itemId);
            }
            if (doc is null) return null;

            var names = NsfExplorerDetailBuilder.ListAttachmentNames(doc);
            // An index past the end of the attachment list returns null rather than throwing.
            if (attachmentIndex >= names.Count) return null;
            string attachmentTarget = names[attachmentIndex];
            dynamic? rich = null;
            // A fresh GUID-named folder per call keeps concurrent extractions of the same file
            // name apart.
            string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wc_nsf_att_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempDir);
                try
                {
                    rich = doc.GetAttachment(attachmentTarget);
                }
                catch
                {
                    rich = null;
                }
                if (rich is null) return null;
                // GetFileName strips any directory part. A blank result gets a 1-based name, so
                // index 0 becomes "attachment-1".
                string filename = System.IO.Path.GetFileName(attachmentTarget);
                if (string.IsNullOrWhiteSpace(filename))
                    filename = $"attachment-{attachmentIndex + 1}";
                string outTmpFile = System.IO.Path.Combine(tempDir, filename);
                rich.ExtractFile(outTmpFile);
                // The handle is released right away and nulled so the finally block does not
                // release it a second time.
                DominoCom.TryRelease(rich);
                rich = null;
                var fi = new FileInfo(outTmpFile);
                // The limit is 50 × 1024 × 1024 = 52,428,800 bytes, checked on disk before the
                // file is loaded into memory.
                if (fi.Length > 50L * 1024 * 1024)
                    throw new InvalidOperationException("Attachment exceeds " + (50L) + " MB limit");
                byte[] data = File.ReadAllBytes(outTmpFile);
                return new AttachmentPayload { Name = filename, ContentType = null, Data = data };
            }
            finally
            {
                DominoCom.TryRelease(rich);
                // Cleanup errors are swallowed so they never replace the result or the exception.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
            }
        }
        catch (InvalidOperationException) { throw; }
        catch { return null; }
        finally { DominoCom.TryRelease(doc); }
    }
}
