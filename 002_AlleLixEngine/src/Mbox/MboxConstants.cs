/*
 * Internal enums that classify mailbox layouts and tag log lines by Reader, Parser or Convert
 * module.
 */
using System;

namespace AlleLix.Engine.Mbox;

internal enum MailboxKind
{
    StandardMbox,
    Thunderbird,
    AppleMailPackage,
    LooseEmlFolder,
    MaildirRoot,
    EudoraMbx,
    PegasusMbx,
    OutlookExpressMbx,
    ProprietaryMbx,
    Unknown
}

internal enum LogModule
{
    Reader,
    Parser,
    Convert
}
