/*
 * Version constants that EngineEvents stamps into the ready and workerInfo events.
 */
namespace AlleLix.Engine;

public static class EngineVersions
{
    public const int ProtocolVersion = 1;
    public const int ApiVersion = 1;
    public const string WorkerVersion = "1.0.0";
}
