using System.Diagnostics;
using System.Text.Json;

namespace AlleLixEngine.Tests;

// The host's Office 365 explorer commands against the Graph stand-in (see GraphTests).
public class GraphHostTests
{
    [Fact]
    public void ListAndPeekGraphFolderSeeTheMailbox()
    {
        var token = GraphTests.NewToken();
        GraphTests.Seed(token, "Projects", 3);
        using var host = new Host();

        var list = host.Ask(new { type = "listGraphFolders", requestId = "l1", options = new { graphAccessToken = token } }, "graphFolderList");

        Assert.True(list.GetProperty("ok").GetBoolean());
        Assert.Equal(token + "@localhost", list.GetProperty("user").GetString());
        var folder = list.GetProperty("folders").EnumerateArray().Single(f => f.GetProperty("path").GetString() == "Projects");
        Assert.Equal(3, folder.GetProperty("totalItemCount").GetInt32());

        var peek = host.Ask(new { type = "peekGraphFolder", requestId = "p1", folderId = folder.GetProperty("id").GetString(), options = new { graphAccessToken = token } }, "mailboxFolderPeek");

        Assert.True(peek.GetProperty("ok").GetBoolean());
        // Newest first, with the sender of each message.
        var previews = peek.GetProperty("previews").EnumerateArray().ToList();
        Assert.Equal(new[] { "Graph message 3", "Graph message 2", "Graph message 1" }, previews.Select(p => p.GetProperty("subject").GetString()));
        Assert.Equal("sender3@example.com", previews[0].GetProperty("from").GetString());
    }

    [Fact]
    public void ListGraphFoldersWithoutATokenAnswersNotOk()
    {
        using var host = new Host();

        var list = host.Ask(new { type = "listGraphFolders", requestId = "l2", options = new { } }, "graphFolderList");

        Assert.False(list.GetProperty("ok").GetBoolean());
        Assert.Contains("graphAccessToken", list.GetProperty("message").GetString());
    }

    // The built host as a process, talking JSON lines.
    private sealed class Host : IDisposable
    {
        private readonly Process _process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "AlleLixEngineHost.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;

        public JsonElement Ask(object command, string type)
        {
            _process.StandardInput.WriteLine(JsonSerializer.Serialize(command));
            _process.StandardInput.Flush();
            while (true)
            {
                var line = _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromMinutes(1)).GetAwaiter().GetResult()
                    ?? throw new InvalidOperationException("The host ended before answering " + type);
                if (!line.StartsWith('{'))
                    continue;
                var e = JsonDocument.Parse(line).RootElement;
                if (e.TryGetProperty("type", out var t) && t.GetString() == type)
                    return e.Clone();
            }
        }

        public void Dispose()
        {
            _process.StandardInput.WriteLine("{\"type\":\"shutdown\"}");
            _process.StandardInput.Close();
            if (!_process.WaitForExit(30_000))
                _process.Kill();
            _process.Dispose();
        }
    }
}
