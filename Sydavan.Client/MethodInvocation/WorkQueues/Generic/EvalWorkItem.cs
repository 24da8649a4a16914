/*
 * Work items that run the queue's eval delegate on each target and discard its return value. Merge
 * is not overridden, so nothing is collected. The NoDeserialize variant hands the delegate a
 * CachedObjectId made from the key instead of reading the object.
 */
using System;

namespace Sydavan.Client.MethodInvocation.WorkQueues.Generic
{
    class EvalWorkItem<T, P, Q> : InvokeWorkItem<Q>
        where Q : EvalWorkQueue<T, P>
    {
        public EvalWorkItem(Q queue, StateServerKey key, Nullable<int> fastReadVersion) : base(queue, key, fastReadVersion) { }
        protected override void Evaluate()
        {
            WorkQueue.EvalMethod((T)target, WorkQueue.ParamObject);
        }
    }

    class EvalWorkItem<T, P> : EvalWorkItem<T, P, EvalWorkQueue<T, P>>
    {
        public EvalWorkItem(EvalWorkQueue<T, P> queue, StateServerKey key, Nullable<int> fastReadVersion) : base(queue, key, fastReadVersion) { }
    }

    class EvalNoDeserializeWorkItem<T, P> : EvalWorkItem<T, P>
    {
        public EvalNoDeserializeWorkItem(EvalWorkQueue<T, P> queue, StateServerKey key) : base(queue, key, null) { }

        protected override void Deserialize()
        {
            target = new CachedObjectId(key);
        }
    }
}
