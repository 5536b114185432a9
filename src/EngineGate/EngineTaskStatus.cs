/*
 * States an engine task can be in: waiting, started, finished or failed.
 */
namespace ElreRo.Hub.EngineGate
{
    public enum EngineTaskStatus
    {
        Waiting,
        Started,
        Finished,
        Failed
    }
}
