using System.Text;
using AlleLix.Engine.Contracts;
using AlleLix.Engine.Converters.Core;
using MailKit;
using MimeKit;
using static AlleLixEngine.Tests.JobHarness;

namespace AlleLixEngine.Tests;

// The Office 365 jobs against the Graph stand-in (stubs/GraphMailServer), which .ci/run starts and
// points the engine at with ALLELIX_GRAPH_BASE_URL / ALLELIX_GRAPH_LOGIN_URL. Each test uses fresh
// tokens, so it works in mailboxes of its own.
public class GraphTests
{
    public GraphTests() => RequireStandIn();

    // Without the setting the engine would call the real Microsoft address, so the tests stop first.
    public static void RequireStandIn() =>
        Assert.False(
            string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ALLELIX_GRAPH_BASE_URL")),
            "Start stubs/GraphMailServer and set ALLELIX_GRAPH_BASE_URL / ALLELIX_GRAPH_LOGIN_URL (see README).");

    [Fact]
    public async Task EmlToOffice365UploadsIntoTheChosenFolderKeepingSubFolders()
    {
        var token = NewToken();
        var input = EmlFolder(3);
        // Moves the third message into a Projects sub-folder, so two messages land in Imported and
        // one in Imported/Projects.
        File.Move(Path.Combine(input, "m3.eml"), Path.Combine(Directory.CreateDirectory(Path.Combine(input, "Projects")).FullName, "m3.eml"));
        var options = Upload(token);
        // Upload sets "flat"; clearing it lets the Projects sub-folder be kept under Imported.
        options.CloudFolderMode = null;

        var state = State(Run("EML_TO_OFFICE365", input, Temp(), options));

        Assert.Equal("Completed", state.GetProperty("status").GetString());
        Assert.Equal(3, state.GetProperty("result").GetProperty("files").GetInt32());
        var folders = Folders(token);
        var folder = folders.Single(f => f.DisplayPath == "Imported");
        Assert.Equal(2, folder.TotalItemCount);
        Assert.Equal(1, folders.Single(f => f.DisplayPath == "Imported/Projects").TotalItemCount);
        using var client = new GraphMailClient(token);
        var previews = await client.PeekFolderMessagesAsync(folder.Id, 10, default);
        // The subjects are sorted, so only which messages arrived is checked, not the peek order.
        Assert.Equal(new[] { "Graph message 1", "Graph message 2" }, previews.Select(p => p.Subject).Order());
        Assert.Equal("sender2@example.com", previews.Single(p => p.Subject == "Graph message 2").From);
    }

    [Fact]
    public void EmlToOffice365SkipsMessagesAlreadyInTheFolder()
    {
        var token = NewToken();
        var input = EmlFolder(3);
        // A message without Message-ID is known by its sender, date and subject, whatever its size.
        File.WriteAllText(Path.Combine(input, "m4.eml"), "From: Sender 4 <sender4@example.com>\r\nTo: me@example.com\r\nSubject: No id\r\n" +
            "Date: Thu, 04 Jan 2024 10:00:00 +0000\r\n\r\n" + new string('x', 2000) + "\r\n");

        // The first run uploads all four: three known by Message-ID and the one without.
        Assert.Equal(4, Completed(Run("EML_TO_OFFICE365", input, Temp(), Upload(token))).GetProperty("files").GetInt32());
        var again = Completed(Run("EML_TO_OFFICE365", input, Temp(), Upload(token)));

        // The second run uploads nothing and counts one warning per skipped message, so the folder
        // still holds 4.
        Assert.Equal((0, 4), (again.GetProperty("files").GetInt32(), again.GetProperty("warnings").GetInt32()));
        Assert.Equal(4, Folders(token).Single(f => f.DisplayPath == "Imported").TotalItemCount);
    }

    [Fact]
    public void Office365ToEmlWritesTheMessagesBack()
    {
        var token = NewToken();
        var folderId = Seed(token, "Projects", 3);
        var output = Temp();

        // The input is the word "office365"; the folders to read come from SelectedFolderIds.
        var state = State(Run("OFFICE365_TO_EML", "office365", output,
            new JobOptions { GraphAccessToken = token, SelectedFolderIds = new List<string> { folderId } }));

        Assert.Equal("Completed", state.GetProperty("status").GetString());
        // Takes the first Subject line of each file and sorts them, because file names and
        // directory layout are not checked.
        var subjects = Directory.GetFiles(output, "*.eml", SearchOption.AllDirectories)
            .Select(f => File.ReadAllLines(f).First(l => l.StartsWith("Subject: ")))
            .OrderBy(s => s);
        Assert.Equal(new[] { "Subject: Graph message 1", "Subject: Graph message 2", "Subject: Graph message 3" }, subjects);
    }

    [Fact]
    public void Office365ToOffice365CopiesBetweenTwoTokens()
    {
        var source = NewToken();
        var target = NewToken();
        var folderId = Seed(source, "Projects", 2);

        var state = State(Run("OFFICE365_TO_OFFICE365", "office365", Temp(), new JobOptions
        {
            GraphAccessToken = source,
            TargetGraphAccessToken = target,
            SelectedFolderIds = new List<string> { folderId },
            TargetImapFolder = "Copied",
            CloudFolderMode = "flat",
        }));

        Assert.Equal("Completed", state.GetProperty("status").GetString());
        Assert.Equal(2, Folders(target).Single(f => f.DisplayPath == "Copied").TotalItemCount);
        // The source mailbox keeps its messages.
        Assert.Equal(2, Folders(source).Single(f => f.DisplayPath == "Projects").TotalItemCount);
    }

