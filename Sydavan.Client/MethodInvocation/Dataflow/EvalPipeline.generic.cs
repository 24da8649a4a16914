using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Sydavan.Client.MethodInvocation.Dataflow
{
	/// <summary>
	/// Dataflow pipeline for evaluation with no results.
	/// </summary>
	internal class EvalPipeline<T, P>
		: EvalDataflowSetup<P>
	{
		readonly Action<T, P> _evalMethod;

		public EvalPipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			// An invalid cast here throws in the constructor if EvalMethod has a different
			// signature.
			_evalMethod = (Action<T, P>)pipelineArgs.EvalMethod;
		}

		protected override void PerformEvalAction(WorkItem workItem)
		{
			T targetObject = workItem.ReadObjectFromStore<T>();
			workItem.Eval(_evalMethod, targetObject, _paramObject);
		}
	}


	internal class EvalNoDeserializePipeline<T, P>
		: EvalDataflowSetup<P>
	{
		readonly Action<T, P> _evalMethod;

		public EvalNoDeserializePipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_evalMethod = (Action<T, P>)pipelineArgs.EvalMethod;
		}

		protected override void PerformEvalAction(WorkItem workItem)
		{
			// Gives the method a cached-object id in place of the object read from the store.
			T targetObject = workItem.GetCachedObjectID<T>();
			workItem.Eval(_evalMethod, targetObject, _paramObject);
		}
	}


	internal class EvalNoDeserializePipeline<T, TT, P>
		: EvalDataflowSetup<P>
	{
		readonly Action<T, P> _evalMethod;

		public EvalNoDeserializePipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_evalMethod = (Action<T, P>)pipelineArgs.EvalMethod;
		}

		protected override void PerformEvalAction(WorkItem workItem)
		{
			T targetObject = workItem.GetCachedObjectID<T, TT>();
			workItem.Eval(_evalMethod, targetObject, _paramObject);
		}
	}


	/// <summary>
	/// Dataflow pipeline for evaluation with an additional EvalArgs argument
	/// on a per work item basis.
	/// </summary>
	internal class EvalWithArgsPipeline<T, P>
		: EvalDataflowSetup<P>
	{
		/// <summary>
		/// This delegate takes EvalArgs, but WorkItem.Eval chooses the overload from the delegate
		/// type.
		/// </summary>
		readonly Action<T, P, EvalArgs> _evalMethod;

		public EvalWithArgsPipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_evalMethod = (Action<T, P, EvalArgs>)pipelineArgs.EvalMethod;
		}

		protected override void PerformEvalAction(WorkItem workItem)
		{
			T targetObject = workItem.ReadObjectFromStore<T>();
			workItem.Eval(_evalMethod, targetObject, _paramObject);
		}
	}


	/// <summary>
	/// Dataflow pipeline for evaluation with an additional EvalArgs argument
	/// on a per work item basis.
	/// </summary>
	internal class EvalWithArgsNoDeserializePipeline<T, P>
		: EvalDataflowSetup<P>
	{
		readonly Action<T, P, EvalArgs> _evalMethod;

		public EvalWithArgsNoDeserializePipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_evalMethod = (Action<T, P, EvalArgs>)pipelineArgs.EvalMethod;
		}

		protected override void PerformEvalAction(WorkItem workItem)
		{
			T targetObject = workItem.GetCachedObjectID<T>();
			workItem.Eval(_evalMethod, targetObject, _paramObject);
		}
	}


	/// <summary>
	/// Dataflow pipeline for evaluation with an additional EvalArgs argument
	/// on a per work item basis.
	/// </summary>
	internal class EvalWithArgsNoDeserializePipeline<T, TT, P>
		: EvalDataflowSetup<P>
	{
		readonly Action<T, P, EvalArgs> _evalMethod;

		public EvalWithArgsNoDeserializePipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_evalMethod = (Action<T, P, EvalArgs>)pipelineArgs.EvalMethod;
		}

		protected override void PerformEvalAction(WorkItem workItem)
		{
			T targetObject = workItem.GetCachedObjectID<T, TT>();
			workItem.Eval(_evalMethod, targetObject, _paramObject);
		}
	}

	/// <summary>
	/// The base type for evaluation with no results.
	/// </summary>
	abstract internal class EvalDataflowSetup<P>
		: EvalPipeline
	{
		protected readonly P _paramObject;
		/// <summary>
		/// Called once for each item, in batch order, on the block's single thread.
		/// </summary>
		protected abstract void PerformEvalAction(WorkItem workItem);
		readonly Task _resultTask;
		private int _completedCount = 0;

		protected EvalDataflowSetup(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_paramObject = (P)pipelineArgs.EvalParam;
			var executionOptions = this.ExecutionDataflowBlockOptions;
			// One thread per block; parallelism comes from the MaxInvokeWorkerThreads blocks, not
			// from within a block.
			executionOptions.MaxDegreeOfParallelism = 1;
			// With a capacity of 1, a busy block refuses the next batch, so the source offers it
			// to a free block. This spreads batches across the workers.
			executionOptions.BoundedCapacity = 1;

			// Now we can create the loop of actions.
			var actionBlocks = new Task[Pipeline.MaxInvokeWorkerThreads];
			var linkOptions = this.DataflowLinkOptions;
			for (int index = 0; index < Pipeline.MaxInvokeWorkerThreads; index++)
			{
				var invokePerformAction = new ActionBlock<WorkItem[]>(
					PerformPipelineAction, executionOptions);

				// Every block links to the same source, and each batch goes to only one of them.
				BatchedPipelineSource.LinkTo(invokePerformAction, linkOptions);

				// (SS-192)
				// The WhenAll() method is configured to receive a Task type array.
				// To do this, all the blocks creation is stored in this kind of array.
				actionBlocks[index] = invokePerformAction.Completion;
			}

			// Completes only after every block completes; if any block faults, the combined task
			// faults too.
			_resultTask = Task.WhenAll(actionBlocks);
			// callbackState is passed to SignalComplete as the continuation state.
			_resultTask.ContinueWith(SignalComplete, callbackState);
		}

		protected virtual void PerformPipelineAction(WorkItem[] workItems)
		{
			foreach (var workItem in workItems)
			{
				PerformEvalAction(workItem);
				// Incremented only after the item returns, so an item that throws is never
				// counted.
				Interlocked.Increment(ref _completedCount);
			}
		}

		public override uint CompletedCount
		{
			// The int is cast to uint; a negative value cannot occur because the count only
			// increases.
			get { return (uint)_completedCount; }
		}

		public override Task Completion
		{
			get { return _resultTask; }
		}
	}
}
