using Aspose.Email;
using AlleLix.Engine.Converters.Core;

namespace AlleLix.Engine.Licensing;

/// <summary>
/// Registers third-party runtime licenses at startup, before any worker thread runs.
/// </summary>
public static class ThirdPartyLicenseBootstrap
{
    /// <summary>NReco.PdfGenerator license owner and key.</summary>
    public const string NRecoLicenseOwner = "YOUR_NRECO_LICENSE_OWNER";
    public const string NRecoLicenseKey =
        "YOUR_NRECO_LICENSE_KEY";

    /// <summary>Chilkat unlock code.</summary>
    public const string ChilkatUnlockCode = "YOUR_CHILKAT_UNLOCK_CODE";

    /// <summary>Call once at startup before any worker thread touches the licensed libraries.</summary>
    public static void EnsureAll(string? asposeLicensePathHint = null)
    {
        // The Aspose license loads first, then the PDF renderer license, and both must be in place
        // before any job dispatch starts.
        LicenseManager.Instance.EnsureLoaded(asposeLicensePathHint);
        HtmlPdfRenderer.EnsureLicensed();
    }
}
