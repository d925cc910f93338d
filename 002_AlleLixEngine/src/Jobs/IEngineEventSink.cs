/*
 * A single method that receives an event payload object, such as those EngineEvents builds.
 */
namespace AlleLix.Engine.Jobs;

public interface IEngineEventSink
{
    void Emit(object payload);
}
