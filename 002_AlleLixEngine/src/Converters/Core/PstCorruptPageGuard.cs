/*
 * Recognises exceptions from damaged PST/OST pages by their message text, and enumerates message
 * and folder collections so that enumerator errors end or skip items instead of reaching the
 * caller. PersonalStorageOpener also uses IsCorruptPageError to decide whether to open a temporary
 * copy. SoftWarning supplies the warning text for reading that continues past damage.
 */
using System;
using System.Collections.Generic;
using Aspose.Email.Storage.Pst;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Aspose throws when repairable bad pages exist. Treat as a soft warning and keep reading.
/// </summary>
public static class PstCorruptPageGuard
{
    /// <summary>
    /// Checks the exception and every inner exception for any of three message fragments; a match
    /// anywhere in the chain counts.
    /// </summary>
    public static bool IsCorruptPageError(Exception ex)
    {
        for (var cur = ex; cur != null; cur = cur.InnerException!)
        {
            var msg = cur.Message ?? "";
            if (msg.Contains("Page data is not valid", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Non-negative number required", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Unable to complete this action", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static string SoftWarning =>
        "Some folders/messages in this PST/OST could not be read (damaged pages). " +
        "Browsing continues with whatever Aspose can open. " +
        "Repair the file in Outlook (scanpst) for a fuller result.";

    /// <summary>
    /// Returns the same text as SoftWarning.
    /// </summary>
    public static string UserMessage => SoftWarning;

    /// <summary>
    /// Uses the non-generic enumerator; a null collection or a failure to get an enumerator yields
    /// nothing. A failing MoveNext ends enumeration when stopOnCorruptPage is true and is otherwise
    /// retried; 32 failures in a row end it, and any successful MoveNext resets the tally. Items
    /// whose Current throws or is not a MessageInfo are skipped.
    /// </summary>
    public static IEnumerable<MessageInfo> SafeEnumerate(MessageInfoCollection? contents, bool stopOnCorruptPage = false)
    {
        if (contents == null)
        {
            yield break;
        }

        System.Collections.IEnumerator? e = null;
        try
        {
            e = ((System.Collections.IEnumerable)contents).GetEnumerator();
        }
        catch
        {
            yield break;
        }

        if (e == null)
        {
            yield break;
        }

        // The finally disposes the enumerator also when the caller stops iterating early, because
        // disposing the iterator runs it.
        try
        {
            var skips = 0;
            while (true)
            {
                bool moved;
                try
                {
                    moved = e.MoveNext();
                    skips = 0;
                }
                catch
                {
                    if (stopOnCorruptPage)
                    {
                        yield break;
                    }

                    if (++skips >= 32)
                    {
                        yield break;
                    }

                    continue;
                }

                if (!moved)
                {
                    yield break;
                }

                MessageInfo? info = null;
                try
                {
                    info = e.Current as MessageInfo;
                }
                catch
                {
                    continue;
                }

                if (info != null)
                {
                    yield return info;
                }
            }
        }
        finally
        {
            (e as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Unlike the message overload, any MoveNext failure ends enumeration at once, so folders after
    /// a failing entry are not returned; Current failures and items that are not FolderInfo are
    /// skipped.
    /// </summary>
    public static IEnumerable<FolderInfo> SafeEnumerate(FolderInfoCollection? folders)
    {
        if (folders == null)
        {
            yield break;
        }

        System.Collections.IEnumerator? e = null;
        try
        {
            e = ((System.Collections.IEnumerable)folders).GetEnumerator();
        }
        catch
        {
            yield break;
        }

        if (e == null)
        {
            yield break;
        }

        try
        {
            while (true)
            {
                bool moved;
                try
                {
                    moved = e.MoveNext();
                }
                catch
                {
                    yield break;
                }

                if (!moved)
                {
                    yield break;
                }

                FolderInfo? info = null;
                try
                {
                    info = e.Current as FolderInfo;
                }
                catch
                {
                    continue;
                }

                if (info != null)
                {
                    yield return info;
                }
            }
        }
        finally
        {
            (e as IDisposable)?.Dispose();
        }
    }
}
