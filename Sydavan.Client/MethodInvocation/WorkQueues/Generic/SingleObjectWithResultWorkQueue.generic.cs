/*
 * Work items and queues that run a caller-supplied Func on one target object and keep its return
 * value on the queue. CreateWorkItem chooses the item class. That item's Evaluate casts target to
 * T, calls the queue's delegate with the parameter object, stores the value in ResultObject and
 * then sets HasResult. GetResult reads both fields under SyncRoot. The NoDeserialize and WithArgs
 * variants either replace the loaded target with a CachedObjectId built from the key, or hand
 * GetEvalArgs() to a three-argument delegate.
 */
using System;

namespace Sydavan.Client.MethodInvocation.WorkQueues.Generic
{
	/// <summary>
	/// PMI with single target object that returns a strongly-typed result value.
	/// </summary>
	internal class SingleObjectWithResultWorkItem<T, P, R, Q>
		: InvokeWorkItem<Q>
		where Q : SingleObjectWithResultWorkQueue<T, P, R>
	{
		/// <summary>
		/// Passes null as the third base argument, so these items carry no fast-read version.
		/// </summary>
		public SingleObjectWithResultWorkItem
			(Q queue, StateServerKey key)
				: base(queue, key, null)
		{
		}

		protected override void Evaluate()
		{
			// The cast throws InvalidCastException unless target holds something assignable to T,
			// which matters for the NoDeserialize items that store a CachedObjectId.
			WorkQueue.ResultObject = WorkQueue.EvalMethod((T)target, WorkQueue.ParamObject);
			// HasResult is set after the assignment, so if the delegate throws, HasResult is left
			// unchanged.
			WorkQueue.HasResult = true;
		}
	}


	/// <summary>
	/// Fixes Q to the plain queue, so EvalMethod resolves to Func&lt;T, P, R&gt;.
	/// </summary>
	internal class SingleObjectWithResultWorkItem<T, P, R>
		: SingleObjectWithResultWorkItem<T, P, R, SingleObjectWithResultWorkQueue<T, P, R>>
	{
		public SingleObjectWithResultWorkItem
			(SingleObjectWithResultWorkQueue<T, P, R> queue, StateServerKey key)
				: base(queue, key)
		{
		}
	}


	internal class SingleObjectWithResultNoDeserializeWorkItem<T, P, R>
		: SingleObjectWithResultWorkItem<T, P, R>
	{
		public SingleObjectWithResultNoDeserializeWorkItem
			(SingleObjectWithResultWorkQueue<T, P, R> queue, StateServerKey key)
				: base(queue, key)
		{
		}

		protected override void Deserialize()
		{
			// Stores an untyped CachedObjectId that wraps the key, in place of a loaded object.
			target = new CachedObjectId(key);
		}
	}


	internal class SingleObjectWithResultNoDeserializeWorkItem<T, TT, P, R>
		: SingleObjectWithResultWorkItem<T, P, R>
	{
		public SingleObjectWithResultNoDeserializeWorkItem
			(SingleObjectWithResultWorkQueue<T, P, R> queue, StateServerKey key)
				: base(queue, key)
		{
		}

		protected override void Deserialize()
		{
			// Like the untyped form, but the id is typed with TT, which is chosen independently of
			// T.
			target = new CachedObjectId<TT>(key);
		}
	}


	/// <summary>
	/// Fixes Q to the WithArgs queue, so EvalMethod resolves to the hiding three-argument property;
	/// the base delegate on that queue is null.
	/// </summary>
	internal class SingleObjectWithResultWithArgsWorkItem<T, P, R>
		: SingleObjectWithResultWorkItem<T, P, R, SingleObjectWithResultWithArgsWorkQueue<T, P, R>>
	{
		public SingleObjectWithResultWithArgsWorkItem
			(SingleObjectWithResultWithArgsWorkQueue<T, P, R> queue, StateServerKey key)
				: base(queue, key)
		{
		}

		protected override void Evaluate()
		{
			// Same store-then-flag order as the plain item, with GetEvalArgs() as the extra
			// argument.
			WorkQueue.ResultObject = WorkQueue.EvalMethod((T)target, WorkQueue.ParamObject, GetEvalArgs());
			WorkQueue.HasResult = true;
		}
	}


	internal class SingleObjectWithResultWithArgsNoDeserializeWorkItem<T, P, R>
		: SingleObjectWithResultWithArgsWorkItem<T, P, R>
	{
		public SingleObjectWithResultWithArgsNoDeserializeWorkItem
			(SingleObjectWithResultWithArgsWorkQueue<T, P, R> queue, StateServerKey key)
				: base(queue, key)
		{
		}

		protected override void Deserialize()
		{
			target = new CachedObjectId(key);
		}
	}


	internal class SingleObjectWithResultWithArgsNoDeserializeWorkItem<T, TT, P, R>
		: SingleObjectWithResultWithArgsWorkItem<T, P, R>
	{
		public SingleObjectWithResultWithArgsNoDeserializeWorkItem
			(SingleObjectWithResultWithArgsWorkQueue<T, P, R> queue, StateServerKey key)
				: base(queue, key)
		{
		}

		protected override void Deserialize()
		{
			target = new CachedObjectId<TT>(key);
		}
	}


