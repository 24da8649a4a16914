/*
 * Evaluates a delegate against a target and folds the outcome into one value kept on the shared
 * queue. Evaluate calls EvalMethod with the target and the queue's parameter object, then releases
 * the data accessor. Merge locks the queue and either parks its result in the empty ResultObject
 * slot or takes the parked value out. It then runs MergeMethod outside the lock, repeating until
 * the slot takes the combined value.
 */
namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    internal class EvalAndMergeWorkItem : InvokeWorkItem<EvalAndMergeWorkQueue>
    {
        public EvalAndMergeWorkItem(EvalAndMergeWorkQueue queue, StateServerKey key) : base(queue, key)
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

        protected override void Merge()
        {
            var mergeResult = result;
            // A null result is never parked, so it leaves the shared slot untouched.
            if (mergeResult == null)
            {
                return;
            }

            bool gotLock;
            EvalAndMergeWorkQueue workQueue = null;
            while(true)
            {
                object resultObject;
                gotLock = false;
                try
                {
                    System.Threading.Monitor.Enter(workQueue = this.WorkQueue, ref gotLock);
                    if (this.WorkQueue.ResultObject == null)
                    {
                        this.WorkQueue.ResultObject = mergeResult;
                        break;
                    }
                    else
                    {
                        resultObject = this.WorkQueue.ResultObject;
                        this.WorkQueue.ResultObject = null;
                    }
                }
                finally
                {
                    if (gotLock)
                    {
                        System.Threading.Monitor.Exit(workQueue);
                    }
                }

                // Another item may have refilled the slot meanwhile, so the combined value loops
                // back rather than being stored directly.
                mergeResult = this.WorkQueue.MergeMethod.DynamicInvoke(mergeResult, resultObject);                        
            }
        }
    }
}
