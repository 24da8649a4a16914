/*
 * Runs N workers that each compute a result with RunTask and combine those results into one with
 * DoMerge along a fixed tree. Each worker claims a node by decrementing a counter from N, so the
 * first worker to start takes the highest-index node and the last takes the root. A node with
 * children stores its result, opens its merge lock and waits until every child has signalled. Each
 * child waits for its parent's merge lock, merges into the parent's result and signals, which
 * releases the lock to the next child. The root worker returns the merged result, every other
 * worker returns default, and Execute returns the non-null one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace Sydavan.Client.Concurrent
{
    //This class calculates the root of the N value merge tree 
    internal class MergeTree<TResult>
    {
        IList<Node> _treeNodes;
        int _currentIndex = 0;
        int _numberOfWorkers = 0;
        private bool _disposed;

        public Func<TResult> RunTask;    //Function to run in post-order processing within each node of the merge tree
        public Action<TResult,TResult> DoMerge;    //The merge function to do the merging of the results

        //Construct from number of workers in the Merge tree
        public MergeTree(int numberOfWorkers)
        {
            // A parent index is always lower than its child's, so ElementAt in the loop below
            // refers to a node that has already been added.
            _treeNodes = new List<Node>(numberOfWorkers);
            _numberOfWorkers = numberOfWorkers;

            int[] parentIndexes = new int[numberOfWorkers];
            int[] childRefCounts = new int[numberOfWorkers];

            for (int i = 0; i < numberOfWorkers; i++)
            {
                if (i > 0) parentIndexes[i] = GetParentIndex(i);
                childRefCounts[i] = 0;
            }

            // For N=5, the parents of 1, 2, 3 and 4 are 0, 0, 2 and 0, so node 0 gets 3 children
            // and node 2 gets 1.
            for (int i = 1; i < numberOfWorkers; i++)
            {
                childRefCounts[parentIndexes[i]]++;
            }

            lock (_treeNodes)
            {
                for (int i = 0; i < numberOfWorkers; i++)
                {
                    _treeNodes.Add(new Node(i > 0 ? _treeNodes.ElementAt(parentIndexes[i]) : null, childRefCounts[i]));
                }
            }
            // Check-in decrements before reading, so the indexes handed out run from N-1 down to
            // 0.
            _currentIndex = numberOfWorkers;
        }

        //Bubble down the stack till you reach a null, this will keep the tree compact because
        //the leftmost leaf is null.
        protected virtual int GetParentIndex(int childIndex)
        {
            // Odd indexes hang under their left neighbour and even indexes hang under the root.
            if (childIndex <= 0)
            {
                throw new ArgumentOutOfRangeException("A child index can not be less than 1.");
            }
            else if ((childIndex % 2) == 1)
            {
                return childIndex - 1;
            }
            else
            {
                return 0;
            }
        }

        private Node CheckInTheTree()
        {
            int currentIndex = Interlocked.Decrement(ref _currentIndex);
            lock (_treeNodes)
            {
                return _treeNodes.ElementAt(currentIndex);
            }
        }

        private static void AddResultToTheNodeAndWaitForAllChildrenToMerge(Node node, TResult result)
        {
            // The result is stored before the merge lock is released, so no child can merge into
            // an unset value.
            node.result = result;
            CountdownEvent childrenToCheckIn = node.childrenToCheckIn;
            if (childrenToCheckIn != null)
            {
                node.mergeLock.Release();
                childrenToCheckIn.Wait();
            }
        }

        private static Node GetParentToMergeInto(Node node)
        {
            Node parentToMergeInto = node.parent;
            if (parentToMergeInto != null)
            {
                // Blocks until the parent has checked in and no sibling is merging, since the
                // lock's count is one at most of those times.
                parentToMergeInto.mergeLock.WaitOne();
                return parentToMergeInto;
            }
            return null;
        }

        private static void SignalMergeDoneToTheParent(Node node, bool mergeLockTaken)
        {
            Node parent = node.parent;
            if(parent == null)
                return;
            parent.childrenToCheckIn.Signal();
            if (mergeLockTaken)
                parent.mergeLock.Release();
        }

        private TResult MergeWorkerResults()
        {
            Node node = CheckInTheTree();
            Node merger = null;
            try
            {
                TResult result = RunTask();
                AddResultToTheNodeAndWaitForAllChildrenToMerge(node, result);
                merger = GetParentToMergeInto(node);
                if (merger == null)
                {//If not parent, all the workers are done, return the result if it is set in the root node
                    return result;
                }

                // DoMerge returns nothing, so it must fold the child's result into the parent's
                // result object. A null on either side skips the merge.
                if ((merger.result != null) && (result != null))
                {
                    DoMerge(merger.result, result);
                }
                return default(TResult);                    
            }
            finally
            {
                node.mergeLock?.Release();
                // The parent is signalled in finally so a failing worker does not leave its parent
                // waiting forever; its merge lock is released only if this worker took it.
                SignalMergeDoneToTheParent(node, merger != null);
            }
        }

        public TResult Execute(TaskFactory tFactory)
        {
            List<Task<TResult>> actualWorkers = new List<Task<TResult>>();
            for (int i = 0; i < _numberOfWorkers; i++)
            {
                // Exactly one task per node, so every node index is claimed.
                actualWorkers.Add(tFactory.StartNew(state => this.MergeWorkerResults(), string.Format("WorkerMerger{0}", i)));
            }

            TResult resultIfAny = default(TResult);
            TResult result = default(TResult);
            foreach (Task<TResult> task in actualWorkers)
            {
                try
                {
                    result = task.Result;
                }
                catch (AggregateException e)
                {
                    //Gather up the inner exceptions and re-throw the original exception (avoids .net exception wrapping)
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }

                // For reference results, only the root returns non-null, so resultIfAny ends up
                // holding the merged result.
                if (result != null)
                {
                    resultIfAny = result;
                }
            }

            return resultIfAny;
        }

        private class Node : IDisposable
        {
            internal Node parent;
            internal TResult result;
            /// <summary>
            /// Null for leaves, because only nodes with children hold a merge lock or wait for
            /// check-ins.
            /// </summary>
            internal Semaphore mergeLock;
            internal CountdownEvent childrenToCheckIn;
            private bool _disposed;

            internal Node(Node parent, int numChildren)
            {
                this.parent = parent;
                if (numChildren > 0)
                {
                    // The semaphore starts at zero so children block until this node's result is
                    // set.
                    this.mergeLock = new Semaphore(0, numChildren + 1);
                    this.childrenToCheckIn = new CountdownEvent(numChildren);
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (_disposed)
                {
                    return;
                }

                if (disposing)
                {
                    mergeLock?.Dispose();
                    childrenToCheckIn?.Dispose();
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes each node's semaphore and countdown event. A second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                foreach (Node node in _treeNodes)
                {
                    node.Dispose();
                }
            }

            _disposed = true;
        }
    }
}
