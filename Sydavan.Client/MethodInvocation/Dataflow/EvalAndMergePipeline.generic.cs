/*
 * Typed pipeline stages that load each work item's target, run a caller-supplied delegate on it
 * with the shared parameter object, and pass the outcome on to a base class. The two for-each
 * stages give each batch a fresh accumulator from the local-init delegate. They thread that
 * accumulator through the items in order and merge it in a finally block. The other stages
 * override only one per-item hook, and they differ only in the delegate shape and in whether the
 * target comes from ReadObjectFromStore or GetCachedObjectID. Each constructor casts its delegate
 * from PipelineInvocationArgs once, so a delegate of the wrong type fails with
 * InvalidCastException at construction.
 */
using System;
using System.Threading.Tasks.Dataflow;

namespace Sydavan.Client.MethodInvocation.Dataflow
{
	internal class ForEachPipeline<T, P, R>
		: EvalAndMergeDataflowSetup<P, R>
	{
		/// <summary>
		/// Produces the starting accumulator; it is called once at the start of each
		/// PerformPipelineAction run.
		/// </summary>
		readonly Func<R> _localInitMethod;
		/// <summary>
		/// Fold step: takes the target, the shared parameter and the running accumulator, and
		/// returns the next accumulator.
		/// </summary>
		readonly Func<T, P, R, R> _evalMethod;

		public ForEachPipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_localInitMethod = (Func<R>)pipelineArgs.LocalInitMethod;
			_evalMethod = (Func<T, P, R, R>)pipelineArgs.EvalMethod;
		}

		protected sealed override void
		PerformPipelineAction(WorkItem[] workItems)
		{
			// Each batch starts from its own fresh accumulator, so no accumulator state carries
			// over from one batch to the next.
			var result = _localInitMethod();

			try
			{
				foreach (var workItem in workItems)
				{
					// The returned value replaces the accumulator, so for items a, b and c the
					// chain is eval(c, p, eval(b, p, eval(a, p, init))).
					result = PerformEvalAction(workItem, result);

					// An item is counted only after its eval returns, so an item that throws is
					// not counted.
					IncrementCompletedCount();
				}
			}
			finally
			{
				// This runs even when an item throws, so work already folded in is still merged
				// and the exception still propagates; if the first item throws, the untouched init
				// value is merged.
				MergeOnThread(result);
			}
		}

