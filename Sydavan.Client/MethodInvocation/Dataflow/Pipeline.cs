/*
 * Builds the shared front of a key-processing dataflow. Batches of keys, with or without version
 * numbers, arrive through Enqueue, and a TransformManyBlock turns each batch into one WorkItem per
 * key using a shared DataReader. A BatchBlock then regroups those items into arrays, and
 * subclasses link their own processing blocks to it. Settings read once from app config shape the
 * read options, the parallelism and the batch size. Enqueue completes the source once the posted
 * key counts reach the total, and that completion flows on to the batcher. One cancellation
 * source, optionally with the invoke timeout, feeds every block built from the option properties,
 * and Failures reports the unwrapped errors of the subclass's Completion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Sydavan.Client.MethodInvocation.Dataflow;

namespace Sydavan.Client.MethodInvocation.Dataflow {
	internal abstract class Pipeline : IDisposable {

        /// <summary>
        /// Process-wide settings fixed by the static constructor; each keeps its default when its
        /// app setting is missing, empty or unparsable.
        /// </summary>
        public static bool AllowClientCaching { get; private set; }
        public static bool LockOnRead { get; private set; }
        public static bool AllowFastReads { get; private set; }
        /// <summary>
        /// Defaults to the processor count; it sets both the parallelism of execution blocks and
        /// the divisor used for batch sizing.
        /// </summary>
        public static int MaxInvokeWorkerThreads { get; private set; }

		private static readonly IReadOnlyList<Exception> _emptyExceptionList = new Exception[0];

		/// <summary>
		/// Templates copied into fresh option objects by the protected option properties, so a
		/// pipeline can change its copy, for example MaxDegreeOfParallelism, without touching the
		/// shared values.
		/// </summary>
		private static readonly DataflowBlockOptions
			_dataflowBlockOptionsTemplate;
		private static ExecutionDataflowBlockOptions
			_executionDataflowBlockOptionsTemplate;
		private static DataflowLinkOptions
			_dataflowLinkOptionsTemplate = new DataflowLinkOptions {
				PropagateCompletion = true
			};

		/// <summary>
		/// Running total of keys posted so far, updated with Interlocked because Enqueue may be
		/// called from several threads.
		/// </summary>
		private int _countEnqueued;
		/// <summary>
		/// Cache for Failures; null until its first read.
		/// </summary>
		private IReadOnlyList<Exception> _failures;

		/// <summary>
		/// Only one of these two source blocks is created, chosen by AllowFastReads and
		/// VersionNumberSupplied; _pipelineSource refers to whichever one exists.
		/// </summary>
		private readonly IPropagatorBlock<IEnumerable<KeyRefAndVersion>, WorkItem> _workItemSourceWithVersionNumber;
		private readonly IPropagatorBlock<IEnumerable<SydavanObjKeyRef>, WorkItem> _workItemSourceWithoutVersionNumber;
		private readonly BatchBlock<WorkItem> _workItemBatcher;
		private readonly ISourceBlock<WorkItem> _pipelineSource;
		private readonly CancellationTokenSource _cancellationTokenSource;

		private readonly DataReader _dataReader;
		private readonly ReadOptions _readOptions;
		private bool _isDisposed;

		static Pipeline() {
			// Read the configured settings
			AllowClientCaching = GetConfigSetting(
				"sydavan_AllowClientCachingInInvokeCallbacks", true, bool.TryParse);
			LockOnRead = GetConfigSetting(
				"sydavan_LockOnRead", false, bool.TryParse);
			AllowFastReads = GetConfigSetting(
				"sydavan_AllowFastReads", true, bool.TryParse);
			MaxInvokeWorkerThreads = GetConfigSetting(
				"sydavan_MaxInvokeWorkerThreads", Environment.ProcessorCount, int.TryParse);

			_dataflowBlockOptionsTemplate = new DataflowBlockOptions {
				// Number of messages waiting
				BoundedCapacity = DataflowBlockOptions.Unbounded,
				// - the block will execute at most this many tasks before discarding the underlying task and creating a
				//   new one.  -1 means never create a new one.  Min 1.
				MaxMessagesPerTask = DataflowBlockOptions.Unbounded,
				// - schedules any tasks associated with this node
				TaskScheduler = TaskScheduler.Default,
				NameFormat = "{0} - {1}",
				// - We specify our cancellation token in the per copy operation
				CancellationToken = CancellationToken.None,
			};
			_executionDataflowBlockOptionsTemplate = new ExecutionDataflowBlockOptions {
				// - The number of messages which may be processed concurrently. -1 means as many as possible
				MaxDegreeOfParallelism = Pipeline.MaxInvokeWorkerThreads,
				// - Messages come in multiple threads - or technically may be scheduled over multiple threads
				SingleProducerConstrained = false
			};
			// non-writable implicit so we need to reviverite by hand 
			Copy(_dataflowBlockOptionsTemplate, _executionDataflowBlockOptionsTemplate);

			_dataflowLinkOptionsTemplate = new DataflowLinkOptions {
				// Ensures that when the source completes the target also completes (i.e. close the pipeline)
				PropagateCompletion = true,
				// If we want to filter the width of the pipeline we can throttle it here so n messages at once,
				MaxMessages = DataflowBlockOptions.Unbounded,
				// If false there can only be one consumer of the source
				Append = true
			};
		}

		/// <summary>
		/// Returns defaultValue when the setting is absent or empty, when tryParse rejects it, or
		/// when reading throws, and only that last case is logged. Example:
		/// sydavan_MaxInvokeWorkerThreads set to "abc" fails int.TryParse, so the processor count
		/// is kept.
		/// </summary>
		private static T GetConfigSetting<T>(string settingName, T defaultValue, TryParse<T> tryParse) {
			T returnValue = defaultValue;
			try {
				var configValue = ConfigurationManager.AppSettings[settingName];
				T temp;
				if (!string.IsNullOrEmpty(configValue) && (tryParse(configValue, out temp))) {
					returnValue = temp;
				}
			} catch (Exception ex) {
				MethodInvocationCallbackHelper.Log("MethodInvocation.Pipeline: Unable to process " + settingName + " config setting: " + ex.GetBaseException().Message);
			}

			return returnValue;
		}

		private delegate bool TryParse<T>(string valAsString, out T val);

		/// <summary>
		/// Copies the shared settings but leaves dest's CancellationToken alone when the source
		/// holds None, so the per-pipeline token set on dest survives copying from a template.
		/// </summary>
		protected static DataflowBlockOptions Copy(DataflowBlockOptions source, DataflowBlockOptions dest) {
			dest.BoundedCapacity = source.BoundedCapacity;
			dest.MaxMessagesPerTask = source.MaxMessagesPerTask;
			dest.NameFormat = source.NameFormat;
			dest.TaskScheduler = source.TaskScheduler;
			if (source.CancellationToken != CancellationToken.None) {
				dest.CancellationToken = source.CancellationToken;
			}

			return dest;
		}

		/// <summary>
		/// Copies the base settings first, then the two execution-only ones.
		/// </summary>
		protected static ExecutionDataflowBlockOptions Copy(ExecutionDataflowBlockOptions source, ExecutionDataflowBlockOptions dest) {
			Copy((DataflowBlockOptions)source, (DataflowBlockOptions)dest);
			dest.MaxDegreeOfParallelism = source.MaxDegreeOfParallelism;
			dest.SingleProducerConstrained = source.SingleProducerConstrained;
			return dest;
		}

		protected static DataflowLinkOptions Copy(DataflowLinkOptions source, DataflowLinkOptions dest) {
			dest.PropagateCompletion = source.PropagateCompletion;
			dest.MaxMessages = source.MaxMessages;
			dest.Append = source.Append;
			return dest;
		}

		public event WorkCompletedHandler WorkCompleted;

		public Pipeline(PipelineInvocationArgs pipelineArgs) {
			MethodInvocationArgs invokeArgs = pipelineArgs.MethodInvocationArgs;
			// Set up the whole operation with a cancellation token with a time out
			InvokeArgs = invokeArgs;

			// With a positive timeout the token cancels itself after InvokeTimeout; a zero or
			// negative timeout means it cancels only through Cancel.
			if (invokeArgs.InvokeTimeout > TimeSpan.Zero) {
				_cancellationTokenSource = new CancellationTokenSource(invokeArgs.InvokeTimeout);
			} else {
				_cancellationTokenSource = new CancellationTokenSource();
			}

			_readOptions = ReadOptions.None;
			if (AllowClientCaching) { _readOptions |= ReadOptions.ForceClientCaching; }
			if (LockOnRead) { _readOptions |= ReadOptions.Lock; }
			// Aggregate selectors are used only when the batch has keys and the first target key's
			// type_index is neither 0 nor 255.
			bool useAggregateSelectors = false;
			if (invokeArgs.KeyCountInBatch > 0) {
				var firstTargetKeyRef = invokeArgs.FirstTargetKeyRef;
				var typeIndex = firstTargetKeyRef.type_index;
				if ((typeIndex != 255) && (typeIndex != 0)) {
					useAggregateSelectors = true;
				}
			}
			_dataReader = new DataReader(_readOptions, useAggregateSelectors, pipelineArgs.Deserializer);
			// A fresh copy carrying this pipeline's token; forcing parallelism to 1 makes the
			// despool step handle one posted batch at a time.
			var pipelineBlockOptions = ExecutionDataflowBlockOptions;
			pipelineBlockOptions.MaxDegreeOfParallelism = 1;
			if (AllowFastReads && invokeArgs.VersionNumberSupplied) {
				_workItemSourceWithVersionNumber = new TransformManyBlock<IEnumerable<KeyRefAndVersion>, WorkItem>(
					new Func<IEnumerable<KeyRefAndVersion>, IEnumerable<WorkItem>>(DespoolWorkItemsWithVersions),
					pipelineBlockOptions);
				_pipelineSource = _workItemSourceWithVersionNumber;
			} else {
				_workItemSourceWithoutVersionNumber = new TransformManyBlock<IEnumerable<SydavanObjKeyRef>, WorkItem>(
					new Func<IEnumerable<SydavanObjKeyRef>, IEnumerable<WorkItem>>(DespoolWorkItemsWithoutVersions),
					pipelineBlockOptions);
				_pipelineSource = _workItemSourceWithoutVersionNumber;
			}

			// Batch size examples: 1000 keys over 8 workers gives 125 keys per batch; 5 keys over
			// 8 workers gives 1; 100000 keys over 8 gives 12500, which is capped to 250.
			var keysPerThread = invokeArgs.KeyCount < MaxInvokeWorkerThreads ? 1 : invokeArgs.KeyCount / MaxInvokeWorkerThreads; // Auto batching
			var batchSize = keysPerThread < 250 ? keysPerThread : 250; // cap batch size at 250
			_workItemBatcher = new BatchBlock<WorkItem>(batchSize);
			// The link propagates completion, so completing the source makes the batcher finish
			// and emit any leftover items as a final, smaller batch.
			_pipelineSource.LinkTo(_workItemBatcher, DataflowLinkOptions);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Repeated calls with disposing true do nothing after the first; the DataReader and the
		/// cancellation source are released here.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				if (_isDisposed) return;
				_isDisposed = true;
				_dataReader.Dispose();
				_cancellationTokenSource.Dispose();
			}
		}

		public MethodInvocationArgs InvokeArgs { get; private set; }
		public TimeSpan InvokeTimeout => this.InvokeArgs.InvokeTimeout;
		public int TotalKeyCount => this.InvokeArgs.KeyCount;
		internal ReadOptions ReadOptions => _readOptions;

		protected ISourceBlock<WorkItem> PipelineSource => _pipelineSource;

		protected BatchBlock<WorkItem> BatchedPipelineSource => _workItemBatcher;

		/// <summary>
		/// Builds one WorkItem per entry in a list, all sharing the pipeline's DataReader and read
		/// options; the list is presized to the invocation's total key count.
		/// </summary>
		private IEnumerable<WorkItem> DespoolWorkItemsWithVersions(IEnumerable<KeyRefAndVersion> keyRefsAndVersions) {
			var workItems = new List<WorkItem>(InvokeArgs.KeyCount);
			foreach (var entry in keyRefsAndVersions) {
				workItems.Add(new WorkItem(_dataReader, entry, this.ReadOptions));
			}

			return workItems;
		}

		private IEnumerable<WorkItem> DespoolWorkItemsWithoutVersions(IEnumerable<SydavanObjKeyRef> keys) {
			var workItems = new List<WorkItem>(InvokeArgs.KeyCount);
			foreach (var entry in keys) {
				workItems.Add(new WorkItem(_dataReader, entry, this.ReadOptions));
			}

			return workItems;
		}

		/// <summary>
		/// Uses the same test as the constructor, so each batch is posted to the source block that
		/// was actually created.
		/// </summary>
		internal void Enqueue(MethodInvocationArgs invokeArgsForBatch) {
			if (AllowFastReads && InvokeArgs.VersionNumberSupplied) {
				this.Enqueue(invokeArgsForBatch.GetKeyRefAndVersions(), invokeArgsForBatch.KeyCountInBatch);
			} else {
				this.Enqueue(invokeArgsForBatch.GetKeyRefs(), invokeArgsForBatch.KeyCountInBatch);
			}
		}

		/// <summary>
		/// The source completes as soon as the running total reaches TotalKeyCount. Example: a
		/// total of 300 posted as 100, 100 and 100 completes on the third call, and a later Post is
		/// declined by the completed block.
		/// </summary>
		internal void Enqueue(IEnumerable<KeyRefAndVersion> enumerable, int keyCountInBatch) {
			_workItemSourceWithVersionNumber.Post(enumerable);
			var countEnqueued = Interlocked.Add(ref _countEnqueued, keyCountInBatch);
			if (countEnqueued >= this.TotalKeyCount) {
				_workItemSourceWithVersionNumber.Complete();
			}
		}
		internal void Enqueue(IEnumerable<SydavanObjKeyRef> enumerable, int keyCountInBatch) {
			_workItemSourceWithoutVersionNumber.Post(enumerable);
			var countEnqueued = Interlocked.Add(ref _countEnqueued, keyCountInBatch);
			if (countEnqueued >= this.TotalKeyCount) {
				_workItemSourceWithoutVersionNumber.Complete();
			}
		}

		/// <summary>
		/// The reason and the flag are recorded before cancelling, so Failures can tell a caller
		/// cancel from a timeout; Cancel(false) lets every registered callback run even if one
		/// throws.
		/// </summary>
		public void Cancel(StateServerException cancelReason) {
			this.CancelReason = cancelReason;
			this.IsCanceled = true;
			_cancellationTokenSource.Cancel(false);
		}

		public StateServerException CancelReason { get; private set; }

		public bool IsCanceled { get; private set; }

		/// <summary>
		/// Shaped as a Task.ContinueWith continuation; the event is copied to a local so an
		/// unsubscribe between the null check and the call cannot lead to a null call.
		/// </summary>
		protected void SignalComplete(Task task, object callbackState) {
			WorkCompletedHandler workCompleted = this.WorkCompleted;
			if (workCompleted != null) {
				workCompleted(this, callbackState);
			}
		}

        /// <summary>
        /// Computed on first read from Completion.Exception and then kept, so it reflects
        /// Completion's state at that moment. Each inner exception is unwrapped from
        /// TargetInvocationException layers and then from MethodInvocationException layers. A plain
        /// OperationCanceledException without Cancel having been called comes from the timeout, so
        /// it is wrapped as a TimeoutException. Exact type checks mean derived types such as
        /// TaskCanceledException are left unchanged.
        /// </summary>
        public IReadOnlyList<Exception> Failures {
			get {
				if (_failures == null) {
					var aggregateException = Completion.Exception;
					if (aggregateException == null) {
						_failures = _emptyExceptionList;
					} else {
						_failures =
							aggregateException.Flatten().InnerExceptions.Select(e => {
								while (e.GetType() == typeof(TargetInvocationException) && e.InnerException != null) {
									e = e.InnerException;
								}
								while (e.GetType() == typeof(MethodInvocationException) && e.InnerException != null) {
									e = e.InnerException;
								}
								if ((e.GetType() == typeof(OperationCanceledException)) && !IsCanceled) {
									e = new TimeoutException("invoke", e);
								}
								return e;
							}).ToArray();
					}
				}
				return _failures;
			}
		}

		/// <summary>
		/// Each read builds new options that carry this pipeline's cancellation token.
		/// </summary>
		protected DataflowBlockOptions DataflowBlockOptions => Pipeline.Copy(_dataflowBlockOptionsTemplate,
			new DataflowBlockOptions {
				CancellationToken = _cancellationTokenSource.Token
			});

		protected ExecutionDataflowBlockOptions ExecutionDataflowBlockOptions => Pipeline.Copy(_executionDataflowBlockOptionsTemplate,
			new ExecutionDataflowBlockOptions() {
				CancellationToken = _cancellationTokenSource.Token
			});

		protected DataflowLinkOptions DataflowLinkOptions => Pipeline.Copy(_dataflowLinkOptionsTemplate, new DataflowLinkOptions());

		/// <summary>
		/// Supplied by subclasses; Failures reads its exception.
		/// </summary>
		public abstract Task Completion { get; }
		public abstract uint CompletedCount { get; }
	}
}

namespace Sydavan.Client.MethodInvocation.Dataflow {

    /// <summary>
    /// A pipeline to evaluate keys which consumes its source directly so as to save creating and adding succesfull serialized
    /// data to blocking collections.
    /// </summary>
    internal abstract class InvokePipeline : Pipeline {

        public InvokePipeline(PipelineInvocationArgs pipelineArgs, object callbackState) :
            base(pipelineArgs) {

        }
    }
}

namespace Sydavan.Client.MethodInvocation.Dataflow {
	internal abstract class EvalPipeline : InvokePipeline {
		public EvalPipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState) { }
	}
}

namespace Sydavan.Client.MethodInvocation.Dataflow {
	internal abstract class EvalAndMergePipeline : InvokePipeline {
		public EvalAndMergePipeline(
			PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState) { }

		public abstract object GetResult();
	}
}
