/*
 * Pipeline stage values numbered 0 to 4: Deserialize, Evaluate, Merge, Done, Error.
 */
namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    enum PipelineState
    {
        Deserialize = 0,
        Evaluate = 1,
        Merge = 2,
        Done = 3,
        Error = 4
    }
}
