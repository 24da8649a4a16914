/*
 * Abstract invoke queue base that adds only a pass-through constructor.
 */
namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    abstract class SingleObjectNoResultWorkQueue : InvokeWorkQueue
    {
        public SingleObjectNoResultWorkQueue(uint contextId, object callbackState) : base(contextId, callbackState) { }
    }
}
