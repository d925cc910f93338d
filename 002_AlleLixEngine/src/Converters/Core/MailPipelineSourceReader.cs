using Aspose.Email;
using Aspose.Email.Mapi;
using AlleLix.Engine.Contracts;
using AlleLix.Engine.Mbox;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// The file and archive sources (EML, EMLX, MSG, mailbox stores, PST/OST, TGZ) read through the
/// static MailPipeline; one reader per job, holding only its source kind.
/// </summary>
public sealed class MailPipelineSourceReader : IMailSourceReader
{
    public MailPipelineSourceReader(MailSourceKind kind) => Kind = kind;

    public MailSourceKind Kind { get; }

    public IEnumerable<string> EnumerateInputs(string input, bool recursive, CancellationToken ct,
        JobOptions? options = null) =>
        MailPipeline.EnumerateInputs(input, Kind, recursive, ct, options);

    /// <summary>
    /// Messages in one input as counted without reading them: PST folder counts, the mailbox quick
    /// counter (which extrapolates for huge mbox files), the mail files inside a TGZ listing, and 1
    /// for a loose mail file. Only the progress total depends on it.
    /// </summary>
    public int CountMessages(string inputPath, CancellationToken ct, JobOptions? options = null) => Kind switch
    {
        MailSourceKind.PstFile => PstEstimateHelper.CountMessages(inputPath, ct, options?.PstPassword),
        MailSourceKind.MboxFiles => MailboxQuickCounter.Count(inputPath),
        MailSourceKind.TgzArchive => TgzHelper.PeekFolderTree(inputPath).Sum(f => f.MessageCount),
        _ => 1
    };

    /// <summary>PST inputs report their folder count; every other input is one folder.</summary>
    public int CountFolders(string inputPath, CancellationToken ct, JobOptions? options = null) =>
        Kind == MailSourceKind.PstFile ? PstEstimateHelper.CountFolders(inputPath, ct, options?.PstPassword) : 1;

    public IEnumerable<(string? RelativeFolder, string? SourceId, MailMessage Message)> LoadMessages(
        string inputPath,
        CancellationToken ct,
        JobOptions? options = null,
        PstConversionState? pstState = null,
        string? relativeRoot = null,
        Action<MapiMessage, string, int>? onMapiMessage = null)
    {
        foreach (var (sourcePath, relativeFolder, message) in MailPipeline.LoadMessages(
                     inputPath, Kind, ct, options, pstState, relativeRoot, onMapiMessage))
            yield return (relativeFolder, sourcePath, message);
    }
}
