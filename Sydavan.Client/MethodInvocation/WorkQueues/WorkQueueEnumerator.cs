/*
 * WorkRunner uses this enumerator as a round-robin cursor over the registered queues, and every
 * member locks the list. MoveNext steps to the next index and wraps to zero, returning false only
 * when the list is empty, so a MoveNext loop ends only when callers remove queues or stop on their
 * own. For example, with three queues and the cursor at 2, MoveNext moves it to 0. Add doesn't
 * check for duplicates, so a queue added twice is visited twice per round.
 */
using System;
using System.Collections.Generic;

namespace Sydavan.Client.MethodInvocation.WorkQueues
{
    class WorkQueueEnumerator : IEnumerator<WorkQueue>
    {
        List<WorkQueue> queues = new List<WorkQueue>();
        int _current = -1;

        public bool MoveNext()
        {
            lock (queues)
            {
                if (queues.Count == 0)
                    return false;
                // With the cursor at -1, the first MoveNext lands on index 0.
                _current++;
                if (_current >= queues.Count)
                    _current = 0;
                return true;
            }
        }

        public WorkQueue Current
        {
            get
            {
                lock (queues)
                {
                    // This throws before the first MoveNext, after a Reset, or after a Remove that
                    // pushed the cursor past the end.
                    if (queues.Count == 0 || _current < 0)
                        throw new InvalidOperationException("No current WorkQueue");
                    return queues[_current];
                }
            }
        }

        public void Add(WorkQueue queue)
        {
            lock (queues)
            {
                queues.Add(queue);
            }
        }

        public void Remove(WorkQueue queue)
        {
            lock (queues)
            {
                queues.Remove(queue);
                // Removing shifts later queues down one index. A cursor left past the end goes
                // back to -1, so the next MoveNext starts again at 0.
                if (_current >= queues.Count)
                    _current = -1;
            }
        }

        void IDisposable.Dispose()
        {
            lock (queues)
            {
                // Dispose empties the list but leaves the cursor unchanged.
                queues.Clear();
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            return MoveNext();
        }

        void System.Collections.IEnumerator.Reset()
        {
            lock (queues)
            {
                _current = -1;
            }
        }

        public int Count
        {
            get
            {
                lock (queues)
                {
                    return queues.Count;
                }
            }
        }

    }
}
