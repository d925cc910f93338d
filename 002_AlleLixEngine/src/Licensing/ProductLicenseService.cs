/*
 * Decides which licensing mode the engine runs in and which converters get the per-converter item
 * cap. A lazily created singleton first loads a catalog of valid key lines, from a file or an
 * embedded resource. It then reads an AES-encrypted license file under the user's application data
 * folder and decrypts each line into a purchased feature entry shaped prefix#suffix#….
 * Command-line and environment flags can force evaluation or full mode, and
 * ApplyDeveloperOverrides reapplies them after every reload so they win over what is on disk.
 * Activate matches an entered key against the catalog, appends the matching line encrypted, and
 * reloads. Every public instance method takes the _gate lock, and the …Unlocked helpers expect it
 * to be held already.
 */
using System.Security.Cryptography;
using System.Text;

namespace AlleLix.Engine.Licensing;

/// <summary>
/// Loads license.txt from %AppData%\_checkdb\licW.db, validates keys vs licenseKey.txt (AES catalog).
/// Trial/demo users: 25 items per job stream (see DemoItemLimit).
/// </summary>
public sealed class ProductLicenseService
{
    /// <summary>
    /// Key for EncryptString and DecryptString. Its UTF-8 bytes become the AES key, so it must
    /// encode to 16, 24 or 32 bytes. Changing it makes every existing license file line fail to
    /// decrypt, and each such line is then skipped.
    /// </summary>
    public const string EncryptText = "YOUR_AES_KEY_16B";

    /// <summary>Per-converter item cap for evaluation / demo builds.</summary>
    public const int DemoItemLimit = 25;

    /// <summary>
    /// The text writes the number 25 literally, so it does not follow DemoItemLimit if that
    /// constant changes.
    /// </summary>
    public const string DemoMessage =
        "As you are using Trial version, so maximum 25 files/messages {per folder} will get processed. Activate license for full version.";

    /// <summary>
    /// Process-wide single instance, created on first access by the default thread-safe Lazy.
    /// </summary>
    public static ProductLicenseService Instance => Lazy.Value;

    /// <summary>
    /// Starts true, so the service reports a trial until ReloadFromDisk or a developer override
    /// says otherwise.
    /// </summary>
    public bool IsDemo { get; private set; } = true;
    /// <summary>
    /// True only when a decrypted license line exactly matches a catalog line, or when the full
    /// override is active.
    /// </summary>
    public bool IsValid { get; private set; }

    /// <summary>From --demo / ALLELIX_DEMO.</summary>
    public bool DeveloperForceDemo { get; private set; }

    /// <summary>From --full / ALLELIX_ALLOW_QA_FULL only — QA testing, not for customers.</summary>
    public bool DeveloperForceFull { get; private set; }

    /// <summary>Source builds (<c>--demo</c> defaults): always 25-item trial unless the QA full override is active.</summary>
    public bool CodeForceDemo { get; private set; }

    /// <summary>
    /// Activation is refused only while CodeForceDemo is set. The other demo flags still let a key
    /// be entered.
    /// </summary>
    public bool AllowLicenseActivation => !CodeForceDemo;

