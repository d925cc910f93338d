/*
 * Keeps a map from a mailbox document's note id and UNID toward its primary id, and finds a Domino
 * document for an item id by trying the id itself, its mapped alias and each id mapped to it;
 * preview detail is cached only on a best-effort basis.
 */
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;
using Aspose.Email;
using NReco.PdfGenerator;
using AlleLix.Engine;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

/// <summary>通过Domino COM接口将单个NSF邮箱呈现为资源管理器数据源。</summary>
public sealed partial class NsfAdapter : ISourceAdapter, IDisposable
{
    /// <summary>
    /// Builds the chain UNID to note id to primary id; a document P with note id N and UNID U gives
    /// P→P, N→P, U→N.
    /// </summary>
    private void RememberAliases(string primaryId, dynamic doc)
    {
        var noteId = NsfDocumentMapper.TryGetNoteId(doc);
        var unid = NsfDocumentMapper.TryGetUnid(doc);
        if (!string.IsNullOrWhiteSpace(primaryId))
        {
            _idAliases[primaryId] = primaryId;
        }

        if (!string.IsNullOrWhiteSpace(noteId))
        {
            _idAliases[noteId] = primaryId;
            if (!string.IsNullOrWhiteSpace(unid))
            {
                _idAliases[unid] = noteId;
            }
        }
        else if (!string.IsNullOrWhiteSpace(unid))
        {
            _idAliases[unid] = primaryId;
        }
    }

    private void TryCachePreview(string itemId, object doc)
    {
        try
        {
            var detail = NsfExplorerDetailBuilder.Build(doc, _session, itemId, Path);
            CacheDetail(itemId, detail);
        }
        catch
        {
            // 预览缓存只是优化，失败不影响当前读取结果。
        }
    }

    private object? TryGetDocument(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return null;
        }

        var normalized = itemId.Trim();
        var candidates = new List<string> { normalized };

        // Forward hop: the id's own alias, skipped when it only points back to itself.
        if (_idAliases.TryGetValue(normalized, out var alias) && !string.IsNullOrWhiteSpace(alias) && !alias.Equals(normalized, StringComparison.OrdinalIgnoreCase))
        {
            candidates.Add(alias);
        }

        // Reverse hop adds every key whose alias is this id, so looking up P above tries P, then
        // N.
        foreach (var pair in _idAliases)
        {
            if (pair.Value.Equals(normalized, StringComparison.OrdinalIgnoreCase) && !candidates.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                candidates.Add(pair.Key);
            }
        }

        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The first candidate that resolves wins; blank input or no match returns null.
            var doc = TryGetDocumentOnce(candidate);
            if (doc != null)
            {
                return doc;
            }
        }

        return null;
    }
}
