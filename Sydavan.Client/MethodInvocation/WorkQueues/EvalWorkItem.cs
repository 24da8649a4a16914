/*
 * Invokes the queue's EvalMethod on the target with the queue's parameter object, keeping the
 * outcome in result and disposing any data accessor even when the call throws.
 */
namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    internal class EvalWorkItem : InvokeWorkItem<EvalWorkQueue>
    {
        public EvalWorkItem(EvalWorkQueue queue, StateServerKey key) : base(queue, key)
        {
        }

        protected override void Evaluate()
        {
            try
            {
                result = this.WorkQueue.EvalMethod.DynamicInvoke(target, this.WorkQueue.ParamObject);
            }
            finally
            {
                if (dataAccessor != null)
                {
                    dataAccessor.Dispose();
                }
                dataAccessor = null;
            }
        }
    }
}
