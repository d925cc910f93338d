/*
 * A converter validates, estimates and asynchronously runs a ConversionJob, reporting progress and
 * log lines through IProgressReporter and returning a JobResult. Estimate and RunAsync take a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters;

public interface IConverter
{
    string Name { get; }
    void Validate(ConversionJob job);
    int Estimate(ConversionJob job, CancellationToken cancellationToken);
    Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken cancellationToken);
}

public interface IProgressReporter
{
    void ReportProgress(int processed, int total, string? currentFile = null);
    void ReportProgress(AlleLix.Engine.Contracts.ProgressReport report);
    void Log(string level, string message);
}
