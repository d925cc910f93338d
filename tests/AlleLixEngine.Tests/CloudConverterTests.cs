using AlleLix.Engine.Contracts;
using AlleLix.Engine.Converters;
using AlleLix.Engine.Converters.Core;

namespace AlleLixEngine.Tests;

// Each Office 365 family refuses a job that lacks its sign-in before anything is
// contacted; the converters come from the factory as the dispatcher gets them.
public class CloudConverterTests
{
    private static readonly ConverterFactory Factory = new();

    private static string ValidationError(string converterId, JobOptions options, string? input = null)
    {
        var job = new ConversionJob
        {
            JobId = "t", Converter = converterId, Options = options,
            Input = input ?? Path.GetTempPath(),
            Output = Path.Combine(Path.GetTempPath(), "allelix-cloud-" + Guid.NewGuid().ToString("N")),
        };
        return Assert.Throws<InvalidOperationException>(() => Factory.Create(converterId).Validate(job)).Message;
    }

    [Fact]
    public void Office365BackupNeedsTheSourceToken()
    {
        Assert.Contains("graphAccessToken", ValidationError("OFFICEBACKUP_TO_PST", new JobOptions { TargetGraphAccessToken = "t" }));
    }

    [Fact]
    public void UploadToOffice365NeedsATargetTokenAndFallsBackToTheSignedInAccount()
    {
        Assert.Contains("targetGraphAccessToken", ValidationError("EML_TO_OFFICE365", new JobOptions()));
        // A file upload has one mailbox: the signed-in account's token is enough.
        var job = new ConversionJob
        {
            Converter = "MBOX_TO_OFFICE365", Input = Path.GetTempPath(),
            Options = new JobOptions { GraphAccessToken = "t" },
        };
        Factory.Create("MBOX_TO_OFFICE365").Validate(job);
    }

    [Fact]
    public void ImapToOffice365NeedsBothAccounts()
    {
        Assert.Contains("imapUser", ValidationError("IMAP_TO_OFFICE365", new JobOptions { TargetGraphAccessToken = "t" }));
        var imapOnly = new JobOptions { ImapUser = "u", ImapPassword = "p" };
        Assert.Contains("targetGraphAccessToken", ValidationError("IMAP_TO_OFFICE365", imapOnly));
    }

    [Fact]
    public void Office365ToImapNeedsTheTargetImapHost()
    {
        var o = new JobOptions { GraphAccessToken = "t", TargetImapUser = "u", TargetImapPassword = "p" };
        Assert.Contains("targetImapHost", ValidationError("OFFICE365_TO_IMAP", o));
        o.TargetImapHost = "127.0.0.1";
        o.TargetImapPassword = null;
        Assert.Contains("targetImapPassword", ValidationError("OFFICE365_TO_IMAP", o));
    }

    [Fact]
    public void Office365ToOffice365RefusesToFallBackOnTheSourceMailbox()
    {
        Assert.Contains("targetGraphAccessToken", ValidationError("OFFICE365_TO_OFFICE365", new JobOptions { GraphAccessToken = "t" }));
    }

    // NSF_TO_OFFICE365 (and every NSF job) opens an encrypted database with a Notes ID and its
    // password. No NSF job runs here (the Notes probe refuses off Windows), so the identity step is
    // called directly: what it writes through SetEnvironmentVar lands in the client's ini file,
    // which must get the ID path but never the password (Initialize carries that).
    [Fact]
    public void NotesIdentityKeepsThePasswordOutOfTheIniFile()
    {
        var id = Path.GetTempFileName();
        try
        {
            var session = new IniRecorder();
#pragma warning disable CA1416 // ApplyOptionalIdentity itself uses no Windows API.
            DominoCom.ApplyOptionalIdentity(session, id, "id-secret");
#pragma warning restore CA1416
            Assert.Equal(id, session.Ini["KeyFileName"]);
            Assert.DoesNotContain("id-secret", session.Ini.Values);
        }
        finally
        {
            File.Delete(id);
        }
    }

    private sealed class IniRecorder
    {
        public Dictionary<string, string> Ini { get; } = new();

        public void SetEnvironmentVar(string name, string value, bool isSystem) => Ini[name] = value;
    }
}
