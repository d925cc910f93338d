/*
 * Contract for writing MailMessage objects to one output target. It is disposable and has finalize
 * steps for tgz packing and size-based PST splitting.
 */
using System;
using Aspose.Email;

namespace AlleLix.Engine.Converters.Core;

public interface IMailDestinationWriter : IDisposable
{
    MailTargetKind Target { get; }
    string PrimaryOutputPath { get; }
    void BeginNewContainer(string label);
    MessageWriteOutcome Write(MailMessage message, string? relativeFolder, int index);
    string? FinalizeTgzIfNeeded();
    string? FinalizePstSizeSplit(Action<string>? log = null);
}
