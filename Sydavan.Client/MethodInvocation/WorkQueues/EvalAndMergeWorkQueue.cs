/*
 * Abstract base for invoke queues that combine per-object results into one value, which GetResult
 * returns.
 */
namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    abstract class EvalAndMergeWorkQueue : InvokeWorkQueue
    {
        public EvalAndMergeWorkQueue(uint contextId, object callbackState) : base(contextId, callbackState) { }
        public abstract object GetResult();
    }
}
