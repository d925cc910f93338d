// Stands in for Aspose.Email.MailAddress and MailAddressCollection: one mailbox (display name +
// address) and a list of them; parsing of "Name <addr>" text is MimeKit's.
using MimeKit;

namespace Aspose.Email;

public class MailAddress
{
    /// <summary>Parses "addr" or "Name &lt;addr&gt;"; throws FormatException when it is not a mailbox.</summary>
    public MailAddress(string address)
    {
        if (!MailboxAddress.TryParse(address?.Trim() ?? "", out var mailbox) || string.IsNullOrEmpty(mailbox.Address))
            throw new FormatException($"Not a mail address: '{address}'.");
        Address = mailbox.Address;
        DisplayName = mailbox.Name ?? "";
    }

    public MailAddress(string address, string displayName)
    {
        Address = address ?? "";
        DisplayName = displayName ?? "";
    }

    public string Address { get; set; }

    public string DisplayName { get; set; }

    public static explicit operator MailAddress(string address) => new(address);

    public override string ToString()
        => string.IsNullOrWhiteSpace(DisplayName) ? Address : $"{DisplayName} <{Address}>";

    internal MailboxAddress ToMime() => new(DisplayName, Address);
}

public class MailAddressCollection : List<MailAddress>
{
    /// <summary>Adds every mailbox in the text ("a@x, B &lt;b@y&gt;"); throws FormatException if none parses.</summary>
    public void Add(string addresses)
    {
        if (!InternetAddressList.TryParse(addresses ?? "", out var list) || list.Mailboxes.Count() == 0)
            throw new FormatException($"Not a mail address list: '{addresses}'.");
        foreach (var mailbox in list.Mailboxes)
            Add(new MailAddress(mailbox.Address, mailbox.Name ?? ""));
    }

    public override string ToString() => string.Join(", ", this.Select(a => a.ToString()));

    internal void AddFrom(InternetAddressList list)
    {
        foreach (var mailbox in list.Mailboxes)
            Add(new MailAddress(mailbox.Address, mailbox.Name ?? ""));
    }

    internal void CopyTo(InternetAddressList list)
    {
        foreach (var address in this)
            list.Add(address.ToMime());
    }
}
