using System.Text;
using Aspose.Email;
using Aspose.Email.Mapi;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// Text-encoding setup shared by every reader and writer: the legacy code pages mail still uses,
/// and the load / conversion option presets, so all paths read and write non-ASCII text alike.
/// </summary>
public static class MailInternational
{
    private static int _bootstrapped;

    /// <summary>
    /// Registers the Windows and ISO code pages (.NET Core ships only the Unicode ones), so
    /// charsets such as windows-1252, iso-2022-jp or gb2312 in old mail decode instead of failing.
    /// Safe to call from any thread, any number of times.
    /// </summary>
    public static void EnsureBootstrapped()
    {
        if (Interlocked.Exchange(ref _bootstrapped, 1) == 1)
            return;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    // Text parts that declare no charset are read as UTF-8, the common case for modern mail; the
    // declared charset always wins when present.
    public static LoadOptions EmlLoadOptions() => new EmlLoadOptions { PreferredTextEncoding = Encoding.UTF8 };

    public static LoadOptions EmlxLoadOptions() => new EmlxLoadOptions { PreferredTextEncoding = Encoding.UTF8 };

    public static LoadOptions MsgLoadOptions() => new MsgLoadOptions { PreferredTextEncoding = Encoding.UTF8 };

    public static MailConversionOptions PstToMailOptions() => new();

    public static MapiConversionOptions ToMapiUnicodeOptions() => new();

    /// <summary>
    /// Before a message is written to a store or a file, its text is set to UTF-8 so subjects and
    /// bodies in any script survive.
    /// </summary>
    public static void PrepareForUnicodeWrite(MailMessage message)
    {
        EnsureBootstrapped();
        message.BodyEncoding = Encoding.UTF8;
        message.PreferredTextEncoding = Encoding.UTF8;
    }
}
