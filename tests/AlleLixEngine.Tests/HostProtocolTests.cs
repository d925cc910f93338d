using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace AlleLixEngine.Tests;

/// <summary>
/// Starts the built host once (as its README start command does) and talks to it in JSON lines.
/// </summary>
public sealed class HostProcess : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// The reader thread fills _events. _seen keeps events that WaitFor took but did not match, so
    /// a later WaitFor or Saw can still find them.
    /// </summary>
    private readonly BlockingCollection<JsonElement> _events = new();
    private readonly List<JsonElement> _seen = new();
    public string Work { get; } = Directory.CreateTempSubdirectory("allelix-host-").FullName;

    public HostProcess()
    {
        // The host DLL is loaded from the test output directory. The path is quoted so that spaces
        // in it survive.
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "AlleLixEngineHost.dll")}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8
        };
        _process = Process.Start(psi)!;
        // Stderr is read and dropped, so a full stderr pipe can never block the host.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        new Thread(() =>
        {
            string? line;
            while ((line = _process.StandardOutput.ReadLine()) != null)
                _events.Add(JsonDocument.Parse(line).RootElement.Clone());
            // When stdout closes, this lets WaitFor give up at once instead of waiting until the
            // deadline.
            _events.CompleteAdding();
        }) { IsBackground = true }.Start();
    }

    public void Send(object command) => _process.StandardInput.WriteLine(JsonSerializer.Serialize(command));

    public void SendRaw(string line) => _process.StandardInput.WriteLine(line);

    /// <summary>Closes stdin: the end of input, after which the host finishes its jobs and exits.</summary>
    public void EndInput() => _process.StandardInput.Close();

    /// <summary>Waits for the first event (seen before or arriving) of the given type that matches.</summary>
    public JsonElement WaitFor(string type, Func<JsonElement, bool>? match = null, int seconds = 120)
    {
        // notesStatus names itself under "kind".
        bool Fits(JsonElement e) => (Prop(e, "type") ?? Prop(e, "event") ?? Prop(e, "kind")) == type && (match?.Invoke(e) ?? true);
        // Kept events are searched first and removed when they match, so each event is returned
        // only once.
        lock (_seen)
        {
            var i = _seen.FindIndex(e => Fits(e));
            if (i >= 0) { var hit = _seen[i]; _seen.RemoveAt(i); return hit; }
        }
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            // Takes in 200 ms slices, so the deadline is checked even while nothing arrives.
            if (!_events.TryTake(out var e, TimeSpan.FromMilliseconds(200)))
            {
                // The host's output is finished and fully drained, so no later event can match.
                if (_events.IsCompleted) break;
                continue;
            }
            if (Fits(e)) return e;
            // Non-matching events are kept for later WaitFor or Saw calls.
            lock (_seen) _seen.Add(e);
        }
        // The message lists every kept event, to show what came instead of the awaited one.
        throw new TimeoutException($"no '{type}' event; seen: {string.Join(" | ", _seen.Select(s => s.ToString()))}");
    }

    /// <summary>Whether an event that nothing waited for yet matches.</summary>
    public bool Saw(string type, Func<JsonElement, bool> match)
    {
        lock (_seen)
            return _seen.Any(e => (Prop(e, "type") ?? Prop(e, "event")) == type && match(e));
    }

    public static string? Prop(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public int Shutdown()
    {
        Send(new { type = "shutdown" });
        // Waits at most 60 s. ExitCode throws if the process is still running at that point.
        _process.WaitForExit(60_000);
        return _process.ExitCode;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, not only the dotnet process.
        if (!_process.HasExited) _process.Kill(true);
        // Removing the work directory is best effort; any failure is ignored.
        try { Directory.Delete(Work, true); } catch { }
    }
}

/// <summary>
/// One host is shared by every test in the class, so request and job ids must differ between tests,
/// and waits filter by them.
/// </summary>
public class HostProtocolTests : IClassFixture<HostProcess>
{
    private readonly HostProcess _host;

    public HostProtocolTests(HostProcess host) => _host = host;

