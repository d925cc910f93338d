namespace AlleLixEngine.Tests;

// The host's Office 365 explorer commands against the Graph stand-in (see GraphTests).
public class GraphHostTests : IClassFixture<HostProcess>
{
    private readonly HostProcess _host;

    public GraphHostTests(HostProcess host) => _host = host;

    [Fact]
    public void ListAndPeekGraphFolderSeeTheMailbox()
    {
        GraphTests.RequireStandIn();
        var token = GraphTests.NewToken();
        GraphTests.Seed(token, "Projects", 3);

        _host.Send(new { type = "listGraphFolders", requestId = "l1", options = new { graphAccessToken = token } });
        var list = _host.WaitFor("graphFolderList", e => HostProcess.Prop(e, "requestId") == "l1");

        Assert.True(list.GetProperty("ok").GetBoolean());
        Assert.Equal(token + "@localhost", HostProcess.Prop(list, "user"));
        var folder = list.GetProperty("folders").EnumerateArray().Single(f => HostProcess.Prop(f, "path") == "Projects");
        Assert.Equal(3, folder.GetProperty("totalItemCount").GetInt32());

        _host.Send(new { type = "peekGraphFolder", requestId = "p1", folderId = HostProcess.Prop(folder, "id"), options = new { graphAccessToken = token } });
        var peek = _host.WaitFor("mailboxFolderPeek", e => HostProcess.Prop(e, "requestId") == "p1");

        Assert.True(peek.GetProperty("ok").GetBoolean());
        // Newest first, with the sender of each message.
        var previews = peek.GetProperty("previews").EnumerateArray().ToList();
        Assert.Equal(new[] { "Graph message 3", "Graph message 2", "Graph message 1" }, previews.Select(p => HostProcess.Prop(p, "subject")));
        Assert.Equal("sender3@example.com", HostProcess.Prop(previews[0], "from"));
    }

    [Fact]
    public void ListGraphFoldersWithoutATokenAnswersNotOk()
    {
        // An empty options object carries no graphAccessToken, and the refusal message must name
        // that field.
        _host.Send(new { type = "listGraphFolders", requestId = "l2", options = new { } });
        var list = _host.WaitFor("graphFolderList", e => HostProcess.Prop(e, "requestId") == "l2");

        Assert.False(list.GetProperty("ok").GetBoolean());
        Assert.Contains("graphAccessToken", HostProcess.Prop(list, "message"));
    }
}
