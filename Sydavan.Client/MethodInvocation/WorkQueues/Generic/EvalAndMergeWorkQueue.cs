/*
 * These queues hold the invoke's parameter object, eval delegate and merge delegate, which every
 * work item reads. They also hold the single result slot that work items fill through Merge. Each
 * variant only overrides CreateWorkItem so that the item class matches the queue, and WithArgs
 * also swaps in a delegate that takes EvalArgs. GetResult reads the slot after the work has
 * finished. It returns null when no item deposited a value, for example with zero keys or when
 * every item failed.
 */
using System;

namespace Sydavan.Client.MethodInvocation.WorkQueues.Generic
{
    class EvalAndMergeWorkQueue<T, P, R> : WorkQueues.EvalAndMergeWorkQueue
    {
        private P _paramObject;
        private Func<T, P, R> _evalMethod;
        private Func<R, R, R> _mergeMethod;
        private R _resultObject;
        /// <summary>
        /// This is true while ResultObject holds a deposited value. Work items clear it when they
        /// take the value out to merge and set it when they put a merged value back, under a lock
        /// on the queue.
        /// </summary>
        public bool HasResult { get; set; }


        public EvalAndMergeWorkQueue(uint contextId, P paramObject, Func<T, P, R> evalMethod, Func<R, R, R> mergeMethod, object callbackState) : base(contextId, callbackState) 
        {
            this._paramObject = paramObject;
            this._evalMethod = evalMethod;
            this._mergeMethod = mergeMethod;
        }

        public P ParamObject
        {
            get { return _paramObject; }
        }

        public Func<T, P, R> EvalMethod
        {
            get { return _evalMethod; }
        }

        public Func<R, R, R> MergeMethod
        {
            get { return _mergeMethod; }
        }

        public R ResultObject
        {
            get { return _resultObject; }
            set { _resultObject = value; }
        }

        public override WorkItem CreateWorkItem(StateServerKey key, Nullable<int> fastReadVersion)
        {
            // fastReadVersion is passed through so Deserialize can use its unlocked versioned
            // read.
            return new EvalAndMergeWorkItem<T, P, R>(this, key, fastReadVersion);
        }

        public override object GetResult()
        {
            lock (SyncRoot)
            {
                // A null return can't be told apart from a merged result that is itself null. A
                // value-type R comes back boxed.
                if (HasResult)
                    return ResultObject;
                return null;
            }
        }

    }

    class EvalAndMergeNoDeserializeWorkQueue<T, P, R> : EvalAndMergeWorkQueue<T, P, R>
    {
        public EvalAndMergeNoDeserializeWorkQueue(uint contextId, P paramObject, Func<T, P, R> evalMethod, Func<R, R, R> mergeMethod, object callbackState)
            : base(contextId, paramObject, evalMethod, mergeMethod, callbackState) { }

        public override WorkItem CreateWorkItem(StateServerKey key, Nullable<int> fastReadVersion)
        {
            // fastReadVersion is dropped because a no-deserialize item never reads the object.
            return new EvalAndMergeNoDeserializeWorkItem<T, P, R>(this, key);
        }
    }

    class EvalAndMergeNoDeserializeWorkQueue<T, TT, P, R> : EvalAndMergeWorkQueue<T, P, R>
    {
        public EvalAndMergeNoDeserializeWorkQueue(uint contextId, P paramObject, Func<T, P, R> evalMethod, Func<R, R, R> mergeMethod, object callbackState)
            : base(contextId, paramObject, evalMethod, mergeMethod, callbackState) { }

        public override WorkItem CreateWorkItem(StateServerKey key, Nullable<int> fastReadVersion)
        {
            return new EvalAndMergeNoDeserializeWorkItem<T, TT, P, R>(this, key);
        }
    }

    class EvalAndMergeWithArgsWorkQueue<T, P, R> : EvalAndMergeWorkQueue<T, P, R>
    {
        /// <summary>
        /// The base receives a null evalMethod, so the inherited EvalMethod is null on this class.
        /// The new property below hides it, and only code typed against this class, such as
        /// EvalAndMergeWithArgsWorkItem, sees the three-argument delegate.
        /// </summary>
        private Func<T, P, EvalArgs, R> _evalMethod;

        public EvalAndMergeWithArgsWorkQueue(uint contextId, P paramObject, Func<T, P, EvalArgs, R> evalMethod, Func<R, R, R> mergeMethod, object callbackState)
            : base(contextId, paramObject, null, mergeMethod, callbackState)
        {
            this._evalMethod = evalMethod;
        }

        public new Func<T, P, EvalArgs, R> EvalMethod
        {
            get { return _evalMethod; }
        }

        public override WorkItem CreateWorkItem(StateServerKey key, Nullable<int> fastReadVersion)
        {
            // This item overrides Evaluate to call the three-argument delegate with a fresh
            // EvalArgs.
            return new EvalAndMergeWithArgsWorkItem<T, P, R>(this, key, fastReadVersion);
        }
    }

    class EvalAndMergeWithArgsNoDeserializeWorkQueue<T, P, R> : EvalAndMergeWithArgsWorkQueue<T, P, R>
    {
        public EvalAndMergeWithArgsNoDeserializeWorkQueue(uint contextId, P paramObject, Func<T, P, EvalArgs, R> evalMethod, Func<R, R, R> mergeMethod, object callbackState)
            : base(contextId, paramObject, evalMethod, mergeMethod, callbackState) { }

        public override WorkItem CreateWorkItem(StateServerKey key, Nullable<int> fastReadVersion)
        {
            return new EvalAndMergeWithArgsNoDeserializeWorkItem<T, P, R>(this, key);
        }
    }

    class EvalAndMergeWithArgsNoDeserializeWorkQueue<T, TT, P, R> : EvalAndMergeWithArgsWorkQueue<T, P, R>
    {
        public EvalAndMergeWithArgsNoDeserializeWorkQueue(uint contextId, P paramObject, Func<T, P, EvalArgs, R> evalMethod, Func<R, R, R> mergeMethod, object callbackState)
            : base(contextId, paramObject, evalMethod, mergeMethod, callbackState) { }

        public override WorkItem CreateWorkItem(StateServerKey key, Nullable<int> fastReadVersion)
        {
            return new EvalAndMergeWithArgsNoDeserializeWorkItem<T, TT, P, R>(this, key);
        }
    }
}
