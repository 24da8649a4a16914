/*
 * Supplies the back ends for the Pipeline batcher, plus a standalone merging block.
 * EvalAndMergeDataflowSetup links MaxInvokeWorkerThreads single-batch ActionBlocks to the batched
 * source and keeps each thread's partial result in a tracked ThreadLocal. It raises WorkCompleted
 * once all of those blocks end, and GetResult then folds the per-thread values with the merge
 * delegate. EvalAndMergePipeline merges evaluation results per batch, FilterPipeline gathers keys
 * whose predicate matched, and the small generic classes cast the supplied delegate and evaluate
 * each WorkItem. MergeBlock queues incoming values and reduces them with Parallel.ForEach until it
 * is completed or faulted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Sydavan.Client.MethodInvocation.Dataflow;

namespace Sydavan.Client.MethodInvocation.Dataflow {
    /// <summary>
    /// A filter pipeline which invokes a type less predicate 
    /// </summary>
    /// <typeparam name="T">The object type</typeparam>
    /// <typeparam name="P">The argument type</typeparam>
    internal class PmiFilterNoDeserializePipeline<T, P> : FilterPipeline<P> {

        private readonly Func<T, P, bool> _pmiFilterMethod;

        public PmiFilterNoDeserializePipeline(PipelineInvocationArgs pipelineArgs, object callbackState) :
            base(pipelineArgs, callbackState) {

            // The cast happens once here, so an EvalMethod of any other signature throws
            // InvalidCastException at construction rather than per item.
            _pmiFilterMethod = (Func<T, P, bool>)pipelineArgs.EvalMethod;
        }

        protected override bool EvaluateFilter(WorkItem workItem) {
            T workItemObject = workItem.GetCachedObjectID<T>();
            return workItem.Eval(_pmiFilterMethod, workItemObject, _paramObject);
        }
    }

    /// <summary>
    /// Evaluate then merge with arguments pipeline.
    /// </summary>
    internal class EvalAndMergeWithArgsNoDeserializePipeline<T, TT, P, R> : EvalAndMergePipeline<P, R> {

        private readonly Func<T, P, EvalArgs, R> _evalMethod;

        public EvalAndMergeWithArgsNoDeserializePipeline(PipelineInvocationArgs pipelineArgs, object callbackState) :
            base(pipelineArgs, callbackState) {

            // The same single cast, here for an evaluator that also receives EvalArgs.
            _evalMethod = (Func<T, P, EvalArgs, R>)pipelineArgs.EvalMethod;
        }

        /// <summary>
        /// Returns one result per item; PerformPipelineAction merges these per batch.
        /// </summary>
        protected override R PerformEvalAction(WorkItem workItem) {
            T workItemObject = workItem.GetCachedObjectID<T, TT>();
            return workItem.Eval(_evalMethod, workItemObject, this._paramObject);
        }
    }

    /// <summary>
    /// A filter pipeline which invokes a typed predicate 
    /// </summary>
    /// <typeparam name="T">The class type</typeparam>
    /// <typeparam name="P">The argument value</typeparam>
    internal class PmiFilterNoDeserializePipeline<T, TT, P> : FilterPipeline<P> {

        private readonly Func<T, P, bool> _pmiFilterMethod;

        public PmiFilterNoDeserializePipeline(PipelineInvocationArgs pipelineArgs, object callbackState) : 
            base(pipelineArgs, callbackState) {

            _pmiFilterMethod = (Func<T, P, bool>)pipelineArgs.EvalMethod;
        }

        protected override bool EvaluateFilter(WorkItem workItem) {
            T workItemObject = workItem.GetCachedObjectID<T, TT>();
            return workItem.Eval(_pmiFilterMethod, workItemObject, _paramObject);
        }
    }
}

namespace Sydavan.Client.MethodInvocation.Dataflow {
	internal abstract class EvalAndMergeDataflowSetup<P, R> : EvalAndMergePipeline {

		/// <summary>
		/// Created with value tracking so GetResult can read every thread's value; each slot is
		/// touched only by its own thread, so updates need no lock.
		/// </summary>
		protected readonly ThreadLocal<R> _tlsResult;
		protected readonly P _paramObject;
		protected readonly Func<R, R, R> _mergeMethod;

		private Task _resultTask;
		private R _finalResult;
		/// <summary>
		/// Items evaluated without throwing, updated with Interlocked from all worker blocks.
		/// </summary>
		private int _completedCount;
		private bool _isDisposed;

		protected EvalAndMergeDataflowSetup(
			PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState) {

			_tlsResult = new ThreadLocal<R>(true);
			_paramObject = (P)pipelineArgs.EvalParam;
			_mergeMethod = (Func<R, R, R>)pipelineArgs.MergeMethod;

			// this pipeline only works within a single thread so force it here in case the user does not
			var executionOptions = ExecutionDataflowBlockOptions;
			// BoundedCapacity 1 makes a busy block postpone the next offer, so the batcher moves
			// on to the next linked block and batches spread across the workers instead of queuing
			// on the first.
			executionOptions.MaxDegreeOfParallelism = 1;
			executionOptions.BoundedCapacity = 1;

			// Each link propagates completion, so completing the batcher completes every worker
			// block.
			var processingBlocks = new Task[Pipeline.MaxInvokeWorkerThreads];
			var dataflowLinkOptions = DataflowLinkOptions;
			for (int i = 0; i < Pipeline.MaxInvokeWorkerThreads; i++) {
				var workItemProcessingBlock = new ActionBlock<WorkItem[]>(
					new Action<WorkItem[]>(PerformPipelineAction),
					executionOptions);
				BatchedPipelineSource.LinkTo(workItemProcessingBlock, dataflowLinkOptions);

				processingBlocks[i] = (workItemProcessingBlock.Completion);
			}

			// ContinueWith runs SignalComplete whether the blocks succeed, fault or cancel, and
			// passes callbackState on to the WorkCompleted handlers.
			_resultTask = Task.WhenAll(processingBlocks);
			_resultTask
				.ContinueWith(new Action<Task, object>(SignalComplete), callbackState);
		}

		protected int IncrementCompletedCount() {
			return Interlocked.Increment(ref _completedCount);
		}

		/// <summary>
		/// The first value on a thread is stored as it is and later ones are folded in; for
		/// example, values 2 then 3 with addition leave 5 in that thread's slot.
		/// </summary>
		protected void MergeOnThread(R r) {
			if (_tlsResult.IsValueCreated) {
				_tlsResult.Value = _mergeMethod(_tlsResult.Value, r);
			} else {
				_tlsResult.Value = r;
			}
		}
		public override uint CompletedCount => (uint)_completedCount;
		/// <summary>
		/// Folds the per-thread values left to right: with values a, b and c the result is
		/// merge(merge(a, b), c). With no values it returns default(R).
		/// </summary>
		public override object GetResult() {
			// Take the results of all the thread-local-sls and merge them into a single state object
			if (_tlsResult.Values.Count > 0) {
				_finalResult = _tlsResult.Values[0];
				for (int i = 1; i < _tlsResult.Values.Count; i++) {
					_finalResult = _mergeMethod(_finalResult, _tlsResult.Values[i]);
				}
			}

			return _finalResult;
		}
		public override Task Completion => _resultTask;

		/// <summary>
		/// Guarded so the ThreadLocal and the base resources are released only once.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (_isDisposed) return;
			if (disposing) {
				_tlsResult.Dispose();
			}

			_isDisposed = true;
			base.Dispose(disposing);
		}

		protected abstract void PerformPipelineAction(WorkItem[] workItems);
	}


    /// <summary>
    /// Evaluate and merges the result of each eval into an accumulator.  Thus reducing the cost of merge
    /// because store method based merging cannot be performed in parallel.
    /// 
    /// Optimized for the synchronous scenario.
    /// </summary>
    internal abstract class EvalAndMergePipeline<P, R> : EvalAndMergeDataflowSetup<P, R> {

        protected EvalAndMergePipeline(PipelineInvocationArgs pipelineArgs, object callbackState) :
            base(pipelineArgs, callbackState) {
        }

        protected abstract R PerformEvalAction(WorkItem workItem);

        /// <summary>
        /// Each batch is folded locally first, so the thread slot is merged once per batch. The
        /// hasResult flag, rather than a default check, marks the first value, so a null or zero
        /// result is still merged. The finally block keeps the results of items evaluated before a
        /// throwing item, while the throw still faults the worker block. Example: results 1, 2 and
        /// 3 under addition give 6, which is then merged into the thread slot.
        /// </summary>
        protected sealed override void PerformPipelineAction(WorkItem[] workItems) {
            R result = default(R);
			bool hasResult = false;
            try {
                foreach (WorkItem workItem in workItems) {
                    R r = PerformEvalAction(workItem);
                    if (hasResult) {
                        result = _mergeMethod(result, r);
                    } else {
                        result = r;
						hasResult = true;
                    }

                    // Counted only after the item's evaluation has returned.
                    IncrementCompletedCount();
                }
            } finally {
				if (hasResult) {
					MergeOnThread(result);
				}
            }
        }
    }

    /// <summary>
    /// Evaluates and accumulates matches per worker thread. This is used with filter method which does not have return data.
    /// 
    /// Optimized for the synchronous scenario.
    /// </summary>
    internal abstract class FilterPipeline<P> : EvalAndMergeDataflowSetup<P, IEnumerable<StateServerKey>> {

        protected FilterPipeline(PipelineInvocationArgs pipelineArgs, object callbackState) :
            base(pipelineArgs, callbackState) {

        }

        protected abstract bool EvaluateFilter(WorkItem workItem);

        /// <summary>
        /// Collects the keys of matching items. In the finally block the thread's previous list is
        /// appended to the new one, which becomes the thread's value, so one growing list is kept
        /// per thread and matches found before an exception are not lost.
        /// </summary>
        protected sealed override void PerformPipelineAction(WorkItem[] workItems) {
            var result = new List<StateServerKey>(100);

            try {
                foreach (WorkItem workItem in workItems) {
                    bool isMatch = EvaluateFilter(workItem);
                    if (isMatch) {
                        result.Add(workItem.GetEvalArgs().Key);
                    }

                    IncrementCompletedCount();
                }
            } finally {
                if (_tlsResult.IsValueCreated) {
                    result.AddRange(_tlsResult.Value);
                    _tlsResult.Value = result;
                } else {
                    _tlsResult.Value = result;
                }
            }

        }
    }
}

namespace Sydavan.Client.MethodInvocation.Dataflow {
    /// <summary>
    /// Merges data in parallel
    /// </summary>
    internal sealed class MergeBlock<R> : ITargetBlock<R> {
        /// <summary>
        /// Finishes when the merge loop has drained the queue after Complete or Fault.
        /// </summary>
        private Task<R> _task;
        private bool _decliningPermanently;
        /// <summary>
        /// Holds values offered to the block; its consuming enumerable feeds the merge loop until
        /// CompleteAdding.
        /// </summary>
        private BlockingCollection<R> mergeQueue = new BlockingCollection<R>();
        private int _completedCount;
        private Exception _propagatedException;

        // MS's implementation of reduction is very fast if the data is in a concurrent collection.  If you give it a
        // consumable enumerable then it uses MS's original implimentation of reduce which is subject to generating
        // an out of memory exception for massive data sets.
        private struct ValueTracker {
            /// <summary>
            /// The tracker is passed by value through the loop, and the body returns the updated
            /// copy, so a partition's state lives in that returned struct.
            /// </summary>
            public bool HasValue;
            /// <summary>
            /// Counts assignments, which equals the number of values the partition consumed.
            /// </summary>
            private int _count;
            private R _value;
            public R Value {
                get {
                    if (!HasValue) {
                        throw new InvalidOperationException("ValueTracker: value has not been assigned.");
                    }

                    return _value;
                }
                set {
                    HasValue = true;
                    _value = value;
                    _count++;
                }
            }
            public int AssignmentCount => _count;
        }

        // Parallel merge function, exactly the same as linq async'ified	
        public MergeBlock(Func<R, R, R> mergeMethod, ExecutionDataflowBlockOptions dataflowOptions) {

            // Starts at once and blocks on the queue until items arrive or adding is completed.
            _task = Task.Run<R>(() => {
                var partiallyMergedQueue = new ConcurrentQueue<R>();

                var parallelOptions = new ParallelOptions() {
                    CancellationToken = dataflowOptions.CancellationToken,
                    MaxDegreeOfParallelism = dataflowOptions.MaxDegreeOfParallelism
                };
                // NoBuffering makes each worker take one value at a time, so values are not held
                // back in chunks while the queue waits for more.
                var partitioner = Partitioner.Create(mergeQueue.GetConsumingEnumerable(), EnumerablePartitionerOptions.NoBuffering);

                ParallelLoopResult mergeResult = Parallel.ForEach(
                    partitioner,
                    parallelOptions,
                    () => default(ValueTracker),
                    (r, loopState, accumulator) => {
                        if (accumulator.HasValue) {
                            // The incoming value is passed first and the accumulator second; this
                            // order matters for a merge delegate that is not commutative.
                            accumulator.Value = mergeMethod(r, accumulator.Value);
                        } else {
                            accumulator.Value = r;
                        }
                        return accumulator;
                    },
                    (accumulator) => {
                        // After Fault, a finishing partition throws here, so the task faults.
                        if (_propagatedException != null) {
                            throw new AggregateException(_propagatedException);
                        }

                        if (accumulator.HasValue) {
                            Interlocked.Add(ref _completedCount, accumulator.AssignmentCount);

                            // When creating many partitions then there won't be so many results to merge,
                            // so we can do the collapse here.
                            R partial;
                            var partialAccumulator = accumulator.Value;
                            // Partitions finishing at the same time may each enqueue a partial;
                            // the loop after ForEach merges whatever remains.
                            while (partiallyMergedQueue.TryDequeue(out partial)) {
                                partialAccumulator = mergeMethod(partial, partialAccumulator);
                            }

                            partiallyMergedQueue.Enqueue(partialAccumulator);
                        }
                    });

                R mergedResult;
                // If nothing was ever offered, TryDequeue leaves mergedResult at default(R), and
                // that value is returned.
                if (partiallyMergedQueue.TryDequeue(out mergedResult)) {
                    R nextPartialResult;
                    while (partiallyMergedQueue.TryDequeue(out nextPartialResult)) {
                        mergedResult = mergeMethod(nextPartialResult, mergedResult);
                    }
                }

                return mergedResult;
            });
        }

        /// <summary>
        /// A plain offer while accepting is queued directly. Otherwise a permanently declining
        /// block refuses the offer, and a consumeToAccept offer must first consume the message from
        /// its source, reporting NotAvailable if the source no longer has it.
        /// </summary>
        public DataflowMessageStatus OfferMessage(DataflowMessageHeader messageHeader, R messageValue, ISourceBlock<R> source, bool consumeToAccept) {

            // Make sure we're not declining permanently before we try to merge the next message
            if (!_decliningPermanently && !consumeToAccept) {
                mergeQueue.Add(messageValue);

                return DataflowMessageStatus.Accepted;
            } else {
                // Decline if we're declining permanently
                if (_decliningPermanently) {
                    return DataflowMessageStatus.DecliningPermanently;
                }

                // Handle nonexistent source
                if (!messageHeader.IsValid) {
                    throw new ArgumentException("Invalid message header", "messageHeader");
                }

                // Consume the message from the source if necessary
                if (consumeToAccept) {
                    if (source == null) {
                        throw new ArgumentException("No source specified and consumeToAccept is true", "consumeToAccept");
                    }

                    bool losslessConsumption;
                    messageValue = source.ConsumeMessage(messageHeader, this, out losslessConsumption);
                    if (!losslessConsumption) {
                        return DataflowMessageStatus.NotAvailable;
                    }
                }

                mergeQueue.Add(messageValue);

                return DataflowMessageStatus.Accepted;
            }
        }

        /// <summary>
        /// Updated only as partitions finish, so it shows the final count once the merge loop ends.
        /// </summary>
        public int CompletedCount => _completedCount;

        /// <summary>
        /// Ending adding lets the consuming enumerable finish, so the loop completes and the task
        /// yields the merged value.
        /// </summary>
        public void Complete() {
            _decliningPermanently = true;
            mergeQueue.CompleteAdding();
        }

        Task IDataflowBlock.Completion => _task;
        public Task<R> Completion => _task;

        /// <summary>
        /// Only the first exception is recorded and later calls change nothing; the loop then ends
        /// and the task faults with that exception wrapped.
        /// </summary>
        public void Fault(Exception exception) {
            if (exception == null) throw new ArgumentNullException("exception");
            if (Interlocked.CompareExchange(ref _propagatedException, exception, null) == null) {
                _decliningPermanently = true;
                mergeQueue.CompleteAdding();
            }
        }
    }
}
