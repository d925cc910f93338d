/*
 * Builds IMAP connection settings and configured Aspose clients from job options, for a source
 * mailbox and, when uploading across clouds, a separate destination mailbox. Resolve picks host
 * and port from a named cloud preset or from the explicit fields. The Ensure methods throw
 * InvalidOperationException before any client is built. ConnectUpload, EnsureUploadCredentials and
 * UploadFolder all use the test in PreferTargetCredentials, so the credential check, folder and
 * client follow one choice of account.
 */
using Aspose.Email.Clients;
using Aspose.Email.Clients.Imap;
using AlleLix.Engine.Contracts;

namespace AlleLix.Engine.Converters.Core;

/// <summary>
/// IMAP presets for common cloud mailboxes and credential helpers.
/// </summary>
public static class ImapPresets
{
    public static (string Host, int Port) Resolve(JobOptions options)
    {
        // Preset matching ignores case and surrounding spaces, so " Gmail " selects the Gmail
        // host; a null preset becomes empty and matches no case.
        string? lbl = (options.CloudPreset ?? "").Trim().ToLowerInvariant();
        switch (lbl)
        {
            case "gmail":
            case "gsuite":
                return ("imap.gmail.com", 993);
            case "yahoo":
                return ("imap.mail.yahoo.com", 993);
            case "hotmail":
                return ("imap-mail.outlook.com", 993);
        }

        // With no known preset, the explicit host and port each fall back on their own: a blank
        // host gives the Gmail host, and a port of 0 or less gives 993.
        string host = string.IsNullOrWhiteSpace(options.ImapHost) ? "imap.gmail.com" : options.ImapHost;
        int port = options.ImapPort <= 0 ? 993 : options.ImapPort;
        return (host, port);
    }

    public static void EnsureCredentials(JobOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.ImapUser) || string.IsNullOrWhiteSpace(options.ImapPassword))
            throw new InvalidOperationException(
                "IMAP credentials required: set options.imapUser and options.imapPassword.");
    }

    /// <summary>Validate credentials for cross-cloud upload (prefers destination account).</summary>
    public static void EnsureUploadCredentials(JobOptions options)
    {
        // A non-blank destination user moves the whole check to the destination account; its
        // password is then required and the source credentials are not checked.
        if (!string.IsNullOrWhiteSpace(options.TargetImapUser))
        {
            if (string.IsNullOrWhiteSpace(options.TargetImapPassword))
                throw new InvalidOperationException(
                    "Destination IMAP password required: set options.targetImapPassword.");
            return;
        }

        EnsureCredentials(options);
    }

    public static bool PreferTargetCredentials(JobOptions options)
    {
        return !string.IsNullOrWhiteSpace(options.TargetImapUser);
    }

    public static string UploadFolder(JobOptions options)
    {
        // Destination uploads default to "allelix migration", while source uploads fall back to
        // ImapFolder and then to "Inbox".
        if (PreferTargetCredentials(options))
        {
            return !string.IsNullOrWhiteSpace(options.TargetImapFolder)
                ? options.TargetImapFolder!
                : "allelix migration";
        }

        if (!string.IsNullOrWhiteSpace(options.ImapFolder))
            return options.ImapFolder!;

        return "Inbox";
    }

    public static ImapClient Connect(JobOptions options)
    {
        EnsureCredentials(options);
        var (host, port) = Resolve(options);
        var client = new ImapClient(host, port, options.ImapUser!, options.ImapPassword!, false)
        {
            SecurityOptions = options.ImapSsl ? SecurityOptions.SSLImplicit : SecurityOptions.None,
        };
        return client;
    }

    public static ImapClient ConnectTarget(JobOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.TargetImapUser) || string.IsNullOrWhiteSpace(options.TargetImapPassword))
            throw new InvalidOperationException(
                "Target IMAP credentials required: targetImapUser / targetImapPassword.");

        // With no destination host, the source's Resolve host is reused, so a "yahoo" preset also
        // points the destination at the Yahoo host; the port default is separate.
        string host = string.IsNullOrWhiteSpace(options.TargetImapHost)
            ? Resolve(options).Host
            : options.TargetImapHost!;
        int port = options.TargetImapPort <= 0 ? 993 : options.TargetImapPort;
        var client = new ImapClient(host, port, options.TargetImapUser!, options.TargetImapPassword!, false)
        {
            SecurityOptions = options.TargetImapSsl ? SecurityOptions.SSLImplicit : SecurityOptions.None,
        };
        return client;
    }

    /// <summary>Target IMAP when cross-cloud; otherwise source.</summary>
    public static ImapClient ConnectUpload(JobOptions options)
    {
        EnsureUploadCredentials(options);
        return PreferTargetCredentials(options) ? ConnectTarget(options) : Connect(options);
    }
}
