using System.Text.Json;
using AlleLix.Engine.Contracts;
using AlleLix.Engine.Converters;
using AlleLix.Engine.Jobs;
using AlleLix.Engine.Licensing;

namespace AlleLixEngine.Tests;

// Runs one job as the host's startJob does: the evaluation edition's cap from the licence service,
// JobDispatcher over ConverterFactory, and each event serialized as the host writes it to stdout.
internal static class JobHarness
{
    // As Program.cs starts: the edition flags (none given, so the evaluation edition), then the
    // licence service.
    static JobHarness()
    {
        ProductLicenseService.Instance.ApplyDeveloperFlags(Array.Empty<string>(), codeForceDemo: true);
        ProductLicenseService.Instance.Initialize();
    }

    public static List<JsonElement> Run(string converter, string input, string output, JobOptions? options = null)
    {
        options ??= new JobOptions();
        // The licence service sets the cap, whatever the client sent.
        options.DemoLimit = ProductLicenseService.Instance.GetDemoLimitForConverter(converter);

        var sink = new Sink();
        var dispatcher = new JobDispatcher(new ConverterFactory(), sink);
        dispatcher.Enqueue(new ConversionJob { JobId = Guid.NewGuid().ToString("N"), Converter = converter, Input = input, Output = output, Options = options });
        dispatcher.WaitForIdleAsync(TimeSpan.FromMinutes(3)).GetAwaiter().GetResult();
        lock (sink.Events)
            return sink.Events.ToList();
    }

    public static JsonElement State(List<JsonElement> events) => events.Last(e => e.GetProperty("event").GetString() == "jobState");

    // The job's result, once it has ended Completed.
    public static JsonElement Completed(List<JsonElement> events)
    {
        var state = State(events);
        Assert.True(state.GetProperty("status").GetString() == "Completed", state.ToString());
        return state.GetProperty("result");
    }

    public static IEnumerable<(string Level, string Message)> Logs(List<JsonElement> events) =>
        events.Where(e => e.GetProperty("event").GetString() == "log")
            .Select(e => (e.GetProperty("level").GetString()!, e.GetProperty("message").GetString()!));

    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "allelix-test-" + Guid.NewGuid().ToString("N"))).FullName;

    private sealed class Sink : IEngineEventSink
    {
        public List<JsonElement> Events { get; } = new();

        public void Emit(object payload)
        {
            lock (Events)
                Events.Add(JsonSerializer.SerializeToElement(payload, ProtocolJson.Options));
        }
    }
}
