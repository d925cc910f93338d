/*
 * Supplies three helpers for the adapter: a fallback search that tries several formulas against
 * _db until one gives a collection, a filter that tests a MailItemSummary against optional
 * attachment, kind and text criteria, and a mapper that turns a dynamic document into a
 * MailItemSummary. The filter hands kind matching to a separate alias-aware check. The mapper tags
 * each summary with the given folder id and the adapter's Path.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Explorer;

public sealed partial class NsfAdapter : ISourceAdapter, IDisposable
{
    private dynamic? TrySearchAllDocumentsCollection()
    {
        // Formulas are tried in order and the first non-null result is returned; one that throws
        // is skipped, so null comes back only when every formula fails or yields null.
        string[] formulas = ["SELECT @All", "@All", "SELECT Form != \"\"", "(Form != \"\")"];
        foreach (string formula in formulas)
        {
            try
            {
                dynamic candidate = _db.Search(formula, null, 0);
                if (candidate != null)
                    return candidate;
            }
            catch
            {
                // Fall through to next formula.
            }
        }

        return null;
    }

    private static bool PassesFilters(
        MailItemSummary summary,
        string? query,
        bool? hasAttachment,
        string? kind)
    {
        // A null hasAttachment skips both checks, so items with or without attachments pass.
        if (hasAttachment == true && !summary.HasAttachment)
            return false;
        if (hasAttachment == false && summary.HasAttachment)
            return false;

        if (!KindMatchesFilter(summary.Kind, kind))
            return false;

        if (!string.IsNullOrWhiteSpace(query))
        {
            string q = query.Trim();
            // The query matches if its trimmed text appears, ignoring case, in the subject, sender
            // or recipient; a null field counts as no match.
            if (summary.Subject?.Contains(q, StringComparison.OrdinalIgnoreCase) != true
                && summary.From?.Contains(q, StringComparison.OrdinalIgnoreCase) != true
                && summary.To?.Contains(q, StringComparison.OrdinalIgnoreCase) != true)
            {
                return false;
            }
        }

        return true;
    }

    private static bool KindMatchesFilter(string itemKind, string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return true;
        string f = filter.Trim();
        if (f.Equals("all", StringComparison.OrdinalIgnoreCase))
            return true;

        // A null kind is treated as Email, so it passes the mail filters.
        string itemNorm = (itemKind ?? "Email").Trim();
        if (f.Equals("mail", StringComparison.OrdinalIgnoreCase)
            || f.Equals("mails", StringComparison.OrdinalIgnoreCase)
            || f.Equals("email", StringComparison.OrdinalIgnoreCase)
            || f.Equals("emails", StringComparison.OrdinalIgnoreCase))
        {
            // Mail aliases accept every kind except the contact and calendar ones, e.g. an item of
            // kind Memo passes the filter mails.
            return !itemNorm.Equals("Contact", StringComparison.OrdinalIgnoreCase)
                && !itemNorm.Equals("Calendar", StringComparison.OrdinalIgnoreCase)
                && !itemNorm.Equals("Appointment", StringComparison.OrdinalIgnoreCase);
        }

        if (f.Equals("contact", StringComparison.OrdinalIgnoreCase)
            || f.Equals("contacts", StringComparison.OrdinalIgnoreCase))
        {
            return itemNorm.Equals("Contact", StringComparison.OrdinalIgnoreCase);
        }

        if (f.Equals("calendar", StringComparison.OrdinalIgnoreCase)
            || f.Equals("appointment", StringComparison.OrdinalIgnoreCase)
            || f.Equals("appointments", StringComparison.OrdinalIgnoreCase))
        {
            return itemNorm.Equals("Calendar", StringComparison.OrdinalIgnoreCase)
                || itemNorm.Equals("Appointment", StringComparison.OrdinalIgnoreCase);
        }

        // Any other filter needs an exact case-insensitive match, e.g. filter Task matches only
        // kind task.
        return itemNorm.Equals(f, StringComparison.OrdinalIgnoreCase);
    }

    private MailItemSummary ToSummary(dynamic doc, string folderId)
    {
        dynamic noteId = NsfDocumentMapper.TryGetNoteId(doc);
        dynamic docUnid = NsfDocumentMapper.TryGetUnid(doc);
        // The id prefers the note id, then the UNID, then a new 32-hex-digit GUID, which differs
        // on each call for the same document.
        dynamic unid = !string.IsNullOrWhiteSpace(noteId)
            ? noteId
            : (docUnid ?? Guid.NewGuid().ToString("N"));

        (string subject, string from, string to, string date, bool hasAttachment, long size, string kind) = NsfDocumentMapper.Summarize((object)doc);

        return new MailItemSummary
        {
            Id = (string)unid,
            Kind = kind,
            FolderId = folderId,
            Subject = subject,
            From = from,
            To = to,
            Date = date,
            Size = size,
            HasAttachment = hasAttachment,
            Path = Path
        };
    }
}
