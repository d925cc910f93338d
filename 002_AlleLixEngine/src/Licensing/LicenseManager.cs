namespace AlleLix.Engine.Licensing;

/// <summary>
/// Applies Aspose.Email license — embedded encrypted first, then env/file paths for dev.
/// </summary>
public sealed class LicenseManager
{
    private static readonly Lazy<LicenseManager> LazyInstance = new(() => new LicenseManager());

    /// <summary>True once an EnsureLoaded / EnsureLoadedOrRetry attempt has completed.</summary>
    public bool IsReady { get; private set; }

    /// <summary>True when Aspose license blob was applied AND evaluation watermark is gone.</summary>
    public bool IsLicensed { get; private set; }

    public string? AppliedVia { get; private set; }
    public string? AsposeVersion { get; private set; }

    public string StatusMessage => _loadMessage ?? "Not initialized";

    private readonly object _gate = new();
    private bool _loaded;
    private string? _loadMessage;

    public static LicenseManager Instance => LazyInstance.Value;

    public void EnsureLoaded(string? licensePathHint = null)
    {
        lock (_gate)
        {
            if (_loaded) return;

            AsposeVersion = EmailEngineLicense.AsposeAssemblyVersion?.ToString() ?? "unknown";

            try
            {
                if (EmailEngineLicense.TryApplyLicense(licensePathHint))
                {
                    AppliedVia = EmailEngineLicense.AppliedVia;
                    if (EmailEngineLicense.ProbeEvaluationCleared())
                    {
                        _loadMessage = $"Aspose.Email {AsposeVersion} licensed (Bellano OEM) via {AppliedVia}";
                        IsLicensed = true;
                        IsReady = true;
                    }
                    else
                    {
                        _loadMessage = $"Aspose.Email {AsposeVersion}: license applied via {AppliedVia} but evaluation " +
                                       "watermark still present — check Bellano OEM matches Aspose.Email 20.1.0 (SubscriptionExpiry 20200225). " +
                                       "Subjects will be cleaned automatically.";
                        IsLicensed = false;
                        IsReady = true;
                    }
                }
                else
                {
                    _loadMessage = $"Aspose.Email {AsposeVersion} license not found — evaluation watermarks active. " +
                                   "Embed Aspose.Email.lic.enc (Bellano OEM) or set ALLELIX_ASPOSE_LICENSE_PATH.";
                    IsLicensed = false;
                    IsReady = true;
                }
            }
            catch (Exception ex)
            {
                _loadMessage = $"Aspose license rejected ({AsposeVersion}): {ex.Message}. " +
                               "Use Aspose.Email ≤ 20.1 to match Bellano OEM SubscriptionExpiry 20200225.";
                IsLicensed = false;
                IsReady = true;
            }
            finally
            {
                _loaded = true;
            }
        }
    }

    /// <summary>
    /// Like <see cref="EnsureLoaded"/>, but if a previous attempt failed (file missing, path was wrong, etc.),
    /// re-runs discovery + apply on every call so a license dropped in a working folder is picked up
    /// without restarting the engine. Cheap no-op once <see cref="IsLicensed"/> is true.
    /// </summary>
    public void EnsureLoadedOrRetry(string? licensePathHint = null)
    {
        lock (_gate)
        {
            if (IsLicensed)
            {
                return;
            }

            // Allow re-probe on each call when the last attempt failed.
            _loaded = false;
        }

        EnsureLoaded(licensePathHint);
    }

    public object GetStatusPayload() => new
    {
        mode = "asposeLicense",
        licensed = IsLicensed,
        ready = IsReady,
        message = StatusMessage,
        appliedVia = AppliedVia,
        asposeVersion = AsposeVersion,
        timestampUtc = DateTime.UtcNow.ToString("O"),
    };
}
