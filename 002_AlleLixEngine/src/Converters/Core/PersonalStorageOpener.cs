/*
 * Opens a PST or OST store for reading by trying several open modes in turn and, when the last
 * failure looks like a file lock or a damaged page, by opening a temporary copy instead. Storages
 * opened from a copy are recorded in a shared map so that DisposeOwned or ReleaseTempCopy can
 * delete the copy later; callers of OpenRead should release storages through those methods.
 * Password checks raise messages tagged with fixed codes, which IsPasswordError and ErrorCodeFor
 * later recognise to stop retries and to report a short error code.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Aspose.Email.Storage.Pst;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Opens PST/OST with options that work when Microsoft Outlook OST files are in use.
/// </summary>
public static class PersonalStorageOpener
{
    /// <summary>
    /// IsPasswordError and ErrorCodeFor search exception messages for these texts, and
    /// UnlockIfNeeded puts the invalid code at the start of its messages, so changing the text
    /// changes how errors are classified.
    /// </summary>
    public const string PasswordRequiredCode = "PST_PASSWORD_REQUIRED";
    public const string PasswordInvalidCode = "PST_PASSWORD_INVALID";

    /// <summary>
    /// Maps each storage opened from a temporary copy to that copy's path; it is concurrent so
    /// separate threads can open and release storages at once, and an entry lives until
    /// ReleaseTempCopy removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<PersonalStorage, string> TempOwnedByStorage = new();

    public static PersonalStorage OpenRead(string path, string? password = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("PST/OST path is required.", nameof(path));
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("PST/OST not found", path);
        }

        Exception? lastError = null;

        // Tried in this order: a shared read stream that lets other processes keep writing or
        // deleting the file, then the file with the flag false, then with true. Each failure other
        // than a password error overwrites lastError, so only the last opener's error is kept.
        var openFactories = new Func<PersonalStorage>[]
        {
            () => OpenSharedStream(path),
            () => PersonalStorage.FromFile(path, false),
            () => PersonalStorage.FromFile(path, true)
        };

        foreach (var open in openFactories)
        {
            try
            {
                var pst = open();
                // A storage that opens but fails the password check is disposed before the error
                // leaves, so no opened storage is left behind.
                try
                {
                    UnlockIfNeeded(pst, password);
                    return pst;
                }
                catch
                {
                    pst.Dispose();
                    throw;
                }
            }
            catch (Exception ex) when (IsPasswordError(ex))
            {
                // Password errors end the loop at once, because the other open modes would reach
                // the same password check.
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        // The copy fallback runs only when the final error is a lock or a damaged-page error; any
        // other failure goes straight to the final throw.
        if (lastError != null && (IsLockError(lastError) || PstCorruptPageGuard.IsCorruptPageError(lastError)))
        {
            try
            {
                var tempPath = TryCreateTempCopy(path, out var copyError);
                if (!string.IsNullOrEmpty(tempPath))
                {
                    try
                    {
                        PersonalStorage pst;
                        // If opening the copy with false fails, it is retried with true; an error
                        // from that second attempt reaches the retryEx handler, which deletes the
                        // copy.
                        try
                        {
                            pst = PersonalStorage.FromFile(tempPath, false);
                        }
                        catch
                        {
                            pst = PersonalStorage.FromFile(tempPath, true);
                        }

                        try
                        {
                            UnlockIfNeeded(pst, password);
                        }
                        catch
                        {
                            pst.Dispose();
                            TryDeleteTemp(tempPath);
                            throw;
                        }

                        // Recording the copy here is what lets DisposeOwned delete it later; a
                        // storage returned from the first loop has no entry.
                        TempOwnedByStorage[pst] = tempPath;
                        return pst;
                    }
                    catch (Exception retryEx) when (!IsPasswordError(retryEx))
                    {
                        // A password error from the copy skips this handler and is rethrown by the
                        // outer filter, the copy having already been deleted by the inner catch.
                        TryDeleteTemp(tempPath);
                        lastError = retryEx;
                    }
                }
                else if (!string.IsNullOrEmpty(copyError) && IsLockError(lastError))
                {
                    // Reached when the copy could not be made, for example for lack of disk space,
                    // and the original failure was a lock; the copy error text comes before the
                    // lock advice, and the catch (IOException) below passes this exception on
                    // unchanged.
                    throw new IOException($"{copyError} {BuildLockedMessage(path)}", lastError);
                }
            }
            catch (Exception ex) when (IsPasswordError(ex))
            {
                throw;
            }
            catch (IOException)
            {
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        // Lock failures, including one from the copy attempt, get advice about closing Outlook;
        // other failures are rethrown as captured.
        if (lastError != null && IsLockError(lastError))
        {
            throw new IOException(BuildLockedMessage(path), lastError);
        }

        throw lastError ?? new InvalidOperationException("Could not open PST/OST.");
    }

    /// <summary>Deletes the PST/OST clone used to work around OST read locks (if any).</summary>
    public static void ReleaseTempCopy(PersonalStorage? pst)
    {
        if (pst == null)
        {
            return;
        }

        // TryRemove lets deletion happen at most once per storage even when called repeatedly or
        // from several threads; storages not opened from a copy return here.
        if (!TempOwnedByStorage.TryRemove(pst, out var tempPath))
        {
            return;
        }

        TryDeleteTemp(tempPath);
    }

    /// <summary>Disposes PST and removes temp clone.</summary>
    public static void DisposeOwned(PersonalStorage? pst)
    {
        if (pst == null)
        {
            return;
        }

        // The storage is closed before its copy is deleted, and dispose errors are swallowed so
        // the copy is still removed.
        try
        {
            pst.Dispose();
        }
        catch { }

        ReleaseTempCopy(pst);
    }

    /// <summary>
    /// Reads the store's password flag and, when a password is given, validates it, throwing
    /// InvalidOperationException prefixed with PasswordInvalidCode on a wrong or unusable password.
    /// If the flag cannot be read, the store is treated as unprotected.
    /// </summary>
    public static void UnlockIfNeeded(PersonalStorage pst, string? password)
    {
        bool passwordProtected;
        try
        {
            passwordProtected = pst.Store.IsPasswordProtected;
        }
        catch
        {
            return;
        }

        if (!passwordProtected)
        {
            return;
        }

        if (!string.IsNullOrEmpty(password))
        {
            bool ok;
            try
            {
                ok = pst.Store.IsPasswordValid(password);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"{PasswordInvalidCode}: Could not unlock this file with the password provided.", ex);
            }

            if (!ok)
            {
                throw new InvalidOperationException($"{PasswordInvalidCode}: Wrong password for this PST/OST file.");
            }
        }
        else
        {
            // Some PSTs are "password protected" with an empty password. Try empty string.
            try
            {
                // The result is ignored and nothing is thrown, so a protected store with no
                // password supplied still returns normally from here.
                pst.Store.IsPasswordValid(string.Empty);
            }
            catch { }
        }
    }

    /// <summary>
    /// Walks the exception and every inner exception. A message matches if it holds either code, or
    /// the word password together with PST or OST; for example "Wrong password for this PST/OST
    /// file." matches on both counts.
    /// </summary>
    public static bool IsPasswordError(Exception ex)
    {
        for (var cur = ex; cur != null; cur = cur.InnerException!)
        {
            var msg = cur.Message ?? string.Empty;
            if (msg.Contains(PasswordRequiredCode, StringComparison.OrdinalIgnoreCase)
                || msg.Contains(PasswordInvalidCode, StringComparison.OrdinalIgnoreCase)
                || (msg.Contains("password", StringComparison.OrdinalIgnoreCase)
                    && (msg.Contains("PST", StringComparison.OrdinalIgnoreCase) || msg.Contains("OST", StringComparison.OrdinalIgnoreCase))))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the outer message is checked for invalid-password wording, while the required check
    /// also walks inner exceptions through IsPasswordError; so an outer "open failed" wrapping an
    /// inner "PST_PASSWORD_INVALID: ..." yields PST_PASSWORD_REQUIRED. Anything unmatched yields
    /// OPEN_FAILED.
    /// </summary>
    public static string ErrorCodeFor(Exception ex)
    {
        var msg = ex.Message ?? string.Empty;
        if (msg.Contains(PasswordInvalidCode, StringComparison.OrdinalIgnoreCase)
            || msg.Contains("Wrong PST", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("Wrong password", StringComparison.OrdinalIgnoreCase))
        {
            return PasswordInvalidCode;
        }

        if (msg.Contains(PasswordRequiredCode, StringComparison.OrdinalIgnoreCase) || IsPasswordError(ex))
        {
            return PasswordRequiredCode;
        }

        return "OPEN_FAILED";
    }

    private static PersonalStorage OpenSharedStream(string path)
    {
        // FileShare.ReadWrite with Delete lets the open succeed while another process holds the
        // file open for writing; the stream is disposed here only if no storage can be built on
        // it.
        var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 65536,
            FileOptions.RandomAccess);
        try
        {
            return PersonalStorage.FromStream(stream, false);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Copies the source to a uniquely named file in a temp subfolder and returns its path, or
    /// returns null with errorMessage set; every exception is turned into errorMessage, so this
    /// does not throw.
    /// </summary>
    private static string? TryCreateTempCopy(string sourcePath, out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            var sourceInfo = new FileInfo(sourcePath);
            var sourceLength = sourceInfo.Length;
            var tempDir = Path.Combine(Path.GetTempPath(), "AlleLix", "PstOstCopy");
            Directory.CreateDirectory(tempDir);

            // Avoid filling the temp drive.
            var root = Path.GetPathRoot(Path.GetFullPath(tempDir));
            if (!string.IsNullOrEmpty(root))
            {
                try
                {
                    var di = new DriveInfo(root);
                    if (di.IsReady)
                    {
                        // Needs free space of the source size plus the larger of 50 MiB and a
                        // tenth of the source: a 2 GiB file needs about 2.2 GiB free, a 100 MiB
                        // file needs 150 MiB. A failed drive query skips the check rather than
                        // blocking the copy.
                        var slack = Math.Max(50L * 1024 * 1024, sourceLength / 10);
                        if (di.AvailableFreeSpace < sourceLength + slack)
                        {
                            errorMessage = "Not enough disk space to copy this OST/PST for open. " +
                                           "Close Outlook or free disk space.";
                            return null;
                        }
                    }
                }
                catch { }
            }

            // The source extension is kept on the copy; a source without one gets .pst.
            var ext = Path.GetExtension(sourcePath);
            if (string.IsNullOrEmpty(ext))
            {
                ext = ".pst";
            }

            // A fresh GUID name with overwrite false keeps concurrent copies of the same source on
            // separate paths, and a clash fails instead of replacing a file.
            var tempPath = Path.Combine(tempDir, $"{Guid.NewGuid():N}{ext}");
            File.Copy(sourcePath, tempPath, overwrite: false);
            return tempPath;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Delete failures are swallowed, so a copy that cannot be deleted stays on disk without an
    /// error.
    /// </summary>
    private static void TryDeleteTemp(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }

    /// <summary>
    /// Walks the exception chain. IOExceptions match by HRESULT or by typical lock wording;
    /// Win32Exception matches native codes 32 and 33, which equal the low words of the two HRESULTs
    /// checked below.
    /// </summary>
    public static bool IsLockError(Exception ex)
    {
        for (var cur = ex; cur != null; cur = cur.InnerException!)
        {
            if (cur is IOException io)
            {
                var hr = Marshal.GetHRForException(io);
                // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION
                if (hr == unchecked((int)0x80070020) || hr == unchecked((int)0x80070021))
                {
                    return true;
                }

                var msg = io.Message ?? string.Empty;
                if (msg.Contains("being used by another process", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("another process has locked", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (cur is Win32Exception w32 && (w32.NativeErrorCode == 32 || w32.NativeErrorCode == 33))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Chooses wording by whether any process named OUTLOOK is running; both variants end with the
    /// same advice.
    /// </summary>
    public static string BuildLockedMessage(string path)
    {
        var fileName = Path.GetFileName(path);
        var outlookRunning = IsProcessRunning("OUTLOOK");
        return outlookRunning
            ? $"Microsoft Outlook is running and usually locks OST/PST files. {LockedAdvice(fileName)}"
            : $"Another program (often Microsoft Outlook) has this file open. {LockedAdvice(fileName)}";
    }

    private static string LockedAdvice(string fileName) =>
        $"Close Outlook (and any other app using '{fileName}'), or copy the file to a new location and convert the copy. "
        + "If Data Explorer already opened this file, close that session first.";

    private static bool IsProcessRunning(string processName)
    {
        try
        {
            // Any failure while listing processes counts as not running, which only changes the
            // message wording.
            return Process.GetProcessesByName(processName).Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
