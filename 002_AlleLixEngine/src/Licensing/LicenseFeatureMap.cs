/*
 * Turns a converter id into an ordered sequence of (Key1, Key2) license section pairs. The id is
 * trimmed and upper-cased, and an id with a fixed list yields that list and stops. Any other id is
 * split at _TO_ into a source and a target, which are normalized and followed by extra pairs
 * chosen by the source, the target or an EXTRACT target. Contact ids get their lists from
 * ContactExportKeys and ContactImportKeys. Nothing is computed until the sequence is enumerated,
 * and the same pair can appear more than once.
 */
using System;
using System.Collections.Generic;

namespace AlleLix.Engine.Licensing;

/// <summary>
/// Maps converter ids to candidate license sections (Key1, Key2).
/// </summary>
public static class LicenseFeatureMap
{
    public static IEnumerable<(string Key1, string Key2)> Candidates(string converterId)
    {
        // A null or whitespace-only id yields nothing, whereas an unmatched id always yields at
        // least one pair.
        converterId = (converterId ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(converterId))
            yield break;

        // Each case ends in yield break, so these ids never reach the _TO_ split below;
        // IMAP_TO_IMAP, for instance, yields just (IMAP, IMAP).
        switch (converterId)
        {
            case "IMAP_TO_IMAP":
                yield return ("IMAP", "IMAP");
                yield break;
            // Both ids share this list, which ends with the broad (ALL, ALL) pair.
            case "OFFICE365_TO_OFFICE365":
            case "OFFICETOOFFICE":
                yield return ("OFFICE1", "OFFICE");
                yield return ("OFFICE", "OFFICE");
                yield return ("ALL", "ALL");
                yield break;
            case "IMAP_TO_OFFICE365":
                yield return ("IMAP2", "OFFICE");
                yield return ("IMAP", "OFFICE365");
                yield return ("IMAP", "OFFICE");
                yield break;
            case "OFFICE365_TO_IMAP":
                yield return ("OFFICE2", "IMAP");
                yield return ("OFFICE365", "IMAP");
                yield return ("OFFICE", "IMAP");
                yield break;
            case "OFFICEBACKUP":
                yield return ("OFFICE", "BACKUP");
                yield return ("OFFICEBACKUP", "ALL");
                yield break;

            // Contacts (VCF^ / PST^ use a trailing ^).
            case "EXCEL_TO_VCF":
                foreach (var c in ContactExportKeys("EXCEL^", "VCF^"))
                    yield return c;
                yield break;
            case "CSV_TO_VCF":
                foreach (var c in ContactExportKeys("CSV^", "VCF^"))
                    yield return c;
                yield break;
            case "PST_TO_VCF":
            case "CONTACTS_EXPORT":
                foreach (var c in ContactExportKeys("PST^", "VCF^"))
                    yield return c;
                yield break;
            case "OST_TO_VCF":
                foreach (var c in ContactExportKeys("OST^", "VCF^"))
                    yield return c;
                yield break;
            case "MSG_TO_VCF":
                foreach (var c in ContactExportKeys("MSG^", "VCF^"))
                    yield return c;
                yield break;
            case "NSF_TO_VCF":
                foreach (var c in ContactExportKeys("NSF^", "VCF^"))
                    yield return c;
                yield break;
            // Three ids share the VCF-to-PST import list.
            case "EXPORT_IMPORT_CONTACTS":
            case "VCF_TO_PST":
            case "CONTACTS_IMPORT":
                foreach (var c in ContactImportKeys("VCF^", "PST^"))
                    yield return c;
                yield break;
            case "VCF_TO_MSG":
                foreach (var c in ContactImportKeys("VCF^", "MSG^"))
                    yield return c;
                yield break;
            case "VCF_TO_CSV":
                foreach (var c in ContactImportKeys("VCF^", "CSV^"))
                    yield return c;
                yield break;
            case "VCF_TO_NSF":
                foreach (var c in ContactImportKeys("VCF^", "NSF^"))
                    yield return c;
                yield break;
            // Each VCF tool yields (CONTACTS, ALL) first, then one pair for its operation.
            case "VCF_MERGE":
                yield return ("CONTACTS", "ALL");
                yield return ("CONTACTS", "MERGE");
                yield break;
            case "VCF_SPLIT":
                yield return ("CONTACTS", "ALL");
                yield return ("CONTACTS", "SPLIT");
                yield break;
            case "VCF_DEDUP":
                yield return ("CONTACTS", "ALL");
                yield return ("CONTACTS", "DUP");
                yield break;
        }

        // With no _TO_, or with more than one, the only candidate is (ALL, ALL).
        var parts = converterId.Split(new[] { "_TO_" }, StringSplitOptions.None);
        if (parts.Length != 2)
        {
            yield return ("ALL", "ALL");
            yield break;
        }

        var prefix = NormalizePrefix(parts[0]);
        var suffix = NormalizeSuffix(parts[1]);

        // PST_TO_PDF yields only (PST, PDF), since none of the conditions below hold for it.
        yield return (prefix, suffix);

        // MBOX_TO_EXTRACT yields (MBOX, EXTRACT), (ALL, EXTRACT), (MBOX, ALL), then one pair for
        // each listed format, ten pairs in all.
        if (suffix == "EXTRACT")
        {
            yield return ("ALL", "EXTRACT");
            yield return (prefix, "ALL");
            foreach (var leaf in new[] { "EML", "PST", "MSG", "MBOX", "HTML", "PDF", "EMLX" })
                yield return (prefix, leaf);
        }

        // These tests use parts[0] as given, so OFFICEBACKUP still matches after NormalizePrefix
        // turned it into OFFICE; OFFICE365_TO_PST gets six pairs after (OFFICE365, PST).
        if (parts[0] is "OFFICE365" or "OFFICEBACKUP")
        {
            yield return ("OFFICEBACKUP", "ALL");
            yield return ("OFFICE", "BACKUP");
            yield return ("OFFICE", suffix);
            yield return ("OFFICE365", suffix);
            yield return ("BACKUP", suffix);
            yield return ("BACKUP", "ALL");
        }

        if (suffix is "GMAIL" or "GSUITE" or "YAHOO" or "HOTMAIL" or "OFFICE365")
            yield return (prefix, ToCatalogCloudSuffix(suffix));

        if (parts[0] == "THUNDERBIRD")
            yield return ("THUN", suffix);

        // Matches any source starting with OFFICEBACKUP; for OFFICEBACKUP itself these pairs
        // repeat ones already yielded above.
        if (parts[0].StartsWith("OFFICEBACKUP", StringComparison.Ordinal))
        {
            yield return ("OFFICE", "BACKUP");
            yield return ("OFFICE", suffix);
        }

        // BACKUP_TO_* uses BACKUP sections.
        if (parts[0] == "BACKUP")
        {
            yield return ("BACKUP", "ALL");
            yield return ("BACKUP", suffix);
        }
    }

