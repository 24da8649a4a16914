using System;
using System.Configuration;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    /// <summary>
    /// Handles asynchronous work patterns. WorkItems are expected to be single threaded 
    /// and provide all protection for data access from multiple threads.
    /// 
    /// WorkQueues provide a single thread pool for all invoke operations so that it can limit
    /// the CPU impact (setting low priority thread state would allow lower CPU machines to be 
    /// more usable).
    /// 
    /// WorkQueues also allow for the calling thread to wait for the work to complete.
    /// </summary>
    class WorkQueue
    {
        #region Private members

        /// <summary>
        /// Counts retry rounds for the whole queue, not per item.
        /// </summary>
        const int MaxRetries = 5;
        private int workInProgressCount;

        /// <summary>
        /// One runner shared by every queue in the process, so the worker thread limit applies to
        /// all invokes together.
        /// </summary>
        private static WorkRunner workRunner = new WorkRunner();
        private ManualResetEvent _waitHandle;
        /// <summary>
        /// Starts true so a queue is treated as having work until its enumerator is first advanced.
        /// </summary>
        private bool _moreItems = true;
        private Timer timer;
        protected readonly uint contextId;
        protected readonly object SyncRoot = new object(); // mainly used for locking, can also be used by client

        private List<WorkItem> failedWorkItems;
        private List<WorkItem> retryWorkItems;
        private int retryCount;

        private int _completedCount;
        #endregion

        #region Client

        public WorkQueue(uint contextId)
        {
            this.contextId = contextId;
        }

        public bool IsCanceled
        {
            get { return (CancelReason != null); }
        }

        public StateServerException CancelReason
        {
            get;
            private set;
        }

        public event WorkCompletedHandler WorkCompleted;

        public WaitHandle WaitHandle
        {
            get
            {
                // Created on first request in its current done state, so a caller arriving after
                // completion finds it already set.
                if (_waitHandle == null)
                    lock (SyncRoot)
                    {
                        if (_waitHandle == null)
                            _waitHandle = new ManualResetEvent(_allDone);
                    }
                return _waitHandle;
            }
        }

        TimeSpan _timeout;
        Stopwatch _stopwatch;

        /// <summary>
        /// Runs only once; later batches must go through Enqueue.
        /// </summary>
        protected void Start(IEnumerable<WorkItem> work, TimeSpan invokeTimeout)
        {
            if (_isStarted == false)
            {
                _workToDo = work.GetEnumerator();
                _isStarted = true;
                workRunner.Add(this);
                // The timeout is measured from start, and is checked only while work is being
                // fetched.
                if (invokeTimeout != NamedCache.InfiniteInvokeTimeout)
                {
                    _timeout = invokeTimeout;
                    _stopwatch = Stopwatch.StartNew();
                }
            }
        }

        #endregion

        #region Workers

        IEnumerator<WorkItem> _workToDo;
        Queue<IEnumerator<WorkItem>> _queuedWork;
        bool _isStarted;
        bool _haveExecutedMoveNext;


        /// <summary>
        /// Adds a later batch. If the queue was idling for more input, it is put back on the runner
        /// so the new batch gets picked up.
        /// </summary>
        protected void Enqueue(IEnumerable<WorkItem> work)
        {
            bool restartQueue = false;
            lock (SyncRoot)
            {
                if (_queuedWork == null)
                    _queuedWork = new Queue<IEnumerator<WorkItem>>();
                _queuedWork.Enqueue(work.GetEnumerator());
                if (_waitingForPipelineToFill)
                {
                    _waitingForPipelineToFill = false;
                    // The last MoveNext found nothing, so clear it and let MoreWork read the new
                    // batch.
                    _haveExecutedMoveNext = false;   // we already executed a MoveNext; setting this false allows MoreWork to keep going with the queued work
                    restartQueue = true;
                }
            }
            if (restartQueue)
                // restart the thread runner with this work queue
                workRunner.Add(this);
        }

        public IList<WorkItem> FailedWorkItems
        {
            get { return failedWorkItems == null ? null : failedWorkItems.AsReadOnly(); }
        }

        /// <summary>
        /// Called from worker threads; a losing list is discarded and the lock keeps one list
        /// shared.
        /// </summary>
        public void AddFailure(WorkItem workItem)
        {
            if (failedWorkItems == null)
            {
                // it's a race but that's okay
                List<WorkItem> newList = new List<WorkItem>(MaxRetries);
                lock (SyncRoot)
                {
                    if (failedWorkItems == null)
                        failedWorkItems = newList;
                }
            }
            // Lock the list itself so adding failures does not contend with SyncRoot.
            lock (failedWorkItems)
            {
                failedWorkItems.Add(workItem);
            }
        }

        /// <summary>
        /// Returns false once the queue has run MaxRetries retry rounds; the caller then records
        /// the item as failed.
        /// </summary>
        public bool Retry(WorkItem workItem)
        {
            if (retryCount >= MaxRetries)
                return false;

            bool restartQueue = false;
            lock (SyncRoot)
            {
                if (retryWorkItems == null)
                    retryWorkItems = new List<WorkItem>(MaxRetries);
                retryWorkItems.Add(workItem);
                // If the queue has gone idle and no timer is pending, put it back on the runner;
                // otherwise the current pass or the timer will pick the retry up.
                if (MoreWork == false && _waitingForDelayedRetry == false)
                {
                    _haveExecutedMoveNext = false;
                    restartQueue = true;
                }
            }
            if (restartQueue)
                // restart the thread runner with this work queue
                workRunner.Add(this);

            return true;
        }

        /// <summary>
        /// Checks the timeout, then advances at most once per Current read: repeated calls return
        /// the cached answer until Current is taken.
        /// </summary>
        private bool MoreWork
        {
            get
            {
                if (_stopwatch != null && _stopwatch.Elapsed > _timeout)
                {
                    // Timeout cancels the queue, which signals waiters and fires WorkCompleted.
                    this.Cancel(new TimeoutException("invoke",
                          "The requested invoke operation has timed out. Host: " + Environment.MachineName
                        + "; ContextId:" + contextId + "; timeout:" + _timeout.ToString() + "; elapsed:" + _stopwatch.Elapsed.ToString()));
                    return false;
                }

                lock (SyncRoot)
                {
                    if (_haveExecutedMoveNext)
                        // already executed move next; just return last value
                        return _moreItems;
                    else
                    {
                        _haveExecutedMoveNext = true;
                        _moreItems = _workToDo != null && _workToDo.MoveNext();
                        if (_moreItems == false)
                        {
                            // there might be more work queued up in a secondary queue
                            if (_queuedWork != null)
                            {
                                // Skip empty batches until one yields an item or the queue runs
                                // out.
                                while (_moreItems == false && _queuedWork.Count > 0)
                                {
                                    _workToDo = _queuedWork.Dequeue();
                                    _moreItems = _workToDo.MoveNext();
                                }
                                // if queue is done, throw away the queue
                                if (_queuedWork.Count == 0)
                                    _queuedWork = null;
                            }
                            if (_moreItems == false)
                            {
                                if (ExpectingMoreInPipeline)
                                {
                                    // don't mark done yet; keep thread warm while we wait for more work to arrive
                                    _waitingForPipelineToFill = true;
                                }

                                // there might be retry queued up
                                if (retryWorkItems != null)
                                {
                                    // Only the first retry round starts immediately; later rounds
                                    // wait for the randomized backoff timer started in
                                    // WorkItemComplete.
                                    if (++retryCount > 1)
                                    {
                                        // wait for the retry timer to fire
                                        _waitingForDelayedRetry = true;
                                    }
                                    else
                                    {
                                        // start the work immediately
                                        _workToDo = retryWorkItems.GetEnumerator();
                                        retryWorkItems = null;
                                        _moreItems = _workToDo.MoveNext();
                                    }
                                }
                            }
                        }
                    }

                    return _moreItems;
                }
            }
        }

        // used in general computing (EvalAndMerge)
        // used in streaming pipeline
        // leave false if you always know all of your work items up front
        protected virtual bool ExpectingMoreInPipeline
        {
            get { return false; }
        }

        bool _allDone;
        bool _waitingForDelayedRetry;
        bool _waitingForPipelineToFill;

        /// <summary>
        /// Only the first cancel has effect. Waiters and WorkCompleted are signaled only if the
        /// queue had not already finished, so completion is reported once.
        /// </summary>
        public virtual void Cancel(StateServerException exception)
        {
            bool inMotion = true;
            ManualResetEvent waitHandle = null;
            WorkCompletedHandler workCompleted = null;

            lock (SyncRoot)
            {
                if (this.IsCanceled == false)
                {
                    MethodInvocationCallbackHelper.Log("WorkQueue.Cancel["+contextId+"]("+exception.GetType().Name+")");
                    this.CancelReason = exception;
                    // Clearing the stopwatch stops further timeout checks from canceling again.
                    _stopwatch = null;
                    inMotion = _allDone ? false : true;
                    if (inMotion)
                    {
                        _allDone = true;
                        waitHandle = _waitHandle;
                        _waitHandle = null;
                        // Take the handlers inside the lock and call them outside, so callbacks
                        // never run while holding SyncRoot.
                        workCompleted = WorkCompleted;
                        WorkCompleted = null;
                    }
                    // possibly waiting for a retry; waitHandle is already set event if not inMotion
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }
                }
            }
            if (inMotion)
            {
                if (waitHandle != null)
                    waitHandle.Set();

                if (workCompleted != null)
                    workCompleted(this);
            }
        }

        WorkItem Current
        {
            get
            {
                lock (SyncRoot)
                {
                    WorkItem result = _workToDo.Current;
                    // Taking Current lets the next MoreWork call advance again.
                    _haveExecutedMoveNext = false;
                    return result;
                }
            }
        }

        WorkItem GetWorkToDo()
        {
            WorkItem result = null;
            lock (SyncRoot)
            {
                if (MoreWork)
                {
                    // Counted before returning the item so completion waits until this item
                    // finishes.
                    workInProgressCount++;
                    return Current;
                }
            }
            return result;
        }

        internal void WorkItemComplete()
        {
            bool inMotion = false;
            bool restartQueue = false;
            ManualResetEvent waitHandle = null;
            WorkCompletedHandler workCompleted = null;

            lock (SyncRoot)
            {
                // Only the last running item can finish the queue or start a retry round.
                if (--workInProgressCount > 0) // keep a count to ensure last thread out finishes first
                    return;

                if (MoreWork)
                    return;

                // waiting for more pipeline input, so if we're here, everything in queue is complete, just wait around
                if (_waitingForPipelineToFill)
                    return;


                if (_waitingForDelayedRetry)
                {
                    // No retry timer after a cancel; the queue has already been signaled.
                    restartQueue = !IsCanceled;
                    _waitingForDelayedRetry = false;
                    _workToDo = retryWorkItems.GetEnumerator();
                    retryWorkItems = null;
                    _haveExecutedMoveNext = false;
                }
                else
                {
                    inMotion = _allDone = true;
                    // capture these inside the lock to get the right thing
                    waitHandle = _waitHandle;
                    _waitHandle = null;
                    workCompleted = WorkCompleted;
                    WorkCompleted = null;
                }
            }
            if (inMotion)
            {
                if (waitHandle != null)
                    waitHandle.Set();

                if (workCompleted != null)
                    workCompleted(this);
            }

            else if (restartQueue)
            {
                // Backoff grows with the retry round: round 2 gives minDelay = 160, so the delay is 160
                // to 319 ms; round 5 gives 1280 to 2559 ms.
                int minDelay = (4 << retryCount) * 10;
                int delay = new Random().Next(minDelay, minDelay * 2);

                timer = new Timer(new TimerCallback(RetryCallback), null, delay, Timeout.Infinite);
            }
        }

        private void RetryCallback(object ignored)
        {
            // Exchange so the timer is disposed once even if Cancel is racing with this callback.
            Timer t = Interlocked.Exchange(ref timer, null);
            if (t != null)
                t.Dispose();
            workRunner.Add(this);
        }

        public void IncrementCompletedCount()
        {
            Interlocked.Increment(ref _completedCount);
        }

        /// <summary>
        /// Counts items that went through every pipeline state.
        /// </summary>
        public int CompletedCount
        {
            get{
                return _completedCount;
            }
        }
        #endregion

        /// <summary>
        /// WorkRunner runs all WorkQueues
        /// </summary>
        class WorkRunner
        {
            /// <summary>
            /// Default is one thread more than the processor count; the app setting replaces it.
            /// The thread pool minimum is raised so these threads start without the pool's slow
            /// thread injection.
            /// </summary>
            static int maxThreads = Environment.ProcessorCount + 1;
            static WorkRunner()
            {
                try
                {
                    string maxThreadsSetting = ConfigurationManager.AppSettings.Get("sydavan_MaxInvokeWorkerThreads");
                    if (maxThreadsSetting != null)
                    {
                        maxThreads = int.Parse(maxThreadsSetting);
                        int io, min;
                        ThreadPool.GetMinThreads(out min, out io);
                        if (maxThreads > min)
                            ThreadPool.SetMinThreads(maxThreads, io);
                    }
                }
                catch
                {
                    // okay; just use default max threads
                }
            }
            int currentThreadCount;
            WorkQueueEnumerator workQueues = new WorkQueueEnumerator();

            public int QueueCount
            {
                get { return workQueues.Count; }
            }

            public void Add(WorkQueue queue)
            {
                workQueues.Add(queue);
                FireUpThreads();
            }

            public void Remove(WorkQueue queue)
            {
                workQueues.Remove(queue);
            }

            #region private methods

            private WorkItem GetWorkToDo()
            {
                lock (workQueues)
                {
                    // Round-robin over queues so one large queue cannot starve the others;
                    // finished queues are dropped as they are met.
                    while (workQueues.MoveNext())
                    {
                        if (workQueues.Current.MoreWork)
                        {
                            return workQueues.Current.GetWorkToDo();
                        }
                        // this workQueue is done
                        workQueues.Remove(workQueues.Current);
                    }
                    return null; // no more work
                }
            }

            private void FireUpThreads()
            {
                while (true)
                {
                    // only do this computation within the lock
                    bool doWork = false;

                    // first get work to do before starting thread
                    // it's possible that this thread runner will finish while
                    // we're constantly adding new work queues
                    // thread-specific queue removal is removed from step outside the lock
                    WorkItem workItem = null;

                    lock (workQueues)
                    {
                        // Stop starting threads at the limit; running threads keep pulling work
                        // from every queue.
                        if (currentThreadCount >= maxThreads)
                            break;
                        // Work is taken before the thread starts so no thread starts without
                        // anything to do.
                        workItem = GetWorkToDo();
                        if (workItem == null)
                            break;
                        doWork = true;
                        currentThreadCount++;
                    }
                    if (doWork)
                        ThreadPool.QueueUserWorkItem(new WaitCallback(DoWork), workItem);
                }
                return;
            }

            private void DoWork(object state)
            {
                WorkItem workItem = null;
                try
                {
                    // A thread keeps taking items from any queue until none are left, then exits.
                    for (workItem = (WorkItem)state; workItem != null; workItem = GetWorkToDo())
                    {
                        try
                        {
                            workItem.Exec();
                        }
                        catch (ThreadAbortException)
                        {
                            // Exec already recorded the failure; go on to the next item. An abort
                            // is still re-raised by the runtime at the end of the catch.
                            continue;
                        }
                        catch
                        {
                            continue;
                        }
                        finally
                        {
                            // Always report completion, even on failure, so the queue's
                            // in-progress count reaches zero.
                            workItem.WorkQueue.WorkItemComplete();
                        }
                    }
                }
                finally
                {
                    // exiting thread, decrement thread count
                    // must be in lock b/c of other in-lock references to currentThreadCount
                    lock (workQueues)
                    {
                        currentThreadCount--;
                    }
                    // Work may have arrived after this thread stopped looking; start threads again
                    // so it is not left without a worker.
                    if (QueueCount > 0)
                    {
                        FireUpThreads(); // fired while locks were switching---also would have fired if there had been no threads running this workqueue
                    }
                }
            }

            #endregion

        }
    }
}
