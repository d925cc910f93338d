// Stands in for Aspose.Email.MailConversionOptions: how a MapiMessage becomes a MailMessage. The
// callers set nothing on it, so the conversion has a single behaviour.
namespace Aspose.Email;

public class MailConversionOptions
{
}
