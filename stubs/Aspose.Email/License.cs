// Stands in for Aspose.Email.License. There is no licence to apply here: every SetLicense call
// refuses, so the engine keeps running as its evaluation edition (it reports that itself).
namespace Aspose.Email;

public class License
{
    public void SetLicense(string path)
        => throw new InvalidOperationException("License not accepted: the Aspose.Email stand-in runs in evaluation mode.");

    public void SetLicense(Stream stream)
        => throw new InvalidOperationException("License not accepted: the Aspose.Email stand-in runs in evaluation mode.");
}
