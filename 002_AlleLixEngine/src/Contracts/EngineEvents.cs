/*
 * Builds the event objects the engine emits, each an anonymous object whose event member names its
 * kind and whose timestampUtc comes from ProtocolJson.TimestampUtc when the object is built. Ready
 * and WorkerInfo also carry the EngineVersions constants, so changing those constants changes what
 * both events report. The return type is plain object, which matches what IEngineEventSink.Emit
 * accepts.
 */
namespace AlleLix.Engine.Contracts;

public static class EngineEvents
{
    public static object Ready() =>
        new { @event = "ready", protocolVersion = EngineVersions.ProtocolVersion, apiVersion = EngineVersions.ApiVersion, workerVersion = EngineVersions.WorkerVersion, timestampUtc = ProtocolJson.TimestampUtc() };

    public static object Pong() => new { @event = "pong", timestampUtc = ProtocolJson.TimestampUtc() };

    /// <summary>
    /// ToArray evaluates the converter sequence once, when the event is built, so a lazy or
    /// later-changing sequence is captured as it stood at that moment.
    /// </summary>
    public static object WorkerInfo(IEnumerable<string> converters) => new
    {
        @event = "workerInfo",
        protocolVersion = EngineVersions.ProtocolVersion,
        apiVersion = EngineVersions.ApiVersion,
        workerVersion = EngineVersions.WorkerVersion,
        converters = converters.ToArray(),
        timestampUtc = ProtocolJson.TimestampUtc()
    };

    public static object JobState(string jobId, string status, JobResult? result = null, JobError? error = null) =>
        new { @event = "jobState", jobId, status, result, error, timestampUtc = ProtocolJson.TimestampUtc() };

    /// <summary>
    /// Parameters match the ProgressReport properties one to one, and the optional ones stay null
    /// when not supplied.
    /// </summary>
    public static object Progress(
        string jobId,
        int processed,
        int total,
        string? currentFile = null,
        int? folderIndex = null,
        int? folderTotal = null,
        string? folderName = null,
        double? itemsPerMinute = null,
        int? etaSeconds = null,
        string? phase = null) =>
        new
        {
            @event = "progress",
            jobId,
            processed,
            total,
            currentFile,
            folderIndex,
            folderTotal,
            folderName,
            itemsPerMinute,
            etaSeconds,
            phase,
            timestampUtc = ProtocolJson.TimestampUtc()
        };

    public static object Log(string level, string message, string? jobId = null) =>
        new { @event = "log", jobId, level, message, timestampUtc = ProtocolJson.TimestampUtc() };
}
