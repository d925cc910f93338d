using System.Security.Cryptography;
using System.Text;

namespace AlleLix.Engine.Licensing;

internal static class LicenseKeyMaterial
{
    private const string DefaultMaterial = "LICENSE_KEY_MATERIAL_PLACEHOLDER";

    internal static byte[] GetAesKey()
    {
        var env = Environment.GetEnvironmentVariable("ALLELIX_ASPOSE_LICENSE_KEY")
                  ?? Environment.GetEnvironmentVariable("BELLANO_LICENSE_KEY");
        var material = string.IsNullOrWhiteSpace(env) ? DefaultMaterial : env;
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(material));
    }
}
