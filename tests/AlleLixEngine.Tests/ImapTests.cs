using System.Text.Json;
using AlleLix.Engine.Contracts;
using MailKit;
using MimeKit;
using static AlleLixEngine.Tests.JobHarness;
using ServerClient = MailKit.Net.Imap.ImapClient;

namespace AlleLixEngine.Tests;

// The IMAP jobs against the test dovecot that .ci/start-imap runs (accounts alice and bob, see
// README). Each test works in folders of its own, so reruns on a running server don't collide. The
// server is read and seeded with MailKit directly, apart from the engine's own client.
public class ImapTests
{
    private static readonly string Host = Environment.GetEnvironmentVariable("ALLELIX_IMAP_HOST") ?? "127.0.0.1";
    /// <summary>
    /// Falls back to 10143 when the variable is unset or not an integer.
    /// </summary>
    private static readonly int Port = int.TryParse(Environment.GetEnvironmentVariable("ALLELIX_IMAP_PORT"), out var p) ? p : 10143;

    [Fact]
    public void EmlToImapAppendsTheFilesToTheFolderKeepingSubFolders()
    {
        var folder = NewFolder();
        var input = Temp();
        for (var i = 1; i <= 2; i++)
            Eml(i).WriteTo(Path.Combine(input, $"m{i}.eml"));
        // The expected path uses "/" as the server's hierarchy separator, so the Sub message is
        // read from folder + "/Sub".
        Eml(3).WriteTo(Path.Combine(Directory.CreateDirectory(Path.Combine(input, "Sub")).FullName, "m3.eml"));

        var options = Account("alice", "alice-pw");
        options.TargetImapFolder = folder;
        var state = State(Run("EML_TO_IMAP", input, Temp(), options));

        Assert.Equal("Completed", state.GetProperty("status").GetString());
        Assert.Equal(3, state.GetProperty("result").GetProperty("files").GetInt32());
        Assert.Equal(new[] { "IMAP message 1", "IMAP message 2" }, Subjects("alice", "alice-pw", folder));
        Assert.Equal(new[] { "IMAP message 3" }, Subjects("alice", "alice-pw", folder + "/Sub"));
    }

    [Fact]
    public void ImapToEmlWritesTheFolderBack()
    {
        var folder = NewFolder();
        Seed("alice", "alice-pw", folder, 3);
        var output = Temp();

        var options = Account("alice", "alice-pw");
        options.ImapFolder = folder;
        var state = State(Run("IMAP_TO_EML", "imap", output, options));

        Assert.Equal("Completed", state.GetProperty("status").GetString());
        var subjects = Directory.GetFiles(output, "*.eml", SearchOption.AllDirectories)
            .Select(f => MimeMessage.Load(f).Subject)
            .OrderBy(s => s);
        Assert.Equal(new[] { "IMAP message 1", "IMAP message 2", "IMAP message 3" }, subjects);
    }

    [Fact]
    public void ImapToImapCopiesToTheOtherAccountOnce()
    {
        var source = NewFolder();
        var target = NewFolder();
        Seed("alice", "alice-pw", source, 3);

        Assert.Equal(3, Copy(source, target).GetProperty("result").GetProperty("files").GetInt32());
        // The second run finds every Message-ID already in the target and copies nothing.
        var again = Copy(source, target);
        Assert.Equal("Completed", again.GetProperty("status").GetString());
        Assert.Equal(0, again.GetProperty("result").GetProperty("files").GetInt32());
        Assert.Equal(new[] { "IMAP message 1", "IMAP message 2", "IMAP message 3" }, Subjects("bob", "bob-pw", target));
    }

    [Fact]
    public void ImapToImapSkipsMessagesWithoutMessageIdAlreadyInTheTarget()
    {
        var source = NewFolder();
        var target = NewFolder();
        // Without Message-ID, both accounts hold messages with the same sender, date and subject,
        // which is what the match must use.
        Seed("alice", "alice-pw", source, 2, withId: false);
        Seed("bob", "bob-pw", target, 2, withId: false);

        var state = Copy(source, target);

        // Sender address, date and subject match, so both count as already there.
        Assert.Equal(0, state.GetProperty("result").GetProperty("files").GetInt32());
        Assert.Equal(new[] { "IMAP message 1", "IMAP message 2" }, Subjects("bob", "bob-pw", target));
    }

