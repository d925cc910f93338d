using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Stands for a converter id whose capability is not available: any job with it fails at
/// validation with the stated reason. ConverterFactory.LiveConverters leaves these ids out.
/// </summary>
public sealed class PendingConverter : IConverter
{
    public PendingConverter(string name, string reason)
    {
        Name = name;
        Reason = reason;
    }

    public string Name { get; }
    public string Reason { get; }

    public void Validate(ConversionJob job) =>
        throw new NotSupportedException($"{Name} is not available: {Reason}");

    public int Estimate(ConversionJob job, CancellationToken cancellationToken) => 0;

    public Task<JobResult> RunAsync(ConversionJob job, IProgressReporter progress, CancellationToken cancellationToken) =>
        Task.FromException<JobResult>(new NotSupportedException($"{Name} is not available: {Reason}"));
}