    /// <summary>
    /// Set by RebuildArrays when a purchased entry starts with ALL#ALL#, and by the full override.
    /// </summary>
    public bool IsAllToAll { get; private set; }
    public IReadOnlyList<string> PurchasedLicenses => _purchased;
    /// <summary>
    /// Replaced as a whole, never mutated in place, by RebuildArrays and ApplyDeveloperOverrides.
    /// </summary>
    public IReadOnlyList<string> ActivatedPrefixes { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> ActivatedSuffixes { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Empty until Initialize resolves the license file path.
    /// </summary>
    public string LicenseFilePath { get; private set; } = "";

    /// <summary>
    /// Guards all mutable state below. Public methods lock it, and the …Unlocked helpers rely on
    /// the caller already holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Maps the fifth '#' segment of each catalog line to the whole trimmed line. If two lines
    /// share a segment, the later line wins.
    /// </summary>
    private readonly Dictionary<string, string> _licHash = new(StringComparer.Ordinal);
    /// <summary>
    /// Every non-blank trimmed catalog line, used for exact whole-key matches.
    /// </summary>
    private readonly HashSet<string> _arrLicKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Distinct feature parts from the license file, in file order. Each part is a decrypted line
    /// with its final '#' segment removed.
    /// </summary>
    private readonly List<string> _purchased = new();

    private static readonly Lazy<ProductLicenseService> Lazy = new(() => new ProductLicenseService());

    /// <summary>
    /// Order matters: the catalog must be loaded before ReloadFromDisk, because IsValid is decided
    /// by looking up decrypted lines in _arrLicKeys.
    /// </summary>
    public void Initialize(string? licenseKeyCatalogPath = null)
    {
        lock (_gate)
        {
            LoadCatalog(licenseKeyCatalogPath);
            LicenseFilePath = ResolveLicDbPath();
            ReloadFromDisk();
        }
    }

    /// <param name="codeForceDemo">
    /// <c>true</c> only in Debug builds — each Run: <c>--demo</c> flag unless QA <c>--full</c>.
    /// <c>false</c> for Release/published exe — <c>--demo</c> env forces trial; <c>--full</c> ignored without QA env.
    /// </param>
    public void ApplyDeveloperFlags(string[] args, bool codeForceDemo = false)
    {
        // Example: codeForceDemo true with no flags gives forced demo and CodeForceDemo true. With
        // ALLELIX_ALLOW_QA_FULL=1 plus --full, wantsFull is true, so CodeForceDemo becomes false
        // and forced demo is cleared even if --demo is also present.
        lock (_gate)
        {
            // A null args array is treated as empty, so the Any checks below cannot throw.
            args ??= Array.Empty<string>();
            var wantsDemo = args.Any(a => a.Equals("--demo", StringComparison.OrdinalIgnoreCase))
                            || TruthyEnv("ALLELIX_DEMO");

            // QA full requires an explicit env opt-in — never from a plain --demo exe build.
            var qaFullOptIn = TruthyEnv("ALLELIX_ALLOW_QA_FULL");
            // Without the opt-in variable, --full and ALLELIX_FULL are ignored entirely.
            var wantsFull = qaFullOptIn &&
                            (args.Any(a => a.Equals("--full", StringComparison.OrdinalIgnoreCase))
                             || TruthyEnv("ALLELIX_FULL"));

            var wantsForcedDemo = wantsDemo || (codeForceDemo && !wantsFull);
            var wantsForcedFull = wantsFull;
            // When demo and full are both requested, full wins.
            if (wantsForcedDemo && wantsForcedFull)
                wantsForcedDemo = false;

            CodeForceDemo = codeForceDemo && !wantsFull;
            DeveloperForceDemo = wantsForcedDemo;
            DeveloperForceFull = wantsForcedFull;

            // Applies the new flags to the current state at once. ReloadFromDisk applies them
            // again, so calling this before or after Initialize gives the same final flags.
            ApplyDeveloperOverrides();
        }
    }

    /// <summary>
    /// Builds an anonymous object for serialization. Whenever a forced demo is active, every
    /// licensed field is blanked or false regardless of what the license file holds.
    /// </summary>
    public object GetStatusPayload(IReadOnlyList<string>? allConverters = null)
    {
        lock (_gate)
        {
            // Source builds (--demo) always count as trial, even if license.txt has keys.
            var isEvaluation = CodeForceDemo || DeveloperForceDemo;

            var activatedFeatureLabels = isEvaluation ? Array.Empty<string>() : BuildActivatedFeatureLabels();

            // Lists converters whose demo limit is 0, meaning no item cap. The list is empty in
            // evaluation or when no converter list is passed.
            var trialConverters = isEvaluation || allConverters == null
                ? Array.Empty<string>()
                : allConverters.Where(c => GetDemoLimitForConverterUnlocked(c) == 0).ToArray();

            // Uses IsConverterAllowedUnlocked, which accepts every non-blank id, so this holds all
            // non-blank ids passed in.
            var fullLicenseConverters = allConverters == null
                ? Array.Empty<string>()
                : allConverters.Where(IsConverterAllowedUnlocked).ToArray();

            return new
            {
                type = "licenseInfo",
                isValid = !isEvaluation && IsValid,
                isDemo = isEvaluation || IsPureEvaluationUnlocked(),
                isAllToAll = !isEvaluation && IsAllToAll,
                isDeveloperForceDemo = isEvaluation,
                // Full features only via QA env vars; never from --demo exe builds.
                isDeveloperForceFull = DeveloperForceFull,
                allowLicenseActivation = AllowLicenseActivation,
                isPartiallyLicensed = !isEvaluation && HasPartialLicense(),
                copyTitle = ResolveCopyTitle(),
                activatedPrefixes = isEvaluation ? Array.Empty<string>() : ActivatedPrefixes.ToArray(),
                activatedSuffixes = isEvaluation ? Array.Empty<string>() : ActivatedSuffixes.ToArray(),
                activatedFeatureLabels = activatedFeatureLabels.ToArray(),
                fullLicenseConverters,
                trialConverters,
                demoItemLimit = DemoItemLimit,
                message = BuildStatusMessage(),
                generatedAt = DateTime.UtcNow.ToString("O")
            };
        }
    }

    /// <summary>
    /// Returns a success flag and a user-facing message. The license file is written only when some
    /// catalog line is accepted, and state is reloaded only after a successful append.
    /// </summary>
    public (bool ok, string message) Activate(string keyEntered)
    {
        lock (_gate)
        {
            if (!AllowLicenseActivation)
            {
                return (false, "License activation is not available in the evaluation build");
            }

            keyEntered = (keyEntered ?? "").Trim();
            if (string.IsNullOrEmpty(keyEntered))
                return (false, "Please enter license key");

            // Creates the license folder before any append. The catalog is then reloaded so a key
            // is checked against the current catalog contents.
            EnsureLicenseDirectory();
            LoadCatalog(null);
            if (_licHash.Count == 0)
                return (false, "License catalog (licenseKey.txt) not found");

            var parts = keyEntered.Split('#');
            var linesAdded = false;
            try
            {
                // A four-segment key must match a catalog line exactly, and its fourth segment
                // must also be a key in _licHash.
                if (parts.Length == 4)
                {
                    if (!_arrLicKeys.Contains(keyEntered))
                        return (false, "Invalid License key, kindly contact support team");
                    var hash = parts[3];
                    if (!_licHash.TryGetValue(hash, out var ok))
                        return (false, "Invalid License key, kindly contact support team");
                    AppendEncrypted(ok);
                    linesAdded = true;
                }
                else
                {
                    // Longer keys: each segment from the fifth onward is looked up in _licHash,
                    // and every hit appends its full catalog line. Example: a#b#c#d#h1#h2 with
                    // both h1 and h2 indexed appends two lines.
                    for (var i = 4; i < parts.Length; i++)
                    {
                        var k = parts[i].Trim();
                        if (_licHash.TryGetValue(k, out var ok))
                        {
                            AppendEncrypted(ok);
                            linesAdded = true;
                        }
                    }

                    // If no segment matched, a key that equals a catalog line word for word is
                    // stored as entered.
                    if (!linesAdded && _arrLicKeys.Contains(keyEntered))
                    {
                        AppendEncrypted(keyEntered);
                        linesAdded = true;
                    }
                    else if (!linesAdded && parts.Length >= 5)
                    {
                        // Last-segment lookup in _licHash, used when neither earlier path added a
                        // line.
                        var hash = parts[^1].Trim();
                        if (_licHash.TryGetValue(hash, out var ok))
                        {
                            AppendEncrypted(ok);
                            linesAdded = true;
                        }
                    }
                }
            }
            catch
            {
                return (false, "Invalid License key, kindly contact support team");
            }

            if (!linesAdded)
                return (false, "Invalid License key, kindly contact support team");

            ReloadFromDisk();
            return (true, "License activated successfully");
        }
    }

    /// <summary>
    /// Locked wrapper around the unlocked check.
    /// </summary>
    public bool IsConverterAllowed(string? converterId)
    {
        lock (_gate) return IsConverterAllowedUnlocked(converterId);
    }

    private bool IsConverterAllowedUnlocked(string? converterId)
    {
        // Any non-null, non-blank id is accepted. Null, empty or whitespace ids are rejected.
        if (string.IsNullOrWhiteSpace(converterId)) return false;
        return true;
    }

    /// <summary>
    /// Returns 0 for no cap, or DemoItemLimit when the converter is capped.
    /// </summary>
    public int GetDemoLimitForConverter(string? converterId)
    {
        lock (_gate) return GetDemoLimitForConverterUnlocked(converterId);
    }

    private int GetDemoLimitForConverterUnlocked(string? converterId)
    {
        // Full override and all-to-all are checked before forced demo. ApplyDeveloperOverrides
        // never leaves both full and demo set, so this order only matters if state is changed
        // elsewhere.
        if (DeveloperForceFull || IsAllToAll)
            return 0;
        if (CodeForceDemo || DeveloperForceDemo)
            return DemoItemLimit;
        if (IsConverterFullyLicensedUnlocked(converterId))
            return 0;
        return DemoItemLimit;
    }

    /// <summary>Converter fully licensed (All#All or prefix#ALL / ALL#suffix — not ADVANCE-only).</summary>
    public bool IsConverterFullyLicensed(string? converterId)
    {
        lock (_gate) return IsConverterFullyLicensedUnlocked(converterId);
    }

    /// <summary>
    /// Forced demo always reports not licensed. Otherwise each prefix/suffix pair produced by
    /// LicenseFeatureMap.Candidates is tested against the purchased entries.
    /// </summary>
    private bool IsConverterFullyLicensedUnlocked(string? converterId)
    {
        if (CodeForceDemo || DeveloperForceDemo)
            return false;
        if (DeveloperForceFull || IsAllToAll)
            return true;

        foreach (var (prefix, suffix) in LicenseFeatureMap.Candidates(converterId))
        {
            if (HasFeatureUnlocked(prefix, suffix))
                return true;
        }

        return false;
    }

    public bool HasFeature(string prefix, string suffix)
    {
        lock (_gate)
        {
            // Unlike the converter checks, this returns true while IsDemo is set, so a trial
            // reports every feature as present.
            if (DeveloperForceFull || IsDemo || IsAllToAll)
                return true;
            return HasFeatureUnlocked(prefix, suffix);
        }
    }

    /// <summary>
    /// Compares only the first two '#' segments of each purchased entry, trimmed and
    /// case-insensitively. ALL in either position acts as a wildcard. Example: OFFICE#ALL#…
    /// satisfies prefix OFFICE with any suffix.
    /// </summary>
    private bool HasFeatureUnlocked(string prefix, string suffix)
    {
        foreach (var entry in _purchased)
        {
            var seg = entry.Split('#');
            if (seg.Length < 2) continue;
            var p = seg[0].Trim();
            var s = seg[1].Trim();
            if (p.Equals("ALL", StringComparison.OrdinalIgnoreCase) &&
                s.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                return true;
            if (p.Equals(prefix, StringComparison.OrdinalIgnoreCase) &&
                s.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                return true;
            if (p.Equals("ALL", StringComparison.OrdinalIgnoreCase) &&
                s.Equals(suffix, StringComparison.OrdinalIgnoreCase))
                return true;
            if (p.Equals(prefix, StringComparison.OrdinalIgnoreCase) &&
                s.Equals(suffix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Rebuilds purchased state from the license file. A missing or empty file yields a plain
    /// trial, and developer overrides are applied last on every path.
    /// </summary>
    private void ReloadFromDisk()
    {
        _purchased.Clear();
        IsValid = false;

        if (!File.Exists(LicenseFilePath))
        {
            IsDemo = true;
            IsAllToAll = false;
            RebuildArrays();
            ApplyDeveloperOverrides();
            return;
        }

        var lines = File.ReadAllLines(LicenseFilePath);
        if (lines.Length == 0)
        {
            IsDemo = true;
            IsAllToAll = false;
            RebuildArrays();
            ApplyDeveloperOverrides();
            return;
        }

        foreach (var row in lines)
        {
            if (string.IsNullOrWhiteSpace(row)) continue;
            try
            {
                // Each line is Base64 AES ciphertext. A line that fails to decode or decrypt
                // throws and is skipped by the catch.
                var dec = DecryptString(EncryptText, row.Trim());
                // The text after the last '#' is dropped. Example: ALL#ALL#x#h decrypts to feature
                // part ALL#ALL#x. A line with no '#', or one that starts with '#', is ignored.
                var idx = dec.LastIndexOf('#');
                if (idx <= 0) continue;
                var featurePart = dec.Substring(0, idx).Trim();
                if (!_purchased.Contains(featurePart))
                    _purchased.Add(featurePart);
                // Only an exact match against the catalog marks the license valid. A feature part
                // is still recorded even when its line does not match.
                if (_arrLicKeys.Contains(dec.Trim()))
                    IsValid = true;
            }
            catch
            {
                // skip corrupt line
            }
        }

        // Stays a trial unless at least one line matched the catalog and at least one feature part
        // was read.
        IsDemo = !IsValid || _purchased.Count == 0;
        RebuildArrays();
        ApplyDeveloperOverrides();
    }

    /// <summary>
    /// Full override sets an all-features state, while forced demo clears it. When neither flag is
    /// set, the disk-derived state is left unchanged.
    /// </summary>
    private void ApplyDeveloperOverrides()
    {
        if (DeveloperForceFull)
        {
            IsDemo = false;
            IsValid = true;
            IsAllToAll = true;
            ActivatedPrefixes = new[] { "ALL" };
            ActivatedSuffixes = new[] { "ALL" };
            return;
        }

        if (CodeForceDemo || DeveloperForceDemo)
        {
            IsDemo = true;
            IsAllToAll = false;
            IsValid = false;
            ActivatedPrefixes = Array.Empty<string>();
            ActivatedSuffixes = Array.Empty<string>();
        }
    }

    /// <summary>
    /// Evaluation — no license keys (25-item trial per converter). Distinct from partial license (some keys,
    /// still trial for other converters).
    /// </summary>
    public bool IsPureEvaluation()
    {
        lock (_gate) return IsPureEvaluationUnlocked();
    }

    /// <summary>
    /// Forced demo counts as pure evaluation even if the license file holds entries.
    /// </summary>
    private bool IsPureEvaluationUnlocked()
    {
        if (CodeForceDemo || DeveloperForceDemo)
            return true;
        if (DeveloperForceFull || IsAllToAll || _purchased.Count > 0)
            return false;
        return true;
    }

    /// <summary>
    /// True when some entries are purchased but there is no all-to-all grant, no full override and
    /// no forced demo.
    /// </summary>
    private bool HasPartialLicense()
    {
        if (CodeForceDemo || DeveloperForceDemo)
            return false;
        return _purchased.Count > 0 && !IsAllToAll && !DeveloperForceFull;
    }

    private string ResolveCopyTitle()
    {
        if (CodeForceDemo || DeveloperForceDemo)
            return "AlleLix Software - Evaluation Copy 11.0";
        if (DeveloperForceFull || IsAllToAll || _purchased.Count > 0)
            return "AlleLix Software - Licensed Copy 11.0";
        return "AlleLix Software - Evaluation Copy 11.0";
    }

    /// <summary>
    /// Three prefix/suffix combinations get fixed labels. Every other entry becomes "Prefix →
    /// Suffix", with duplicates dropped case-insensitively.
    /// </summary>
    private IReadOnlyList<string> BuildActivatedFeatureLabels()
    {
        var labels = new List<string>();
        foreach (var entry in _purchased)
        {
            var seg = entry.Split('#');
            if (seg.Length < 2) continue;
            var p = seg[0];
            var s = seg[1];
            if (p.Equals("ALL", StringComparison.OrdinalIgnoreCase) &&
                s.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                labels.Add("All features");
                continue;
            }
            if (p.Equals("ALL", StringComparison.OrdinalIgnoreCase) &&
                s.Equals("EXTRACT", StringComparison.OrdinalIgnoreCase))
            {
                labels.Add("Extract data (all sources)");
                continue;
            }
            if (p.Equals("OFFICE", StringComparison.OrdinalIgnoreCase) &&
                s.Equals("BACKUP", StringComparison.OrdinalIgnoreCase) ||
                p.Equals("OFFICEBACKUP", StringComparison.OrdinalIgnoreCase) &&
                s.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                labels.Add("Office 365 Backup (all destinations)");
                continue;
            }

            var label = FormatFeatureToken(p) + " → " + FormatFeatureToken(s);
            if (!labels.Contains(label, StringComparer.OrdinalIgnoreCase))
                labels.Add(label);
        }

        return labels;
    }

    /// <summary>
    /// Known tokens map to fixed display names, and a trailing '^' is stripped before retrying.
    /// Unknown tokens longer than 4 characters become capitalised, so ABCDEF gives Abcdef, while
    /// shorter ones are upper-cased, so pdf gives PDF.
    /// </summary>
    private static string FormatFeatureToken(string token)
    {
        token = (token ?? "").Trim();
        if (string.IsNullOrEmpty(token)) return token;
        var u = token.ToUpperInvariant();
        var name = u switch
        {
            "OFFICE" or "OFFICE1" or "OFFICE2" => "Office 365",
            "OFFICE365" or "OFFICEBACKUP" => "Office 365 Backup",
            "GSUITE" => "G Suite",
            "IMAP2" => "IMAP",
            "BACKUP" => "IMAP Backup",
            "EXTRACT" => "Extract data",
            "THUN" => "Thunderbird",
            "CONTACTS" => "Contacts",
            "ALL" => "All",
            _ => null
        };
        if (name != null)
            return name;
        if (token.EndsWith('^'))
            return FormatFeatureToken(token.TrimEnd('^'));
        return token.Length > 4
            ? char.ToUpperInvariant(token[0]) + token[1..].ToLowerInvariant()
            : token.ToUpperInvariant();
    }

    /// <summary>
    /// Accepts 1, true or yes in any letter case. An unset variable gives null and counts as false.
    /// </summary>
    private static bool TruthyEnv(string name)
    {
        var v = Environment.GetEnvironmentVariable(name);
        return string.Equals(v, "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)
               || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Message priority: full override, then forced demo, then all-to-all, then the list of
    /// activated labels, then a no-features message.
    /// </summary>
    private string BuildStatusMessage()
    {
        if (DeveloperForceFull)
            return "QA --full override — all converters unlocked (not a customer license)";
        if (CodeForceDemo || DeveloperForceDemo)
            return $"Evaluation Copy — all converters, max {DemoItemLimit} items each. Buy a license for unlimited use.";

        if (IsAllToAll)
            return "All features activated — no trial limit";

        var labels = BuildActivatedFeatureLabels();
        if (labels.Count > 0)
        {
            var list = string.Join(", ", labels);
            return $"Activated (full): {list}. Other converters: {DemoItemLimit}-item trial until you activate their keys.";
        }

        return $"No features activated — all converters trial ({DemoItemLimit} items). Enter product key to unlock full features.";
    }

    /// <summary>
    /// The ALL#ALL# prefix needs a third segment in the feature part, so an entry of just ALL#ALL
    /// does not set IsAllToAll, although HasFeatureUnlocked still treats it as a wildcard.
    /// </summary>
    private void RebuildArrays()
    {
        var pre = new List<string>();
        var suf = new List<string>();
        IsAllToAll = false;
        foreach (var e in _purchased)
        {
            if (e.StartsWith("ALL#ALL#", StringComparison.OrdinalIgnoreCase))
            {
                // One all-to-all entry discards any prefixes and suffixes gathered so far and
                // stops the scan.
                IsAllToAll = true;
                pre.Clear();
                suf.Clear();
                pre.Add("ALL");
                suf.Add("ALL");
                break;
            }

            var b = e.Split('#');
            if (b.Length >= 2)
            {
                pre.Add(b[0].Trim());
                suf.Add(b[1].Trim());
            }
        }

        ActivatedPrefixes = pre;
        ActivatedSuffixes = suf;
    }

    private void AppendEncrypted(string plainLicenseLine)
    {
        // Encryption uses a fixed key and a zero IV, so equal plaintext always yields equal
        // ciphertext. That is what allows the duplicate check below to compare ciphertext.
        var enc = EncryptString(EncryptText, plainLicenseLine);
        if (File.Exists(LicenseFilePath))
        {
            var existing = File.ReadAllLines(LicenseFilePath);
            // Substring match on each existing line. If the ciphertext is already present, nothing
            // is written.
            if (existing.Any(l => l.Contains(enc, StringComparison.Ordinal)))
                return;
            File.AppendAllLines(LicenseFilePath, new[] { enc });
        }
        else
        {
            File.AppendAllLines(LicenseFilePath, new[] { enc });
        }
    }

    private void EnsureLicenseDirectory()
    {
        var dir = Path.GetDirectoryName(LicenseFilePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }

    private static string ResolveLicDbPath()
    {
        // The per-user roaming application data folder from the OS.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(Path.Combine(appData, "_checkdb"), "licW.db");
    }

    /// <summary>
    /// Clears both lookups first, so a catalog that cannot be found leaves them empty. Activate
    /// reports that case through the _licHash count check.
    /// </summary>
    private void LoadCatalog(string? hint)
    {
        _licHash.Clear();
        _arrLicKeys.Clear();

        string[]? lines = null;
        var path = ResolveCatalogPath(hint);
        if (path != null && File.Exists(path))
        {
            lines = File.ReadAllLines(path);
        }
        else
        {
            lines = ReadEmbeddedCatalogLines();
        }

        // An empty or missing catalog returns with nothing loaded.
        if (lines == null || lines.Length == 0)
            return;

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var trimmed = line.Trim();
            _arrLicKeys.Add(trimmed);
            var parts = trimmed.Split('#');
            // Only lines with at least five segments get a _licHash entry. Shorter lines can still
            // match exactly through _arrLicKeys.
            if (parts.Length >= 5)
            {
                var hash = parts[4].Trim();
                _licHash[hash] = trimmed;
            }
        }
    }

    /// <summary>
    /// Tries the namespaced resource name first, then the bare name. It splits on CRLF, LF or CR,
    /// keeping blank lines, which LoadCatalog skips.
    /// </summary>
    private static string[]? ReadEmbeddedCatalogLines()
    {
        var asm = typeof(ProductLicenseService).Assembly;
        foreach (var name in new[] { "AlleLix.Engine.Licensing.licenseKey.txt", "licenseKey.txt" })
        {
            try
            {
                using var stream = asm.GetManifestResourceStream(name);
                if (stream is null) continue;
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd().Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            }
            catch
            {
                // try next logical name
            }
        }

        return null;
    }

    /// <summary>
    /// A hint path that exists always wins. Otherwise an edition.locked file beside the executable
    /// forces the embedded catalog, and failing that a path four levels above the base directory is
    /// used if it exists.
    /// </summary>
    private static string? ResolveCatalogPath(string? hint)
    {
        if (!string.IsNullOrWhiteSpace(hint) && File.Exists(hint))
            return hint;

        // Release edition must use embedded licenseKey.txt only (never ship the .txt beside the exe).
        var baseDir = AppContext.BaseDirectory;
        if (File.Exists(Path.Combine(baseDir, "edition.locked")))
            return null;

        var dev = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "AlleLix.Engine", "Licensing", "licenseKey.txt"));
        return File.Exists(dev) ? dev : null;
    }

    /// <summary>
    /// AES with the default .NET cipher mode and padding, a zero IV, and Base64 output. The
    /// StreamWriter is disposed before ToArray so the final padded block has been flushed into the
    /// stream.
    /// </summary>
    public static string EncryptString(string key, string plainText)
    {
        var iv = new byte[16];
        byte[] encrypted;
        using (var aes = Aes.Create())
        {
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.IV = iv;
            var enc = aes.CreateEncryptor(aes.Key, aes.IV);
            using var ms = new MemoryStream();
            using var cs = new CryptoStream(ms, enc, CryptoStreamMode.Write);
            using (var sw = new StreamWriter(cs))
                sw.Write(plainText);
            encrypted = ms.ToArray();
        }

        return Convert.ToBase64String(encrypted);
    }

    /// <summary>
    /// Inverse of EncryptString with the same key and zero IV. Invalid Base64 or a wrong key
    /// throws, and ReloadFromDisk catches it for each line.
    /// </summary>
    public static string DecryptString(string key, string cipherText)
    {
        var iv = new byte[16];
        var buffer = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(key);
        aes.IV = iv;
        var dec = aes.CreateDecryptor(aes.Key, aes.IV);
        using var ms = new MemoryStream(buffer);
        using var cs = new CryptoStream(ms, dec, CryptoStreamMode.Read);
        using var sr = new StreamReader(cs);
        return sr.ReadToEnd();
    }
}