    // IMAP_TO_IMAP from alice's source folder into bob's target folder, flat.
    private static JsonElement Copy(string source, string target)
    {
        var options = Account("alice", "alice-pw");
        options.ImapFolder = source;
        options.TargetImapHost = Host;
        options.TargetImapPort = Port;
        options.TargetImapSsl = false;
        options.TargetImapUser = "bob";
        options.TargetImapPassword = "bob-pw";
        options.TargetImapFolder = target;
        options.CloudFolderMode = "flat";
        return State(Run("IMAP_TO_IMAP", "imap", Temp(), options));
    }

    [Fact]
    public void UploadToAPresetWithAWrongTargetPasswordAppendsNothing()
    {
        var input = Temp();
        for (var i = 1; i <= 2; i++)
            Eml(i).WriteTo(Path.Combine(input, $"m{i}.eml"));
        var folder = NewFolder();

        // A preset id with the target fields set goes to the target host, never to the provider.
        var options = new JobOptions
        {
            TargetImapHost = Host, TargetImapPort = Port, TargetImapSsl = false,
            TargetImapUser = "bob", TargetImapPassword = "wrong", TargetImapFolder = folder, CloudFolderMode = "flat",
        };
        var events = Run("EML_TO_GMAIL", input, Temp(), options);
        var state = State(events);

        // The upload converter counts each message it could not append and finishes the job.
        Assert.Equal(0, state.GetProperty("result").GetProperty("files").GetInt32());
        Assert.Equal(2, state.GetProperty("result").GetProperty("errors").GetInt32());
        Assert.Contains(Logs(events), l => l.Message == "Append failed: Authentication failed.");
        using var client = Open("bob", "bob-pw");
        // Nothing was appended, so the folder was never created on bob's account.
        Assert.Throws<FolderNotFoundException>(() => client.GetFolder(folder));
    }

    private static JobOptions Account(string user, string password) => new()
    {
        ImapHost = Host, ImapPort = Port, ImapSsl = false, ImapUser = user, ImapPassword = password,
    };

    /// <summary>
    /// "Test " plus 8 hex digits of a new Guid, for example "Test 1a2b3c4d".
    /// </summary>
    private static string NewFolder() => "Test " + Guid.NewGuid().ToString("N")[..8];

    private static MimeMessage Eml(int i)
    {
        // The day of the date is i, so i must be a valid January day, 1..31.
        var message = new MimeMessage { Subject = $"IMAP message {i}", Date = new DateTimeOffset(2024, 1, i, 10, 0, 0, TimeSpan.Zero) };
        message.From.Add(new MailboxAddress($"Sender {i}", $"sender{i}@example.com"));
        message.To.Add(new MailboxAddress("", "alice@example.com"));
        // A new Guid makes every call's Message-ID unique. Two Seed calls therefore never share
        // ids, which is why the no-id test removes the header instead.
        message.MessageId = $"imap-test-{i}-{Guid.NewGuid():N}@example.com";
        message.Body = new TextPart("plain") { Text = $"Body {i}" };
        return message;
    }

    private static ServerClient Open(string user, string password)
    {
        var client = new ServerClient();
        client.Connect(Host, Port, MailKit.Security.SecureSocketOptions.None);
        client.Authenticate(user, password);
        return client;
    }

    private static void Seed(string user, string password, string folder, int count, bool withId = true)
    {
        using var client = Open(user, password);
        // Created under the first personal namespace; true makes it a folder that can hold
        // messages.
        var created = client.GetFolder(client.PersonalNamespaces[0]).Create(folder, true);
        for (var i = 1; i <= count; i++)
        {
            var message = Eml(i);
            if (!withId)
                message.Headers.Remove(HeaderId.MessageId);
            created!.Append(message);
        }
        // Logs out before the client is disposed.
        client.Disconnect(true);
    }

    private static List<string> Subjects(string user, string password, string folder)
    {
        using var client = Open(user, password);
        var opened = client.GetFolder(folder);
        opened.Open(FolderAccess.ReadOnly);
        // An empty folder gives an empty list without fetching.
        var subjects = opened.Count == 0
            ? new List<string>()
            : opened.Fetch(0, -1, MessageSummaryItems.Envelope).Select(m => m.Envelope?.Subject ?? "").OrderBy(s => s).ToList();
        client.Disconnect(true);
        return subjects;
    }
}
