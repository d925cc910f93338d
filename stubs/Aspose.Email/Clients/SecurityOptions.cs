// Stands in for Aspose.Email.Clients.SecurityOptions: how ImapClient secures its connection.
namespace Aspose.Email.Clients;

public enum SecurityOptions
{
    /// <summary>Plain connection, no TLS.</summary>
    None,

    /// <summary>TLS from the first byte (IMAPS, usually port 993).</summary>
    SSLImplicit,
}
