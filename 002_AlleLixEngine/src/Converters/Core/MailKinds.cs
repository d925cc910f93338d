/*
 * Enumerations naming the mail source and target formats, the three outcomes of writing a message,
 * and the kinds of failure when accessing an NSF database.
 */
namespace AlleLix.Engine.Converters.Core;

public enum MailSourceKind
{
    EmlFiles,
    EmlxFiles,
    MsgFiles,
    MboxFiles,
    PstFile,
    TgzArchive,
    LooseMailFiles
}

public enum MailTargetKind
{
    Pst,
    Eml,
    Emlx,
    Msg,
    Mbox,
    Html,
    Mhtml,
    PdfAsHtml,
    Tgz,
    ExtractOnly
}

public enum MessageWriteOutcome
{
    Written,
    Skipped,
    Failed
}

public enum NsfAccessFailureKind
{
    Unknown,
    DatabaseHandleNull,
    LocalFileEncryption,
    AclDenied,
    NotesComNotRegistered,
    Generic
}