		/// <summary>
		/// Virtual so that a subclass can change how one item is loaded or evaluated while keeping
		/// the init, fold and merge loop.
		/// </summary>
		protected virtual R PerformEvalAction(
			WorkItem workItem, R result)
		{
			T targetObject = workItem.ReadObjectFromStore<T>();
			return workItem.Eval(_evalMethod, targetObject, _paramObject, result);
		}
	}


	internal class ForEachWithStatePipeline<T, P, R>
		: EvalAndMergeDataflowSetup<P, R>
	{
		readonly Func<R> _localInitMethod;
		/// <summary>
		/// Same fold as ForEachPipeline, except that the delegate also takes a BodyState before the
		/// accumulator.
		/// </summary>
		readonly Func<T, P, BodyState, R, R> _evalMethod;

		public ForEachWithStatePipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_localInitMethod = (Func<R>)pipelineArgs.LocalInitMethod;
			_evalMethod = (Func<T, P, BodyState, R, R>)pipelineArgs.EvalMethod;
		}

		protected sealed override void
		PerformPipelineAction(WorkItem[] workItems)
		{
			// Local Initialization call.

			// (SS-217)
			// Each run of this method should have it's own initialized local accumulator.
			var result = _localInitMethod();
			// now we need to iterate and accum all our work using our initialized accumulator...

			// (SS-158)
			// Protect execution on a try/finally statement.
			try
			{
				foreach (var workItem in workItems)
				{
					// At this point, I have only one accumulator available that I can swap each run.
					result = PerformEvalAction(workItem, result);

					IncrementCompletedCount();
				}
			}
			finally
			{
				// After finish, then we need to merge and release the work. (SS-164)
				MergeOnThread(result);
			}
		}

		protected virtual R PerformEvalAction(
			WorkItem workItem, R result)
		{
			T targetObject = workItem.ReadObjectFromStore<T>();
			return workItem.Eval(_evalMethod, targetObject, _paramObject, result);
		}
	}

	internal class EvalAndMergePipeline<T, P, R>
		: EvalAndMergePipeline<P, R>
	{
		readonly Func<T, P, R> _evalMethod;

		public EvalAndMergePipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_evalMethod = (Func<T, P, R>)pipelineArgs.EvalMethod;
		}

		/// <summary>
		/// Loads the target as T and returns the delegate's value for that item to the base class.
		/// </summary>
		protected override R PerformEvalAction(WorkItem workItem)
		{
			T targetObject = workItem.ReadObjectFromStore<T>();
			return workItem.Eval(_evalMethod, targetObject, _paramObject);
		}
	}


	internal class EvalAndMergeNoDeserializePipeline<T, P, R>
		: EvalAndMergePipeline<P, R>
	{
		readonly Func<T, P, R> _evalMethod;

		public EvalAndMergeNoDeserializePipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_evalMethod = (Func<T, P, R>)pipelineArgs.EvalMethod;
		}

		protected override R PerformEvalAction(WorkItem workItem)
		{
			// Takes the target from GetCachedObjectID<T> rather than ReadObjectFromStore<T>.
			T targetObject = workItem.GetCachedObjectID<T>();
			return workItem.Eval(_evalMethod, targetObject, _paramObject);
		}
	}


	internal class EvalAndMergeNoDeserializePipeline<T, TT, P, R>
		: EvalAndMergePipeline<P, R>
	{
		readonly Func<T, P, R> _evalMethod;

		public EvalAndMergeNoDeserializePipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_evalMethod = (Func<T, P, R>)pipelineArgs.EvalMethod;
		}

		protected override R PerformEvalAction(WorkItem workItem)
		{
			// TT goes only to GetCachedObjectID as its second type argument; the delegate still
			// receives a T.
			T targetObject = workItem.GetCachedObjectID<T, TT>();
			return workItem.Eval(_evalMethod, targetObject, _paramObject);
		}
	}


	internal class EvalAndMergeWithArgsPipeline<T, P, R>
		: EvalAndMergePipeline<P, R>
	{
		readonly Func<T, P, EvalArgs, R> _evalMethod;

		public EvalAndMergeWithArgsPipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_evalMethod = (Func<T, P, EvalArgs, R>)pipelineArgs.EvalMethod;
		}

		protected override R PerformEvalAction(WorkItem workItem)
		{
			T targetObject = workItem.ReadObjectFromStore<T>();
			// The arguments are the same as in the plain variant; the Func<T, P, EvalArgs, R>
			// delegate type decides which Eval overload runs.
			return workItem.Eval(_evalMethod, targetObject, _paramObject);
		}
	}


	internal class FilterPipeline<T, P>
		: FilterPipeline<P>
	{
		readonly Func<T, P, bool> _pmiFilterMethod;

		public FilterPipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_pmiFilterMethod = (Func<T, P, bool>)pipelineArgs.EvalMethod;
		}

		protected override bool
		EvaluateFilter(WorkItem workItem)
		{
			// Returns the predicate's verdict for one item; the base FilterPipeline<P> acts on the
			// true or false.
			T targetObject = workItem.ReadObjectFromStore<T>();
			return workItem.Eval(_pmiFilterMethod, targetObject, _paramObject);
		}
	}


	internal class EvalAndMergeWithArgsNoDeserializePipeline<T, P, R>
		: EvalAndMergePipeline<P, R>
	{
		readonly Func<T, P, EvalArgs, R> _evalMethod;

		public EvalAndMergeWithArgsNoDeserializePipeline(PipelineInvocationArgs pipelineArgs, object callbackState)
			: base(pipelineArgs, callbackState)
		{
			_evalMethod = (Func<T, P, EvalArgs, R>)pipelineArgs.EvalMethod;
		}

		protected override R PerformEvalAction(WorkItem workItem)
		{
			T targetObject = workItem.GetCachedObjectID<T>();
			return workItem.Eval(_evalMethod, targetObject, _paramObject);
		}
	}
}
