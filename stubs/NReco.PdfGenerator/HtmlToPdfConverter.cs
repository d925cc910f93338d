// Stand-in for NReco.PdfGenerator, the wkhtmltopdf wrapper: HtmlToPdfConverter runs the
// wkhtmltopdf.exe found in PdfToolPath (on this machine Debian's wkhtmltopdf, copied there under
// that name) with CustomWkHtmlArgs, the input file and the output file.
using System.Diagnostics;

namespace NReco.PdfGenerator;

public class HtmlToPdfConverter
{
    public string CustomWkHtmlArgs { get; set; } = "";

    /// <summary>The folder that holds wkhtmltopdf.exe.</summary>
    public string PdfToolPath { get; set; } = "";

    public LicenseInfo License { get; } = new();

    /// <summary>
    /// Renders htmlFilePath to outputPdfFilePath. A non-empty coverHtml becomes wkhtmltopdf's
    /// cover page. Throws with the tool's error output when it exits with an error.
    /// </summary>
    public void GeneratePdfFromFile(string htmlFilePath, string? coverHtml, string outputPdfFilePath)
    {
        var tool = Path.Combine(PdfToolPath, "wkhtmltopdf.exe");
        if (!File.Exists(tool))
            throw new FileNotFoundException("wkhtmltopdf.exe not found in PdfToolPath", tool);

        string? coverPath = null;
        var args = CustomWkHtmlArgs ?? "";
        if (!string.IsNullOrEmpty(coverHtml))
        {
            coverPath = Path.Combine(Path.GetTempPath(), $"cover-{Guid.NewGuid():N}.html");
            File.WriteAllText(coverPath, coverHtml);
            args += $" cover \"{coverPath}\"";
        }
        args += $" \"{htmlFilePath}\" \"{outputPdfFilePath}\"";

        var psi = new ProcessStartInfo(tool, args)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        try
        {
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("wkhtmltopdf did not start");
            var stderr = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // wkhtmltopdf exits with 1 when only some resources failed to load but the PDF was written.
            if (process.ExitCode != 0 && !(process.ExitCode == 1 && File.Exists(outputPdfFilePath)))
                throw new Exception($"wkhtmltopdf exited with code {process.ExitCode}: {stderr.Result}");
        }
        finally
        {
            if (coverPath != null)
                File.Delete(coverPath);
        }
    }
}

/// <summary>Licence key holder: checks nothing and unlocks nothing.</summary>
public class LicenseInfo
{
    public void SetLicenseKey(string owner, string key)
    {
    }
}