    [Fact]
    public void StartsInEvaluationAndAnswersStatusCommands()
    {
        // "ready" stays kept until a test waits for it, whichever test runs first.
        _host.WaitFor("ready");
        _host.Send(new { type = "ping" });
        _host.WaitFor("pong");

        _host.Send(new { type = "workerInfo" });
        var info = _host.WaitFor("workerInfo");
        var converters = info.GetProperty("converters").EnumerateArray().Select(c => c.GetString()).ToList();
        Assert.Contains("EML_TO_PST", converters);
        Assert.Contains("VCF_TO_CSV", converters);

        _host.Send(new { type = "licenseInfo" });
        var lic = _host.WaitFor("licenseInfo");
        Assert.True(lic.GetProperty("isDemo").GetBoolean());
        Assert.Equal(25, lic.GetProperty("demoItemLimit").GetInt32());

        _host.Send(new { type = "activateLicense", key = "SOME#KEY#FROM#USER" });
        var result = _host.WaitFor("licenseResult");
        Assert.False(result.GetProperty("success").GetBoolean());
    }

    [Fact]
    public void BadCommandsAreAnsweredWithLogEvents()
    {
        _host.SendRaw("{not json");
        // Each bad line draws only a log event; the host keeps reading, as the sends that follow
        // show.
        _host.WaitFor("log", e => HostProcess.Prop(e, "message")!.StartsWith("Invalid JSON"));
        _host.Send(new { requestId = "x" });
        _host.WaitFor("log", e => HostProcess.Prop(e, "message") == "Missing command type");
        _host.Send(new { type = "noSuchCommand" });
        _host.WaitFor("log", e => HostProcess.Prop(e, "message") == "Unknown command: noSuchCommand");
        _host.Send(new { type = "cancelJob", jobId = "nope" });
        _host.WaitFor("log", e => HostProcess.Prop(e, "message") == "No active job nope");
        _host.Send(new { type = "pauseJob", jobId = "nope" });
        // pauseJob is answered with a warning mentioning "reserved", even for an unknown job id.
        _host.WaitFor("log", e => HostProcess.Prop(e, "level") == "Warning" && HostProcess.Prop(e, "message")!.Contains("reserved"));
    }

    [Fact]
    public void StartJobRunsUnderTheTrialLimitAndRefusesAJobWithoutOutput()
    {
        var input = Path.Combine(_host.Work, "in");
        Directory.CreateDirectory(input);
        for (var i = 1; i <= 3; i++)
            File.WriteAllText(Path.Combine(input, $"m{i}.eml"),
                $"From: a@example.com\r\nTo: b@example.com\r\nSubject: Host {i}\r\nDate: Mon, 1 Jan 2024 10:00:00 +0000\r\n\r\nBody {i}\r\n");
        var output = Path.Combine(_host.Work, "out");

        // Without an output the job is refused with a jobState whose error code is
        // INVALID_REQUEST.
        _host.Send(new { type = "startJob", jobId = "bad", converter = "EML_TO_PST", input });
        var failed = _host.WaitFor("jobState", e => HostProcess.Prop(e, "jobId") == "bad");
        Assert.Equal("INVALID_REQUEST", failed.GetProperty("error").GetProperty("code").GetString());

        _host.Send(new { type = "startJob", jobId = "j1", converter = "EML_TO_PST", input, output });
        // Three files stay under the trial limit of 25, so the job is announced with the limit and
        // still completes.
        _host.WaitFor("log", e => HostProcess.Prop(e, "jobId") == "j1" && HostProcess.Prop(e, "message")!.StartsWith("Trial limit: 25"));
        var done = _host.WaitFor("jobState", e => HostProcess.Prop(e, "jobId") == "j1" && HostProcess.Prop(e, "status") is "Completed" or "Failed");
        Assert.Equal("Completed", HostProcess.Prop(done, "status"));
        var pst = done.GetProperty("result").GetProperty("outputPath").GetString()!;
        Assert.True(File.Exists(pst), pst);
    }

