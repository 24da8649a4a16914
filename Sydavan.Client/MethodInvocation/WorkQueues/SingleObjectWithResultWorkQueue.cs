/*
 * Abstract invoke queue base whose concrete queues must return their result through GetResult,
 * typed as object.
 */
namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    abstract class SingleObjectWithResultWorkQueue : InvokeWorkQueue
    {
        public SingleObjectWithResultWorkQueue(uint contextId, object callbackState) : base(contextId, callbackState) { }
        public abstract object GetResult();
    }
}
