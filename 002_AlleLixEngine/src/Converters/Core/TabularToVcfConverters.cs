/*
 * Two small converters, CSV to vCard and Excel to vCard, share one run path. Each passes its own
 * Name and a row loader from TabularContactMap to TabularToVcf.Run, which does all the conversion.
 * Validation and the fixed estimate of 50 are the same for both.
 */
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>CSV source to VCF contact cards.</summary>
public sealed class CsvToVcfConverter : IConverter
{
    public string Name => "CSV_TO_VCF";

    public void Validate(ConversionJob job)
    {
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input)) throw new InvalidOperationException("Input not found: " + job.Input);
        Directory.CreateDirectory(job.Output);
    }

    /// <summary>
    /// A fixed 50, whatever the input.
    /// </summary>
    public int Estimate(ConversionJob job, CancellationToken cancellationToken) => 50;

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct)
        => Task.Run(() => TabularToVcf.Run(job, progress, ct, Name, TabularContactMap.LoadCsvRows), ct);
}

/// <summary>Excel spreadsheet to VCF contact cards.</summary>
public sealed class ExcelToVcfConverter : IConverter
{
    public string Name => "EXCEL_TO_VCF";

    public void Validate(ConversionJob job)
    {
        if (!Directory.Exists(job.Input) && !File.Exists(job.Input)) throw new InvalidOperationException("Input not found: " + job.Input);
        Directory.CreateDirectory(job.Output);
    }

    public int Estimate(ConversionJob job, CancellationToken cancellationToken) => 50;

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken ct)
        => Task.Run(() => TabularToVcf.Run(job, progress, ct, Name, TabularContactMap.LoadExcelRows), ct);
}