	/// <summary>
	/// As a way to reduce the number of classes (and therefore jitting) we have created a
	/// set of simple work items that use certain modifiers.
	/// The NoDeserialize modifier creates a work item that doesn't actually read the target object,
	/// instead it passes key of the object which tells SYDAVAN not to deserialize the object.
	/// Type will always receive CachedObjectId&lt;T&gt; instead of T.
	/// 
	/// The "WithArgsWorkItem" modifier creates a work item that takes the additional
	/// EvalArgs parameter that allows break and gets you the index for list types.
	///
	/// In this case the PMI returns a result
	/// </summary>
	internal class SingleObjectWithResultWorkQueue<T, P, R>
		: WorkQueues.SingleObjectWithResultWorkQueue
	{
		P _paramObject;
		/// <summary>
		/// Hides the base HasResult with new; GetResult and the work items use this property, while
		/// code typed as the non-generic base sees the base property.
		/// </summary>
		new public bool HasResult { get; set; }
		System.Func<T, P, R> _evalMethod;
		/// <summary>
		/// Holds default(R) until an item's Evaluate assigns it.
		/// </summary>
		R _resultObject;

		public P ParamObject
		{ get { return _paramObject; } }
		public System.Func<T, P, R> EvalMethod
		{ get { return _evalMethod; } }

		public SingleObjectWithResultWorkQueue(uint contextId, P paramObject, System.Func<T, P, R> evalMethod, object callbackState)
			: base(contextId, callbackState)
		{
			this._paramObject = paramObject;
			this._evalMethod = evalMethod;
		}

		public R ResultObject
		{
			get { return _resultObject; }
			set { _resultObject = value; }
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			// fastReadVersion is not forwarded to the item.
			return new SingleObjectWithResultWorkItem<T, P, R>(this, key);
		}

		public override object GetResult()
		{
			// Reads the flag and the value together under SyncRoot, and the flag tells "no result
			// yet" apart from a real default value. For example, with R = int a delegate that
			// returned 0 yields a boxed 0, while before any evaluation the result is null. A
			// reference-type R whose delegate returned null also gives null.
			lock (SyncRoot)
				return HasResult ? (object)ResultObject : null;
		}
	}


	internal class SingleObjectWithResultNoDeserializeWorkQueue<T, P, R>
		: SingleObjectWithResultWorkQueue<T, P, R>
	{
		public SingleObjectWithResultNoDeserializeWorkQueue(uint contextId, P paramObject, System.Func<T, P, R> evalMethod, object callbackState)
			: base(contextId, paramObject, evalMethod, callbackState)
		{
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			return new SingleObjectWithResultNoDeserializeWorkItem<T, P, R>(this, key);
		}
	}


	internal class SingleObjectWithResultNoDeserializeWorkQueue<T, TT, P, R>
		: SingleObjectWithResultWorkQueue<T, P, R>
	{
		public SingleObjectWithResultNoDeserializeWorkQueue(uint contextId, P paramObject, System.Func<T, P, R> evalMethod, object callbackState)
			: base(contextId, paramObject, evalMethod, callbackState)
		{
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			return new SingleObjectWithResultNoDeserializeWorkItem<T, TT, P, R>(this, key);
		}
	}


	internal class SingleObjectWithResultWithArgsWorkQueue<T, P, R>
		: SingleObjectWithResultWorkQueue<T, P, R>
	{
		/// <summary>
		/// The real delegate for this variant; passing null to the base constructor leaves the
		/// two-argument one null.
		/// </summary>
		System.Func<T, P, EvalArgs, R> _evalMethod;

		public SingleObjectWithResultWithArgsWorkQueue(uint contextId, P paramObject, System.Func<T, P, EvalArgs, R> evalMethod, object callbackState)
			: base(contextId, paramObject, null, callbackState)
		{
			this._evalMethod = evalMethod;
		}

		/// <summary>
		/// Hides the base property, so only code that sees this queue type gets the three-argument
		/// delegate.
		/// </summary>
		new public System.Func<T, P, EvalArgs, R> EvalMethod
		{ get { return _evalMethod; } }

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			return new SingleObjectWithResultWithArgsWorkItem<T, P, R>(this, key);
		}
	}


	internal class SingleObjectWithResultWithArgsNoDeserializeWorkQueue<T, P, R>
		: SingleObjectWithResultWithArgsWorkQueue<T, P, R>
	{
		public SingleObjectWithResultWithArgsNoDeserializeWorkQueue(uint contextId, P paramObject, System.Func<T, P, EvalArgs, R> evalMethod, object callbackState)
			: base(contextId, paramObject, evalMethod, callbackState)
		{
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			return new SingleObjectWithResultWithArgsNoDeserializeWorkItem<T, P, R>(this, key);
		}
	}


	internal class SingleObjectWithResultWithArgsNoDeserializeWorkQueue<T, TT, P, R>
		: SingleObjectWithResultWithArgsWorkQueue<T, P, R>
	{
		public SingleObjectWithResultWithArgsNoDeserializeWorkQueue(uint contextId, P paramObject, System.Func<T, P, EvalArgs, R> evalMethod, object callbackState)
			: base(contextId, paramObject, evalMethod, callbackState)
		{
		}

		public override WorkItem CreateWorkItem(StateServerKey key, int? fastReadVersion)
		{
			// Both modifiers: a CachedObjectId<TT> target and the EvalArgs argument.
			return new SingleObjectWithResultWithArgsNoDeserializeWorkItem<T, TT, P, R>(this, key);
		}
	}
}
