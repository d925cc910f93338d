/*
 * An immutable progress snapshot set through init accessors. Only Processed and Total are
 * non-nullable, and the other fields are optional extras.
 */
namespace AlleLix.Engine.Contracts;

public sealed class ProgressReport
{
    public int Processed { get; init; }
    public int Total { get; init; }
    public string? CurrentFile { get; init; }
    public int? FolderIndex { get; init; }
    public int? FolderTotal { get; init; }
    public string? FolderName { get; init; }
    public double? ItemsPerMinute { get; init; }
    public int? EtaSeconds { get; init; }
    public string? Phase { get; init; }
}
