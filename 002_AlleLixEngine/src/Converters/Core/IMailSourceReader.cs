/*
 * Contract for reading mail from one source kind. It enumerates inputs, counts messages and
 * folders, then streams messages paired with their relative folder and source id. LoadMessages
 * also takes optional options, PST state, a relative root and a MapiMessage callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Aspose.Email;
using Aspose.Email.Mapi;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

public interface IMailSourceReader
{
    MailSourceKind Kind { get; }
    IEnumerable<string> EnumerateInputs(string input, bool recursive, CancellationToken ct,
        JobOptions? options = null);
    int CountMessages(string inputPath, CancellationToken ct, JobOptions? options = null);
    int CountFolders(string inputPath, CancellationToken ct, JobOptions? options = null);
    IEnumerable<(string? RelativeFolder, string? SourceId, MailMessage Message)> LoadMessages(
        string inputPath,
        CancellationToken ct,
        JobOptions? options = null,
        PstConversionState? pstState = null,
        string? relativeRoot = null,
        Action<MapiMessage, string, int>? onMapiMessage = null);
}
