/*
 * Abstract invoke queue base that adds only a constructor passing its arguments through.
 */
namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    abstract class EvalWorkQueue : InvokeWorkQueue
    {
        public EvalWorkQueue(uint contextId, object callbackState) : base(contextId, callbackState) { }
    }
}
