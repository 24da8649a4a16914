/*
 * Adds batch accounting to the base queue. Start records how many items the whole invoke expects
 * and how many the first batch holds. Enqueue adds later batches and grows the submitted count.
 * While expected exceeds submitted and the queue isn't canceled, ExpectingMoreInPipeline keeps the
 * base queue waiting instead of finishing. For example, with 1000 expected and a first batch of
 * 400, it keeps waiting until Enqueue calls add up to another 600.
 */
using System;
using System.Collections.Generic;

namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    abstract class InvokeWorkQueue : WorkQueue
    {
        /// <summary>
        /// This error code is used for the cancel below.
        /// </summary>
        const int SOSSLIB_ERR_OP_FAILED = -115;

        object _callbackState;
        int _totalExpectedWorkItems;
        int _workItemsSubmitted;

        public abstract WorkItem CreateWorkItem(StateServerKey key, Nullable<int> fastReadVersion);

        public InvokeWorkQueue(uint contextId, object callbackState) : base(contextId) 
        {
            _callbackState = callbackState;
        }

        public object CallbackState
        {
            get { return _callbackState; }
        }

        /// <summary>
        /// This overwrites the submitted count, so it must run before any Enqueue or that batch's
        /// count is lost.
        /// </summary>
        public void Start(IEnumerable<WorkItem> work, TimeSpan invokeTimeout, int totalExpectedWorkItems, int workItemsInBatch)
        {
            _totalExpectedWorkItems = totalExpectedWorkItems;
            _workItemsSubmitted = workItemsInBatch;
            Start(work, invokeTimeout);
        }

        public void Enqueue(IEnumerable<WorkItem> work, int workItemsInBatch)
        {
            lock (SyncRoot)
            {
                // The count is raised before the work is queued, so a restarted queue already sees
                // the new total.
                _workItemsSubmitted += workItemsInBatch;
            }
            try
            {
                Enqueue(work);
            }
            catch (Exception ex)
            {
                // A failure to queue more keys cancels the whole invoke rather than a single item.
                this.Cancel(new StateServerException("Invoke", SOSSLIB_ERR_OP_FAILED, null,
                    "Unexpected exception while enqueuing additional object keys", ex));
            }
        }

        protected override bool ExpectingMoreInPipeline
        {
            get 
            { 
                lock (SyncRoot)
                {
                    if (IsCanceled)
                        return false;
                    else
                        return ((_totalExpectedWorkItems > _workItemsSubmitted));
                }
            }
        }
    }
}
