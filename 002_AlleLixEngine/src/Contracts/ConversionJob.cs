namespace AlleLix.Engine.Contracts;

/// <summary>
/// One job as the host hands it to the dispatcher: the converter id, its input and output paths
/// and the option bag.
/// </summary>
public sealed class ConversionJob
{
    public string JobId { get; set; } = "";
    public string Converter { get; set; } = "";
    public string Input { get; set; } = "";
    public string Output { get; set; } = "";
    public JobOptions Options { get; set; } = new();
}

/// <summary>
/// What a finished converter reports; serialized as the result of the final jobState event.
/// </summary>
public sealed class JobResult
{
    public string? OutputPath { get; set; }
    public int Files { get; set; }
    public long DurationMs { get; set; }
    public long InputBytes { get; set; }
    public long OutputBytes { get; set; }
    public int Warnings { get; set; }
    public int Errors { get; set; }
}

public sealed class JobError
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}