    [Fact]
    public void ImapToOffice365CopiesTheImapFolder()
    {
        var token = NewToken();
        // The token in the name keeps reruns on the same long-running IMAP server from colliding.
        var folder = "Graph " + token;
        using (var imap = Imap("alice", "alice-pw"))
        {
            // The true argument makes the new folder one that can hold messages.
            var created = imap.GetFolder(imap.PersonalNamespaces[0]).Create(folder, true)!;
            for (var i = 1; i <= 2; i++)
                created.Append(MimeMessage.Load(new MemoryStream(Eml(i))));
        }

        var state = State(Run("IMAP_TO_OFFICE365", "imap", Temp(), new JobOptions
        {
            ImapHost = ImapHost, ImapPort = ImapPort, ImapSsl = false, ImapUser = "alice", ImapPassword = "alice-pw", ImapFolder = folder,
            TargetGraphAccessToken = token, TargetImapFolder = "From IMAP", CloudFolderMode = "flat",
        }));

        Assert.Equal("Completed", state.GetProperty("status").GetString());
        Assert.Equal(2, Folders(token).Single(f => f.DisplayPath == "From IMAP").TotalItemCount);
    }

    [Fact]
    public void Office365ToImapCopiesIntoTheImapFolder()
    {
        var token = NewToken();
        var folderId = Seed(token, "Projects", 2);
        var folder = "Graph " + token;

        var state = State(Run("OFFICE365_TO_IMAP", "office365", Temp(), new JobOptions
        {
            GraphAccessToken = token, SelectedFolderIds = new List<string> { folderId },
            TargetImapHost = ImapHost, TargetImapPort = ImapPort, TargetImapSsl = false, TargetImapUser = "bob", TargetImapPassword = "bob-pw",
            TargetImapFolder = folder, CloudFolderMode = "flat",
        }));

        Assert.Equal("Completed", state.GetProperty("status").GetString());
        using var imap = Imap("bob", "bob-pw");
        var copied = imap.GetFolder(folder);
        copied.Open(FolderAccess.ReadOnly);
        Assert.Equal(new[] { "Graph message 1", "Graph message 2" },
            copied.Fetch(0, -1, MessageSummaryItems.Envelope).Select(m => m.Envelope?.Subject).OrderBy(s => s));
    }

    internal static string NewToken() => "t" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// The Date header pads the day as "0{i}", so i must stay within 1..9. The Message-ID depends
    /// only on i, so duplicates are only avoided across mailboxes, not within one.
    /// </summary>
    internal static byte[] Eml(int i) => Encoding.UTF8.GetBytes(
        $"From: Sender {i} <sender{i}@example.com>\r\nTo: me@example.com\r\nSubject: Graph message {i}\r\n" +
        $"Date: Mon, 0{i} Jan 2024 10:00:00 +0000\r\nMessage-ID: <graph{i}@example.com>\r\n\r\nBody {i}\r\n");

    private static string EmlFolder(int count)
    {
        var dir = Temp();
        for (var i = 1; i <= count; i++)
            File.WriteAllBytes(Path.Combine(dir, $"m{i}.eml"), Eml(i));
        return dir;
    }

    // Everything into one "Imported" folder of the token's mailbox.
    private static JobOptions Upload(string token) => new()
    {
        GraphAccessToken = token,
        TargetGraphAccessToken = token,
        TargetImapFolder = "Imported",
        CloudFolderMode = "flat",
    };

    internal static string Seed(string token, string folder, int count)
    {
        using var client = new GraphMailClient(token);
        // The async calls are blocked on, because Seed serves synchronous tests here and in
        // GraphHostTests.
        var id = client.ResolveOrCreateFolderPathAsync(folder, default).GetAwaiter().GetResult();
        for (var i = 1; i <= count; i++)
            client.UploadMimeMessageAsync(Eml(i), id, null, default).GetAwaiter().GetResult();
        // The id returned is the one that SelectedFolderIds and peekGraphFolder expect.
        return id;
    }

    // The test dovecot that .ci/start-imap runs (see ImapTests).
    private static readonly string ImapHost = Environment.GetEnvironmentVariable("ALLELIX_IMAP_HOST") ?? "127.0.0.1";
    /// <summary>
    /// Falls back to 10143 when the variable is unset or not an integer.
    /// </summary>
    private static readonly int ImapPort = int.TryParse(Environment.GetEnvironmentVariable("ALLELIX_IMAP_PORT"), out var p) ? p : 10143;

    private static MailKit.Net.Imap.ImapClient Imap(string user, string password)
    {
        var client = new MailKit.Net.Imap.ImapClient();
        // Plain connection without TLS, to match ImapSsl = false in the job options.
        client.Connect(ImapHost, ImapPort, MailKit.Security.SecureSocketOptions.None);
        client.Authenticate(user, password);
        return client;
    }

    private static List<GraphMailFolder> Folders(string token)
    {
        using var client = new GraphMailClient(token);
        return client.ListAllMailFoldersAsync(default).GetAwaiter().GetResult();
    }
}
