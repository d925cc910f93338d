using AlleLix.Engine.Licensing;

namespace AlleLixEngine.Tests;

public class LicenseRulesTests
{
    [Fact]
    public void EvaluationEditionCapsEveryConverterAndRefusesActivation()
    {
        var lic = ProductLicenseService.Instance;
        // As the host starts the evaluation edition: a demo layout and no QA override.
        lic.ApplyDeveloperFlags(Array.Empty<string>(), codeForceDemo: true);

        Assert.Equal(25, lic.GetDemoLimitForConverter("EML_TO_PST"));
        Assert.Equal(25, lic.GetDemoLimitForConverter("VCF_TO_CSV"));
        Assert.False(lic.AllowLicenseActivation);
        var (ok, message) = lic.Activate("ANY#KEY#AT#ALL");
        Assert.False(ok);
        Assert.Contains("evaluation", message);
    }
}
