// Stands in for Aspose.Email's save/load option classes: they only carry which file format a
// MailMessage is written as (MailMessage.Save does the work) and how text without a charset is read.
using System.Text;

namespace Aspose.Email;

public enum MailMessageSaveType
{
    EmlFormat,
    EmlxFormat,
    HtmlFormat,
    MHtmlFormat,
    OutlookMessageFormat,
    OutlookMessageFormatUnicode
}

public class SaveOptions
{
    protected SaveOptions(MailMessageSaveType saveType) => SaveType = saveType;

    public MailMessageSaveType SaveType { get; }

    // A fresh instance each time, so one caller's settings never leak into another's.
    public static SaveOptions DefaultEml => new EmlSaveOptions(MailMessageSaveType.EmlFormat);
    public static SaveOptions DefaultEmlx => new EmlSaveOptions(MailMessageSaveType.EmlxFormat);
    public static SaveOptions DefaultHtml => new SaveOptions(MailMessageSaveType.HtmlFormat);
    public static SaveOptions DefaultMhtml => new SaveOptions(MailMessageSaveType.MHtmlFormat);
    public static SaveOptions DefaultMsg => new SaveOptions(MailMessageSaveType.OutlookMessageFormat);
    public static SaveOptions DefaultMsgUnicode => new SaveOptions(MailMessageSaveType.OutlookMessageFormatUnicode);
}

public class EmlSaveOptions : SaveOptions
{
    public EmlSaveOptions(MailMessageSaveType saveType) : base(saveType) { }
}

/// <summary>How a message file is read. The format itself is recognised from the bytes
/// (MSG compound file, EMLX length line, else MIME), so the subclasses only name the intent.</summary>
public class LoadOptions
{
    /// <summary>Charset for 8-bit header text that is not valid UTF-8.</summary>
    public Encoding? PreferredTextEncoding { get; set; }
}

public class EmlLoadOptions : LoadOptions { }

public class EmlxLoadOptions : LoadOptions { }

public class MsgLoadOptions : LoadOptions { }
