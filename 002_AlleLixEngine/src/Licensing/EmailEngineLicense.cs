using System.IO;
using System.Reflection;

namespace AlleLix.Engine.Licensing;

/// <summary>
/// Loads Aspose.Email license — embedded encrypted first, then env/file paths for dev.
/// </summary>
public static class EmailEngineLicense
{
    private const string EncryptedResource = "AlleLix.Engine.Licensing.Embedded.Aspose.Email.lic.enc";
    private const string PlainResource = "Aspose.Email.lic";
    private const string EnvVarName = "ALLELIX_ASPOSE_LICENSE_PATH";

    public static string? AppliedVia { get; private set; }

    /// <summary>Version of Aspose.Email.dll present in this build (must have a matching license class family).</summary>
    public static Version? AsposeAssemblyVersion => typeof(Aspose.Email.License).Assembly.GetName().Version;

    /// <summary>
    /// True when Aspose.Email can save/load MIME without modifying subject (license cleared watermark).
    /// </summary>
    public static bool ProbeEvaluationCleared()
    {
        var tmp = Path.Combine(Path.GetTempPath(), $"wc_aspose_probe_{Guid.NewGuid():N}.eml");
        try
        {
            var msg = new Aspose.Email.MailMessage(
                "probe@mail.example",
                "probe@mail.example",
                "LicenseProbeSubject",
                "probe-body");
            msg.Save(tmp, Aspose.Email.SaveOptions.DefaultEml);
            using var loaded = Aspose.Email.MailMessage.Load(tmp);
            var combined = $"{loaded.Subject}\n{loaded.Body}\n{loaded.HtmlBody}";
            return !AsposeEvaluationWatermark.LooksLikeEvaluationText(combined);
        }
        catch
        {
            return false;
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <returns>True when license was applied to the Aspose runtime.</returns>
    public static bool TryApplyLicense(string? legacyPath = null)
    {
        AppliedVia = null;

        var locked = File.Exists(Path.Combine(AppContext.BaseDirectory, "edition.locked"));

        // 1. Encrypted in our assembly
        if (TryEmbeddedEncrypted())
        {
            AppliedVia = "engine-embedded:Aspose.Email.lic.enc";
            return true;
        }

        if (TryEmbeddedPlain())
        {
            AppliedVia = $"engine-embedded:{PlainResource}";
            return true;
        }

        // 2. Resource embedded as plain Aspose.Email.lic
        if (TrySetLicenseByResourceName(PlainResource))
        {
            AppliedVia = $"embedded-resource:{PlainResource}";
            return true;
        }

        // 3. Explicit env override
        if (TryEnvironmentVariable())
        {
            AppliedVia = $"env:{EnvVarName}";
            return true;
        }

        // Fail closed on purchased builds: never inherit a stray INSTALL folder Aspose.Email.lic.
        if (locked)
        {
            return false;
        }

        // 4. Shared ProgramData folder
        if (TryProgramData())
        {
            AppliedVia = "programdata";
            return true;
        }

        // 5. Next to engine exe
        if (TryExeFolder())
        {
            AppliedVia = "exe-folder";
            return true;
        }

        // 6. Explicit path from CLI
        if (TryFile(legacyPath))
        {
            AppliedVia = $"cli:{legacyPath}";
            return true;
        }

        // 7. Filesystem search (dev / repo layout)
        var baseDir = AppContext.BaseDirectory;
        var repoSearch = new[]
        {
            Path.Combine(baseDir, PlainResource),
            Path.Combine(baseDir, "Email.lic"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "vendor", "InstallProject", PlainResource)),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "apps", "engine", "vendor", "InstallProject", PlainResource)),
        };

        foreach (var candidate in repoSearch)
        {
            if (TryFile(candidate))
            {
                AppliedVia = $"file:{candidate}";
                return true;
            }
        }

        return false;
    }

    private static bool TrySetLicenseByResourceName(string resourceName)
    {
        foreach (var asm in new[]
                 {
                     Assembly.GetEntryAssembly(),
                     typeof(EmailEngineLicense).Assembly,
                     Assembly.GetExecutingAssembly(),
                 })
        {
            if (asm == null) continue;
            try
            {
                using var stream = asm.GetManifestResourceStream(resourceName)
                    ?? FindResourceStream(asm, resourceName);
                if (stream != null)
                {
                    return ApplyStream(stream);
                }

                // Aspose can load by resource path string
                new Aspose.Email.License().SetLicense(resourceName);
                return true;
            }
            catch
            {
                // try next assembly
            }
        }

        return false;
    }

    private static Stream? FindResourceStream(Assembly asm, string shortName)
    {
        foreach (var name in asm.GetManifestResourceNames())
        {
            if (name.Equals(shortName, StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("." + shortName, StringComparison.OrdinalIgnoreCase))
            {
                return asm.GetManifestResourceStream(name);
            }
        }

        return null;
    }

    private static bool TryEmbeddedEncrypted()
    {
        var bytes = ReadEmbedded(EncryptedResource);
        if (bytes == null) return false;

        try
        {
            var xml = LicenseEncryption.Decrypt(bytes);
            // Must look like Aspose license XML
            var head = System.Text.Encoding.UTF8.GetString(xml, 0, Math.Min(xml.Length, 64));
            if (!head.Contains("<License>", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            using var ms = new MemoryStream(xml, writable: false);
            return ApplyStream(ms);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryEmbeddedPlain()
    {
        var bytes = ReadEmbedded(PlainResource);
        if (bytes == null) return false;
        using var ms = new MemoryStream(bytes, writable: false);
        return ApplyStream(ms);
    }

    private static bool TryEnvironmentVariable()
    {
        var path = Environment.GetEnvironmentVariable(EnvVarName)
                   ?? Environment.GetEnvironmentVariable("DORLEBEX_EMAIL_LICENSE_PATH");
        return TryFile(path);
    }

    private static bool TryProgramData()
    {
        var pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrWhiteSpace(pd)) return false;
        return TryFile(Path.Combine(pd, "AlleLix", PlainResource))
               || TryFile(Path.Combine(pd, "Dorlebex", "Email.lic"));
    }

    private static bool TryExeFolder()
    {
        var entry = Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrWhiteSpace(entry)) return false;
        var dir = Path.GetDirectoryName(entry);
        if (string.IsNullOrWhiteSpace(dir)) return false;
        return TryFile(Path.Combine(dir, PlainResource)) || TryFile(Path.Combine(dir, "Email.lic"));
    }

    private static bool TryFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            using var stream = File.OpenRead(path);
            return ApplyStream(stream);
        }
        catch
        {
            return false;
        }
    }

    private static byte[]? ReadEmbedded(string resourceName)
    {
        var asm = typeof(EmailEngineLicense).Assembly;
        using var stream = asm.GetManifestResourceStream(resourceName)
            ?? FindResourceStream(asm, resourceName);
        if (stream == null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static bool ApplyStream(Stream stream)
    {
        try
        {
            new Aspose.Email.License().SetLicense(stream);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
