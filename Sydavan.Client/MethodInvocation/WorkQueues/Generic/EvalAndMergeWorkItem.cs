/*
 * These work items get a target for each key, run the queue's eval delegate on it, and fold the
 * result into the queue's single shared result slot. The default Deserialize reads the stored
 * object. The NoDeserialize variants override it so the target is a CachedObjectId built from the
 * key, and nothing is read. The WithArgs variants call a three-argument delegate and pass it an
 * EvalArgs object. InvokeWorkItem later acts on that object's disposition. Merge is the only step
 * that touches shared state, and it locks the queue object to do so.
 */
using System;

namespace Sydavan.Client.MethodInvocation.WorkQueues.Generic
{
    class EvalAndMergeWorkItem<T, P, R, Q> : InvokeWorkItem<Q> 
        where Q : EvalAndMergeWorkQueue<T, P, R>
    {
        protected R result;
        protected bool hasResult;

        public EvalAndMergeWorkItem(Q queue, StateServerKey key, Nullable<int> fastReadVersion) : base(queue, key, fastReadVersion) { }

        protected override void Evaluate()
        {
            // If the target isn't a T, the cast throws. Exec records that as this item's failure,
            // and Merge never runs.
            result = WorkQueue.EvalMethod((T)target, WorkQueue.ParamObject);
            hasResult = true;
        }

        protected override void Merge()
        {
            // Merge contributes only after Evaluate has stored a result.
            if (hasResult)
            {
                R current = result;
                // Each pass either drops the running value into an empty slot and stops, or takes
                // the stored value, clears the slot and merges outside the lock. The merge
                // delegate therefore never runs while the lock is held. Example with a summing
                // merge: item A finds the slot empty and deposits 5. Item B, holding 3, takes the
                // 5 and merges to 8. Meanwhile C deposits 2, so B's next pass takes the 2 and
                // merges to 10. B then finds the slot empty and deposits 10.
                while (true)
                {
                    R storedResult;
                        lock (WorkQueue)
                        {
                            if (WorkQueue.HasResult)
                            {
                                storedResult = WorkQueue.ResultObject;
                                WorkQueue.HasResult = false;
                            }
                            else
                            {
                                WorkQueue.ResultObject = current;
                                WorkQueue.HasResult = true;
                                break;
                            }
                        }
                   current = WorkQueue.MergeMethod(current, storedResult);
                }
            }
        }
    }

    class EvalAndMergeWorkItem<T, P, R> : EvalAndMergeWorkItem<T, P, R, EvalAndMergeWorkQueue<T, P, R>>
    {
        public EvalAndMergeWorkItem(EvalAndMergeWorkQueue<T, P, R> queue, StateServerKey key, Nullable<int> fastReadVersion) : base(queue, key, fastReadVersion) { }
    }

    class EvalAndMergeNoDeserializeWorkItem<T, P, R> : EvalAndMergeWorkItem<T, P, R>
    {
        public EvalAndMergeNoDeserializeWorkItem(EvalAndMergeWorkQueue<T, P, R> queue, StateServerKey key)
            : base(queue, key, null) { }

        protected override void Deserialize()
        {
            // The item gets only an id, so the object is never read and IsDeserialized stays
            // false. An eval that asks for Update on this target therefore fails with
            // NotSupportedException.
            target = new CachedObjectId(key);
        }
    }

    class EvalAndMergeNoDeserializeWorkItem<T, TT, P, R> : EvalAndMergeWorkItem<T, P, R>
    {
        public EvalAndMergeNoDeserializeWorkItem(EvalAndMergeWorkQueue<T, P, R> queue, StateServerKey key)
            : base(queue, key, null) { }

        protected override void Deserialize()
        {
            // This is the same as the untyped variant, but the id is typed by TT.
            target = new CachedObjectId<TT>(key);
        }
    }

    class EvalAndMergeWithArgsWorkItem<T, P, R> : EvalAndMergeWorkItem<T, P, R, EvalAndMergeWithArgsWorkQueue<T, P, R>>
    {
        public EvalAndMergeWithArgsWorkItem(EvalAndMergeWithArgsWorkQueue<T, P, R> queue, StateServerKey key, Nullable<int> fastReadVersion) 
            : base (queue, key, fastReadVersion) { }

        protected override void Evaluate()
        {
            // GetEvalArgs keeps the EvalArgs it creates. InternalPerformEvaluate then applies the
            // disposition the delegate set on it once this call returns.
            result = this.WorkQueue.EvalMethod((T)target, this.WorkQueue.ParamObject, GetEvalArgs());
            hasResult = true;
        }
    }

    class EvalAndMergeWithArgsNoDeserializeWorkItem<T, P, R> : EvalAndMergeWithArgsWorkItem<T, P, R>
    {
        public EvalAndMergeWithArgsNoDeserializeWorkItem(EvalAndMergeWithArgsWorkQueue<T, P, R> queue, StateServerKey key)
            : base(queue, key, null) { }

        protected override void Deserialize()
        {
            target = new CachedObjectId(key);
        }
    }

    class EvalAndMergeWithArgsNoDeserializeWorkItem<T, TT, P, R> : EvalAndMergeWithArgsWorkItem<T, P, R>
    {
        public EvalAndMergeWithArgsNoDeserializeWorkItem(EvalAndMergeWithArgsWorkQueue<T, P, R> queue, StateServerKey key)
            : base(queue, key, null) { }

        protected override void Deserialize()
        {
            target = new CachedObjectId<TT>(key);
        }
    }
}
