/*
 * This is the base for every unit of work a WorkQueue runs. Exec performs the work and
 * HandleException records a failure, and the generic subclass re-types the queue property so items
 * reach queue-specific members without casting. The static constructor reads two appSettings once
 * per process: client caching, which defaults to true, and lock-on-read, which defaults to false.
 * A missing or unparsable value keeps the default, and a failure reading configuration is logged
 * and ignored. InvokeWorkItem copies both flags into each DataAccessor it creates.
 */
using System;
using System.Configuration;

namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    abstract class WorkItem
    {
        public abstract void Exec();
        public abstract void HandleException(Exception ex);
        public static bool AllowClientCaching { get; private set; }
		public static bool LockOnRead { get; private set; }

        static WorkItem()
        {
            try
            {
                AllowClientCaching = true; // the default
                string acc = ConfigurationManager.AppSettings["sydavan_AllowClientCachingInInvokeCallbacks"];  // allow app.config setting to override
                bool allowClientCaching;
                // bool.TryParse accepts only true or false, ignoring case. A value such as yes
                // fails and leaves the default in place.
                if (string.IsNullOrEmpty(acc) == false && bool.TryParse(acc, out allowClientCaching))
                {
                    AllowClientCaching = allowClientCaching;
                }
            }
            catch (System.Exception ex)
            {
                // GetBaseException logs the innermost cause's message.
                MethodInvocationCallbackHelper.Log("MethodInvocation.WorkItem: Unable to process client caching config setting: " +
                    ex.GetBaseException().Message);
            }
            try
            {
                LockOnRead = false; // the default
                string lor = ConfigurationManager.AppSettings["sydavan_LockOnRead"];  // allow app.config setting to override
                bool lockOnRead;
				if (string.IsNullOrEmpty(lor) == false && bool.TryParse(lor, out lockOnRead))
                {
                    LockOnRead = lockOnRead;
                }
            }
            catch (System.Exception ex)
            {
                MethodInvocationCallbackHelper.Log("MethodInvocation.WorkItem: Unable to process locking config setting: " +
                    ex.GetBaseException().Message);
            }
        }

        public WorkItem(WorkQueue workQueue)
        {
            WorkQueue = workQueue;
        }

        public WorkQueue WorkQueue
        {
            get;
            private set;
        }

        /// <summary>
        /// This stays null unless HandleException stored the failure.
        /// </summary>
        public Exception Exception
        {
            get;
            protected set;
        }
    }

    abstract class WorkItem<Q> : WorkItem
        where Q : WorkQueue
    {
        public WorkItem(Q workQueue) : base(workQueue) 
        {
        }

        public new Q WorkQueue
        {
            // The cast can't fail, because the only constructor stores a Q.
            get { return (Q)base.WorkQueue; }
        }
    }
}
