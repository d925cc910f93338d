/*
 * Finds a Notes client installation through the registry, copies its program, data and ini paths
 * into process environment variables, and reports in a status object whether Notes COM access can
 * work. Probe collects install, COM registration, process bitness and template facts. EnsureReady
 * turns a not-ready probe into an exception, and CreateSession, OpenDatabase and
 * CreateAndOpenOutputNsf build on it to start a session, open an NSF through several path forms,
 * and create output databases from a mail or names template. Environment setup runs at most once
 * per process, and the session, open and Notes-side copy calls share one static lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Domino;
using Microsoft.Win32;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Notes/Domino COM access for NSF read/convert.
/// Primary path: early binding to <see cref="NotesSessionClass"/> (Interop.Domino).
/// Opening NSF still requires the HCL/IBM Notes client runtime (nnotes.dll / notes.ini).
/// </summary>
[SupportedOSPlatform("windows")]
public static class DominoCom
{
    public const int MimeEncNone = 1725;
    public const int MimeEncQuotedPrintable = 1726;
    public const int MimeEncBase64 = 1727;
    public const int MimeEncIdentity7Bit = 1728;
    public const int MimeEncIdentity8Bit = 1729;
    public const int MimeEncIdentityBinary = 1730;

    /// <summary>Below this major version, newer NSFs may fail to open.</summary>
    public const int MinimumRecommendedNotesMajor = 12;

    /// <summary>
    /// Held by CreateSession, OpenDatabase and the CreateCopy attempt in CreateAndOpenOutputNsf, so
    /// these Notes calls run one at a time across all threads in the process. C# locks are
    /// reentrant, so a nested acquire on the same thread does not deadlock.
    /// </summary>
    private static readonly object SessionGate = new();
    /// <summary>
    /// Starts at 0. The first TryApplyNotesEnvironment call sets it to 1 and nothing resets it, so
    /// registry changes made later in the process are never picked up.
    /// </summary>
    private static int _envApplied;

    /// <summary>
    /// Pairs the path of a newly created NSF with the database object opened on it. The caller owns
    /// Database and must release it, as CreateOutputNsf does at once with TryRelease.
    /// </summary>
    public readonly struct CreatedNsf
    {
        public CreatedNsf(string path, object database)
        {
            Path = path;
            Database = database;
        }

        public string Path { get; }
        public object Database { get; }
    }

    // 8.3 short path for ASCII fallback ("..nsf" double-dot names often fail in NotesSession::GetDatabase).
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathNameW(string lpszLongPath, System.Text.StringBuilder lpszShortPath, uint cchBuffer);
    /// <summary>
    /// TryApplyNotesEnvironment fills these four from the registry, or fills only NotesInstallPath
    /// through the legacy PATH lookup. They stay null when nothing is found, and Probe copies them
    /// into each status it builds.
    /// </summary>
    public static string? NotesInstallPath { get; private set; }
    public static string? NotesDataPath { get; private set; }
    public static string? NotesIniPath { get; private set; }
    public static string? NotesVersionString { get; private set; }

    /// <summary>
    /// Builds a new NotesStatus on every call. Ready needs Windows, a registered session COM class,
    /// a 32-bit process, and nnotes.dll whenever the registry reported an install. A missing
    /// template or an old major version only adds advisory text and never clears Ready.
    /// </summary>
    public static NotesStatus Probe()
    {
        var status = new NotesStatus
        {
            IsWindows = OperatingSystem.IsWindows(),
            IsX86Process = IntPtr.Size == 4,
            ProcessBitness = IntPtr.Size == 4 ? 32 : 64
        };

        // Returns early on other platforms, so no registry read or environment change happens
        // there.
        if (!status.IsWindows)
        {
            status.Ready = false;
            status.Code = "not_windows";
            status.Message = "NSF read/convert requires Windows + HCL/IBM Notes client.";
            return status;
        }

        // The paths copied below come from the one-time registry scan. Only the first call in the
        // process actually reads the registry; later calls reuse the stored values.
        TryApplyNotesEnvironment();

        status.InstallPath = NotesInstallPath;
        status.DataPath = NotesDataPath;
        status.IniPath = NotesIniPath;
        status.Version = NotesVersionString;
        status.MajorVersion = GetDetectedNotesMajorVersion();
        status.RegistryFound = !string.IsNullOrWhiteSpace(NotesInstallPath);
        if (!string.IsNullOrWhiteSpace(NotesInstallPath))
        {
            var folder = NotesInstallPath!.TrimEnd('\\', '/');
            // These checks run only when the registry supplied an install path. Otherwise both
            // stay false and RegistryFound is false, so the nnotes.dll condition in the readiness
            // test below does not apply.
            status.NotesExeFound = File.Exists(Path.Combine(folder, "notes.exe"));
            status.NnotesDllFound = File.Exists(Path.Combine(folder, "nnotes.dll"));
        }

        // The ProgID lookup comes first, then the CLSID of the interop session class. Either one
        // counts as registered, and the name of the one found is reported.
        status.ComProgId = Type.GetTypeFromProgID("Lotus.NotesSession") != null
            ? "Lotus.NotesSession"
            : Type.GetTypeFromCLSID(typeof(NotesSessionClass).GUID) != null
                ? "Interop.Domino NotesSessionClass"
                : null;
        status.ComRegistered = !string.IsNullOrEmpty(status.ComProgId);
        status.UsesOleAutomation = false;
        // ResolveTemplatePath throws when nothing is found. Its wrapper turns that into null, so a
        // missing template never makes Probe throw.
        status.TemplateMailPath = TryFindBundledOrNotesTemplate("mail");
        status.TemplateNamesPath = TryFindBundledOrNotesTemplate("names");
        status.HasMailTemplate = !string.IsNullOrEmpty(status.TemplateMailPath);
        status.HasNamesTemplate = !string.IsNullOrEmpty(status.TemplateNamesPath);

        // Example: a 64-bit process with everything registered has IsX86Process false, so it is
        // not ready and gets code "runtime_incompatible". A missing nnotes.dll blocks readiness
        // only when the registry entry exists.
        if (!status.ComRegistered || !status.IsX86Process
            || (status.RegistryFound && !status.NnotesDllFound))
        {
            status.Ready = false;
            status.Code = ClassifyRuntimeFailure(status);
            status.Message = BuildRuntimeIncompatibleMessage(status);
            return status;
        }

        status.Ready = true;
        status.Code = "ok";
        var sb = new System.Text.StringBuilder("HCL/IBM Notes ready for NSF");
        if (!string.IsNullOrWhiteSpace(status.Version))
        {
            sb.Append(" (").Append(status.Version).Append(')');
        }

        if (!string.IsNullOrWhiteSpace(status.ComProgId))
        {
            sb.Append(" via ").Append(status.ComProgId);
        }

        // MajorVersion is -1 when the version could not be parsed, so an unknown version never
        // triggers this advisory. For example, "11.0" gives 11, which is below 12, so the advisory
        // is added.
        if (status.MajorVersion > 0 && status.MajorVersion < MinimumRecommendedNotesMajor)
        {
            status.VersionAdvisory =
                $"Notes {status.Version} is older than recommended {MinimumRecommendedNotesMajor}+. " +
                "Newer NSF files (higher ODS) may fail to open.";
        }

        if (status.UsesOleAutomation)
        {
            var oleHint = "Only OLE Notes.NotesSession is registered — Notes client UI may open. "
                          + "Repair Notes so Lotus.NotesSession (Domino Objects) is available.";
            status.VersionAdvisory = string.IsNullOrEmpty(status.VersionAdvisory)
                ? oleHint
                : status.VersionAdvisory + " " + oleHint;
        }

        if (!string.IsNullOrEmpty(status.VersionAdvisory))
        {
            sb.Append(" — ").Append(status.VersionAdvisory);
        }

        // Template gaps go only into TemplateAdvisory and are not appended to Message. A probe can
        // therefore be Ready while creating an NSF would still fail.
        if (!status.HasMailTemplate || !status.HasNamesTemplate)
        {
            var missing = (!status.HasMailTemplate ? "mail.nsf missing (needed for mail→NSF). " : "")
                          + (!status.HasNamesTemplate ? "names.nsf missing (needed for contacts→NSF). " : "");
            status.TemplateAdvisory =
                $"NSF create templates incomplete: {missing}Place templates under templates\\, use Notes Data, or set ALLELIX_NSF_TEMPLATE.";
        }

        status.Message = sb.ToString();

        return status;
    }

    /// <summary>
    /// Calls Probe again, so every request re-checks files and COM registration. Property names are
    /// lower camel case for the serialized payload, and serviceUtc uses the round-trip "O" format.
    /// </summary>
    public static object GetStatusPayload()
    {
        var snapshot = Probe();
        return new
        {
            kind = "notesStatus",
            ready = snapshot.Ready,
            code = snapshot.Code,
            message = snapshot.Message,
            versionAdvisory = snapshot.VersionAdvisory,
            templateAdvisory = snapshot.TemplateAdvisory,
            isWindows = snapshot.IsWindows,
            isX86Process = snapshot.IsX86Process,
            processBitness = snapshot.ProcessBitness,
            registryFound = snapshot.RegistryFound,
            comRegistered = snapshot.ComRegistered,
            comProgId = snapshot.ComProgId,
            usesOleAutomation = snapshot.UsesOleAutomation,
            installPath = snapshot.InstallPath,
            dataPath = snapshot.DataPath,
            iniPath = snapshot.IniPath,
            version = snapshot.Version,
            majorVersion = snapshot.MajorVersion,
            notesExeFound = snapshot.NotesExeFound,
            nnotesDllFound = snapshot.NnotesDllFound,
            hasMailTemplate = snapshot.HasMailTemplate,
            hasNamesTemplate = snapshot.HasNamesTemplate,
            templateMailPath = snapshot.TemplateMailPath,
            templateNamesPath = snapshot.TemplateNamesPath,
            serviceUtc = DateTime.UtcNow.ToString("O")
        };
    }

    /// <summary>
    /// Throws with the probe's own message, so callers see the same text that GetStatusPayload
    /// reports.
    /// </summary>
    public static void EnsureReady()
    {
        var status = Probe();
        if (!status.Ready)
        {
            throw new InvalidOperationException(status.Message);
        }
    }

    /// <summary>
    /// Readiness is checked first, so a missing runtime is reported before a missing template.
    /// ResolveTemplatePath throws when no file is found, and the path it returns is discarded.
    /// </summary>
    public static void EnsureTemplate(string? templateKind)
    {
        EnsureReady();
        _ = ResolveTemplatePath(templateKind);
    }

    /// <summary>
    /// Checks run in order and the first match wins. No COM and no registry give "runtime_missing".
    /// A 64-bit process or missing COM gives "runtime_incompatible". A registry install without
    /// nnotes.dll gives "notes_dll_missing". A 64-bit process that also lacks nnotes.dll reports
    /// runtime_incompatible, because bitness is tested first.
    /// </summary>
    private static string ClassifyRuntimeFailure(NotesStatus status)
    {
        if (!status.ComRegistered && !status.RegistryFound)
        {
            return "runtime_missing";
        }

        if (!status.IsX86Process)
        {
            return "runtime_incompatible";
        }

        if (!status.ComRegistered)
        {
            return "runtime_incompatible";
        }

        if (status.RegistryFound && !status.NnotesDllFound)
        {
            return "notes_dll_missing";
        }

        return "runtime_incompatible";
    }

    /// <summary>
    /// Unlike the classifier, this appends a sentence for every failing condition rather than only
    /// the first. Each sentence ends in a space, and the final Trim removes the trailing one.
    /// </summary>
    private static string BuildRuntimeIncompatibleMessage(NotesStatus status)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("HCL Notes/Domino runtime not detected or incompatible. ");
        if (!status.IsX86Process)
        {
            sb.Append($"Engine process is {status.ProcessBitness}-bit; Domino COM automation typically requires a 32-bit host. ");
        }

        if (!status.ComRegistered)
        {
            sb.Append("COM ProgID Notes.NotesSession / Lotus.NotesSession is not registered. ");
            sb.Append("Install HCL Notes (or Lotus Notes), sign in once, then retry. ");
            sb.Append("Prefer Domino Objects (Lotus.NotesSession) so Notes UI does not open. ");
        }

        if (status.RegistryFound && !status.NnotesDllFound)
        {
            sb.Append("Notes is registered but nnotes.dll was not found");
            if (!string.IsNullOrWhiteSpace(status.InstallPath))
            {
                sb.Append(" under ").Append(status.InstallPath);
            }

            sb.Append(". Repair or reinstall Notes. ");
        }

        if (status.RegistryFound && !string.IsNullOrWhiteSpace(status.InstallPath))
        {
            sb.Append("Detected install: ").Append(status.InstallPath);
            if (!string.IsNullOrWhiteSpace(status.Version))
            {
                sb.Append(" (").Append(status.Version).Append(')');
            }

            sb.Append('.');
        }
        else if (!status.RegistryFound)
        {
            sb.Append("No Notes entry under HKLM\\SOFTWARE\\HCL\\Notes or Lotus\\Notes.");
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Keeps the text before the first dot and parses it with the invariant culture. For example,
    /// "14.5" becomes "14" and returns 14, while "V12" fails to parse and returns -1. A string that
    /// starts with a dot is kept whole and also fails to parse.
    /// </summary>
    public static int GetDetectedNotesMajorVersion()
    {
        try
        {
            if (string.IsNullOrEmpty(NotesVersionString))
            {
                return -1;
            }

            // Version strings are often like "14" or "14.5".
            var text = NotesVersionString!.Trim();
            var dot = text.IndexOf('.');
            if (dot > 0)
            {
                text = text.Substring(0, dot);
            }

            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var major))
            {
                return major;
            }
        }
        catch
        {
            // ignore
        }

        return -1;
    }

    /// <summary>
    /// Probe uses this wrapper so that a missing template becomes null instead of an exception.
    /// </summary>
    private static string? TryFindBundledOrNotesTemplate(string kind)
    {
        try
        {
            return ResolveTemplatePath(kind);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Applies the Notes environment (PATH, NOTESINI, program and data directories) from the registry
    /// one time before the first NotesSession attempt.
    /// </summary>
    public static void TryApplyNotesEnvironment()
    {
        // Exchange returns the previous value, so only the first caller goes on. Concurrent
        // callers return at once, even while the first is still reading the registry. The flag
        // stays set when the registry read fails, so the scan is never retried.
        if (Interlocked.Exchange(ref _envApplied, 1) == 1)
        {
            return;
        }

        try
        {
            // With no usable registry entry, only the legacy PATH lookup runs. The version, data
            // and ini properties then stay null.
            if (!TryReadNotesFromRegistry(out var path, out var version, out var dataDirectory))
            {
                PrependNotesToPathLegacy();
                return;
            }

            NotesInstallPath = path;
            NotesDataPath = dataDirectory;
            NotesVersionString = version;

            // Both branches apply the program and data directory variables. The only difference is
            // whether NOTESINI is set, and it is set in two casings.
            var ini = FindNotesIni(path, dataDirectory);
            if (!string.IsNullOrEmpty(ini) && File.Exists(ini))
            {
                NotesIniPath = ini;
                Environment.SetEnvironmentVariable("NOTESINI", ini);
                Environment.SetEnvironmentVariable("NotesINI", ini);
                ApplyNotesRuntimeEnvironmentVariables(path!, dataDirectory);
            }
            else
            {
                ApplyNotesRuntimeEnvironmentVariables(path!, dataDirectory);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Creates a session without a Notes ID file or password.
    /// </summary>
    public static object CreateSession()
        => CreateSession(null, null);

    /// <summary>
    /// Checks readiness, applies the environment, then creates and initializes an early-bound
    /// session under SessionGate. The returned session is owned by the caller.
    /// </summary>
    public static object CreateSession(string? notesIdPath, string? notesIdPassword)
    {
        EnsureReady();
        TryApplyNotesEnvironment();

        lock (SessionGate)
        {
            try
            {
                // Early-bound Interop.Domino session.
                NotesSession session = new NotesSessionClass();
                // The key file name is applied before Initialize, which receives the ID password.
                // A null or empty password becomes an empty string.
                ApplyOptionalIdentity(session, notesIdPath, notesIdPassword);
                var pw = string.IsNullOrEmpty(notesIdPassword) ? string.Empty : notesIdPassword!;
                session.Initialize(pw);
                try
                {
                    // Failure to turn off ConvertMime is ignored, so a session is still returned.
                    session.ConvertMime = false;
                }
                catch
                {
                    // best-effort
                }

                return session;
            }
            catch (Exception ex)
            {
                // Probe runs again here. If the runtime is no longer ready, its message replaces
                // the COM error. Otherwise the message adds the NOTESINI path and, when the error
                // looks like an encryption or ID-password failure, a hint to supply an ID. The
                // original exception is kept as the inner exception.
                var access = NsfAccessFailureClassifier.ClassifyException(ex);
                var status = Probe();
                throw new InvalidOperationException(
                    status.Ready
                        ? "Failed to create Interop.Domino NotesSession. "
                          + (NotesIniPath != null ? $"NOTESINI={NotesIniPath}. " : "")
                          + (access == NsfAccessFailureKind.LocalFileEncryption
                             || NsfAccessFailureClassifier.LooksLikeNotesIdPasswordFailure(ex.Message)
                                 ? "Encrypted / password-protected NSF needs Notes ID (.id) + password (check/nsf). "
                                 : "")
                          + ex.Message
                        : status.Message,
                    ex);
            }
        }
    }

    /// <summary>
    /// Optional Notes user ID (<c>.id</c>) via KeyFileName (its password goes to Initialize),
    /// needed for encrypted or ACL-protected NSFs where plain GetDatabase returns null.
    /// </summary>
    public static void ApplyOptionalIdentity(object session, string? idFilePath, string? password)
    {
        // Does nothing when the session is null, the path is blank, or the file does not exist.
        // The password parameter is not used here; CreateSession passes it to Initialize
        // separately.
        if (session is null || string.IsNullOrWhiteSpace(idFilePath))
        {
            return;
        }

        try
        {
            var full = Path.GetFullPath(idFilePath.Trim());
            if (!File.Exists(full))
            {
                return;
            }

            // Only the ID path goes into the client's ini file; the password reaches the ID through
            // session.Initialize, so it is never written to disk in plain text.
            TrySetEnvironmentVar(session, "KeyFileName", full, isSystem: true);
        }
        catch
        {
            // best-effort; plain NSFs still work without identity
        }
    }

    /// <summary>
    /// Looks up a public instance method named SetEnvironmentVar on the runtime type through
    /// reflection. If none exists, mi is null and the call is skipped. Any invocation error is
    /// swallowed.
    /// </summary>
    private static void TrySetEnvironmentVar(object session, string name, string value, bool isSystem)
    {
        try
        {
            // SetEnvironmentVar may be missing on some Domino versions.
            var mi = session.GetType().GetMethod(
                "SetEnvironmentVar",
                BindingFlags.Public | BindingFlags.Instance);
            mi?.Invoke(session, new object[] { name, value ?? string.Empty, isSystem });
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// With createIfMissing, the existence check is skipped and the flag is passed to GetDatabase
    /// for every path candidate. Without allowAliasCopy the temp alias copy is never opened, as a
    /// database written through it would not change the file at nsfPath.
    /// </summary>
    public static object OpenDatabase(object session, string nsfPath, bool createIfMissing = false, bool allowAliasCopy = true)
    {
        // Holds SessionGate for the whole open: it tries each path candidate, then an alias copy,
        // then builds the error, then calls Open if the database is not yet open. The existence
        // check is skipped when createIfMissing is set.
        if (string.IsNullOrWhiteSpace(nsfPath))
        {
            throw new ArgumentException("NSF path is required", nameof(nsfPath));
        }

        var full = Path.GetFullPath(nsfPath);
        if (!createIfMissing && !File.Exists(full))
        {
            throw new FileNotFoundException("NSF file not found", full);
        }

        lock (SessionGate)
        {
            dynamic? db = null;
            Exception? lastPathError = null;

            // Prefer full path; fall back to the original string and the 8.3 short path.
            foreach (var candidate in EnumerateGetDatabasePathCandidates(full, nsfPath))
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                try
                {
                    // The empty server name selects a local database. The first non-null result
                    // ends the loop, and only the first exception is kept for the final message.
                    db = ((dynamic)session).GetDatabase("", candidate, createIfMissing);
                    if (db != null)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    lastPathError ??= ex;
                    db = null;
                }
            }

            // Alias fallback: Notes often rejects ".." in file names and very long paths.
            if (db == null && allowAliasCopy && NeedsNotesFriendlyAlias(full))
            {
                try
                {
                    // On success the alias file stays in the temp folder, and the returned
                    // database refers to that copy rather than the file at nsfPath. The file is
                    // deleted right away if GetDatabase returns null or throws. The copy step's
                    // own pruning later removes files older than a day.
                    var aliasPath = CreateNotesFriendlyAliasCopy(full);
                    if (!string.IsNullOrEmpty(aliasPath))
                    {
                        try
                        {
                            db = ((dynamic)session).GetDatabase("", aliasPath, createIfMissing);
                            if (db == null)
                            {
                                try
                                {
                                    File.Delete(aliasPath);
                                }
                                catch
                                {
                                    // ignore
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            lastPathError ??= ex;
                            db = null;
                            try
                            {
                                File.Delete(aliasPath);
                            }
                            catch
                            {
                                // ignore
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    lastPathError ??= ex;
                }
            }

            if (db == null)
            {
                // Exception-based classification is preferred. Only when it gives Unknown is the
                // message text classified instead. Encryption or an ACL denial adds the hint to
                // supply a Notes ID.
                var msg = lastPathError?.Message ?? "GetDatabase returned null";
                var access = NsfAccessFailureClassifier.ClassifyException(lastPathError!) == NsfAccessFailureKind.Unknown
                    ? NsfAccessFailureClassifier.Classify(msg)
                    : NsfAccessFailureClassifier.ClassifyException(lastPathError!);
                var needsId = access == NsfAccessFailureKind.LocalFileEncryption
                              || access == NsfAccessFailureKind.AclDenied;
                throw new InvalidOperationException(
                    "Lotus Notes did not return a database object (GetDatabase returned null). " +
                    "Ensure NOTESINI is valid, process is 32-bit (x86), and the NSF can open with your Notes ID. " +
                    (needsId
                        ? "This NSF appears encrypted or ACL-protected — select Notes ID (.id) and password. "
                        : "") +
                    AppendPathFailureHints(full) +
                    (NotesIniPath != null ? $"NOTESINI={NotesIniPath}. " : "") +
                    $"Path: {full}. " + msg,
                    lastPathError);
            }

            try
            {
                // Open is called only when IsOpen is not true. A failed Open raises an error only
                // when the classifier says an ID retry would help; otherwise the database object
                // is returned as it is.
                if (db.IsOpen != true)
                {
                    db.Open();
                }
            }
            catch (Exception openEx)
            {
                if (NsfAccessFailureClassifier.ShouldOfferNotesIdRetry(openEx.Message))
                {
                    throw new InvalidOperationException(
                        "NSF Open failed — encrypted or ACL-protected database. " +
                        "Provide Notes ID (.id) and password (same as check/nsf). " +
                        openEx.Message,
                        openEx);
                }

                // Otherwise keep the database object as returned.
            }

            return db;
        }
    }

    /// <summary>
    /// Yields the full path first, then the caller's original string, then the 8.3 short form. The
    /// original and the short form are each skipped when they equal the full path, ignoring case.
    /// Example: "mail\a.nsf" run from C:\work yields "C:\work\mail\a.nsf", then "mail\a.nsf", then
    /// a short form if one differs.
    /// </summary>
    private static IEnumerable<string?> EnumerateGetDatabasePathCandidates(string full, string original)
    {
        yield return full;
        if (!string.Equals(full, original, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(original))
        {
            yield return original;
        }

        var shortPath = TryGetShortPathName(full);
        if (!string.IsNullOrEmpty(shortPath) && !string.Equals(shortPath, full, StringComparison.OrdinalIgnoreCase))
        {
            yield return shortPath;
        }
    }

    /// <summary>
    /// Files like <c>name..nsf</c> or very long paths commonly fail with
    /// "The system cannot find the file specified" even though the file exists.
    /// </summary>
    private static bool NeedsNotesFriendlyAlias(string path)
    {
        // Returns true when the full path is longer than 220 characters, the file name contains
        // "..", or the file name is longer than 80 characters. For example, "report..nsf" returns
        // true. Any exception returns false.
        try
        {
            if (path.Length > 220)
            {
                return true;
            }

            var name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            if (name.EndsWith("..nsf", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (name.Contains("..", StringComparison.Ordinal))
            {
                return true;
            }

            if (name.Length > 80)
            {
                return true;
            }
        }
        catch
        {
            // ignore
        }

        return false;
    }

    /// <summary>
    /// Returns at most one hint, and the ".." name check takes priority over the length check. Each
    /// hint ends in a space so it can be joined into the OpenDatabase message; otherwise the result
    /// is an empty string.
    /// </summary>
    private static string AppendPathFailureHints(string path)
    {
        try
        {
            var name = Path.GetFileName(path) ?? "";
            if (name.EndsWith("..nsf", StringComparison.OrdinalIgnoreCase)
                || name.Contains("..", StringComparison.Ordinal))
            {
                return "File name contains '..' before .nsf — Notes often cannot open these; try renaming to a single .nsf extension. ";
            }

            if (path.Length > 220)
            {
                return $"Very long path ({path.Length} chars) — Notes may reject it; copy to a shorter path. ";
            }
        }
        catch
        {
            // ignore
        }

        return "";
    }

    /// <summary>Copy NSF to a short ASCII temp path so NotesSession::GetDatabase can open it.</summary>
    private static string? CreateNotesFriendlyAliasCopy(string fullPath)
    {
        // Copies into a fixed folder under the temp path. Before copying, it deletes any .nsf file
        // there whose last write time is more than 24 hours old. Copy errors propagate, and
        // OpenDatabase catches them.
        var dir = Path.Combine(Path.GetTempPath(), "wc_nsf_open");
        Directory.CreateDirectory(dir);

        // Best-effort cleanup of alias copies older than 24h.
        try
        {
            foreach (var old in Directory.EnumerateFiles(dir, "*.nsf"))
            {
                try
                {
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(old) > TimeSpan.FromHours(24))
                    {
                        File.Delete(old);
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }
        catch
        {
            // ignore
        }

        // The name is the first 12 hex characters of a new GUID plus ".nsf", so it is short and
        // ASCII regardless of the source name.
        var id = Guid.NewGuid().ToString("N").Substring(0, 12);
        var aliasPath = Path.Combine(dir, id + ".nsf");
        File.Copy(fullPath, aliasPath, overwrite: true);
        return aliasPath;
    }

    /// <summary>
    /// Returns null on blank input, on failure, or on an empty result, so callers can skip the
    /// candidate.
    /// </summary>
    private static string? TryGetShortPathName(string longPath)
    {
        if (string.IsNullOrWhiteSpace(longPath))
        {
            return null;
        }

        try
        {
            var buffer = new System.Text.StringBuilder(520);
            // The API returns 0 on failure. When the buffer is too small, it returns the length it
            // needs, which is larger than the capacity.
            var length = GetShortPathNameW(longPath, buffer, (uint)buffer.Capacity);
            if (length == 0)
            {
                return null;
            }

            // The call is retried once with the capacity set to the reported length.
            if (length > buffer.Capacity)
            {
                buffer.Capacity = (int)length;
                length = GetShortPathNameW(longPath, buffer, (uint)buffer.Capacity);
                if (length == 0)
                {
                    return null;
                }
            }

            var result = buffer.ToString();
            return string.IsNullOrWhiteSpace(result) ? null : result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Resolve mail or names NSF template (bundled in engine templates\\).</summary>
    public static string ResolveTemplatePath(string? templateKind = null)
    {
        // Only "names", ignoring case, selects the address book. Any other value, including null,
        // selects mail. The primary file is looked for first in bundled and development locations,
        // then the preferred list in the Notes data folders. ALLELIX_NSF_TEMPLATE is used only
        // when none of these exist, and an InvalidOperationException is thrown if that fails too.
        var preferNames = string.Equals(templateKind, "names", StringComparison.OrdinalIgnoreCase);
        var candidates = preferNames
            ? new[] { "names.nsf", "pernames.nsf", "mail.nsf", "mailbox.nsf", "blank.nsf", "bookmark.nsf" }
            : new[] { "mail.nsf", "mailbox.nsf", "blank.nsf", "bookmark.nsf", "names.nsf" };

        foreach (var path in EnumerateTemplateCandidates(preferNames ? "names.nsf" : "mail.nsf", candidates))
        {
            if (File.Exists(path))
            {
                return path;
            }
        }

        // Last resort: explicit env path only (set ALLELIX_NSF_TEMPLATE to a valid file).
        var fromEnv = Environment.GetEnvironmentVariable("ALLELIX_NSF_TEMPLATE");
        if (!string.IsNullOrWhiteSpace(fromEnv) && File.Exists(fromEnv))
        {
            return fromEnv;
        }

        throw new InvalidOperationException(BuildTemplateNotFoundMessage(preferNames));
    }

    /// <summary>
    /// The wanted file and placement advice depend on the template kind. The list of tried sources
    /// is the same for both kinds.
    /// </summary>
    private static string BuildTemplateNotFoundMessage(bool preferNames)
    {
        var wanted = preferNames ? "names.nsf (contacts / address book)" : "mail.nsf (mail database)";
        return "NSF template not found for " + wanted + ". "
               + "Tried: engine templates\\ → vendor → HCL Notes Data → ALLELIX_NSF_TEMPLATE. "
               + (preferNames
                   ? "For contacts→NSF place names.nsf next to the engine under templates\\, or use Notes Data\\names.nsf."
                   : "For mail→NSF place mail.nsf next to the engine under templates\\, or use Notes Data\\mail.nsf.");
    }

    /// <summary>
    /// Yields candidates lazily, and the caller stops at the first file that exists. Later
    /// candidates are never computed once an earlier one matches. Relative segments go up five or
    /// six levels from the base directory and are normalized with GetFullPath.
    /// </summary>
    private static IEnumerable<string> EnumerateTemplateCandidates(
        string primaryFile,
        string[] preferred)
    {
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "templates", primaryFile);
        yield return Path.Combine(baseDir, primaryFile);

        // Repo / dev layout: apps/engine/vendor/InstallProject
        yield return Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..",
            "vendor", "InstallProject", primaryFile));
        yield return Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(),
            "apps", "engine", "vendor", "InstallProject", primaryFile));

        yield return Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(),
            "samples", "nsf", primaryFile));
        yield return Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "..",
            "samples", "nsf", primaryFile));

        // Runs only when enumeration gets this far, so a bundled template is found without reading
        // the registry. After this call, NotesDataPath is set if the registry supplied a
        // DataDirectory.
        TryApplyNotesEnvironment();
        if (!string.IsNullOrWhiteSpace(NotesDataPath))
        {
            foreach (var name in preferred)
            {
                yield return Path.Combine(NotesDataPath!, name);
            }
        }

        // The local application data Notes folder is tried even when the registry had no entry.
        var localData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HCL", "Notes", "Data");
        foreach (var name in preferred)
        {
            yield return Path.Combine(localData, name);
        }

        if (!string.IsNullOrWhiteSpace(NotesInstallPath))
        {
            var dataUnderInstall = Path.Combine(NotesInstallPath!, "Data");
            foreach (var name in preferred)
            {
                yield return Path.Combine(dataUnderInstall, name);
            }
        }
    }

    /// <summary>
    /// Creates the database, releases the opened object at once, and returns only the file path.
    /// </summary>
    public static string CreateOutputNsf(object session, string outputDir, string prefix, string? templateKind = null)
    {
        var created = CreateAndOpenOutputNsf(session, outputDir, prefix, templateKind);
        TryRelease(created.Database);
        return created.Path;
    }

    /// <summary>
    /// The target name is the prefix plus 8 hex characters from a new GUID. kind is used only in
    /// the error text. Template resolution can throw before any file is created. A Notes CreateCopy
    /// is tried first under SessionGate, and a plain file copy opened through OpenDatabase is the
    /// fallback.
    /// </summary>
    public static CreatedNsf CreateAndOpenOutputNsf(object session, string outputDir, string prefix, string? templateKind = null)
    {
        Directory.CreateDirectory(outputDir);
        var target = Path.Combine(outputDir, $"{prefix}_{Guid.NewGuid().ToString("N").Substring(0, 8)}.nsf");
        var kind = string.Equals(templateKind, "names", StringComparison.OrdinalIgnoreCase) ? "names" : "mail";
        var template = ResolveTemplatePath(templateKind);

        Exception? copyByNotesError = null;
        lock (SessionGate)
        {
            try
            {
                // Copy the template through Notes first; fall back to a plain file copy below.
                dynamic? templateDb = ((dynamic)session).GetDatabase("", template, false);

                try
                {
                    if (templateDb == null)
                    {
                        throw new InvalidOperationException("Cannot open NSF template: " + template);
                    }

                    try
                    {
                        if (!templateDb.IsOpen)
                        {
                            templateDb.Open();
                        }
                    }
                    catch
                    {
                        // CreateCopy may still work on an unopened template.
                    }

                    // Success requires both a non-null database object and the target file on
                    // disk. Otherwise the result is released and the code falls through to the
                    // file copy.
                    object? created = templateDb.CreateCopy("", target);

                    if (created is not null && File.Exists(target))
                    {
                        return new CreatedNsf(target, created);
                    }

                    TryRelease(created);
                }
                finally
                {
                    // The template database is released in every case, including the successful
                    // return. The created copy is returned to the caller unreleased.
                    TryRelease(templateDb);
                }
            }
            catch (Exception ex)
            {
                // The Notes error is kept only for the combined message if the fallback also
                // fails.
                copyByNotesError = ex;
            }
        }

        try
        {
            // Removes any partial file left by a failed CreateCopy. If the delete fails, File.Copy
            // with overwrite replaces the file instead.
            if (File.Exists(target))
            {
                try
                {
                    File.Delete(target);
                }
                catch
                {
                    // replace below
                }
            }

            File.Copy(template, target, overwrite: true);
            if (!File.Exists(target))
            {
                throw new InvalidOperationException("NSF template copy produced no file: " + template + " → " + target);
            }

            // This runs outside SessionGate, but OpenDatabase takes the lock itself; a
            // missing-file failure is wrapped into the combined error message. The output must be
            // the target itself, so no alias copy is opened in its place.
            var created = OpenDatabase(session, target, allowAliasCopy: false);
            return new CreatedNsf(target, created);
        }
        catch (Exception fileCopyEx)
        {
            // When both attempts failed, both messages are reported. When CreateCopy only returned
            // nothing, only the fallback error is reported.
            var detail = copyByNotesError != null
                ? $"CreateCopy failed ({copyByNotesError.Message}); File.Copy fallback also failed ({fileCopyEx.Message})"
                : fileCopyEx.Message;
            throw new InvalidOperationException(
                $"Notes could not create {kind} NSF '{target}' from '{template}'. {detail}", fileCopyEx);
        }
    }

    /// <summary>
    /// Reads the first item with the given name. A non-blank Text wins; otherwise the values are
    /// joined with "; ". Any failure, or an all-blank result, returns null. Example: blank Text
    /// with values " a " and "b" returns "a; b".
    /// </summary>
    public static string? ItemText(object docObj, string name)
    {
        try
        {
            dynamic doc = docObj;
            object? item;
            try
            {
                item = doc.GetFirstItem(name);
            }
            catch
            {
                item = null;
            }

            if (item is null)
            {
                return null;
            }

            dynamic itemObj = item;
            try
            {
                string? text = (string?)itemObj.Text;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
            catch
            {
                // fall through to values
            }

            var joined = ItemValuesJoined(item);
            if (!string.IsNullOrWhiteSpace(joined))
            {
                return joined;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>First raw value on an NSF item (do not use string cast — object[] is not null).</summary>
    public static string? ItemValuesFirst(object? itemObj)
    {
        // Uses the same trimming and blank filtering as ItemValuesList, so leading blank values
        // are skipped and the first non-blank value is returned; null when there is none.
        var list = ItemValuesList(itemObj);
        return list.Count > 0 ? list[0] : null;
    }

    /// <summary>
    /// Example: values "x" and "y" give "x; y", and no usable values give null rather than an empty
    /// string.
    /// </summary>
    private static string? ItemValuesJoined(object? itemObj)
    {
        var list = ItemValuesList(itemObj);
        return list.Count == 0 ? null : string.Join("; ", list);
    }

    /// <summary>
    /// Turns the many shapes a Values property can take into a list of trimmed, non-blank strings,
    /// keeping their order. Example: an object[] holding " x ", "" and 3 gives "x" and "3". A null
    /// item, a failed read or a null value gives an empty list.
    /// </summary>
    private static List<string> ItemValuesList(object? itemObj)
    {
        var list = new List<string>();
        if (itemObj is null)
        {
            return list;
        }

        object? raw;
        try
        {
            raw = ((dynamic)itemObj).Values;
        }
        catch
        {
            return list;
        }

        if (raw is null)
        {
            return list;
        }

        // Strings are tested before IEnumerable, because a string would otherwise be enumerated
        // character by character.
        if (raw is string str)
        {
            if (!string.IsNullOrWhiteSpace(str))
            {
                list.Add(str.Trim());
            }

            return list;
        }

        if (raw is object[] arr)
        {
            foreach (var v in arr)
            {
                var t = Convert.ToString(v)?.Trim();
                if (!string.IsNullOrWhiteSpace(t))
                {
                    list.Add(t);
                }
            }

            return list;
        }

        // Covers typed or multidimensional arrays that are not object[]. Their elements are
        // enumerated in storage order.
        if (raw is Array ma)
        {
            foreach (var v in ma)
            {
                var t = Convert.ToString(v)?.Trim();
                if (!string.IsNullOrWhiteSpace(t))
                {
                    list.Add(t);
                }
            }

            return list;
        }

        if (raw is IEnumerable enumerable and not string)
        {
            foreach (var v in enumerable)
            {
                var t = Convert.ToString(v)?.Trim();
                if (!string.IsNullOrWhiteSpace(t))
                {
                    list.Add(t);
                }
            }

            return list;
        }

        // Any other scalar, such as a number or date, is converted with the current culture.
        var single = Convert.ToString(raw)?.Trim();
        if (!string.IsNullOrWhiteSpace(single))
        {
            list.Add(single);
        }

        return list;
    }

    /// <summary>Release an underlying COM RCW (NotesDatabase, NotesDocument, session wrappers).</summary>
    public static void TryRelease(object? com)
    {
        // Only runtime-callable wrappers are released; null and ordinary objects are ignored.
        // ReleaseComObject lowers the wrapper's reference count, so the object must not be used
        // after this call.
        if (com != null && Marshal.IsComObject(com))
        {
            try
            {
                Marshal.ReleaseComObject(com);
            }
            catch
            {
                // ignore
            }
        }
    }

    private static void TryInitialize(object session)
    {
        var methodNames = new[] { "Initialize", "initialize" };
        foreach (var methodName in methodNames)
        {
            try
            {
                session.GetType().InvokeMember(
                    methodName,
                    BindingFlags.InvokeMethod,
                    null,
                    session,
                    new object[] { "" });
            }
            catch
            {
                try
                {
                    session.GetType().InvokeMember(
                        methodName,
                        BindingFlags.InvokeMethod,
                        null,
                        session,
                        Array.Empty<object>());
                    break;
                }
                catch
                {
                    // try next name
                }

                continue;
            }

            break;
        }
    }

    /// <summary>
    /// Sets process-level variables only. The program folder is prepended to PATH unless PATH
    /// already contains it, ignoring case. The separate try blocks let the data directory variables
    /// still be set if the first block fails.
    /// </summary>
    private static void ApplyNotesRuntimeEnvironmentVariables(string notesProgramDir, string? notesDataDir)
    {
        try
        {
            var root = notesProgramDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var env = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (env.IndexOf(root, StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Prepending makes this folder come first when PATH is searched, ahead of other
                // folders.
                Environment.SetEnvironmentVariable("PATH", root + ";" + env);
            }

            Environment.SetEnvironmentVariable("Notes_ExecDirectory", root);
        }
        catch
        {
            // best-effort
        }

        try
        {
            if (!string.IsNullOrEmpty(notesDataDir))
            {
                var data = notesDataDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Environment.SetEnvironmentVariable("Directory", data);
                Environment.SetEnvironmentVariable("Notes_DataDirectory", data);
            }
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Tries HCL keys first, then IBM Lotus and Lotus keys, in the 32-bit and 64-bit registry
    /// views. The first key that exists with a non-empty Path wins. Each TryReadKey call resets the
    /// out values, so a skipped key leaves nothing behind.
    /// </summary>
    private static bool TryReadNotesFromRegistry(out string? path, out string? version, out string? dataDirectory)
    {
        path = version = dataDirectory = null;

        if (TryReadKey(@"SOFTWARE\WOW6432Node\HCL\Notes", RegistryView.Registry32, out path, out version, out dataDirectory))
        {
            return true;
        }

        if (TryReadKey(@"SOFTWARE\HCL\Notes", RegistryView.Registry32, out path, out version, out dataDirectory))
        {
            return true;
        }

        if (TryReadKey(@"SOFTWARE\HCL\Notes", RegistryView.Registry64, out path, out version, out dataDirectory))
        {
            return true;
        }

        if (TryReadKey(@"SOFTWARE\WOW6432Node\IBM\Lotus\Notes", RegistryView.Registry32, out path, out version, out dataDirectory))
        {
            return true;
        }

        if (TryReadKey(@"SOFTWARE\IBM\Lotus\Notes", RegistryView.Registry64, out path, out version, out dataDirectory))
        {
            return true;
        }

        if (TryReadKey(@"SOFTWARE\WOW6432Node\Lotus\Notes", RegistryView.Registry32, out path, out version, out dataDirectory))
        {
            return true;
        }

        if (TryReadKey(@"SOFTWARE\Lotus\Notes", RegistryView.Registry64, out path, out version, out dataDirectory))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Opens HKLM in the given view. Values that are missing or not strings become null, and
    /// Version falls back to NotesVersion. Only a non-empty Path counts as found.
    /// </summary>
    private static bool TryReadKey(string subKey, RegistryView view, out string? path, out string? version, out string? dataDirectory)
    {
        path = version = dataDirectory = null;
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = baseKey.OpenSubKey(subKey);
            if (key is null)
            {
                return false;
            }

            path = key.GetValue("Path") as string;
            version = key.GetValue("Version") as string ?? key.GetValue("NotesVersion") as string;
            dataDirectory = key.GetValue("DataDirectory") as string;
            return !string.IsNullOrEmpty(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks in the install folder, then the data folder, then a Data subfolder of the install
    /// folder, and returns the first notes.ini that exists.
    /// </summary>
    private static string? FindNotesIni(string? installPath, string? dataPath)
    {
        try
        {
            if (!string.IsNullOrEmpty(installPath))
            {
                var fromInstall = Path.Combine(installPath!, "notes.ini");
                if (File.Exists(fromInstall))
                {
                    return fromInstall;
                }
            }

            if (!string.IsNullOrEmpty(dataPath))
            {
                var fromData = Path.Combine(dataPath!, "notes.ini");
                if (File.Exists(fromData))
                {
                    return fromData;
                }
            }

            if (!string.IsNullOrEmpty(installPath))
            {
                var nested = Path.Combine(installPath!, "Data", "notes.ini");
                if (File.Exists(nested))
                {
                    return nested;
                }
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    /// <summary>
    /// Uses the process's default registry view and reads only the Lotus key. It sets PATH and, if
    /// still unset, NotesInstallPath; version, data and ini stay null. It returns before setting
    /// NotesInstallPath when the folder is missing or PATH already contains it.
    /// </summary>
    private static void PrependNotesToPathLegacy()
    {
        try
        {
            using var notesKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Lotus\Notes")
                ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lotus\Notes");
            var notesPath = notesKey?.GetValue("Path") as string;
            if (string.IsNullOrWhiteSpace(notesPath) || !Directory.Exists(notesPath))
            {
                return;
            }

            var envPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (envPath.Contains(notesPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The trailing backslash is trimmed before the ';' separator is added.
            Environment.SetEnvironmentVariable("PATH", notesPath.TrimEnd('\\') + ";" + envPath);
            NotesInstallPath ??= notesPath;
        }
        catch
        {
            // best effort
        }
    }
}