    [Fact]
    public void BatchJobsRunOneAfterAnother()
    {
        var input = Path.Combine(_host.Work, "batch-in");
        Directory.CreateDirectory(input);
        File.WriteAllText(Path.Combine(input, "m.eml"), "From: a@example.com\r\nSubject: Batch\r\n\r\nBody\r\n");
        var jobs = new[] { "b1", "b2" }.Select(id => new { jobId = id, converter = "EML_TO_MBOX", input, output = Path.Combine(_host.Work, id) });

        // b3 has an empty output and is dropped, leaving two queued jobs.
        _host.Send(new { type = "startBatchJob", jobs = jobs.Append(new { jobId = "b3", converter = "EML_TO_MBOX", input, output = "" }) });
        _host.WaitFor("log", e => HostProcess.Prop(e, "message") == "Skipping invalid batch job b3");
        _host.WaitFor("log", e => HostProcess.Prop(e, "message") == "Batch queued: 2 job(s)");
        foreach (var id in new[] { "b1", "b2" })
        {
            var done = _host.WaitFor("jobState", e => HostProcess.Prop(e, "jobId") == id && HostProcess.Prop(e, "status") is "Completed" or "Failed");
            Assert.Equal("Completed", HostProcess.Prop(done, "status"));
            Assert.Contains("Subject: Batch", File.ReadAllText(Directory.GetFiles(Path.Combine(_host.Work, id), "*.mbox", SearchOption.AllDirectories).Single()));
        }
    }

    [Fact]
    public void CancellingStopsTheRunningJobAndCancelActiveClearsTheQueue()
    {
        var input = Path.Combine(_host.Work, "cancel-in");
        Directory.CreateDirectory(input);
        for (var i = 0; i < 25; i++)
            File.WriteAllText(Path.Combine(input, $"m{i}.eml"), $"From: a@example.com\r\nSubject: Slow {i}\r\n\r\nBody\r\n");
        object Job(string id, string converter) => new { jobId = id, converter, input, output = Path.Combine(_host.Work, id) };
        bool Is(JsonElement e, string id, string status) => HostProcess.Prop(e, "jobId") == id && HostProcess.Prop(e, "status") == status;

        // 25 PDFs take seconds to render, so a cancel sent on the job's first progress lands while it runs.
        _host.Send(new { type = "startBatchJob", jobs = new[] { Job("x1", "EML_TO_PDF"), Job("x2", "EML_TO_EML") } });
        _host.WaitFor("progress", e => HostProcess.Prop(e, "jobId") == "x1");
        // This cancels the running x1 and also clears x2 from the queue.
        _host.Send(new { type = "cancelActiveJob" });
        _host.WaitFor("jobState", e => Is(e, "x1", "Cancelled"));

        _host.Send(new { type = "startJob", jobId = "x3", converter = "EML_TO_PDF", input, output = Path.Combine(_host.Work, "x3") });
        _host.WaitFor("progress", e => HostProcess.Prop(e, "jobId") == "x3");
        _host.Send(new { type = "cancelJob", jobId = "x3" });
        _host.WaitFor("jobState", e => Is(e, "x3", "Cancelled"));

        // Jobs run in order, so once a later job has completed the cleared one would have started.
        _host.Send(new { type = "startJob", jobId = "x4", converter = "EML_TO_EML", input, output = Path.Combine(_host.Work, "x4") });
        _host.WaitFor("jobState", e => Is(e, "x4", "Completed"));
        Assert.False(_host.Saw("jobState", e => Is(e, "x2", "Running")));
    }
}

/// <summary>
/// Each test starts its own host, because shutdown and closing stdin both end the process.
/// </summary>
public class HostShutdownTests
{
    [Fact]
    public void ShutdownEndsTheProcessWithZero()
    {
        using var host = new HostProcess();
        host.WaitFor("ready");
        Assert.Equal(0, host.Shutdown());
    }

    [Fact]
    public void EndOfInputLetsEveryQueuedJobFinish()
    {
        using var host = new HostProcess();
        host.WaitFor("ready");
        var input = Path.Combine(host.Work, "in");
        Directory.CreateDirectory(input);
        for (var i = 0; i < 3; i++)
            File.WriteAllText(Path.Combine(input, $"m{i}.eml"), $"From: a@example.com\r\nSubject: Last {i}\r\n\r\nBody\r\n");
        object Job(string id, string converter) => new { jobId = id, converter, input, output = Path.Combine(host.Work, id) };

        host.Send(new { type = "startBatchJob", jobs = new[] { Job("e1", "EML_TO_EML"), Job("e2", "EML_TO_PDF") } });
        // Stdin closes right after the batch is queued, yet both jobs must still complete.
        host.EndInput();
        foreach (var id in new[] { "e1", "e2" })
        {
            // Events written before stdout closed stay in the collection, so they can be taken
            // after the host exits.
            var done = host.WaitFor("jobState", e => HostProcess.Prop(e, "jobId") == id && HostProcess.Prop(e, "status") is "Completed" or "Failed");
            Assert.Equal("Completed", HostProcess.Prop(done, "status"));
        }
    }
}