    /// <summary>
    /// Contact export converters are licensed by their endpoints; these candidates
    /// exclude ALL^ALL so the exact-section match decides.
    /// </summary>
    private static IEnumerable<(string Key1, string Key2)> ContactExportKeys(string prefix, string suffix)
    {
        // For PST^ and VCF^ this yields (CONTACTS, ALL), (CONTACTS, EXPORT^), (EXPORT, ALL),
        // (PST^, VCF^) and finally (PST, VCF).
        yield return ("CONTACTS", "ALL");
        yield return ("CONTACTS", "EXPORT^");
        yield return ("EXPORT", "ALL");
        yield return (prefix, suffix);
        // Also accept the form without the trailing ^.
        var bareP = prefix.TrimEnd('^');
        var bareS = suffix.TrimEnd('^');
        // The bare pair comes only when a caret was actually removed, so it never repeats the
        // caret pair.
        if (!bareP.Equals(prefix, StringComparison.Ordinal) || !bareS.Equals(suffix, StringComparison.Ordinal))
            yield return (bareP, bareS);
    }

    /// <summary>
    /// Unlike the export list, the IMPORT key has no caret and there is no broad EXPORT-style pair;
    /// VCF^ and MSG^ give four pairs, ending with (VCF, MSG).
    /// </summary>
    private static IEnumerable<(string Key1, string Key2)> ContactImportKeys(string prefix, string suffix)
    {
        yield return ("CONTACTS", "ALL");
        yield return ("CONTACTS", "IMPORT");
        yield return (prefix, suffix);
        var bareP = prefix.TrimEnd('^');
        var bareS = suffix.TrimEnd('^');
        if (!bareP.Equals(prefix, StringComparison.Ordinal) || !bareS.Equals(suffix, StringComparison.Ordinal))
            yield return (bareP, bareS);
    }

    /// <summary>
    /// Used only for ids that reach the _TO_ split; the fixed cases never pass through it.
    /// </summary>
    private static string NormalizePrefix(string p) => p switch
    {
        "THUNDERBIRD" => "THUN",
        "OFFICEBACKUP" => "OFFICE",
        _ => p
    };

    /// <summary>
    /// Turns the upper-cased cloud targets into mixed case, as GMAIL to Gmail; any other target
    /// stays upper-case as it came in.
    /// </summary>
    private static string NormalizeSuffix(string s) => s switch
    {
        "GMAIL" => "Gmail",
        "GSUITE" => "GSuite",
        "YAHOO" => "Yahoo",
        "HOTMAIL" => "Hotmail",
        "OFFICE365" => "Office365",
        _ => s
    };

    /// <summary>Maps upper-case cloud target names to their catalog spelling.</summary>
    private static string ToCatalogCloudSuffix(string upper) => upper switch
    {
        "GMAIL" => "Gmail",
        "GSUITE" => "GSuite",
        "YAHOO" => "Yahoo",
        "HOTMAIL" => "Hotmail",
        "OFFICE365" => "Office365",
        _ => upper
    };
}
